/*
 * Lists the first-level subfolders of a folder resolved from a root directory type and a relative
 * path, and clones a template item under a container for each one in case-insensitive name order.
 * StartTransData checks the setup, lists and sorts the folders, clears earlier items and starts
 * CreateDynamicItems, tracked in createItemsCoroutine so a rescan or destruction can stop it. Each
 * clone is named after its folder, and each suffix pair loads a file named folder name plus
 * suffix, found beside the folder, into a child of the clone. Clicking an item calls
 * TransFolderPath, which rebuilds the folder's relative path and passes it to a string event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Events;

namespace Wormhole
{
    /// <summary>
    /// 读取某不模糊的父文件夹下的所有子文件夹，制造一批点击了它就解释得到更详细的文件信息过渡使用的目标UI
    /// </summary>
    public class WmhSubFoldersToClickableContent : WormHoleBase
    {
        /// <summary>
        /// 父文件夹所在根目录类型
        /// </summary>
        [Header("父文件夹所在根目录类型（StreamingAssets / 持久化目录等）")]
        public DirType targetDirType;

        /// <summary>
        /// 父文件夹URL
        /// </summary>
        [Header("父文件夹相对路径（相对 targetDirType 根目录）。会扫描其下的一级子文件夹")]
        public string parentFolderUrlInDirector = "";

        /// <summary>
        /// 父文件夹URL的真实路径
        /// </summary>
        private string parentFolderFullPath = "";


        /// <summary>
        /// 每个子文件夹名后需要添加的后缀与对应的要显示内容的物体的映射
        /// </summary>
        [Header("子文件夹名的指定后缀 → 条目内显示物体的映射")]
        public SuffixToGameObjectPair[] suffixToGameObjectPairs;

        [Header("动态条目容器")]
        public Transform dynamicItemContainer;
        [Header("动态条目克隆源（建议放在容器下并隐藏）。点击事件请绑本脚本 TransFolderPath(Transform)，参数为条目自身")]
        public Transform dynamicItemCloneSource;

        [Header("【方法参数须为string值】由 TransFolderPath 驱动；参数是子文件夹相对路径，如 parent/子文件夹名")]
        public UnityEvent drivingEventByFolderPathOfDynamicItem;

        [Header("是否在 Start 时自动扫描并生成条目")]
        public bool startAtBeginning;

        /// <summary>
        /// Set when creation starts, nulled when it completes, and stopped by ClearDynamicItems and
        /// OnDestroy.
        /// </summary>
        private Coroutine createItemsCoroutine;

        /// <summary>
        /// 初始化
        /// </summary>
        protected override void Start()
        {
            base.Start();
            // Scanning on Start is optional; without it, StartTransData or
            // StartTransDataByParentFolderPath must be called.
            if (startAtBeginning)
            {
                StartTransData();
            }
        }

        /// <summary>
        /// 从外部作为入口开始解析并驱动
        /// </summary>
        /// <param name="_parentFolderUrlInDirector">从根目录得到的相对小路径</param>
        public void StartTransDataByParentFolderPath(string _parentFolderUrlInDirector)
        {
            // The stored path is also what TransFolderPath prefixes to item names, so clicks after
            // this call report paths under the new folder.
            parentFolderUrlInDirector = _parentFolderUrlInDirector;
            StartTransData();
        }

        /// <summary>
        /// 开始解析并驱动事件
        /// </summary>
        public void StartTransData()
        {
            if (string.IsNullOrEmpty(parentFolderUrlInDirector))
            {
                Debug.LogError("[WmhSubFoldersToClickableContent] 未指定 parentFolderUrlInDirector。");
                return;
            }

            if (dynamicItemContainer == null || dynamicItemCloneSource == null)
            {
                Debug.LogError("[WmhSubFoldersToClickableContent] 未指定 dynamicItemContainer 或 dynamicItemCloneSource。");
                return;
            }

            // Kept in a field because CreateDynamicItems resolves every companion file relative to
            // it.
            parentFolderFullPath = GetSrcFullPath(parentFolderUrlInDirector);
            Debug.Log("[WmhSubFoldersToClickableContent] parentFolderFullPath: " + parentFolderFullPath);

            if (!Directory.Exists(parentFolderFullPath))
            {
                Debug.LogError("[WmhSubFoldersToClickableContent] 父文件夹不存在: " + parentFolderFullPath);
                return;
            }

            string[] subFolderPaths;
            try
            {
                // Only direct subfolders are returned; a listing exception is logged and leaves
                // existing items untouched.
                subFolderPaths = Directory.GetDirectories(parentFolderFullPath);
            }
            catch (Exception ex)
            {
                Debug.LogError("[WmhSubFoldersToClickableContent] 读取子文件夹失败: " + ex.Message);
                return;
            }

            if (subFolderPaths == null)
            {
                Debug.LogWarning("[WmhSubFoldersToClickableContent] 子文件夹列表为 null: " + parentFolderFullPath);
                // A null list still clears items from the previous scan.
                ClearDynamicItems();
                return;
            }

            // All paths share the parent prefix, so sorting full paths orders items by folder
            // name, ignoring case.
            Array.Sort(subFolderPaths, StringComparer.OrdinalIgnoreCase);

            if (subFolderPaths.Length == 0)
            {
                Debug.LogWarning("[WmhSubFoldersToClickableContent] 未找到子文件夹: " + parentFolderFullPath);
                ClearDynamicItems();
                return;
            }

            // Clearing also stops an unfinished creation run, so the old list cannot keep adding
            // items.
            ClearDynamicItems();
            createItemsCoroutine = StartCoroutine(CreateDynamicItems(subFolderPaths));
        }

        private void ClearDynamicItems()
        {
            if (createItemsCoroutine != null) StopCoroutine(createItemsCoroutine);
            if (dynamicItemContainer == null) return;
            // Walks backward and keeps the clone source, which serves as the template for later
            // scans.
            for (int i = dynamicItemContainer.childCount - 1; i >= 0; i--)
            {
                Transform child = dynamicItemContainer.GetChild(i);
                if (child == dynamicItemCloneSource) continue;
                Destroy(child.gameObject);
            }
        }

        private IEnumerator CreateDynamicItems(string[] subFolderPaths)
        {
            // Counts every slot, including the ones skipped below, because each skipped slot adds
            // one to itemLoadedCount.
            int pairCount = suffixToGameObjectPairs != null ? suffixToGameObjectPairs.Length : 0;
            foreach (string subFolderPath in subFolderPaths)
            {
                if (string.IsNullOrEmpty(subFolderPath)) continue;

                string folderName = Path.GetFileName(subFolderPath);
                if (string.IsNullOrEmpty(folderName)) continue;

                // Activated since the template may be hidden; named after the folder so
                // TransFolderPath can rebuild its path.
                Transform itemTransform = Instantiate(dynamicItemCloneSource, dynamicItemContainer);
                itemTransform.gameObject.SetActive(true);
                itemTransform.name = folderName;

                // No pairs means nothing to load, so items are then created one per frame.
                if (pairCount == 0)
                {
                    yield return null;
                    continue;
                }

                int itemLoadedCount = 0;
                foreach (SuffixToGameObjectPair pair in suffixToGameObjectPairs)
                {
                    // Unlike the file-based variant, an empty suffix is skipped here, because a
                    // folder has no single file of its own to load.
                    if (pair == null || string.IsNullOrEmpty(pair.suffixString))
                    {
                        itemLoadedCount++;
                        continue;
                    }

                    // Companion files sit beside the subfolder, not inside it: folder Cat with
                    // suffix _icon.png loads parent/Cat_icon.png.
                    string extendSrcsFileName = folderName + pair.suffixString;
                    string uiUrl = Path.Combine(parentFolderFullPath, extendSrcsFileName).Replace("\\", "/");

                    Transform targetTransform = itemTransform;
                    if (!string.IsNullOrEmpty(pair.targetObjectPathInTargetItemTransform))
                    {
                        // Find takes a child path relative to the clone, such as Panel/Icon; a
                        // null result is logged below and counted as done.
                        targetTransform = itemTransform.Find(pair.targetObjectPathInTargetItemTransform);
                    }

                    if (targetTransform == null)
                    {
                        Debug.LogError("[WmhSubFoldersToClickableContent] 条目内未找到显示物体: " + pair.targetObjectPathInTargetItemTransform);
                        itemLoadedCount++;
                        continue;
                    }

                    GameObject loadTarget = targetTransform.gameObject;
                    loadTarget.SetActive(true);

                    // Loads run in parallel as separate coroutines; either callback marks the slot
                    // as done.
                    StartCoroutine(GeneralUtility.LoadExtendSrcs(
                        uiUrl,
                        loadTarget,
                        () => { itemLoadedCount++; },
                        (error) => { itemLoadedCount++; Debug.LogError(error); }));
                }

                // Holds back the next clone until every slot of this item has reported, keeping
                // creation one item at a time in order.
                while (itemLoadedCount < pairCount)
                {
                    yield return null;
                }
            }
            createItemsCoroutine = null;
        }

        /// <summary>
        /// 动态条目的点击事件回调，参数为条目自身的 Transform
        /// </summary>
        public void TransFolderPath(Transform itemTransform)
        {
            // Joins the stored relative folder and the item's name with one slash after trimming
            // trailing separators; e.g. root/ and Cat give root/Cat.
            if (itemTransform == null) return;
            string itemRelativePath = string.IsNullOrEmpty(parentFolderUrlInDirector)
                ? itemTransform.name
                : parentFolderUrlInDirector.TrimEnd('/', '\\') + "/" + itemTransform.name;
            Debug.Log("[WmhSubFoldersToClickableContent] TransFolderPath: " + itemRelativePath);
            if (drivingEventByFolderPathOfDynamicItem != null)
            {
                DriveEventWithString(drivingEventByFolderPathOfDynamicItem, itemRelativePath, out transferring);
            }
        }

        /// <summary>
        /// 得到要搜索的目标文件的真实全路径
        /// </summary>
        /// <param name="filePath">文件的URL</param>
        /// <returns>文件真实路径</returns>
        private string GetSrcFullPath(string filePath)
        {
            // MainSourcePath resolves under the nearest WormholeSrc on this object or a parent;
            // without one, or when its main directory is empty, GeneralUtility resolves the path.
            if (targetDirType == DirType.MainSourcePath)
            {
                WormholeSrc rootMapper = GetComponentInParent<WormholeSrc>();
                if (rootMapper != null)
                {
                    string mainDir = rootMapper.GetMainDirPath();
                    if (!string.IsNullOrEmpty(mainDir))
                    {
                        return Path.Combine(mainDir, filePath).Replace("\\", "/");
                    }
                }
            }
            return GeneralUtility.GetTargetFilePath(targetDirType, filePath);
        }

        private void OnDestroy()
        {
            // Stops creation so no more clones are made once this component is destroyed.
            if (createItemsCoroutine != null)
            {
                StopCoroutine(createItemsCoroutine);
                createItemsCoroutine = null;
            }
        }
    }
}
