/*
 * Drives the video and fade presentation for a space viewer, as an abstract base whose subclasses
 * build the viewer body and set up the renderer camera. InitializeViewer adds a Head component and
 * then runs three steps in a fixed order: the subclass body, the video panel, and the other scene
 * objects. The video step creates a VideoPlayer and a RenderTexture that the player and a UI
 * RawImage share, so each decoded frame appears on the panel. The other-objects step finds the
 * background and the fading image. The video and fade methods use those references, so they must
 * run after initialization has filled them.
 */
using System;
using System.Collections;
using DG.Tweening;
using UnityEngine.UI;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Video;
using UnityEngine.Rendering.Universal;

namespace SpacePlayer
{    
    /// <summary>
    /// Base class of Space Player Viewer. Implements the basic functions shared by all viewers.
    /// </summary>
    public abstract class SpacePlayerViewer : MonoBehaviour
    {
        #region common members
        /// <summary>
        /// Optional screen object that the 3D-source fades show and hide; both fade methods skip it
        /// when it is null.
        /// </summary>
        protected GameObject padScreenGO;
        protected VideoPlayer videoPlayer;
        protected AudioSource audioSource;
        protected RenderTexture videoRenderTexture;
        protected RawImage videoImgPanel;
        protected GameObject fadingGO;
        protected Image fadingImg;
        protected GameObject bgObj;  
        #endregion

        #region intialization
        /// <summary>
        /// Called first in InitializeViewer, before the video panel and fading objects exist, so an
        /// override cannot rely on them yet.
        /// </summary>
        protected abstract void InitializeViewerBody(BaseSpace _space);
        internal abstract void SetRendererCameraParam(Camera refCamera);

        /// <summary>
        /// The order matters: InitializeOtherObjs fills bgObj and the fading image, which every
        /// fade method uses.
        /// </summary>
        internal virtual void InitializeViewer(BaseSpace _space)
        {
            // add head script
            this.gameObject.AddComponent<Head>();

            InitializeViewerBody(_space);
            InitializeVideoPanel(_space);
            InitializeOtherObjs(_space);
        }

        // find extendCanvas to get VideoPanel then initialize VideoPlayer.
        protected virtual void InitializeVideoPanel(BaseSpace _space)
        {
            // Outside the player no VideoPlayer is created, so videoPlayer and audioSource stay
            // null and PlayVideo or StopVideo would have nothing to use.
            if (!SpacePlayerManager.Instance.inPlayer)
            {
                return;
            }

            if (SpacePlayerManager.Instance.extendCanvas != null)
            {
                videoImgPanel = SpacePlayerManager.Instance.extendCanvas.transform.Find("VideoPanel").GetComponent<RawImage>();
            }
            else
            {
                Debug.Log("SpacePlayerManager.Instance.extendCanvas == null");
                return;
            }

            // The player comes from a Resources prefab; if the load returns null, no player or
            // texture is made and videoImgPanel keeps its previous texture.
            Transform videoPlayerTran = Resources.Load<Transform>("VideoPlayer");
            if (videoPlayerTran != null)
            {
                // The player is parented under this viewer and moved onto the "Screen" layer.
                GameObject newPlayerGO = Instantiate<Transform>(videoPlayerTran, this.gameObject.transform).gameObject;
                newPlayerGO.name = "VideoPlayer";
                newPlayerGO.layer = LayerMask.NameToLayer("Screen");
                this.videoPlayer = newPlayerGO.GetComponent<VideoPlayer>();
                this.audioSource = videoPlayer.GetComponent<AudioSource>();

                // The texture matches the space's pixel size, for example 1920 by 1080, with 8
                // bits per channel, a 24-bit depth buffer, 4x MSAA and mipmaps.
                RenderTextureDescriptor rtDescriptor = new RenderTextureDescriptor
                {
                    autoGenerateMips = true,
                    colorFormat = RenderTextureFormat.ARGB32,
                    width = _space.pixelWidth,
                    height = _space.pixelsHeight,
                    depthBufferBits = 24,
                    volumeDepth = 1,
                    msaaSamples = 4,
                    dimension = TextureDimension.Tex2D
                };
                
                // Setting the same texture as the player's target and as the RawImage's texture
                // makes the panel show each frame the player renders.
                this.videoRenderTexture = new RenderTexture(rtDescriptor);
                this.videoPlayer.targetTexture = videoRenderTexture;
                this.videoImgPanel.texture = videoRenderTexture;
            }


        }

