/*
 * Shows a string read from ParamDictionary under targetParamKey on any assigned TMP_Text, UI.Text
 * or TextMesh. Awake fills in a text target if none was assigned. Show performs one read-and-write
 * between OnStartShow and OnEndShow. Update repeats the read every frame while autoRefresh is set.
 * An empty read leaves the text as it was.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Wormhole
{
    public class DispParamDicItemToTextComponent : DisplayBase
    {
        [Header("ParamDictionary 中的参数键名")]
        public string targetParamKey = "";

        [HideInInspector]
        public bool autoRefresh = false;

        [Header("TMP_Text；与下方载体可多选，都会写入。全空则自动在自身及子物体中查找")]
        public TMP_Text targetTMPText;

        [Header("UI.Text；不用则留空")]
        public Text targetUIText;

        [Header("TextMesh；不用则留空")]
        public TextMesh targetTextMesh;
        /// <summary>
        /// Last string read from ParamDictionary. ApplyText writes this field rather than taking a
        /// parameter, so RefreshText must set it before calling ApplyText.
        /// </summary>
        private string value = "";

        private void Awake()
        {
            ResolveTextTargets();
            value = "";
        }

        public void Show()
        {
            value = "";//这里需要重置一下值，防止值停在原本的地方
            OnStartShow();
            RefreshText();
            OnEndShow();
        }

        private void Update()
        {
            if (!autoRefresh)
            {
                return;
            }
            RefreshText();
        }

        private void RefreshText()
        {
            // With no key, nothing is read or written and the current text stays on screen.
            if (string.IsNullOrEmpty(targetParamKey))
            {
                value = "";
                return;
            }

            value  = ParamDictionary.Instance.GetStringParam(targetParamKey);
            if (string.IsNullOrEmpty(value))//当没读取到东西的时候就不要更新text了，避免显示空白
            {
                return;
            }
            ApplyText();
        }

        /// <summary>
        /// Writes to every assigned target, not just the first. The warning fires only when all
        /// three targets are null.
        /// </summary>
        private void ApplyText()
        {
            if (targetTMPText == null
                && targetUIText == null
                && targetTextMesh == null)
            {
                Debug.LogWarning(name + " 的 DispParamDicItemToTextComponent 没有可用的文本载体", this);
                return;
            }

            if (targetTextMesh != null)
            {
                targetTextMesh.text = value;
            }
            if (targetUIText != null)
            {
                targetUIText.text = value;
            }
            if (targetTMPText != null)
            {
                targetTMPText.text = value;
            }
        }

        /// <summary>
        /// Searches only when no target is set, in the order TMP_Text, UI.Text, TextMesh, and keeps
        /// the first type found, so at most one target is filled in. GetComponentInChildren also
        /// checks this GameObject itself.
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
