/*
 * Shows a Texture2D on a UI Image by wrapping it in a Sprite built at run time, and can restore
 * the sprite the Image had at Awake. At most one runtime sprite exists at a time: ApplyTexture,
 * Reset and OnDestroy each release the previous one before moving on.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Wormhole
{
    public class DispTextureToUIImage : DisplayBase
    {
        [Header("目标 Image；为空则取自身上的 Image")]
        public Image target;
        private Sprite originalSprite;
        private bool hasOriginal;
        /// <summary>
        /// Sprite created by this component. The component destroys it when it is replaced, while
        /// the texture beneath it is left alone.
        /// </summary>
        private Sprite runtimeSprite;

        private void Awake()
        {
            if (target == null)
            {
                target = GetComponent<Image>();
            }
            CacheOriginal();
        }

        private void CacheOriginal()
        {
            if (target == null)
            {
                hasOriginal = false;
                originalSprite = null;
                return;
            }
            originalSprite = target.sprite;
            hasOriginal = true;
        }

        public void Show(Texture2D value)
        {
            OnStartShow();

            if (target == null)
            {
                Debug.LogWarning(name + " 的 DispTextureToUIImage 没有可用的 target", this);
                OnEndShow();
                return;
            }

            if (!hasOriginal)
            {
                CacheOriginal();
            }

            ApplyTexture(value);
            OnEndShow();
        }

        public override void Reset()
        {
            base.Reset();
            if (target == null || !hasOriginal)
            {
                return;
            }

            ReleaseRuntimeSprite();
            target.sprite = originalSprite;
        }

        private void ApplyTexture(Texture2D texture)
        {
            ReleaseRuntimeSprite();

            // A null texture clears the Image instead of keeping the previous picture.
            if (texture == null)
            {
                target.sprite = null;
                return;
            }

            if (texture.width <= 0 || texture.height <= 0)
            {
                Debug.LogWarning(name + " 的 DispTextureToUIImage 收到无效尺寸的 Texture2D", this);
                target.sprite = null;
                return;
            }

            // The sprite covers the whole texture, with a centred pivot and 100 pixels per unit.
            runtimeSprite = Sprite.Create(texture,
                new Rect(0f, 0f, texture.width, texture.height),
                new Vector2(0.5f, 0.5f),
                100f);
            target.sprite = runtimeSprite;
        }

        private void ReleaseRuntimeSprite()
        {
            if (runtimeSprite == null)
            {
                return;
            }
            // Clears the Image only when it still shows this sprite, so a sprite set elsewhere is
            // left in place.
            if (target != null && target.sprite == runtimeSprite)
            {
                target.sprite = null;
            }
            Destroy(runtimeSprite);
            runtimeSprite = null;
        }

        private void OnDestroy()
        {
            ReleaseRuntimeSprite();
        }
    }
}
