/*
 * Loads a set of files that share a main file's base name into scene objects, one after another.
 * Show resolves the main file's full path, stops any earlier run and starts ShowFiles. ShowFiles
 * derives each companion path from a suffix, activates the paired object and hands both to
 * GeneralUtility.LoadExtendSrcs. It waits for that load's success or error before moving to the
 * next pair. showCoroutine and loadCoroutine track the running work, so Show, Reset and OnDestroy
 * can stop it.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;

namespace Wormhole
{
    /// <summary>
    /// 将「主文件 + 同目录下同名后缀文件」批量载入静态场景物体。
    /// 主文件相对路径填 <see cref="mainFileUrlInDirector"/>，路径相对根目录由 <see cref="targetDirType"/> 决定。
    /// 每个后缀文件由 <see cref="GeneralUtility.LoadExtendSrcs"/> 载入到对应物体上。
    /// </summary>
    public class DispFileGroupToStaticComponentsGroup : DisplayBase
    {
        [Header("主文件相对路径（相对 targetDirType 根目录），如 folder/video.mp4，folder/model.cab")]
        public string mainFileUrlInDirector = "";

        [Header("主文件所在根目录类型（StreamingAssets / 持久化目录等）")]
        public DirType targetDirType;

        [Header("主文件名（去扩展名）后所带的指定后缀 → 静态显示物体的映射")]
        public SuffixToStaticGameObjectPair[] suffixToGameObjectPairs;

        [Header("是否在 Start 时自动显示")]
        public bool startAtBeginning = false;

        /// <summary>
        /// Forward-slash full path of the main file, set by Show before ShowFiles reads it.
        /// </summary>
        private string mainFileFullPath;
        /// <summary>
        /// Outer sequence started by Show; set back to null once every pair has been processed.
        /// </summary>
        private Coroutine showCoroutine;
        /// <summary>
        /// Holds only the most recent LoadExtendSrcs run and is replaced on each pair, so stopping
        /// it halts just the load in progress.
        /// </summary>
        private Coroutine loadCoroutine;

        private void Start()
        {
            if (startAtBeginning)
                Show();
        }

        /// <summary>
        /// 先写入主文件相对路径，再载入主文件加后缀文件。
        /// </summary>
        /// <param name="_mainFileUrlInDirector">主文件相对于 targetDirType 根目录的路径，如 folder/video.mp4。</param>
        public void ShowByPath(string _mainFileUrlInDirector)
        {
            mainFileUrlInDirector = _mainFileUrlInDirector;
            Show();
        }

        /// <summary>
        /// 按 <see cref="suffixToGameObjectPairs"/> 依次加载各伴生文件。
        /// </summary>
        public void Show()
        {
            // Validation failures return before OnStartShow, so no start/end pair is reported and
            // a run already in progress keeps going.
            if (string.IsNullOrEmpty(mainFileUrlInDirector))
            {
                Debug.LogError("[DispFileGroupToStaticComponentsGroup] 未指定 mainFileUrlInDirector。");
                return;
            }

            if (suffixToGameObjectPairs == null || suffixToGameObjectPairs.Length == 0)
            {
                Debug.LogWarning("[DispFileGroupToStaticComponentsGroup] suffixToGameObjectPairs 为空，无需加载。");
                return;
            }

            // Backslashes become forward slashes, so every path built from this one, and each log
            // line, uses a single separator style.
            mainFileFullPath = GetSrcFullPath(mainFileUrlInDirector).Replace("\\", "/");
            Debug.Log("[DispFileGroupToStaticComponentsGroup] mainFileFullPath: " + mainFileFullPath);
            // Both coroutines are stopped before restarting, so a new call replaces a run still in
            // progress; the stopped run does not reach OnEndShow.
            if (showCoroutine != null)
                StopCoroutine(showCoroutine);
            if (loadCoroutine != null)
                StopCoroutine(loadCoroutine);

            OnStartShow();
            showCoroutine = StartCoroutine(ShowFiles());
        }

        /// <summary>
        /// 依次为每个伴生后缀计算完整路径并加载到对应物体上。
        /// </summary>
        IEnumerator ShowFiles()
        {
            // For a path such as root/folder/video.mp4 this gives root/folder. A bare file name
            // has no directory, gives an empty result, and the run ends below without calling
            // OnEndShow.
            string parentDir = Path.GetDirectoryName(mainFileFullPath);
            Debug.Log("[DispFileGroupToStaticComponentsGroup] parentDir: " + parentDir);
            if (string.IsNullOrEmpty(parentDir))
            {
                Debug.LogError("[DispFileGroupToStaticComponentsGroup] 无法解析主文件所在目录: " + mainFileFullPath);
                yield break;
            }

            string baseName = Path.GetFileNameWithoutExtension(mainFileFullPath);
            string mainFileName = Path.GetFileName(mainFileFullPath);

            for (int i = 0; i < suffixToGameObjectPairs.Length; i++)
            {
                SuffixToStaticGameObjectPair pair = suffixToGameObjectPairs[i];
                if (pair == null)
                    continue;

                GameObject targetGameObject = pair.targetGameObject;
                if (targetGameObject == null)
                {
                    Debug.LogError($"[DispFileGroupToStaticComponentsGroup] pairs[{i}] 未设置 targetGameObject（suffix={pair.suffixString}）。");
                    continue;
                }

                // The companion name is the extension-less base name plus the suffix. For example,
                // main file folder/video.mp4 with suffix _intro.txt gives folder/video_intro.txt.
                // An empty suffix loads the main file itself.
                string suffixFileName = string.IsNullOrEmpty(pair.suffixString)
                    ? mainFileName
                    : baseName + pair.suffixString;
                string suffixFileFullPath = Path.Combine(parentDir, suffixFileName).Replace("\\", "/");

                Debug.Log("[DispFileGroupToStaticComponentsGroup] load: " + suffixFileFullPath);

                // Captured by both callbacks below; the while loop after the call polls it, so
                // pairs load strictly one at a time.
                bool loadFinished = false;
                // Activated before loading so the object is live while LoadExtendSrcs works on it;
                // the error callback hides it again.
                targetGameObject.SetActive(true);
                loadCoroutine = StartCoroutine(GeneralUtility.LoadExtendSrcs(
                    suffixFileFullPath,
                    targetGameObject,
                    () =>
                    {
                        loadFinished = true;
                    },
                    (error) =>
                    {
                        loadFinished = true;
                        targetGameObject.SetActive(false);
                        Debug.LogError(error);
                    }));

                // Checked once per frame; success and error both set the flag, so either outcome
                // moves on to the next pair.
                while (!loadFinished)
                    yield return null;
            }

            // Cleared before OnEndShow, so a later Show or Reset finds no run to stop.
            showCoroutine = null;
            OnEndShow();
        }

        private string GetSrcFullPath(string filePath)
        {
            // MainSourcePath resolves against the main directory of the nearest WormholeSrc on
            // this object or a parent. With no such component, or an empty directory, it falls
            // through to GeneralUtility.GetTargetFilePath like every other DirType.
            if (targetDirType == DirType.MainSourcePath)
            {
                WormholeSrc src = GetComponentInParent<WormholeSrc>();
                if (src != null)
                {
                    string mainDirPath = src.GetMainDirPath();
                    if (!string.IsNullOrEmpty(mainDirPath))
                        return Path.Combine(mainDirPath, filePath).Replace("\\", "/");
                }
            }

            return GeneralUtility.GetTargetFilePath(targetDirType, filePath);
        }

        /// <summary>
        /// 停止载入并隐藏目标物体。
        /// </summary>
        public override void Reset()
        {
            // Both coroutines are stopped. Stopping only the load would leave ShowFiles polling a
            // flag that is never set.
            if (showCoroutine != null)
            {
                StopCoroutine(showCoroutine);
                showCoroutine = null;
            }
            if (loadCoroutine != null)
            {
                StopCoroutine(loadCoroutine);
                loadCoroutine = null;
            }

            // Every paired object is hidden, including ones that finished loading, whether or not
            // a run was active.
            if (suffixToGameObjectPairs != null)
            {
                foreach (SuffixToStaticGameObjectPair pair in suffixToGameObjectPairs)
                {
                    if (pair?.targetGameObject != null)
                        pair.targetGameObject.SetActive(false);
                }
            }

            base.Reset();
        }

        private void OnDestroy()
        {
            if (showCoroutine != null)
            {
                StopCoroutine(showCoroutine);
                showCoroutine = null;
            }
        }
    }

    /// <summary>
    /// 主文件名（去扩展名）后追加的后缀（如 <c>_intro.txt</c>）与应显示该文件内容的静态物体。
    /// </summary>
    [Serializable]
    public class SuffixToStaticGameObjectPair
    {
        [Header("伴生后缀，如 _intro.txt、_icon.png；为空表示加载主文件本身")]
        public string suffixString;

        [Header("用来显示对应文件内容的场景物体")]
        public GameObject targetGameObject;
    }
}
