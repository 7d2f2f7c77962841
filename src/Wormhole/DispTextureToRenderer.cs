/*
 * Puts a Texture2D onto a Renderer's material, either as mainTexture or under a named texture
 * property, and can put back the texture the material had at first. Awake picks the Renderer and
 * caches the starting texture from the shared material. Show writes the new texture and Reset
 * writes the cached one back, both through ApplyTexture.
 */
using UnityEngine;

namespace Wormhole
{
    public class DispTextureToRenderer : DisplayBase
    {
        [Header("目标 Renderer；为空则取自身上的 Renderer")]
        public Renderer target;

        [Header("材质贴图属性名（如 _BaseMap / _MainTex）；为空则使用 mainTexture")]
        public string targetTextureName = "";
        /// <summary>
        /// Texture read at cache time. hasOriginal tells a cached null texture apart from having no
        /// cache at all, and Reset restores only when it is true.
        /// </summary>
        private Texture originalTexture;
        private bool hasOriginal;

        private void Awake()
        {
            if (target == null)
            {
                target = GetComponent<Renderer>();
            }
            CacheOriginal();
        }

        private void CacheOriginal()
        {
            hasOriginal = false;
            originalTexture = null;
            if (target == null)
            {
                return;
            }

            // Reads the shared material so that caching does not create a per-renderer copy of the
            // material.
            Material mat = target.sharedMaterial;
            if (mat == null)
            {
                Debug.LogWarning(name + " 的 DispTextureToRenderer.target 没有材质", this);
                return;
            }

            if (string.IsNullOrEmpty(targetTextureName))
            {
                originalTexture = mat.mainTexture;
                hasOriginal = true;
                return;
            }

            if (!mat.HasProperty(targetTextureName))
            {
                Debug.LogWarning(
                    name + " 的材质没有贴图属性 \"" + targetTextureName + "\"", this);
                return;
            }
            originalTexture = mat.GetTexture(targetTextureName);
            hasOriginal = true;
        }

        public void Show(Texture2D value)
        {
            OnStartShow();

            if (target == null)
            {
                Debug.LogWarning(name + " 的 DispTextureToRenderer 没有可用的 target", this);
                OnEndShow();
                return;
            }

            // Retries the cache when Awake could not read it, for example when the material was
            // missing at that time.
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
            ApplyTexture(originalTexture);
        }

        private bool ApplyTexture(Texture texture)
        {
            // Renderer.material gives this renderer its own material instance, so the change does
            // not reach other renderers that share the original material.
            Material mat = target.material;
            if (mat == null)
            {
                Debug.LogWarning(name + " 的 DispTextureToRenderer.target 没有材质", this);
                return false;
            }

            if (string.IsNullOrEmpty(targetTextureName))
            {
                mat.mainTexture = texture;
                return true;
            }

            if (!mat.HasProperty(targetTextureName))
            {
                Debug.LogWarning(
                    name + " 的材质没有贴图属性 \"" + targetTextureName + "\"，无法赋值", this);
                return false;
            }

            mat.SetTexture(targetTextureName, texture);
            return true;
        }
    }
}
