/*
 * Assigns a Texture2D directly to a RawImage and can restore the texture the RawImage had at
 * Awake. Show caches that starting texture first if Awake had no target, and Reset writes it back.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Wormhole
{
    public class DispTextureToUIRawImage : DisplayBase
    {
        [Header("目标 RawImage；为空则取自身上的 RawImage")]
        public RawImage target;
        private Texture originalTexture;
        private bool hasOriginal;

        private void Awake()
        {
            if (target == null)
            {
                target = GetComponent<RawImage>();
            }
            CacheOriginal();
        }

        private void CacheOriginal()
        {
            if (target == null)
            {
                hasOriginal = false;
                originalTexture = null;
                return;
            }
            // A null starting texture is still cached as valid, so Reset can return the RawImage
            // to empty.
            originalTexture = target.texture;
            hasOriginal = true;
        }

        public void Show(Texture2D value)
        {
            OnStartShow();

            if (target == null)
            {
                Debug.LogWarning(name + " 的 DispTextureToUIRawImage 没有可用的 target", this);
                OnEndShow();
                return;
            }

            if (!hasOriginal)
            {
                CacheOriginal();
            }

            // The texture is assigned as it is; a null value clears the RawImage.
            target.texture = value;
            OnEndShow();
        }
        public override void Reset()
        {
            base.Reset();
            if (target == null || !hasOriginal)
            {
                return;
            }
            target.texture = originalTexture;
        }
    }
}
