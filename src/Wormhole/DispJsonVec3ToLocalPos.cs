/*
 * Parses a JSON object with x, y and z, multiplies each by valueRatio and assigns the result as
 * the target's whole localPosition. Awake resolves the target (assigned Transform, else active
 * object by name, else self) and caches its position. Show re-resolves, re-caches if a rename
 * cleared the cache, then validates the JSON before writing. Reset puts the cached position back.
 */
using System;
using UnityEngine;

namespace Wormhole
{
    public class DispJsonVec3ToLocalPos : DisplayBase
    {
        [Header("要驱动的目标 Transform；为空则按名称查找，再找不到则用自身")]
        public Transform targetTransform;

        [Header("targetTransform 为空时，用 GameObject.Find 按该名字查找（仅能找到激活物体）")]
        public string targetTransformName;

        [Header("写入 localPosition 前对 x/y/z 的缩放")]
        public Vector3 valueRatio = Vector3.one;

        /// <summary>
        /// Position of the first resolved target before any Show; cleared along with the target
        /// when the name changes.
        /// </summary>
        private Vector3 oriValue;
        private bool hasOriValue;

        public string TargetTransformName
        {
            get => targetTransformName;
            set
            {
                // Same-name assignments keep both target and cache; only a change forces
                // re-resolution.
                if (targetTransformName != value)
                {
                    targetTransform = null;
                    hasOriValue = false;
                }
                targetTransformName = value;
            }
        }

        private void Awake()
        {
            ResolveTarget();
            CacheOriginal();
        }

        private void ResolveTarget()
        {
            if (targetTransform != null)
            {
                return;
            }

            if (!string.IsNullOrEmpty(targetTransformName))
            {
                GameObject found = GameObject.Find(targetTransformName);
                if (found != null)
                {
                    targetTransform = found.transform;
                }
            }

            // No name, or no active object with it, means this object is moved instead.
            if (targetTransform == null)
            {
                targetTransform = transform;
            }
        }

        private void CacheOriginal()
        {
            if (targetTransform == null)
            {
                hasOriValue = false;
                return;
            }

            oriValue = targetTransform.localPosition;
            hasOriValue = true;
        }

        public void Show(string jsonValue)
        {
            OnStartShow();

            ResolveTarget();
            if (targetTransform == null)
            {
                Debug.LogWarning($"{name} 的 DispJsonVec3ToLocalPos 没有可用的 targetTransform", this);
                OnEndShow();
                return;
            }

            // Needed after a rename so Reset has the new target's own starting position.
            if (!hasOriValue)
            {
                CacheOriginal();
            }

            if (string.IsNullOrWhiteSpace(jsonValue))
            {
                Debug.LogWarning($"{name} 的 DispJsonVec3ToLocalPos.Show 收到空 JSON", this);
                OnEndShow();
                return;
            }

            string trimmed = jsonValue.Trim();
            // Whitespace-only input already returned, so index 0 exists; anything not starting
            // with '{' is refused before JsonUtility sees it.
            if (trimmed[0] != '{')
            {
                Debug.LogWarning($"{name} 的 DispJsonVec3ToLocalPos JSON 格式无效（期望对象）: {jsonValue}", this);
                OnEndShow();
                return;
            }

            JsonVec3 jsonData = JsonUtility.FromJson<JsonVec3>(trimmed);
            if (jsonData == null)
            {
                Debug.LogWarning($"{name} 的 DispJsonVec3ToLocalPos JSON 解析失败: {jsonValue}", this);
                OnEndShow();
                return;
            }

            // Every axis is overwritten, with missing keys counting as 0. Example:
            // {"x":1,"y":2,"z":3} with valueRatio (0.1, 0.1, 0.1) gives (0.1, 0.2, 0.3).
            targetTransform.localPosition = new Vector3(
                jsonData.x * valueRatio.x,
                jsonData.y * valueRatio.y,
                jsonData.z * valueRatio.z);
            OnEndShow();
        }

        public override void Reset()
        {
            // No cached original means there is nothing to restore, so the position stays as last
            // written.
            if (targetTransform == null || !hasOriValue)
            {
                return;
            }

            targetTransform.localPosition = oriValue;
        }
    }
}