        // other gameobjects that needs to be initialized.
        protected virtual void InitializeOtherObjs(BaseSpace _space)
        {
            if (SpacePlayerManager.Instance.extendCanvas == null)
            {
                return;
            }

            // The background is looked up under controlCanvas, although the guard above checks
            // extendCanvas.
            bgObj = SpacePlayerManager.Instance.controlCanvas.transform.Find("RootPanel/BG").gameObject;

            fadingGO = SpacePlayerManager.Instance.extendCanvas.gameObject.transform.Find("FadingPanel").gameObject;
            fadingImg = fadingGO.GetComponent<Image>();
        }
        #endregion

        #region video control
        /// <summary>
        /// Needs a player built by InitializeVideoPanel. The duration callback fires later, from a
        /// coroutine, once the clip is prepared.
        /// </summary>
        internal void PlayVideo(string url, Action<float> action)
        {
            videoPlayer.url = url;
            videoPlayer.Play();
            audioSource.enabled = true;
            StartCoroutine(GetVideoDuration(action));
        }

        internal IEnumerator GetVideoDuration(Action<float> action)
        {
            // Checks once per frame until the player is prepared, because the length is not known
            // before that.
            while (!videoPlayer.isPrepared)
            {
                yield return 0;
            }
            // VideoPlayer.length is a double in seconds and is narrowed to float for the callback.
            action((float)videoPlayer.length);
        }

        internal void StopVideo()
        {
            videoPlayer.Stop();
            audioSource.Stop();
        }

        /// <summary>
        /// The fade starts from the image's current alpha, which is 1 after a fade-out, and ends at
        /// 0. The fading panel is hidden when the fade completes, so it stops covering the video.
        /// </summary>
        internal void FadeInToVideoScreen(float fadingTime)
        {
            //Set components
            bgObj.SetActive(false);
            videoImgPanel.gameObject.SetActive(true);
            fadingGO.SetActive(true);
            fadingImg.DOFade(0, fadingTime).onComplete = () =>
            {
                fadingGO.SetActive(false);
            };
        }

        internal void FadeInTo3DSourceScreen(float fadingTime)
        {
            bgObj.SetActive(false);
            if (padScreenGO != null)
            {
                padScreenGO.SetActive(true);
            }
            fadingGO.SetActive(true);
            // Sets the overlay to opaque black first, so the fade always runs the full range from
            // 1 to 0.
            fadingImg.color = new Color(0, 0, 0, 1);
            fadingImg.DOFade(0, fadingTime).onComplete = () =>
            {
                fadingGO.SetActive(false);
            };

        }

        /// <summary>
        /// The overlay goes from transparent to opaque black. Playback stops and the video panel
        /// hides only when the fade completes, so the video stays visible while the screen darkens;
        /// the overlay stays active afterwards.
        /// </summary>
        internal void FadeOutFromVideoScreen(float fadingTime)
        {
            fadingGO.SetActive(true);
            fadingImg.color = new Color(0, 0, 0, 0);
            fadingImg.DOFade(1, fadingTime).onComplete = () =>
            {
                videoPlayer.Stop();
                audioSource.Stop();
                videoImgPanel.gameObject.SetActive(false);
            };
        }

        internal void FadeOutFrom3DSourceScreen(float fadingTime)
        {
            fadingGO.SetActive(true);
            // The pad screen is hidden only after the screen has gone fully black, so it never
            // disappears while it can still be seen.
            fadingImg.DOFade(1, fadingTime).onComplete = () =>
            {
                if (padScreenGO != null)
                {
                    padScreenGO.SetActive(false);
                }
            };
        }

        #endregion
    }
}
