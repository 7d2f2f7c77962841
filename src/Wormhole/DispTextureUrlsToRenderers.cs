/*
 * Loads images from a list of paths into the main textures of an ordered set of renderers, with
 * path i going to renderer slot i. Show parses the path string, then either shifts the current
 * slot textures back to make room or replaces the whole set, and starts the LoadImages coroutine.
 * LoadImages fills slots from index 0 and holds the inherited lockIn flag while it runs, so
 * overlapping Show and Reset calls are refused. Textures created by loading are tracked and
 * destroyed once no renderer shows them, and empty slots get a random nullTextures entry or the
 * white texture.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Wormhole
{
    /// <summary>
    /// 把一组图片 URL 依次赋给 targetRenderers 的同下标 Renderer（材质贴图）。
    /// 图片数 &lt; 格子数时，多余格子在 show 阶段先被"整体后移"，然后空出来的位置
    /// 用面板配的 nullTextures 随机一张（可配多张随机）、没有空位则保持后移后的图片。
    /// </summary>
    public class DispTextureUrlsToRenderers : DisplayBase
    {
        [Header("要赋贴图的目标 Renderer；为空则取自身及子物体上的全部 Renderer")]
        public Renderer[] targetRenderers;

        [Header("初始路径列表；也可为空，仅通过 Show 动态传入")]
        public List<string> targetTexturePaths = new List<string>();

        [Header("勾选：新图插到前面，已有贴图后移；不勾选：清空后整组替换")]
        public bool newTextureWillAdd = true;

        [Header("图片数量不足时随机填充空位；可为空（此时用白贴图）")]
        public Texture2D[] nullTextures;

        /// <summary>
        /// Holds every texture produced by LoadImages. An entry stays here while any slot still
        /// displays it, including after it has been shifted to a later slot, and is destroyed by
        /// ReleaseUnusedTextures or OnDestroy.
        /// </summary>
        private readonly List<Texture2D> loadedTextures = new List<Texture2D>();

        // ================================================================
        // Unity 生命周期
        // ================================================================

        private void Start()
        {
            if (targetRenderers == null || targetRenderers.Length == 0)
            {
                // An empty inspector array is replaced by the renderers on this object and its
                // children, in hierarchy order, and that order becomes the slot order.
                targetRenderers = GetComponentsInChildren<Renderer>();
            }

            if (targetRenderers == null || targetRenderers.Length == 0)
            {
                // With no renderers, lockIn stays set, so later Show calls stop at their lockIn
                // check and LoadImages exits at once.
                lockIn = true;
                Debug.LogWarning(name + " 的 DispTextureUrlsToRenderers 没有可用的 targetRenderers", this);
                return;
            }

            if (targetTexturePaths == null)
            {
                targetTexturePaths = new List<string>();
            }

            if (targetTexturePaths.Count > 0)
            {
                StartCoroutine(LoadImages(targetTexturePaths.ToArray(), false));
            }
        }

        // ================================================================
        // 对外接口
        // ================================================================

        /// <summary>
        /// pathsString 解析规则：用 '|' 分割，每段 trim 后去除空段；
        /// 若解析结果数量 &gt; targetRenderers.Length，则截断多余的路径。
        /// </summary>
        public void Show(string pathsString)
        {
            if (lockIn)
            {
                Debug.LogWarning(name + " 的 DispTextureUrlsToRenderers 正在加载中，请稍后再试", this);
                return;
            }

            // Each early return below calls OnEndShow itself; on the normal path the call is
            // deferred to the end of LoadImages through invokeEndEvent.
            OnStartShow();

            if (targetRenderers == null || targetRenderers.Length == 0)
            {
                Debug.LogWarning(name + " 的 DispTextureUrlsToRenderers 没有可用的 targetRenderers", this);
                OnEndShow();
                return;
            }

            if (targetTexturePaths == null)
            {
                targetTexturePaths = new List<string>();
            }

            string[] newUrls = ParsePaths(pathsString);
            if (newUrls.Length == 0)
            {
                Debug.LogWarning(name + " 的 DispTextureUrlsToRenderers.Show 未解析出任何路径", this);
                OnEndShow();
                return;
            }

            // 色等待列表不超过 Renderer 数量，多余的截断
            if (newUrls.Length > targetRenderers.Length)
            {
                // Keeps the first paths only; for example, 7 parsed paths and 5 renderers load the
                // first 5.
                string[] trimmed = new string[targetRenderers.Length];
                System.Array.Copy(newUrls, trimmed, targetRenderers.Length);
                newUrls = trimmed;
            }

            if (newTextureWillAdd)
            {
                // 把已有 slot 的贴图向后挪 newUrls.Length 格，前面空出来的 slot 会立刻被新图依次覆盖
                ShiftTexturesBackward(newUrls.Length);
                // Inserting at the front and trimming afterwards keeps path i matched to renderer
                // i. For example, paths [a,b,c,d,e] with 5 renderers and new urls x,y become
                // [x,y,a,b,c].
                targetTexturePaths.InsertRange(0, newUrls);
            }
            else
            {
                // Replace mode drops all earlier paths, so a later Reset reloads only these.
                targetTexturePaths.Clear();
                targetTexturePaths.AddRange(newUrls);
                // 把没被这次覆盖的格子换成随机占位图
                FillSlotsWithPlaceholder(newUrls.Length);
            }

            // 只保留 Renderer 容量的条数
            TrimPathListToRendererCount();

            // Only the new urls are passed, so slots 0..N-1 are rewritten, while later slots keep
            // the textures shifted into them.
            StartCoroutine(LoadImages(newUrls, true));
        }

        private static string[] ParsePaths(string pathsString)
        {
            if (string.IsNullOrWhiteSpace(pathsString))
            {
                return new string[0];
            }

            // Splits on line breaks as well as '|'. RemoveEmptyEntries drops consecutive
            // separators and the trim drops space-only segments, so "a.png | |b.png\n" gives
            // [a.png, b.png].
            string[] split = pathsString.Split(new[] { '|', '\n', '\r' }, System.StringSplitOptions.RemoveEmptyEntries);
            List<string> result = new List<string>(split.Length);
            for (int i = 0; i < split.Length; i++)
            {
                string s = split[i].Trim();
                if (s.Length > 0)
                {
                    result.Add(s);
                }
            }

            return result.ToArray();
        }

        private void TrimPathListToRendererCount()
        {
            if (targetTexturePaths.Count > targetRenderers.Length)
            {
                targetTexturePaths.RemoveRange(targetRenderers.Length, targetTexturePaths.Count - targetRenderers.Length);
            }
        }

        private void ShiftTexturesBackward(int shift)
        {
            // A zero or negative shift leaves the slots untouched. A shift as large as the
            // renderer count makes the loop below run zero times.
            if (shift <= 0)
            {
                return;
            }

            // 从尾部往头部搬贴图，避免覆盖尚未搬的源数据
            for (int i = targetRenderers.Length - 1; i >= shift; i--)
            {
                Renderer dst = targetRenderers[i];
                Renderer src = targetRenderers[i - shift];
                if (dst == null)
                {
                    continue;
                }

                // Reading material gives each renderer its own material instance, so slots do not
                // share texture changes. With slots [A,B,C,D,E] and shift 2, slot 4 takes C, slot
                // 3 takes B and slot 2 takes A, giving [A,B,A,B,C] until the new images overwrite
                // slots 0 and 1. A null source renderer or texture gives a placeholder.
                Texture copied = src != null ? src.material.mainTexture : null;
                dst.material.mainTexture = copied != null ? copied : GetPlaceholderTexture();
            }
        }

        private void FillSlotsWithPlaceholder(int fromIndex)
        {
            for (int i = fromIndex; i < targetRenderers.Length; i++)
            {
                Renderer r = targetRenderers[i];
                if (r != null)
                {
                    r.material.mainTexture = GetPlaceholderTexture();
                }
            }
        }

        /// <summary>
        /// 随机挑选 nullTextures 里的一张；若数组为空或选中的元素为空，退回白贴图。
        /// </summary>
        private Texture2D GetPlaceholderTexture()
        {
            if (nullTextures != null && nullTextures.Length > 0)
            {
                // A null entry at the chosen index is not retried; the white texture is used
                // instead.
                Texture2D selected = nullTextures[Random.Range(0, nullTextures.Length)];
                if (selected != null)
                {
                    return selected;
                }
            }

            return Texture2D.whiteTexture;
        }

        private IEnumerator LoadImages(string[] urls, bool invokeEndEvent)
        {
            if (lockIn)
            {
                yield break;
            }

            lockIn = true;
            try
            {
                // Slots are filled one after another, each waiting for its own load, and slot i
                // shows its image as soon as that load succeeds.
                for (int i = 0; i < urls.Length && i < targetRenderers.Length; i++)
                {
                    Renderer r = targetRenderers[i];
                    if (r == null)
                    {
                        continue;
                    }

                    string url = urls[i];
                    Texture2D loaded = null;
                    string error = null;
                    bool finished = false;

                    yield return GeneralUtility.LoadImage(
                        url,
                        tex => { loaded = tex; finished = true; },
                        err => { error = err; finished = true; }
                    );

                    // A failed load only logs the error; the slot keeps its shifted texture or
                    // placeholder.
                    if (loaded != null)
                    {
                        loadedTextures.Add(loaded);
                        if (r != null)
                        {
                            r.material.mainTexture = loaded;
                        }
                    }
                    else
                    {
                        Debug.LogWarning(name + " 加载图片失败: " + url + " — " + error, this);
                    }

                    // Keeps the coroutine on this slot until a callback has set finished, so the
                    // next url is not started first.
                    while (!finished)
                    {
                        yield return null;
                    }
                }
            }
            finally
            {
                // Runs whether the loop completes or throws. It frees textures no longer shown,
                // clears the busy flag so Show and Reset work again, and raises OnEndShow only for
                // loads started by Show.
                ReleaseUnusedTextures();
                lockIn = false;
                if (invokeEndEvent)
                {
                    OnEndShow();
                }
            }
        }

        /// <summary>
        /// 销毁已加载、但已被替换或移出、不再显示在任何 targetRenderers 上的贴图。
        /// </summary>
        private void ReleaseUnusedTextures()
        {
            // Walks backward so RemoveAt does not skip an entry. A texture is in use only if some
            // renderer shows that exact object, so one shifted from slot 0 to slot 2 survives,
            // while one pushed out of the last slot is destroyed.
            for (int i = loadedTextures.Count - 1; i >= 0; i--)
            {
                bool inUse = false;
                for (int j = 0; j < targetRenderers.Length && !inUse; j++)
                {
                    inUse = targetRenderers[j] != null && targetRenderers[j].material.mainTexture == loadedTextures[i];
                }

                if (!inUse)
                {
                    Destroy(loadedTextures[i]);
                    loadedTextures.RemoveAt(i);
                }
            }
        }

        // ================================================================
        // Reset / OnDestroy
        // ================================================================

        public override void Reset()
        {
            if (targetRenderers == null || targetRenderers.Length == 0)
            {
                return;
            }

            if (lockIn)
            {
                Debug.LogWarning(name + " 的 DispTextureUrlsToRenderers 正在加载中，无法 Reset", this);
                return;
            }

            // Reloads the remembered paths into slots 0 onward without raising the end event;
            // slots beyond the path count keep their current textures.
            if (targetTexturePaths != null && targetTexturePaths.Count > 0)
            {
                string[] urls = targetTexturePaths.ToArray();
                if (urls.Length > targetRenderers.Length)
                {
                    string[] trimmed = new string[targetRenderers.Length];
                    System.Array.Copy(urls, trimmed, targetRenderers.Length);
                    urls = trimmed;
                }

                StartCoroutine(LoadImages(urls, false));
            }
            else
            {
                // 路径为空视为“回到占位图状态”
                FillSlotsWithPlaceholder(0);
            }
        }

        private void OnDestroy()
        {
            // Destroys every tracked texture, including those still shown on a renderer.
            for (int i = 0; i < loadedTextures.Count; i++)
            {
                if (loadedTextures[i] != null)
                {
                    Destroy(loadedTextures[i]);
                }
            }

            loadedTextures.Clear();
        }
    }
}
