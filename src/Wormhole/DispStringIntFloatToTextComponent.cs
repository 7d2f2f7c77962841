/*
 * Formats a string, float or int and writes the result to each assigned TMP_Text, UI.Text or
 * TextMesh. Each Show method wraps its write in OnStartShow and OnEndShow. Awake fills in one text
 * target beforehand if none was assigned. Numbers use the invariant culture, so the decimal
 * separator is a dot whatever the system locale.
 */
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Wormhole
{
    /// <summary>
    /// 将 <see cref="string"/> / <see cref="float"/> / <see cref="int"/> 转为文本后显示在已赋值的文本载体上。
    /// 调用前请先分别指定对应字段（可多选，都会刷新）。
    /// <see cref="targetTMPText"/>：<see cref="TMP_Text"/>（<c>text</c>）。
    /// <see cref="targetUIText"/>：Unity <see cref="Text"/>（UI.Text）。
    /// <see cref="targetTextMesh"/>：<see cref="TextMesh"/>（3D 文字）。
    /// 载体均为空时自动在自身及子物体中查找第一个可用组件。
    /// </summary>
    public class DispStringIntFloatToTextComponent : DisplayBase
    {
        [Header("显示 string 时最大字符数；0 表示不截断；对 float/int 无效")]
        public int stringMaxLength;

        [Header("显示 float 时小数点后保留位数（≥0）；对 string/int 无效")]
        public int floatLength = 2;

        [Header("TMP_Text；与下方载体可多选，都会写入。全空则自动在自身及子物体中查找")]
        public TMP_Text targetTMPText;

        [Header("UI.Text；不用则留空")]
        public Text targetUIText;

        [Header("TextMesh；不用则留空")]
        public TextMesh targetTextMesh;

        private void Awake()
        {
            ResolveTextTargets();
        }

        public void ShowString(string str)
        {
            OnStartShow();
            if (str == null)
            {
                str = string.Empty;
            }
            // Truncates to the first stringMaxLength characters: with stringMaxLength 5,
            // "Wormhole" shows as "Wormh". Zero or a negative value keeps the whole string.
            if (stringMaxLength > 0 && str.Length > stringMaxLength)
            {
                str = str.Substring(0, stringMaxLength);
            }
            ApplyText(str);
            OnEndShow();
        }

        public void ShowFloat(float value)
        {
            OnStartShow();
            // A negative floatLength is clamped to 0. With floatLength 2, 3.14159 is formatted
            // with "F2" and shows "3.14"; with 0 it shows "3".
            int digits = Mathf.Max(0, floatLength);
            ApplyText(value.ToString("F" + digits, CultureInfo.InvariantCulture));
            OnEndShow();
        }

        public void ShowInt(int value)
        {
            OnStartShow();
            ApplyText(value.ToString(CultureInfo.InvariantCulture));
            OnEndShow();
        }

        /// <summary>
        /// Every non-null target gets the same text. Only when all three are null is a warning
        /// logged and nothing written.
        /// </summary>
        private void ApplyText(string str)
        {
            if (targetTMPText == null
                && targetUIText == null
                && targetTextMesh == null)
            {
                Debug.LogWarning(name + " 的 DispStringIntFloatToTextComponent 没有可用的文本载体", this);
                return;
            }

            if (targetTextMesh != null)
            {
                targetTextMesh.text = str;
            }
            if (targetUIText != null)
            {
                targetUIText.text = str;
            }
            if (targetTMPText != null)
            {
                targetTMPText.text = str;
            }
        }

        /// <summary>
        /// Runs only when no target was assigned. It fills in just the first type found, searching
        /// for TMP_Text, then UI.Text, then TextMesh on this object and its children.
        /// </summary>
        private void ResolveTextTargets()
        {
            if (targetTMPText != null || targetUIText != null || targetTextMesh != null)
            {
                return;
            }
            targetTMPText = GetComponentInChildren<TMP_Text>();
            if (targetTMPText != null)
            {
                return;
            }
            targetUIText = GetComponentInChildren<Text>();
            if (targetUIText != null)
            {
                return;
            }
            targetTextMesh = GetComponentInChildren<TextMesh>();
        }
    }
}
