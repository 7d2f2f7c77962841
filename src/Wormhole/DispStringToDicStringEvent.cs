/*
 * Fires the UnityEvent of the first configured entry whose key is close enough to a given string,
 * using Levenshtein edit distance as the similarity measure. Show walks the entries in array
 * order. It turns null input and null keys into empty strings and clamps each tolerance to 0..1,
 * then asks IsMatch. IsMatch turns the distance from LevenshteinDistance into a 0..1 similarity
 * and compares it with the threshold.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

namespace Wormhole
{
    [Serializable]
    public class DicStringEvent
    {
        [Header("目标字符串")]
        public string dicKey;

        [Header("和目标字符串的相似程度的容差，容差为0，则Show传入的字符串必须与dicKey完全一致才会触发目标事件targetEvent")]
        public float tolerance;

        [Header("相似度达到 (1 - tolerance) 及以上时触发")]
        public UnityEvent targetEvent;
    }

    public class DispStringToDicStringEvent : DisplayBase
    {
        [Header("字符串键 → 事件列表（按顺序匹配，命中第一项即停止）")]
        public DicStringEvent[] stringToEventsDictionary;

        public void Show(string value)
        {
            OnStartShow();

            // An empty or missing list still calls OnEndShow, so each OnStartShow gets its
            // matching end call.
            if (stringToEventsDictionary == null || stringToEventsDictionary.Length == 0)
            {
                Debug.LogWarning(name + " 的 DispStringToDicStringEvent.stringToEventsDictionary 未配置", this);
                OnEndShow();
                return;
            }

            string input = value ?? string.Empty;
            for (int i = 0; i < stringToEventsDictionary.Length; i++)
            {
                DicStringEvent entry = stringToEventsDictionary[i];
                if (entry == null)
                {
                    continue;
                }

                string key = entry.dicKey ?? string.Empty;
                float tolerance = Mathf.Clamp01(entry.tolerance);
                if (!IsMatch(input, key, tolerance))
                {
                    continue;
                }

                UnityEvent evt = entry.targetEvent;
                if (evt != null)
                {
                    evt.Invoke();
                }
                // Stops after the first match even if its event is null, so later entries are
                // never reached.
                break;
            }

            OnEndShow();
        }

        /// <summary>
        /// Similarity is 1 - distance / longer length. For input "cat" and key "cut", the distance
        /// is 1 and the similarity is 0.667, so tolerance 0.4 (threshold 0.6) matches but tolerance
        /// 0.3 (threshold 0.7) does not. Tolerance 0 requires an exact match, tolerance 1 matches
        /// anything, and two empty strings match.
        /// </summary>
        private static bool IsMatch(string input, string key, float tolerance)
        {
            int maxLen = Mathf.Max(input.Length, key.Length);
            if (maxLen == 0)
            {
                return true;
            }

            int distance = LevenshteinDistance(input, key);
            float similarity = 1f - (float)distance / maxLen;
            return similarity >= 1f - tolerance;
        }

        public static int LevenshteinDistance(string source, string target)
        {
            if (source == null)
            {
                source = string.Empty;
            }
            if (target == null)
            {
                target = string.Empty;
            }

            int n = source.Length;
            int m = target.Length;
            if (n == 0)
            {
                return m;
            }
            if (m == 0)
            {
                return n;
            }

            // dist[j, i] holds the edit distance between the first i characters of source and the
            // first j characters of target. Row 0 and column 0 hold the cost of pure insertions or
            // deletions.
            int[,] dist = new int[m + 1, n + 1];
            for (int i = 0; i <= n; i++)
            {
                dist[0, i] = i;
            }

            for (int j = 1; j <= m; j++)
            {
                dist[j, 0] = j;
            }

            for (int j = 0; j < m; j++)
            {
                for (int i = 0; i < n; i++)
                {
                    int substitutionCost = source[i] == target[j] ? 0 : 1;
                    // Takes the smallest of three costs: substituting (free when the characters
                    // match), inserting, and deleting.
                    dist[j + 1, i + 1] = Math.Min(Math.Min(
                            dist[j, i] + substitutionCost,
                            dist[j + 1, i] + 1),
                        dist[j, i + 1] + 1);
                }
            }

            return dist[m, n];
        }
    }
}
