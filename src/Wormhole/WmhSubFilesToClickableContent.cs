/*
 * Scans the first-level files of a folder resolved from a root directory type and a relative path,
 * filters them down to main files, and clones a template item under a container for each one in
 * case-insensitive name order. StartTransData checks the setup, resolves and lists the folder,
 * filters and sorts, clears earlier items and then starts CreateDynamicItems, whose handle is kept
 * in createItemsCoroutine so a rescan or destruction can stop it. Each clone is named after its
 * file, and each suffix pair loads either the item file or a companion file into a child of that
 * clone. When an item is clicked, TransFilePath rebuilds the file's relative path from that name
 * and passes it to a string event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;

namespace Wormhole
{
    /// <summary>
    /// 把虫洞枚举出来的文件当成数据，制造一批会点击的过渡目标
    /// </summary>
    public class WmhSubFilesToClickableContent : WormHoleBase
    {
        /// <summary>
        /// 父文件夹所在根目录类型
        /// </summary>
        [Header("父文件夹所在根目录类型（StreamingAssets / 持久化目录等）")]
        public DirType targetDirType;

        /// <summary>
        /// 父文件夹URL
        /// </summary>
        [Header("父文件夹相对路径（相对 targetDirType 根目录）。会扫描其下的一级文件")]
        public string parentFolderUrlInDirector = "";

        /// <summary>
        /// 父文件夹URL的真实路径
        /// </summary>
        private string parentFolderFullPath = "";

        /// <summary>
        /// Each entry adds one load per item; a non-empty suffix also marks any file whose name
        /// ends with it, ignoring case, as a companion that gets no item of its own.
        /// </summary>
        [Header("映射：suffix 为空=加载条目文件本身；非空=加载「去扩展名+suffix」伴生文件（如 _icon.png → video_icon.png）到条目内对应物体")]
        public SuffixToGameObjectPair[] suffixToGameObjectPairs;

        [Header("动态条目容器")]
        public Transform dynamicItemContainer;
        [Header("动态条目克隆源（建议放在容器下并隐藏）。点击事件请绑本脚本 TransFilePath(Transform)，参数为条目自身")]
        public Transform dynamicItemCloneSource;

        [Header("【方法参数须为 string】由 TransFilePath 驱动；参数是文件相对路径，如 parent/Item1.txt、parent/Item2.png")]
        public UnityEvent drivingEventByFilePathOfDynamicItem;

        [Header("是否在 Start 时自动扫描并生成条目")]
        public bool startAtBeginning;

        /// <summary>
        /// Handle of the running CreateDynamicItems; it is nulled when creation finishes, and
        /// stopped before items are cleared or when this component is destroyed, so a new scan does
        /// not run alongside an old one.
        /// </summary>
        private Coroutine createItemsCoroutine;

        /// <summary>
        /// 标记目标文件的文件名格式，星号代表任意字符
        /// 如：Item_*.txt / Index_*.png
        /// </summary>
        [Header("标记目标文件的文件名格式，星号代表任意字符，不指定则除伴生、系统、噪声文件外的所有文件，如：Item_*.txt、Index_*.png")]
        public string targetFileNameFormat = "";

        protected override void Start()
        {
            base.Start();
            // The scan runs on Start only when startAtBeginning is set; otherwise a caller must
            // invoke StartTransData or StartTransDataByParentFolderPath.
            if (startAtBeginning)
            {
                StartTransData();
            }
        }

        public void StartTransDataByParentFolderPath(string _parentFolderUrlInDirector)
        {
            // Replacing the stored relative path also changes what TransFilePath prefixes to item
            // names, so later clicks report paths under this new folder.
            parentFolderUrlInDirector = _parentFolderUrlInDirector;
            StartTransData();
        }

        public void StartTransData()
        {
            if (string.IsNullOrEmpty(parentFolderUrlInDirector))
            {
                Debug.LogError("[WmhSubFilesToClickableContent] 未指定 parentFolderUrlInDirector。");
                return;
            }

            if (dynamicItemContainer == null || dynamicItemCloneSource == null)
            {
                Debug.LogError("[WmhSubFilesToClickableContent] 未指定 dynamicItemContainer 或 dynamicItemCloneSource。");
                return;
            }

            // Kept in a field because CreateDynamicItems builds every item and companion file path
            // from it.
            parentFolderFullPath = GetSrcFullPath(parentFolderUrlInDirector);
            Debug.Log("[WmhSubFilesToClickableContent] parentFolderFullPath: " + parentFolderFullPath);

            if (!Directory.Exists(parentFolderFullPath))
            {
                Debug.LogError("[WmhSubFilesToClickableContent] 父文件夹不存在: " + parentFolderFullPath);
                return;
            }

            string[] allFiles;
            try
            {
                // Only files directly in the folder are listed, not those in subfolders; an
                // exception such as denied access is logged and ends the scan with existing items
                // left in place.
                allFiles = Directory.GetFiles(parentFolderFullPath);
            }
            catch (Exception ex)
            {
                Debug.LogError("[WmhSubFilesToClickableContent] 读取文件列表失败: " + ex.Message);
                return;
            }

            List<string> mainFiles = FilterMainFilePaths(allFiles);
            // All paths share the same folder prefix, so this orders items by file name ignoring
            // case, character by character; e.g. item10.txt comes before Item2.txt because '1'
            // sorts before '2'.
            mainFiles.Sort(StringComparer.OrdinalIgnoreCase);

            if (mainFiles.Count == 0)
            {
                Debug.LogWarning("[WmhSubFilesToClickableContent] 未找到可用于生成条目的文件: " + parentFolderFullPath);
                // An empty result still removes items from an earlier scan so stale entries are
                // not left on screen.
                ClearDynamicItems();
                return;
            }

            // Clearing also stops a creation run still in progress, so it cannot keep adding items
            // from the old list.
            ClearDynamicItems();
            createItemsCoroutine = StartCoroutine(CreateDynamicItems(mainFiles));
        }

        /// <summary>
        /// 过滤掉元文件、系统文件与伴生文件，剩下的即为需要生成条目的主文件
        /// 另外：targetFileNameFormat 只作用于文件名；未设置时，除伴生、系统、噪声文件外的所有文件都会生成条目
        /// </summary>
        private List<string> FilterMainFilePaths(string[] allFilePaths)
        {
            List<string> result = new List<string>();
            if (allFilePaths == null) return result;

            Regex formatPattern = null;
            // Regex.Escape turns each asterisk into \*, which is then replaced by .*, so
            // Item_*.txt becomes ^Item_.*\.txt$ and matches Item_01.txt but not item_01.txt, since
            // this match is case-sensitive.
            if (!string.IsNullOrEmpty(targetFileNameFormat))
            {
                try
                {
                    // 星号代表任意字符，其余字符按字面匹配整个文件名
                    formatPattern = new Regex("^" + Regex.Escape(targetFileNameFormat).Replace("\\*", ".*") + "$");
                }
                catch (ArgumentException ex)
                {
                    // If building the pattern throws, formatPattern stays null, so the name filter
                    // is skipped and only the remaining checks apply.
                    Debug.LogError("[WmhSubFilesToClickableContent] targetFileNameFormat 不是合法正则: " + targetFileNameFormat + " / " + ex.Message);
                }
            }

            foreach (string path in allFilePaths)
            {
                if (string.IsNullOrEmpty(path)) continue;
                string fileName = Path.GetFileName(path);
                if (string.IsNullOrEmpty(fileName)) continue;

                // Matching the format does not exempt a file from the later checks, so a companion
                // file that fits the pattern is still excluded.
                if (formatPattern != null && !formatPattern.IsMatch(fileName)) continue;
                if (fileName.EndsWith(".meta", StringComparison.OrdinalIgnoreCase)) continue;
                if (fileName.Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase)) continue;
                if (fileName.Equals(".DS_Store", StringComparison.OrdinalIgnoreCase)) continue;
                if (IsCompanionFileName(fileName)) continue;
                result.Add(path);
            }
            return result;
        }

        /// <summary>
        /// Returns true when the name ends with any non-empty suffix, ignoring case; e.g. with
        /// suffix _icon.png, Video_ICON.PNG counts as a companion. Pairs that are null or have an
        /// empty suffix never mark a file, and with no pairs every file passes.
        /// </summary>
        private bool IsCompanionFileName(string fileName)
        {
            if (suffixToGameObjectPairs == null) return false;
            foreach (SuffixToGameObjectPair pair in suffixToGameObjectPairs)
            {
                if (pair == null || string.IsNullOrEmpty(pair.suffixString)) continue;
                if (fileName.EndsWith(pair.suffixString, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        private void ClearDynamicItems()
        {
            if (createItemsCoroutine != null) StopCoroutine(createItemsCoroutine);
            if (dynamicItemContainer == null) return;
            // Walks children from last to first and skips the clone source, so the template
            // survives and can be instantiated by the next scan.
            for (int i = dynamicItemContainer.childCount - 1; i >= 0; i--)
            {
                Transform child = dynamicItemContainer.GetChild(i);
                if (child == dynamicItemCloneSource) continue;
                Destroy(child.gameObject);
            }
        }

        private IEnumerator CreateDynamicItems(List<string> subFilePaths)
        {
            // pairCount includes null pairs, because the wait below needs each of them counted as
            // finished at once.
            int pairCount = suffixToGameObjectPairs != null ? suffixToGameObjectPairs.Length : 0;
            foreach (string subFilePath in subFilePaths)
            {
                if (string.IsNullOrEmpty(subFilePath)) continue;

                string itemFileName = Path.GetFileName(subFilePath);
                if (string.IsNullOrEmpty(itemFileName)) continue;

                // The clone is activated because the template may be hidden, and named after the
                // file so TransFilePath can recover the file later from the clicked item.
                Transform itemTransform = Instantiate(dynamicItemCloneSource, dynamicItemContainer);
                itemTransform.gameObject.SetActive(true);
                itemTransform.name = itemFileName;

                // With no pairs there is nothing to load, so items are simply created one per
                // frame.
                if (pairCount == 0)
                {
                    yield return null;
                    continue;
                }

                // Only the last extension is removed, e.g. clip.v2.mp4 gives clip.v2, so with
                // suffix _icon.png the companion is clip.v2_icon.png in the same folder.
                string fileNameWithoutExt = Path.GetFileNameWithoutExtension(subFilePath);
                // Counts pairs that are done: null pairs, pairs whose target object is missing,
                // and loads that reported success or error each add one.
                int itemLoadedCount = 0;
                foreach (SuffixToGameObjectPair pair in suffixToGameObjectPairs)
                {
                    if (pair == null)
                    {
                        itemLoadedCount++;
                        continue;
                    }

                    // 空后缀：显示条目文件本身；非空：去扩展名 + 后缀，如 video( _icon.png = 无扩展名 video + _icon + .png )
                    string extendSrcsFileName = string.IsNullOrEmpty(pair.suffixString)
                        ? itemFileName
                        : fileNameWithoutExt + pair.suffixString;
                    // Backslashes become forward slashes so the URL uses a single separator style.
                    string uiUrl = Path.Combine(parentFolderFullPath, extendSrcsFileName).Replace("\\", "/");

                    Transform targetTransform = itemTransform;
                    if (!string.IsNullOrEmpty(pair.targetObjectPathInTargetItemTransform))
                    {
                        // Transform.Find treats the text as a child path relative to the clone,
                        // such as Panel/Icon, and returns null when nothing matches.
                        targetTransform = itemTransform.Find(pair.targetObjectPathInTargetItemTransform);
                    }

                    if (targetTransform == null)
                    {
                        Debug.LogError("[WmhSubFilesToClickableContent] 条目内未找到显示物体: " + pair.targetObjectPathInTargetItemTransform);
                        itemLoadedCount++;
                        continue;
                    }

                    GameObject loadTarget = targetTransform.gameObject;
                    // The target is activated before loading, in case it is hidden in the
                    // template.
                    loadTarget.SetActive(true);

                    // Each load runs as its own coroutine, so all pairs of one item load in
                    // parallel; both callbacks only advance the counter, and the error one also
                    // logs.
                    StartCoroutine(GeneralUtility.LoadExtendSrcs(
                        uiUrl,
                        loadTarget,
                        () => { itemLoadedCount++; },
                        (error) => { itemLoadedCount++; Debug.LogError(error); }));
                }

                // Waits until every pair of this item has reported before the next item is cloned,
                // so items appear one at a time in sorted order.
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
        public void TransFilePath(Transform itemTransform)
        {
            if (itemTransform == null) return;
            // Joins the stored relative folder and the clicked item's name with one slash after
            // trimming trailing separators; e.g. parent/ and Item1.txt give parent/Item1.txt.
            // Renaming an item changes the path it reports.
            string itemRelativePath = string.IsNullOrEmpty(parentFolderUrlInDirector)
                ? itemTransform.name
                : parentFolderUrlInDirector.TrimEnd('/', '\\') + "/" + itemTransform.name;
            Debug.Log("[WmhSubFilesToClickableContent] TransFilePath: " + itemRelativePath);
            if (drivingEventByFilePathOfDynamicItem != null)
            {
                DriveEventWithString(drivingEventByFilePathOfDynamicItem, itemRelativePath, out transferring);
            }
        }

        private string GetSrcFullPath(string filePath)
        {
            // For MainSourcePath the folder is resolved under the main directory of the nearest
            // WormholeSrc on this object or a parent; with no such component, or an empty main
            // directory, GeneralUtility resolves the path instead.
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
            // Stops item creation so no more clones are made once this component is gone.
            if (createItemsCoroutine != null)
            {
                StopCoroutine(createItemsCoroutine);
                createItemsCoroutine = null;
            }
        }
    }

    /// <summary>
    /// Serializable so arrays of it can be edited in the Inspector of both clickable-content
    /// components.
    /// </summary>
    [Serializable]
    public class SuffixToGameObjectPair
    {
        [Header("伴生后缀，如 _intro.txt、_icon.png。文件夹虫洞：空=跳过；文件虫洞：空=加载条目文件本身")]
        public string suffixString;

        [Header("条目克隆体内用于显示该资源的子物体相对路径；为空则用条目根物体")]
        public string targetObjectPathInTargetItemTransform;
    }
}
