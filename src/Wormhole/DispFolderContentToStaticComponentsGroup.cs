/*
 * Loads named files from one folder into their assigned scene objects, one file at a time. Show
 * checks the configuration, builds the folder path, stops any earlier run and starts ShowFiles.
 * The path comes from the parent WormholeSrc's main directory for MainSourcePath, otherwise from
 * GeneralUtility.GetTargetFilePath. ShowFiles activates each target, passes it with its file path
 * to GeneralUtility.LoadExtendSrcs, and waits for the success or error callback before moving on.
 * Reset stops both coroutines and hides every mapped object.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;

namespace Wormhole
{
    [Serializable]
    public class FileNameToGameObjectPair
    {
        [Header("相对 folderUrlInDirector 的文件名，如 intro.txt、cover.png")]
        public string fileName;

        [Header("用来显示该文件内容的场景物体")]
        public GameObject targetGameObject;
    }

    public class DispFolderContentToStaticComponentsGroup : DisplayBase
    {
        [Header("文件夹相对路径（相对 targetDirType 根目录），如 content/gallery")]
        public string folderUrlInDirector = "";

        [Header("文件夹所在根目录类型（StreamingAssets / 持久化目录等）")]
        public DirType targetDirType;

        [Header("文件夹内文件名 → 静态显示物体的映射")]
        public FileNameToGameObjectPair[] fileNameToGameObjectPairs;

        [Header("是否在 Start 时自动显示")]
        public bool startAtBeginning;

        /// <summary>
        /// Written by Show and read by ShowFiles. A new Show overwrites it only after stopping the
        /// earlier coroutine, so a running loop never sees a path change mid-way.
        /// </summary>
        private string folderFullPath;
        private Coroutine showCoroutine;
        /// <summary>
        /// Holds only the latest load so Show and Reset can stop it along with the loop.
        /// </summary>
        private Coroutine loadCoroutine;

        private void Start()
        {
            if (startAtBeginning)
                Show();
        }

        public void ShowByPath(string _folderUrlInDirector)
        {
            folderUrlInDirector = _folderUrlInDirector;
            Show();
        }

        public void Show()
        {
            // These returns come before OnStartShow, so neither start nor end is signalled on bad
            // configuration.
            if (string.IsNullOrEmpty(folderUrlInDirector))
            {
                Debug.LogError("[DispFolderContentToStaticComponentsGroup] 未指定 folderUrlInDirector。");
                return;
            }

            if (fileNameToGameObjectPairs == null || fileNameToGameObjectPairs.Length == 0)
            {
                Debug.LogWarning("[DispFolderContentToStaticComponentsGroup] fileNameToGameObjectPairs 为空，无需加载。");
                return;
            }

            // Backslashes are normalised to forward slashes before the existence check and before
            // file paths are built from it.
            folderFullPath = GetSrcFullPath(folderUrlInDirector).Replace("\\", "/");
            Debug.Log($"[DispFolderContentToStaticComponentsGroup] folderFullPath: {folderFullPath}");

            if (!Directory.Exists(folderFullPath))
            {
                Debug.LogError($"[DispFolderContentToStaticComponentsGroup] 文件夹不存在: {folderFullPath}");
                return;
            }

            // A stopped earlier run never reaches its own OnEndShow; only the new run will signal
            // end.
            if (showCoroutine != null)
                StopCoroutine(showCoroutine);
            if (loadCoroutine != null)
                StopCoroutine(loadCoroutine);

            OnStartShow();
            showCoroutine = StartCoroutine(ShowFiles());
        }

        private IEnumerator ShowFiles()
        {
            for (int i = 0; i < fileNameToGameObjectPairs.Length; i++)
            {
                FileNameToGameObjectPair pair = fileNameToGameObjectPairs[i];
                // Null entries are skipped silently, while empty names and missing targets are
                // logged and skipped, and the loop carries on.
                if (pair == null) continue;

                if (string.IsNullOrEmpty(pair.fileName))
                {
                    Debug.LogError($"[DispFolderContentToStaticComponentsGroup] pairs[{i}] 的 fileName 为空。");
                    continue;
                }

                GameObject targetGo = pair.targetGameObject;
                if (targetGo == null)
                {
                    Debug.LogError($"[DispFolderContentToStaticComponentsGroup] pairs[{i}] 未设置 targetGameObject（fileName={pair.fileName}）。");
                    continue;
                }

                string srcPath = Path.Combine(folderFullPath, pair.fileName).Replace("\\", "/");
                Debug.Log($"[DispFolderContentToStaticComponentsGroup] load: {srcPath}");

                // Both callbacks set this captured flag; the loop yields one frame at a time until
                // either does. If neither is called, this entry waits until the coroutine is
                // stopped.
                bool loadFinished = false;
                // Activated before loading; the error callback deactivates it again, so only
                // targets that loaded stay visible.
                targetGo.SetActive(true);
                loadCoroutine = StartCoroutine(GeneralUtility.LoadExtendSrcs(
                    srcPath,
                    targetGo,
                    () => loadFinished = true,
                    (string error) =>
                    {
                        loadFinished = true;
                        targetGo.SetActive(false);
                        Debug.LogError(error);
                    }));

                while (!loadFinished)
                    yield return null;
            }

            // Cleared before signalling end so Reset and OnDestroy do not stop a coroutine that
            // has already finished.
            showCoroutine = null;
            OnEndShow();
        }

        private string GetSrcFullPath(string filePath)
        {
            // Without a parent WormholeSrc or with an empty main directory, this falls through to
            // GeneralUtility like the other directory types.
            if (targetDirType == DirType.MainSourcePath)
            {
                WormholeSrc src = GetComponentInParent<WormholeSrc>();
                if (src != null)
                {
                    string mainDir = src.GetMainDirPath();
                    if (!string.IsNullOrEmpty(mainDir))
                        return Path.Combine(mainDir, filePath).Replace("\\", "/");
                }
            }
            return GeneralUtility.GetTargetFilePath(targetDirType, filePath);
        }

        /// <summary>
        /// Hides every mapped object, including ones a stopped run never reached, then runs the
        /// base Reset last.
        /// </summary>
        public override void Reset()
        {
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

            if (fileNameToGameObjectPairs != null)
            {
                foreach (var pair in fileNameToGameObjectPairs)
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
}
