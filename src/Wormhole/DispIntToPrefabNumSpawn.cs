/*
 * Spawns clones of a prototype picked by index, keeps them in an oldest-first list capped at
 * maxCount, and can hide or destroy them. Show checks the index and prototype. When the list is
 * full it either stops, or (with deleteWhenOverMax) destroys the oldest entries until there is
 * room, then hands off to SpawnTransform, which records the new clone. Hide only turns off
 * renderers, so a hidden clone still counts against the cap. Reset destroys every tracked clone
 * and empties the list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Wormhole
{
    public class DispIntToPrefabNumSpawn : DisplayBase
    {
        [Header("同时存在的实例数量上限")]
        public int maxCount = 1;

        [Header("达到上限时：勾选则删除最早的实例再继续生成；不勾选则停止生成")]
        public bool deleteWhenOverMax = false;

        [Header("原型列表；Show(int) 的参数为列表下标。可引用资源或场景物体（场景中可先隐藏，生成后会激活）")]
        public Transform[] targetPrefabs;

        [Header("实例的父物体；为空则用本脚本所在物体")]
        public Transform spawnParent;

        [Header("生成后对齐此 Transform 的世界位置/旋转/缩放；为空则保持 Instantiate 默认位姿")]
        public Transform refTransform;

        /// <summary>
        /// Clones in creation order: index 0 is the oldest, which is both what Show evicts first
        /// and what Hide's spawnedIndex counts from.
        /// </summary>
        private readonly List<Transform> resultTransforms = new List<Transform>();

        public int MaxCount
        {
            get => maxCount;
            set => maxCount = value;
        }

        private void Awake()
        {
            // Default parent is this object, so clones always have a parent even when the field is
            // left empty.
            if (spawnParent == null)
            {
                spawnParent = transform;
            }
        }

        public void Show(int prefabIndex)
        {
            OnStartShow();

            if (targetPrefabs == null || targetPrefabs.Length == 0)
            {
                Debug.LogWarning($"{name} 的 DispIntToPrefabNumSpawn 未指定 targetPrefabs", this);
                OnEndShow();
                return;
            }

            if (prefabIndex < 0 || prefabIndex >= targetPrefabs.Length)
            {
                Debug.LogWarning($"{name} 的 DispIntToPrefabNumSpawn.Show 下标越界: {prefabIndex}（列表长度 {targetPrefabs.Length}）", this);
                OnEndShow();
                return;
            }

            Transform prefab = targetPrefabs[prefabIndex];
            if (prefab == null)
            {
                Debug.LogWarning($"{name} 的 targetPrefabs[{prefabIndex}] 为空", this);
                OnEndShow();
                return;
            }

            // Repeated so a parent cleared after Awake still falls back to this object instead of
            // spawning at the scene root.
            if (spawnParent == null)
            {
                spawnParent = transform;
            }

            // Negative caps are clamped to 0 and take the same warning path; maxCount -2 gives cap
            // 0.
            int cap = Mathf.Max(0, maxCount);
            if (cap == 0)
            {
                Debug.LogWarning($"{name} 的 DispIntToPrefabNumSpawn.maxCount 为 0，无法生成", this);
                OnEndShow();
                return;
            }

            // A loop rather than one removal, because MaxCount can be lowered after clones exist:
            // with 3 tracked and cap 1 it removes three times (3, 2, 1 all ≥ 1), leaving 0, and
            // the new spawn makes 1.
            while (resultTransforms.Count >= cap)
            {
                if (!deleteWhenOverMax)
                {
                    OnEndShow();
                    return;
                }

                Transform old = resultTransforms[0];
                resultTransforms.RemoveAt(0);
                // An entry destroyed elsewhere is null here but is still removed, so it frees a
                // slot without a Destroy call.
                if (old != null)
                {
                    UnityEngine.Object.Destroy(old.gameObject);
                }
            }

            SpawnTransform(prefab);
            OnEndShow();
        }

        private void SpawnTransform(Transform prefab)
        {
            Transform instance = UnityEngine.Object.Instantiate(prefab, spawnParent);
            // Activated explicitly because a scene prototype may be kept hidden and its clone
            // would start inactive.
            instance.gameObject.SetActive(true);
            if (refTransform != null)
            {
                // Position and rotation are matched in world space, while scale is copied as local
                // scale.
                instance.position = refTransform.position;
                instance.eulerAngles = refTransform.eulerAngles;
                instance.localScale = refTransform.localScale;
            }
            resultTransforms.Add(instance);
        }

        /// <summary>
        /// spawnedIndex counts over the tracked list, so it shifts down after evictions;
        /// out-of-range or destroyed entries are ignored.
        /// </summary>
        public void Hide(int spawnedIndex)
        {
            if (spawnedIndex < 0 || spawnedIndex >= resultTransforms.Count)
            {
                return;
            }

            Transform t = resultTransforms[spawnedIndex];
            if (t == null)
            {
                return;
            }

            Renderer[] renderers = t.GetComponentsInChildren<Renderer>();
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] != null)
                {
                    renderers[i].enabled = false;
                }
            }
        }

        public override void Reset()
        {
            base.Reset();
            // Clones already destroyed elsewhere are skipped, and the list is cleared afterwards
            // so none is destroyed twice.
            for (int i = 0; i < resultTransforms.Count; i++)
            {
                if (resultTransforms[i] != null)
                {
                    Destroy(resultTransforms[i].gameObject);
                }
            }

            resultTransforms.Clear();
        }
    }
}
