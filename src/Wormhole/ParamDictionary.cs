/*
 * Scene-wide key/value store filled in the Inspector. Awake makes the latest awakened instance the
 * static Instance, and OnDestroy clears it only if it still points here. Lookups scan paramItems
 * in order, and the numeric getters parse with the invariant culture, returning 0 when a key is
 * missing or its value cannot be parsed.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace Wormhole
{
    /// <summary>
    /// 本地参数字典：场景中唯一，检视面板里填写键值对，供 WmhParamDicItemTo*Event 等读取
    /// </summary>
    public class ParamDictionary : MonoBehaviour
    {
        public static ParamDictionary Instance { get; private set; }

        [Header("参数键值对")]
        public ParamDictionaryItem[] paramItems;

        private void Awake()
        {
            // A second instance replaces the first as Instance.
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// 取出字符串参数，没有该键时返回空字符串
        /// </summary>
        public string GetStringParam(string key)
        {
            foreach (ParamDictionaryItem item in paramItems)
            {
                // A linear scan in which the first matching key wins when keys repeat.
                if (item != null && item.key == key) return item.value;
            }
            return "";
        }

        public int GetIntParam(string key)
        {
            // A failed parse leaves value at 0, the same as a missing key.
            int.TryParse(GetStringParam(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value);
            return value;
        }

        public float GetFloatParam(string key)
        {
            // Invariant culture: "2.5" gives 2.5 on any system locale, while "2,5" fails to parse
            // and gives 0.
            float.TryParse(GetStringParam(key), NumberStyles.Float, CultureInfo.InvariantCulture, out float value);
            return value;
        }
    }

    /// <summary>
    /// 参数字典的条目
    /// </summary>
    [Serializable]
    public class ParamDictionaryItem
    {
        [Header("键")]
        public string key;
        [Header("值")]
        public string value;
    }
}
