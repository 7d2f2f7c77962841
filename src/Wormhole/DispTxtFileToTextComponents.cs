/*
 * Splits text into lines and writes them, one per component, into arrays of TMP_Text, UI.Text and
 * TextMesh. The text comes either from an assigned TextAsset, read at once, or from a file path
 * resolved from a root type and a relative path, loaded in a coroutine. Every Show path brackets
 * its work with OnStartShow and OnEndShow. The file path calls OnEndShow only when the coroutine
 * finishes and holds lockIn while loading, so Show and ShowFile refuse to start a second load
 * meanwhile. The same line-to-component rule, from the front or from the back, is applied to each
 * of the three arrays on its own.
 */
using System.Collections;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Wormhole
{
    public class DispTxtFileToTextComponents : DisplayBase
    {
        [Header("静态 TextAsset；有值则优先使用，并忽略下方动态路径")]
        public TextAsset txtAsset;

        [Header("相对 path，如 WormholeOut/XXX/YYY.txt（仅 txtAsset 为空时有效）")]
        public string pathInDir = "";

        [Header("动态加载时的路径根类型（仅 txtAsset 为空时有效）")]
        public DirType dirType;

        [Header("勾选：从首行→首组件向后对应；不勾选：从末行→末组件向前对应")]
        public bool headIsPriority = true;

        [Header("勾选则在 Start 时自动 Show 一次")]
        public bool startAtBeginning = false;

        [Header("TMP_Text 数组；不用则留空")]
        public TMP_Text[] targetTMPTexts;

        [Header("UI.Text 数组；不用则留空")]
        public Text[] targetUITexts;

        [Header("TextMesh 数组；不用则留空")]
        public TextMesh[] targetTextMeshs;

        /// <summary>
        /// Recomputed by ResolveFilePath before each file load. An empty value stops Show from
        /// starting the coroutine.
        /// </summary>
        internal string targetFileFullPath = "";
        string[] sourceStrings;

        /// <summary>
        /// Setting the path resolves the full path at once, which ShowFile relies on before
        /// checking it.
        /// </summary>
        public string PathInDir
        {
            get { return pathInDir; }
            set
            {
                pathInDir = value;
                ResolveFilePath();
            }
        }

        /// <summary>
        /// The path is resolved only when no TextAsset is set; otherwise Show never reads it.
        /// </summary>
        void Start()
        {
            if (txtAsset == null)
            {
                ResolveFilePath();
            }
            if (startAtBeginning)
            {
                Show();
            }
        }

        /// <summary>
        /// For MainSourcePath, the directory comes from the nearest WormholeSrc in the parents. If
        /// there is none, or it returns an empty directory, resolution falls through to
        /// GeneralUtility with the same root type.
        /// </summary>
        void ResolveFilePath()
        {
            if (dirType == DirType.MainSourcePath)
            {
                WormholeSrc src = GetComponentInParent<WormholeSrc>();
                if (src != null)
                {
                    string mainDirPath = src.GetMainDirPath();
                    if (!string.IsNullOrEmpty(mainDirPath))
                    {
                        // A null relative path becomes empty, so the result is the main directory
                        // itself. Path.Combine also returns pathInDir unchanged when it is already
                        // rooted.
                        targetFileFullPath = Path.Combine(mainDirPath, pathInDir ?? string.Empty);
                        return;
                    }
                }
            }

            targetFileFullPath = GeneralUtility.GetTargetFilePath(dirType, pathInDir);
        }

        /// <summary>
        /// 从文本资源读取并按行填充组件。
        /// </summary>
        public void Show()
        {
            // A rejected call returns before OnStartShow, so its start and end events never fire.
            if (lockIn)
            {
                Debug.LogWarning(name + " 的 DispTxtFileToTextComponents 正在加载中，请稍后再试", this);
                return;
            }

            OnStartShow();

            // The TextAsset branch runs synchronously and ignores pathInDir and dirType.
            if (txtAsset != null)
            {
                ApplyLines(txtAsset.text);
                OnEndShow();
                return;
            }

            ResolveFilePath();
            if (string.IsNullOrEmpty(targetFileFullPath))
            {
                Debug.LogWarning(name + " 的 DispTxtFileToTextComponents 动态路径为空", this);
                OnEndShow();
                return;
            }

            StartCoroutine(LoadAndApply(true));
        }

        /// <summary>
        /// 运行时重新构造文件路径，再从该文件加载（非 TextAsset 时有效）。
        /// </summary>
        public void ShowFile(string relativePath)
        {
            if (lockIn)
            {
                Debug.LogWarning(name + " 的 DispTxtFileToTextComponents 正在加载中，请稍后再试", this);
                return;
            }

            // ShowFile never checks txtAsset; it always loads from the newly resolved file.
            PathInDir = relativePath;
            OnStartShow();

            if (string.IsNullOrEmpty(targetFileFullPath))
            {
                Debug.LogWarning(name + " 的 DispTxtFileToTextComponents.ShowFile 路径无效", this);
                OnEndShow();
                return;
            }

            StartCoroutine(LoadAndApply(true));
        }

        /// <summary>
        /// Sets lockIn for the whole load. The finally block clears it and raises OnEndShow even
        /// when ApplyLines throws.
        /// </summary>
        IEnumerator LoadAndApply(bool invokeEndEvent)
        {
            lockIn = true;
            string content = null;
            string error = null;
            try
            {
                // The callbacks only record the result; the outcome is decided after the load
                // finishes, with null content meaning failure.
                yield return GeneralUtility.LoadText(
                    targetFileFullPath,
                    text => { content = text; },
                    err => { error = err; });

                if (content != null)
                {
                    ApplyLines(content);
                }
                else
                {
                    Debug.LogWarning(name + " 加载文本失败: " + targetFileFullPath + " — " + error, this);
                }
            }
            finally
            {
                lockIn = false;
                if (invokeEndEvent)
                {
                    OnEndShow();
                }
            }
        }

        void ApplyLines(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                Debug.LogWarning(name + " 的 DispTxtFileToTextComponents 文本内容为空", this);
                return;
            }

            if (!HasAnyTextTarget())
            {
                Debug.LogWarning(name + " 的 DispTxtFileToTextComponents 没有配置任何文本组件", this);
                return;
            }

            // Line endings are unified before splitting, and one trailing newline is dropped so a
            // file ending in a newline adds no empty last line. For example, "a\r\nb\r\n" gives
            // ["a", "b"], but "a\n\n" still gives ["a", ""].
            string normalized = value.Replace("\r\n", "\n").Replace("\r", "\n");
            if (normalized.EndsWith("\n"))
            {
                normalized = normalized.Substring(0, normalized.Length - 1);
            }
            sourceStrings = normalized.Split('\n');

            // Each array is filled from the first (or last) line on its own, so parallel arrays
            // receive the same lines.
            FillTMP(targetTMPTexts, sourceStrings);
            FillUIText(targetUITexts, sourceStrings);
            FillTextMesh(targetTextMeshs, sourceStrings);
        }

        bool HasAnyTextTarget()
        {
            if ((targetTMPTexts != null && targetTMPTexts.Length > 0) ||
                (targetUITexts != null && targetUITexts.Length > 0) ||
                (targetTextMeshs != null && targetTextMeshs.Length > 0))
            {
                return true;
            }
            return false;
        }

        void FillTMP(TMP_Text[] targets, string[] lines)
        {
            if (targets == null || targets.Length == 0)
            {
                return;
            }

            if (headIsPriority)
            {
                int targetIndex = 0;
                int lineIndex = 0;
                while (targetIndex < targets.Length && lineIndex < lines.Length)
                {
                    // A null slot still uses up its line, so later lines stay at their positional
                    // pairing instead of shifting.
                    if (targets[targetIndex] != null)
                    {
                        targets[targetIndex].text = lines[lineIndex];
                    }
                    targetIndex++;
                    lineIndex++;
                }
            }
            else
            {
                int targetIndex = targets.Length - 1;
                int lineIndex = lines.Length - 1;
                while (targetIndex >= 0 && lineIndex >= 0)
                {
                    if (targets[targetIndex] != null)
                    {
                        targets[targetIndex].text = lines[lineIndex];
                    }
                    targetIndex--;
                    lineIndex--;
                }
            }
        }

        /// <summary>
        /// Same pairing rules as FillTMP, applied to UI.Text components.
        /// </summary>
        void FillUIText(Text[] targets, string[] lines)
        {
            if (targets == null || targets.Length == 0)
            {
                return;
            }

            if (headIsPriority)
            {
                int targetIndex = 0;
                int lineIndex = 0;
                while (targetIndex < targets.Length && lineIndex < lines.Length)
                {
                    if (targets[targetIndex] != null)
                    {
                        targets[targetIndex].text = lines[lineIndex];
                    }
                    targetIndex++;
                    lineIndex++;
                }
            }
            else
            {
                int targetIndex = targets.Length - 1;
                int lineIndex = lines.Length - 1;
                while (targetIndex >= 0 && lineIndex >= 0)
                {
                    if (targets[targetIndex] != null)
                    {
                        targets[targetIndex].text = lines[lineIndex];
                    }
                    targetIndex--;
                    lineIndex--;
                }
            }
        }

        /// <summary>
        /// Same pairing rules as FillTMP, applied to TextMesh components.
        /// </summary>
        void FillTextMesh(TextMesh[] targets, string[] lines)
        {
            if (targets == null || targets.Length == 0)
            {
                return;
            }

            if (headIsPriority)
            {
                int targetIndex = 0;
                int lineIndex = 0;
                while (targetIndex < targets.Length && lineIndex < lines.Length)
                {
                    if (targets[targetIndex] != null)
                    {
                        targets[targetIndex].text = lines[lineIndex];
                    }
                    targetIndex++;
                    lineIndex++;
                }
            }
            else
            {
                int targetIndex = targets.Length - 1;
                int lineIndex = lines.Length - 1;
                while (targetIndex >= 0 && lineIndex >= 0)
                {
                    if (targets[targetIndex] != null)
                    {
                        targets[targetIndex].text = lines[lineIndex];
                    }
                    targetIndex--;
                    lineIndex--;
                }
            }
        }
    }
}
