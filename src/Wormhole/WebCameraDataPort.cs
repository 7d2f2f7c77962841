/*
 * Wraps a Unity WebCamTexture as a data port, with one static Instance that each new component
 * takes over in Awake, closing the previous one. InitializePort checks for devices and camera
 * permission, then selects a device through the DeviceName setter, which builds a new
 * WebCamTexture. OpenPort starts playback and allocates textures. While toTex2D is set, Update
 * copies each frame into oriTex2D and resultTex2D, mirroring it horizontally when
 * forceFrontalCamera is set. IsOpen holds only while devices were found and a texture exists and
 * is playing.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Wormhole
{
    public class WebCameraDataPort : DataPortBase
    {
        /// <summary>
        /// Assigned in Awake; a newer component replaces and closes the older one.
        /// </summary>
        public static WebCameraDataPort Instance;

        /// <summary>
        /// Set false by InitializePort when no camera exists, which makes IsOpen false.
        /// </summary>
        internal bool portEnable { get; private set; } = true;

        /// <summary>
        /// Null until DeviceName selects a device; ClosePort clears it again.
        /// </summary>
        internal WebCamDevice? webCamDevice = null;

        internal bool forceFrontalCamera = true;
        /// <summary>
        /// Set by OpenPort; turns on per-frame conversion in Update.
        /// </summary>
        internal bool toTex2D = false;

        public MeshRenderer targetRenderer;

        public Texture2D[] calibrationTex2Ds;

        /// <summary>
        /// 当前连接到的可用摄像头名称列表
        /// </summary>
        internal string[] cameraDeviceNames { get; private set; }

        /// <summary>
        /// 当前摄像头的实况视频
        /// </summary>
        internal WebCamTexture webCamTexture { get; private set; } = null;

        /// <summary>
        /// 经处理后的二维图像
        /// </summary>
        public Texture2D resultTex2D { get; private set; }

        /// <summary>
        /// 摄像头收集到的原始影像
        /// </summary>
        public Texture2D oriTex2D { get; private set; }

        /// <summary>
        /// 摄像头是否处于等待拍照状态
        /// </summary>
        internal bool isWaitingToCaptureImage = false;
        private Texture2D curCapturedTex2D;

        //~~~~~~~~~~~~~~~~~~~~获取摄像头的设备名称~~~~~~~~~~~~~~~~~~~~
        /// <summary>
        /// identifier of DEVICE TO USE (using DEVICE NAME)
        /// </summary>
        public string DeviceName
        {
            get
            {
                Debug.Log("DeviceName？");
                // Null when no device has been chosen.
                if (!webCamDevice.HasValue)
                    return null;
                else
                    return webCamDevice.Value.name;
            }
            set
            {
                Debug.Log("DeviceName Set 1");
                // Selecting the current device does nothing and keeps its texture.
                if (value == DeviceName)
                    return;

                Debug.Log("DeviceName Set 2");
                // The old texture is stopped before the lookup, so an unknown name leaves it
                // stopped but still assigned.
                if (null != webCamTexture && webCamTexture.isPlaying)
                {
                    webCamTexture.Stop();
                }

                Debug.Log("DeviceName Set 3");
                Debug.Log("WebCamTexture.devices.Length:" + WebCamTexture.devices.Length);
                int lookingDeviceIdx = -1;
                // The loop ends at the first match, so duplicate names resolve to the first
                // device.
                for (int i = 0; i < WebCamTexture.devices.Length && -1 == lookingDeviceIdx; i++)
                {
                    if (WebCamTexture.devices[i].name == value)
                        lookingDeviceIdx = i;
                }

                Debug.Log("DeviceName Set 4");
                if (-1 != lookingDeviceIdx)
                {
                    Debug.Log("DeviceName Set 5");
                    webCamDevice = WebCamTexture.devices[lookingDeviceIdx];
                    Debug.Log("DeviceName Set 6");
                    // The new texture is not started here; OpenPort plays it.
                    webCamTexture = new WebCamTexture(webCamDevice.Value.name);
                    Debug.Log("DeviceName Set 7");
                }
                else
                {
                    throw new System.ArgumentException(string.Format("{0}: provided DeviceName is not correct device identifier",
                                                                     this.GetType().Name));
                }
            }
        }

        private void Awake()
        {
            Debug.Log("1.1");
            // An open previous instance is closed before this one takes its place.
            if (null != Instance)
            {
                Debug.Log("1.2");
                if (Instance.IsOpen)
                {
                    Instance.ClosePort();
                }

                Debug.Log("1.3");
                Instance = null;
            }

            Debug.Log("1.4");
            Instance = this;
        }

        public void InitializePort(int deviceNum = 0, bool _forceFrontalCamera = true, bool needCalibrate = false)
        {
            Debug.Log("2.1");
            if (WebCamTexture.devices.Length == 0)
            {
                portEnable = false;
                Debug.Log("不存在可用的摄像头设备");
                return;
            }
            else
            {
                portEnable = true;
            }

            Debug.Log("2.2");
            // Without permission the request is made and the method returns before choosing a
            // device, so a later call is needed once access is granted.
            if (!Application.HasUserAuthorization(UserAuthorization.WebCam))
            {
                Debug.Log("需要摄像头权限");
                Application.RequestUserAuthorization(UserAuthorization.WebCam);
                return;
            }

            Debug.Log("2.3");
            cameraDeviceNames = new string[WebCamTexture.devices.Length];
            for (int i = 0, count = WebCamTexture.devices.Length; i < count; i++)
            {
                cameraDeviceNames[i] = WebCamTexture.devices[i].name;
            }

            Debug.Log("2.4");
            // A deviceNum at or above the device count leaves the current selection unchanged.
            if (WebCamTexture.devices.Length != 0 && deviceNum < WebCamTexture.devices.Length)
                DeviceName = (WebCamTexture.devices[deviceNum].name);

            Debug.Log("2.5");
            forceFrontalCamera = _forceFrontalCamera;
        }

        /// <summary>
        /// 打开摄像头.
        /// </summary>
        /// <param name="_needTex2D">是否每帧转换为二维图像</param>
        internal void OpenPort(bool _needTex2D = false)
        {
            Debug.Log("OpenPort1");
            // With no device selected, the parameterless WebCamTexture uses the default camera.
            if (null == webCamTexture)
                webCamTexture = new WebCamTexture();
            Debug.Log("OpenPort3");
            webCamTexture.Play();
            Debug.Log("OpenPort4");
            if (targetRenderer != null)
            {
                targetRenderer.material.mainTexture = webCamTexture;
            }
            Debug.Log("OpenPort5");
            toTex2D = _needTex2D;
            Debug.Log("OpenPort6");
            // Sized from the texture right after Play; UpdateWebCamTextureToTexture2D
            // reinitializes both when the camera size differs.
            resultTex2D = new Texture2D(webCamTexture.width, webCamTexture.height, TextureFormat.ARGB32, false);
            Debug.Log("OpenPort7");
            oriTex2D = new Texture2D(webCamTexture.width, webCamTexture.height);
        }

        private void Update()
        {
            // A stopped texture is restarted here, so conversion resumes on a later frame.
            if (toTex2D && webCamTexture != null)
            {
                if (webCamTexture.isPlaying)
                {
                    UpdateWebCamTextureToTexture2D(webCamTexture);
                }
                else
                {
                    webCamTexture.Play();
                }

                if (targetRenderer != null)
                {
                    // The renderer shows the converted texture once it exists, otherwise the live
                    // camera texture.
                    targetRenderer.material.mainTexture = resultTex2D == null ? webCamTexture : resultTex2D;
                }
            }
        }

        internal IEnumerator WaitToCaptureImageSaveByMouse1_2()
        {
            // Waits a frame at a time until the port is open, then one more frame before waiting
            // for input.
            while (!IsOpen)
            {
                Debug.Log("数据站尚未打开，请等待");
                yield return 0;
            }

            yield return 0;

            isWaitingToCaptureImage = true;
            if (isWaitingToCaptureImage && null == webCamTexture)
            {
                webCamTexture = new WebCamTexture();
                webCamTexture.Play();
            }

            while (isWaitingToCaptureImage)
            {
                // Button 2 is the middle mouse button; releasing it ends the wait, as does a call
                // to StopWaitingToCapture.
                if (Input.GetMouseButtonUp(2))
                {
                    StopWaitingToCapture();
                }

                yield return 0;
            }
        }

        /// <summary>
        /// 停止等待拍照
        /// </summary>
        public void StopWaitingToCapture()
        {
            isWaitingToCaptureImage = false;
        }

        internal void UpdateWebCamTextureToTexture2D()
        {
            UpdateWebCamTextureToTexture2D(webCamTexture);
        }

        protected void UpdateWebCamTextureToTexture2D(WebCamTexture webCamTexture)
        {
            // Returns until OpenPort has created resultTex2D.
            if (null == resultTex2D)
            {
                return;
            }

            // Both textures follow the camera's current size before pixels are copied.
            if (oriTex2D.width != webCamTexture.width || oriTex2D.height != webCamTexture.height)
            {
                oriTex2D.Reinitialize(webCamTexture.width, webCamTexture.height);
                resultTex2D.Reinitialize(webCamTexture.width, webCamTexture.height);
            }
            oriTex2D.SetPixels(webCamTexture.GetPixels());
            oriTex2D.Apply();
            if (forceFrontalCamera)
            {
                Color[] oriPixels = webCamTexture.GetPixels();
                Color[] newPixels = new Color[oriPixels.Length];
                int width = webCamTexture.width;
                int height = webCamTexture.height;
                for (int i = 0; i < height; i++)
                {
                    for (int j = 0; j < width; j++)
                    {
                        // Reverses each row: with width 4, column 0 goes to column 3 and column 3
                        // to column 0, giving a mirror image.
                        newPixels[i * width + (width - 1 - j)] = oriPixels[i * width + j];
                    }

                }

                resultTex2D.SetPixels(newPixels);
            }
            else
            {
                // resultTex2D then refers to the same texture object as oriTex2D.
                resultTex2D = oriTex2D;
            }
            resultTex2D.Apply();
        }

        /// <summary>
        /// 关闭摄像头
        /// </summary>
        public override void ClosePort()
        {
            // Stops and drops the texture only while open; the device is cleared either way, so
            // DeviceName then returns null.
            Debug.Log("1.2.1");
            if (IsOpen)
            {
                Debug.Log("1.2.2");
                webCamTexture.Stop();
                Debug.Log("1.2.3");
                webCamTexture = null;
                Debug.Log("1.2.4");
                resultTex2D = null;
                Debug.Log("摄像头关闭.");
            }
            if (webCamDevice != null)
                webCamDevice = null;
        }

        public override bool IsOpen
        {
            get
            {
                Debug.Log("IsOpen？");
                Debug.Log("portEnable？" + portEnable);
                Debug.Log(" webCamTexture != null？" + (webCamTexture != null));
                // Needs devices found at the last InitializePort, an existing texture, and active
                // playback.
                return portEnable && webCamTexture != null && webCamTexture.isPlaying;
            }
        }
    }
}
