/*
 * Fills a set of Renderers with images picked from one folder, one image per renderer in array
 * order. Start finds the renderers and resolves the folder, creating it if needed. Show lists the
 * .png, .jpg and .jpeg files there and picks up to one path per renderer into targetTexPath, by
 * creation time, at random, or both. It then starts a coroutine that loads each image and sets it
 * as that renderer's mainTexture. Loaded textures are cached by path for later Shows and destroyed
 * with the component. lockIn is held while loading, and Show refuses to run while it is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Wormhole
{
    public class DispTexturesDirectoryToRenderers : DisplayBase
    {
        [Header("目标文件夹根路径类型")]
        public DirType outDirType;

        [Header("根路径下的相对子路径，需与对应 WOut 的 middlePath 一致")]
        public string middlePath = "WormholeOut";

        [Header("选图规则：先固定最新/最老若干张，再随机补满；或纯排序/纯随机")]
        public FileFilterSortType fileFilterType;

        [Header("要赋贴图的目标 Renderer；为空则取自身及子物体上的全部 Renderer")]
        public Renderer[] target;

        [Header("勾选则在 Start 时自动 Show 一次")]
        public bool showAtStart;

        [Header("图片数量不足时，用这些贴图随机填充空位；可为空")]
        public Texture2D[] nullTextures;

        /// <summary>
        /// Absolute folder path. It stays empty until resolved, and Show retries resolving it when
        /// it is empty.
        /// </summary>
        internal string targetDirFullPath = "";

        private static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg" };
        /// <summary>
        /// Paths chosen by the last RebuildTargetPaths; entry i goes to target[i].
        /// </summary>
        private readonly List<string> targetTexPath = new List<string>();
        /// <summary>
        /// Textures loaded from disk, keyed by file path, so a later Show reuses them instead of
        /// reading the file again.
        /// </summary>
        private readonly Dictionary<string, Texture2D> pathToTexture = new Dictionary<string, Texture2D>();
        private readonly System.Random rng = new System.Random();
        /// <summary>
        /// Renderer count, used as the number of paths to pick.
        /// </summary>
        private int targetCount;

        /// <summary>
        /// Pairs a file path with its creation time for sorting.
        /// </summary>
        private struct FileEntry
        {
            public readonly string path;
            public readonly DateTime creationTime;

            public FileEntry(string path, DateTime creationTime)
            {
                this.path = path;
                this.creationTime = creationTime;
            }
        }

        private void Start()
        {
            if (target == null || target.Length == 0)
            {
                target = GetComponentsInChildren<Renderer>();
            }
            targetCount = target != null ? target.Length : 0;

            // With no renderers, lockIn is set here, which makes Show return at its first check.
            if (targetCount == 0)
            {
                lockIn = true;
                Debug.LogWarning(name + " 的 DispTexturesDirectoryToRenderers 没有可用的 target Renderer", this);
            }

            ResolveDirectoryPath();

            // Creates the folder when it is missing, so a later Show finds it even while it is
            // still empty.
            if (!string.IsNullOrEmpty(targetDirFullPath) && !Directory.Exists(targetDirFullPath))
            {
                Directory.CreateDirectory(targetDirFullPath);
            }

            if (showAtStart && targetCount > 0)
            {
                Show();
            }
        }

        private void ResolveDirectoryPath()
        {
            // For MainSourcePath, the folder is middlePath under the main directory of the nearest
            // WormholeSrc among the parents. If there is no such component, or its directory is
            // empty, this falls back to GeneralUtility.GetTargetDirPath like the other types.
            if (outDirType == DirType.MainSourcePath)
            {
                WormholeSrc src = GetComponentInParent<WormholeSrc>();
                if (src != null)
                {
                    string srcDir = src.GetMainDirPath();
                    if (!string.IsNullOrEmpty(srcDir))
                    {
                        targetDirFullPath = System.IO.Path.Combine(srcDir, middlePath);
                        return;
                    }
                }
            }

            targetDirFullPath = GeneralUtility.GetTargetDirPath(outDirType, middlePath);
        }

        public void Show()
        {
            if (lockIn)
            {
                Debug.LogWarning(name + " 的 DispTexturesDirectoryToRenderers 正在加载中，请稍后再试", this);
                return;
            }
            if (target == null || target.Length == 0)
            {
                Debug.LogWarning(name + " 的 DispTexturesDirectoryToRenderers 没有可用的 target Renderer", this);
                return;
            }

            targetCount = target.Length;

            if (string.IsNullOrEmpty(targetDirFullPath))
            {
                ResolveDirectoryPath();
            }

            if (string.IsNullOrEmpty(targetDirFullPath) || !Directory.Exists(targetDirFullPath))
            {
                Debug.LogWarning(name + " 的目标目录无效: " + targetDirFullPath, this);
                return;
            }

            // OnStartShow is called only after all checks pass. Its matching OnEndShow comes from
            // the coroutine's finally block.
            OnStartShow();
            RebuildTargetPaths();
            StartCoroutine(LoadImagesToRenderers());
        }

        private void RebuildTargetPaths()
        {
            targetTexPath.Clear();

            List<FileEntry> files = CollectImageFiles(targetDirFullPath);
            if (files.Count == 0)
            {
                return;
            }

            // The number of paths picked is at most the renderer count. With fewer files the list
            // stays shorter, and the remaining renderers get placeholders at load time.
            int need = Mathf.Max(0, targetCount);

            // Example with 5 renderers and 10 files: RandomAfterLatest2 puts the two newest files
            // first, then 3 distinct random picks from the other 8, while FromLatestToEarly takes
            // the 5 newest in order. Any other value picks 5 at random.
            switch (fileFilterType)
            {
                case FileFilterSortType.RandomAfterLatest1:
                    SelectPinnedThenRandom(files, newestFirst: true, pinnedCount: 1, needTotal: need);
                    break;
                case FileFilterSortType.RandomAfterLatest2:
                    SelectPinnedThenRandom(files, newestFirst: true, pinnedCount: 2, needTotal: need);
                    break;
                case FileFilterSortType.RandomAfterLatest3:
                    SelectPinnedThenRandom(files, newestFirst: true, pinnedCount: 3, needTotal: need);
                    break;
                case FileFilterSortType.RandomAfterEarliest1:
                    SelectPinnedThenRandom(files, newestFirst: false, pinnedCount: 1, needTotal: need);
                    break;
                case FileFilterSortType.RandomAfterEarliest2:
                    SelectPinnedThenRandom(files, newestFirst: false, pinnedCount: 2, needTotal: need);
                    break;
                case FileFilterSortType.RandomAfterEarliest3:
                    SelectPinnedThenRandom(files, newestFirst: false, pinnedCount: 3, needTotal: need);
                    break;
                case FileFilterSortType.FromLatestToEarly:
                    SortByTime(files, newestFirst: true);
                    TakeFirst(files, need);
                    break;
                case FileFilterSortType.FromEarliestToLate:
                    SortByTime(files, newestFirst: false);
                    TakeFirst(files, need);
                    break;
                default:
                    AddRandom(files, need);
                    break;
            }
        }

        private void SelectPinnedThenRandom(List<FileEntry> files, bool newestFirst, int pinnedCount, int needTotal)
        {
            if (needTotal <= 0 || files.Count == 0)
            {
                return;
            }

            SortByTime(files, newestFirst);
            // The pinned count is capped by both the needed total and the file count. With 1 file
            // and RandomAfterLatest3, only that file is taken and no random fill follows.
            int take = Mathf.Min(pinnedCount, needTotal);
            take = Mathf.Min(take, files.Count);

            for (int i = 0; i < take; i++)
            {
                targetTexPath.Add(files[i].path);
            }

            int remain = needTotal - take;
            if (remain <= 0 || files.Count <= take)
            {
                return;
            }

            // The random fill draws only from files that were not pinned, so no path appears
            // twice.
            List<FileEntry> rest = new List<FileEntry>(files.Count - take);
            for (int i = take; i < files.Count; i++)
            {
                rest.Add(files[i]);
            }
            AddRandom(rest, remain);
        }

        private void TakeFirst(List<FileEntry> files, int count)
        {
            int n = Mathf.Min(count, files.Count);
            for (int i = 0; i < n; i++)
            {
                targetTexPath.Add(files[i].path);
            }
        }

        /// <summary>Fisher-Yates 无放回抽取，避免整表随机后顺序复用导致重复。</summary>
        private void AddRandom(List<FileEntry> files, int count)
        {
            count = Mathf.Min(count, files.Count);
            if (count <= 0)
            {
                return;
            }

            // Works on a copy so the caller's list keeps its order. Each step swaps a random
            // element from the unpicked tail into slot i. From [A,B,C,D] taking 2: j=2 gives
            // [C,B,A,D] and picks C, then j=3 gives [C,D,A,B] and picks D.
            List<FileEntry> pool = new List<FileEntry>(files);
            for (int i = 0; i < count; i++)
            {
                int j = rng.Next(i, pool.Count);
                FileEntry tmp = pool[i];
                pool[i] = pool[j];
                pool[j] = tmp;
                targetTexPath.Add(pool[i].path);
            }
        }

        /// <summary>
        /// Sorts the list in place by file creation time. List.Sort is not stable, so files with
        /// equal times may come out in any order.
        /// </summary>
        private static void SortByTime(List<FileEntry> files, bool newestFirst)
        {
            if (newestFirst)
            {
                files.Sort((a, b) => b.creationTime.CompareTo(a.creationTime));
            }
            else
            {
                files.Sort((a, b) => a.creationTime.CompareTo(b.creationTime));
            }
        }

        private static List<FileEntry> CollectImageFiles(string folderPath)
        {
            List<FileEntry> result = new List<FileEntry>();
            string[] all;
            try
            {
                // Lists only the top level of the folder; subfolders are not searched. A read
                // failure returns an empty list, which leaves targetTexPath empty.
                all = Directory.GetFiles(folderPath);
            }
            catch (Exception e)
            {
                Debug.LogWarning("读取目录失败: " + folderPath + " — " + e.Message);
                return result;
            }

            for (int i = 0; i < all.Length; i++)
            {
                string file = all[i];
                if (!IsImageFile(file))
                {
                    continue;
                }

                DateTime created;
                try
                {
                    created = File.GetCreationTime(file);
                }
                catch
                {
                    // A file whose creation time cannot be read counts as the oldest.
                    created = DateTime.MinValue;
                }

                result.Add(new FileEntry(file, created));
            }

            return result;
        }

        private static bool IsImageFile(string path)
        {
            for (int k = 0; k < ImageExtensions.Length; k++)
            {
                // The extension check ignores case, so "photo.JPG" is accepted.
                if (path.EndsWith(ImageExtensions[k], StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private IEnumerator LoadImagesToRenderers()
        {
            // Stops a second load from overlapping the first. StartCoroutine runs this check at
            // once, before the first yield.
            if (lockIn)
            {
                yield break;
            }

            lockIn = true;
            try
            {
                // Placeholders go to the renderers past the last picked path before loading
                // starts.
                FillEmptySlotsWithNullTextures(targetTexPath.Count);

                // Handles at most one renderer per frame, because each iteration yields once after
                // setting a texture or failing to load one.
                for (int i = 0; i < targetTexPath.Count && i < target.Length; i++)
                {
                    Renderer r = target[i];
                    if (r == null)
                    {
                        continue;
                    }

                    string path = targetTexPath[i];
                    // A cached texture that has since been destroyed compares equal to null in
                    // Unity, so it is loaded again.
                    if (pathToTexture.TryGetValue(path, out Texture2D cached) && cached != null)
                    {
                        r.material.mainTexture = cached;
                        yield return null;
                        continue;
                    }

                    Texture2D loaded = null;
                    string error = null;
                    // Waits for GeneralUtility.LoadImage to finish; its two callbacks store what
                    // they receive in these locals.
                    yield return GeneralUtility.LoadImage(path, tex => loaded = tex, err => error = err);

                    if (loaded != null)
                    {
                        pathToTexture[path] = loaded;
                        if (r != null)
                        {
                            r.material.mainTexture = loaded;
                        }
                    }
                    else
                    {
                        // A failed load leaves the renderer with its previous texture.
                        Debug.LogWarning(name + " 加载图片失败: " + path + " — " + error, this);
                    }

                    yield return null;
                }
            }
            finally
            {
                // Runs when the loop ends or an exception leaves it, releasing the lock and
                // closing the OnStartShow called in Show.
                lockIn = false;
                OnEndShow();
            }
        }

        private void FillEmptySlotsWithNullTextures(int imageCount)
        {
            if (nullTextures == null || nullTextures.Length == 0)
            {
                return;
            }
            if (imageCount >= target.Length)
            {
                return;
            }

            for (int i = imageCount; i < target.Length; i++)
            {
                Renderer r = target[i];
                if (r == null)
                {
                    continue;
                }
                // Placeholders are drawn with repetition, so two empty slots can get the same
                // texture. A null entry in nullTextures leaves that renderer unchanged.
                Texture2D tex = nullTextures[UnityEngine.Random.Range(0, nullTextures.Length)];
                if (tex != null)
                {
                    r.material.mainTexture = tex;
                }
            }
        }

        private void OnDestroy()
        {
            // Only textures loaded from files are destroyed here; placeholder textures are not in
            // this dictionary.
            foreach (KeyValuePair<string, Texture2D> kv in pathToTexture)
            {
                if (kv.Value != null)
                {
                    UnityEngine.Object.Destroy(kv.Value);
                }
            }
            pathToTexture.Clear();
        }
    }
}
