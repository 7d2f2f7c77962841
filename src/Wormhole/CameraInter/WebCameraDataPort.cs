/*
 * Wraps a Unity WebCamTexture as a single camera data port. InitializePort checks for devices and
 * webcam permission, records device names and picks a device through DeviceName. OpenPort then
 * starts playback, builds the conversion parameters and allocates the two Texture2D buffers. While
 * toTex2D is set, Update copies each playing frame into oriTex2D and into resultTex2D, mirrored
 * when forceFrontalCamera is true, and restarts the camera if it stopped. Awake keeps only the
 * newest instance in Instance, closing the previous one if it is open, and ClosePort stops
 * playback and clears the texture, result buffer and device.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using OpenCvSharp;
using Wormhole;
using Wormhole.CameraInter;
using OpenCvSharp.Demo;

namespace Wormhole.CameraInter
{
    //照相机数据站
    public class WebCameraDataPort : DataPortBase
    {
        /// <summary>
        /// Assigned in Awake, so a later instance replaces an earlier one.
        /// </summary>
        public static WebCameraDataPort Instance; // 单例
        /// <summary>
        /// InitializePort overwrites this after choosing the device, so its value when OpenPort and
        /// Update run decides flipping and mirroring.
        /// </summary>
        internal bool forceFrontalCamera = true;
        /// <summary>
        /// Filled by InitializePort only when devices exist and webcam permission is granted, and
        /// null until then.
        /// </summary>
        internal string[] cameraDeviceNames { get; private set; }
        /// <summary>
        /// Nullable so that no chosen device differs from a default struct; set by the DeviceName
        /// setter and cleared by ClosePort.
        /// </summary>
        internal WebCamDevice? webCamDevice;
        /// <summary>
        /// Rebuilt by ReadTextureConversionParameters on each OpenPort.
        /// </summary>
        internal OpenCvSharp.Unity.TextureConversionParams TextureParameters { get; private set; }

        //摄像机矩阵
        private Mat cameraMatrix = new Mat(3, 3, MatType.CV_64FC1);
        //摄像机镜头矫正参数
        private Mat distCoeffs = new Mat(1, 5, MatType.CV_64FC1);
        /// <summary>
        /// Set only by OpenPort; when true, Update converts a frame on every tick.
        /// </summary>
        internal bool toTex2D;
        internal WebCamTexture webCamTexture { get; private set; }
        /// <summary>
        /// Exposes the 3x3 double matrix and 1x5 distortion vector allocated with the fields;
        /// nothing here writes their values.
        /// </summary>
        internal Mat CameraMatrix { get { return cameraMatrix; } }
        internal Mat DistCoeffs { get { return distCoeffs; } }
        //计算出的Texture2D（用于传输结果）
        public Texture2D resultTex2D { get; private set; }
        //元数据Texture（用于传输原始信息）
        public Texture2D oriTex2D { get; private set; }
        /// <summary>
        /// Optional; when set, its material's main texture shows the live camera or the converted
        /// result.
        /// </summary>
        public MeshRenderer targetRenderer;

        //摄像机是否开启
        public override bool IsOpen
        {
            get
            {
                Debug.Log("IsOpen？");
                Debug.Log("portEnable？" + portEnable);
                Debug.Log(" webCamTexture != null？" + (webCamTexture != null));
                // False before OpenPort, after ClosePort, or when InitializePort found no camera.
                return portEnable&& webCamTexture != null && webCamTexture.isPlaying;
            }
        }

        //当前摄像机名称
        public string DeviceName
        {
            get
            {
                Debug.Log("DeviceName？");
                // With no device chosen this returns null, so the setter also skips a null value
                // in that state.
                if (!webCamDevice.HasValue)
                    return null;

                return webCamDevice.Value.name;
            }
            set
            {
                Debug.Log("DeviceName Set 1");
                // Assigning the current name does nothing, so the running texture is not stopped
                // and recreated.
                if (value == DeviceName)
                    return;
                Debug.Log("DeviceName Set 2");
                //如果当前设备有效且开启则关闭原始数据备份站
                if (null != webCamTexture && webCamTexture.isPlaying)
                {
                    // The old texture is stopped before the lookup, so if the name is unknown and
                    // the setter throws, it stays stopped.
                    webCamTexture.Stop();
                }
                Debug.Log("DeviceName Set 3");
                Debug.Log("WebCamTexture.devices.Length:" + WebCamTexture.devices.Length);
                int lookingDeviceIdx = -1;
                // The loop ends at the first match, so with duplicate names the lowest index wins.
                for (var n = 0; n < WebCamTexture.devices.Length && -1 == lookingDeviceIdx; n++)
                {
                    //如果存在该设备名称
                    if (WebCamTexture.devices[n].name == value)
                    {
                        lookingDeviceIdx = n;
                    }
                }
                Debug.Log("DeviceName Set 4");
                //如果存在该名称
                if (-1 != lookingDeviceIdx)
                {
                    Debug.Log("DeviceName Set 5");
                    //指定名称设备
                    webCamDevice = WebCamTexture.devices[lookingDeviceIdx];
                    //设置数据备份站的设备为该设备
                    Debug.Log("DeviceName Set 6");
                    // The new texture is created but not played; OpenPort starts it.
                    webCamTexture = new WebCamTexture(webCamDevice.Value.name);
                    Debug.Log("DeviceName Set 7");
                }
                //如果不存在该设备名称则报出异常
                else
                {
                    throw new ArgumentException(
                        string.Format(
                            "{0}: provided DeviceName is not correct device identifier", GetType().Name));
                }
            }
        }

        internal void ReadTextureConversionParameters()
        {
            //默认转化参数
            var parameters = new OpenCvSharp.Unity.TextureConversionParams();
            // Flip when frontal mode is forced, or when the chosen device faces the user.
            parameters.FlipHorizontally = forceFrontalCamera || (webCamDevice.HasValue && webCamDevice.Value.isFrontFacing);
            // Only a non-zero rotation, such as 90 on a turned device, is copied; otherwise the
            // default is kept.
            if (webCamTexture.videoRotationAngle != 0)
                parameters.RotationAngle = webCamTexture.videoRotationAngle;

            //转化参数
            TextureParameters = parameters;
        }

        private void Awake()
        {
            Debug.Log("1.1");
            // The previous instance is closed before being replaced, so two ports never hold a
            // playing camera through Instance.
            if (Instance != null)
            {
                Debug.Log("1.2");
                //如果存在数据站则关闭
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
        internal bool portEnable { get; private set; } = true;

        public void InitializePort(int deviceNum = 0,bool _forceFrontalCamera = true,bool needCalibrate=false)
        {
            Debug.Log("2.1");
            // With no cameras the port is disabled, which keeps IsOpen false, and nothing else is
            // set up.
            if (WebCamTexture.devices.Length == 0)
            {
                portEnable = false;
                Debug.Log("不存在可用的摄像头设备");
                return;
            }
            portEnable = true;
            Debug.Log("2.2");
            // Without permission it only requests it and returns, so InitializePort must be called
            // again once permission is granted.
            if (!Application.HasUserAuthorization(UserAuthorization.WebCam))
            {
                Debug.Log("需要摄像头权限");
                Application.RequestUserAuthorization(UserAuthorization.WebCam);
                return;
            }
            Debug.Log("2.3");
            //相机名称
            cameraDeviceNames = new string[WebCamTexture.devices.Length];
            for (int i = 0, j = WebCamTexture.devices.Length; i < j; i++)
            {
                //获取所有摄像头信息
                cameraDeviceNames[i] = WebCamTexture.devices[i].name;
            }
            Debug.Log("2.4");
            //如果可以的话则摄像头设备名称
            if (WebCamTexture.devices.Length != 0 && deviceNum < WebCamTexture.devices.Length)
                DeviceName = WebCamTexture.devices[deviceNum].name;
            Debug.Log("2.5");
            //是否使用前置摄像头
            forceFrontalCamera = _forceFrontalCamera;
        }

        //打开数据栈
        internal void OpenPort(bool _needTex2D = false)
        {
            Debug.Log("OpenPort1");
            // No device was selected, so a texture on the default camera is used.
            if (null == webCamTexture)
                webCamTexture = new WebCamTexture();
            Debug.Log("OpenPort2");
            // Reads webCamTexture, so it has to follow the null check above.
            ReadTextureConversionParameters();
            Debug.Log("OpenPort3");
            webCamTexture.Play();
            Debug.Log("OpenPort4");
            if (targetRenderer != null)
            {
                //获取当前的 WebCamTexture 并将其应用于此对象的 Renderer 材质
                targetRenderer.material.mainTexture = webCamTexture;
            }
            Debug.Log("OpenPort5");
            //是否需要转存为Texture2D
            toTex2D = _needTex2D;
            Debug.Log("OpenPort6");
            // Sizes are read right after Play and may not match real frames yet;
            // UpdateWebCamTextureToTexture2D reinitializes both buffers when they differ.
            resultTex2D = new Texture2D(webCamTexture.width, webCamTexture.height, TextureFormat.RGBA32, false);
            Debug.Log("OpenPort7");
            oriTex2D = new Texture2D(webCamTexture.width, webCamTexture.height);

        }

        //更新数据栈
        private void Update()
        {
            //如果摄像头存在且允许转化为Texture2D
            if (toTex2D && webCamTexture != null)
            {
                //如果当前摄像头正在播放则更新Texture2D
                if (webCamTexture.isPlaying)
                {
                    UpdateWebCamTextureToTexture2D(webCamTexture);
                }
                //如果当前摄像头被关闭则重新打开
                else
                {
                    // An existing but stopped texture is restarted every tick; after ClosePort the
                    // texture is null, so this does not run.
                    webCamTexture.Play();
                }
                //将处理后的Texture2D尽心转化
                if (targetRenderer != null)
                {
                    // Shows the converted buffer when allocated, otherwise the raw camera feed.
                    targetRenderer.material.mainTexture = resultTex2D == null ? webCamTexture : resultTex2D;
                }
            }
        }

        /// <summary>
        /// Coroutine: waits frame by frame until IsOpen, then one more frame, then loops until the
        /// middle mouse button is released or StopWaitingToCapture clears the flag.
        /// </summary>
        internal IEnumerator WaitToCaptureImageSaveByMouse1_2()
        {
            while (!IsOpen)
            {
                Debug.Log("数据站尚未打开，请等待");
                // Wait until completion of loading
                yield return 0;
            }
            yield return 0;
            isWaitingToCaptureImage = true;
            if (isWaitingToCaptureImage)
            {
                if (null == webCamTexture)
                {
                    webCamTexture = new WebCamTexture();
                    webCamTexture.Play();
                }
                while (isWaitingToCaptureImage)
                {
                    //中键抬起
                    if (Input.GetMouseButtonUp(2))
                    {
                        StopWaitingToCapture();
                    }
                    yield return 0;
                }
            }
        }

        /// <summary>
        /// The capture loop sees the cleared flag on its next frame and ends.
        /// </summary>
        public void StopWaitingToCapture()
        {
            isWaitingToCaptureImage = false;
        }

        internal void UpdateWebCamTextureToTexture2D()
        {
            UpdateWebCamTextureToTexture2D(webCamTexture);
        }

        //更新摄像头
        protected void UpdateWebCamTextureToTexture2D(WebCamTexture webCamTexture)
        {
            //保存数据并转变为Texture2D模式的镜像图像
            if (null == resultTex2D)
            {
                // Returns before OpenPort has allocated the buffers or after ClosePort cleared the
                // result buffer.
                return;
            }
            // Both buffers follow the camera size, so SetPixels below gets arrays of matching
            // length.
            if (oriTex2D.width != webCamTexture.width || oriTex2D.height != webCamTexture.height)
            {
                oriTex2D.Reinitialize(webCamTexture.width, webCamTexture.height);
                resultTex2D.Reinitialize(webCamTexture.width, webCamTexture.height);
            }
            //转化数据
            oriTex2D.SetPixels(webCamTexture.GetPixels());
            oriTex2D.Apply(false);

            //如果符合前摄像头则转化——ResultTex的像素颜色
            if (forceFrontalCamera)
            {
                Color[] oriPixels = webCamTexture.GetPixels();
                Color[] pixels = new Color[oriPixels.Length];
                int wid = webCamTexture.width;
                int hei = webCamTexture.height;
                for (int i = 0; i < hei; i++)
                {
                    for (int j = 0; j < wid; j++)
                    {
                        // Mirrors each row in place: with width 4, column 0 goes to 3 and column 3
                        // to 0, while rows keep their order.
                        pixels[i * wid + (wid - j - 1)] = oriPixels[i * wid + j];
                    }
                }
                resultTex2D.SetPixels(pixels);
            }
            else
            {
                // Without mirroring, resultTex2D becomes the same object as oriTex2D, so later
                // writes to either reach one texture.
                resultTex2D = oriTex2D;
            }
            resultTex2D.Apply(false);
        }

        //关闭数据栈
        public override void ClosePort()
        {
            Debug.Log("1.2.1");
            // Playback is stopped only when open, but the device is cleared in every case.
            if (IsOpen)
            {
                Debug.Log("1.2.2");
                webCamTexture.Stop();
                Debug.Log("1.2.3");
                // Nulling the texture makes IsOpen false and makes Update skip conversion;
                // oriTex2D is kept.
                webCamTexture = null;
                Debug.Log("1.2.4");
                resultTex2D = null;

                Debug.Log("摄像头关闭.");
            }
            if (webCamDevice.HasValue)
            {
                webCamDevice = null;
            }
        }

        //捕捉帧（Capturing frames）
        internal bool isWaitingToCaptureImage;
        public Texture2D[] calibrationTex2Ds;
        private Texture2D curCapturedTex2D;
    }
}
