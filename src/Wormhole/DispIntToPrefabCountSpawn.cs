/*
 * Spawns a number of copies of a prototype under a parent and arranges them in rows on the local
 * XY plane. Show either replaces the whole set or adds a signed delta to the current count; the
 * result is clamped to [0, maxCount] and any excess is trimmed from the end. Each Show recomputes
 * the layout metrics from the prototype's first Renderer. It then repositions every index from 0
 * to count-1, because the number of rows and the length of the last row change with the total.
 * resultTransforms keeps instances in creation order, and totalCount is the count ApplyLayout lays
 * out against.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Wormhole
{
    /// <summary>其实是Int数量生成实例</summary>
    public class DispIntToPrefabCountSpawn : DisplayBase
    {
        public bool ShowAsDelta { get { return showAsDelta; } set { showAsDelta = value; } }

        public int MaxCount { get { return maxCount; } set { maxCount = value; } }

        [Header("勾选：在现有数量上增减；不勾选：先清空再生成指定个数")]
        public bool showAsDelta;

        [Header("生成数量上限；超出部分不会继续增加（增量模式下多余实例会被裁掉）")]
        public int maxCount = 1;

        [Header("要实例化的原型；可引用资源或场景物体（场景中可先隐藏，生成后会激活）")]
        public Transform targetPrefab;

        [Header("实例的父物体；为空则用本脚本所在物体")]
        public Transform spawnParent;

        [Header("实例统一缩放，并参与间距计算")]
        public float scaleRatio = 1f;

        [Header("排列对齐方式")]
        public AlignType alignType;

        [Header("每行最大个数；≤0 视为不限制（内部按 1000）")]
        public int maxInARow = 5;

        [Header("实例Transform之间的间隙")]
        public float gap;

        /// <summary>
        /// List position equals layout index; trimming removes from the end so the remaining
        /// indices stay stable.
        /// </summary>
        private readonly List<Transform> resultTransforms = new List<Transform>();

        /// <summary>
        /// Effective row width used by the layout; maxInARow of 0 or less becomes 1000.
        /// </summary>
        private int maxCountInARow = 5;

        private int totalCount;

        private float cellW;
        private float cellH;
        private float halfW;
        private float halfH;

        /// <summary>
        /// Scaled vector from the prototype's pivot to its renderer bounds centre. It is subtracted
        /// in ApplyLayout so the visual centre, not the pivot, lands on the grid point.
        /// </summary>
        private Vector3 offset;

        private void Awake()
        {
            if (spawnParent == null) spawnParent = transform;
            RefreshLayoutMetrics();
        }

        public void Show(int targetCount)
        {
            OnStartShow();
            if (targetPrefab == null)
            {
                Debug.LogWarning($"{name} 的 DispIntToPrefabCountSpawn 未指定 targetPrefab", this);
                OnEndShow();
                return;
            }

            if (spawnParent == null) spawnParent = transform;
            if (!RefreshLayoutMetrics())
            {
                OnEndShow();
                return;
            }

            // A negative maxCount becomes 0, so nothing is spawned.
            int top = Mathf.Max(0, maxCount);
            if (showAsDelta)
            {
                // Example: 3 existing, delta +4, maxCount 5 gives 5; delta -5 gives 0 and destroys
                // all of them.
                int next = Mathf.Clamp(resultTransforms.Count + targetCount, 0, top);
                TrimToCount(next);
                totalCount = next;
            }
            else
            {
                // Reset destroys all current instances, so replace mode always creates new ones.
                Reset();
                totalCount = Mathf.Clamp(targetCount, 0, top);
            }

            // After trimming, the list holds at most totalCount items; existing ones are only
            // repositioned and the rest are appended.
            for (int i = 0; i < totalCount; i++)
                SpawnOrUpdate(i, create: i >= resultTransforms.Count);

            OnEndShow();
        }

        /// <summary>cellW/cellH 为实例布局尺寸；halfW/halfH 为沿该世界轴从实例中心到边界的半长度。</summary>
        private bool RefreshLayoutMetrics()
        {
            // Runs before the prototype check so the row width is refreshed even when the method
            // returns false.
            maxCountInARow = maxInARow <= 0 ? 1000 : maxInARow;

            if (targetPrefab == null) return false;

            // Inactive children are searched so a hidden scene prototype still yields a Renderer.
            // bounds is in world space, so the prototype's current scale also enters the cell
            // size, multiplied again by scaleRatio.
            Renderer rd = targetPrefab.GetComponentInChildren<Renderer>(true);
            if (rd == null)
            {
                Debug.LogWarning($"{name} 的 targetPrefab 上找不到 Renderer，布局按单位尺寸估算", this);
                // Without a Renderer each cell is scaleRatio units square with no pivot offset.
                cellW = scaleRatio;
                cellH = scaleRatio;
                halfW = cellW * 0.5f;
                halfH = cellH * 0.5f;
                offset = Vector3.zero;
                return true;
            }

            Vector3 size = rd.bounds.size;
            cellW = size.x * scaleRatio;
            cellH = size.y * scaleRatio;
            halfW = cellW * 0.5f;
            halfH = cellH * 0.5f;

            offset = (rd.bounds.center - targetPrefab.position) * scaleRatio;
            return true;
        }

        private void SpawnOrUpdate(int index, bool create)
        {
            Transform t;
            if (create)
            {
                // The instance scale is set to a uniform scaleRatio, replacing the scale copied
                // from the prototype. It is then activated because the prototype may be a hidden
                // scene object.
                t = Instantiate(targetPrefab, spawnParent);
                t.localScale = new Vector3(scaleRatio, scaleRatio, scaleRatio);
                t.gameObject.SetActive(true);
                resultTransforms.Add(t);
            }
            else
            {
                // An instance destroyed from outside is reported and left out of the layout rather
                // than replaced.
                if (index < 0 || index >= resultTransforms.Count || resultTransforms[index] == null)
                {
                    Debug.LogWarning($"{name} 的 DispIntToPrefabCountSpawn 要刷新的实例不存在: index={index}", this);
                    return;
                }
                t = resultTransforms[index];
            }

            ApplyLayout(t, index);
        }

        private void ApplyLayout(Transform t, int index)
        {
            // Example: row width 5, totalCount 7, index 6 gives row 1, col 1, totalRows 2 and
            // countInThisRow 2 for that last row.
            int row = index / maxCountInARow;
            int col = index % maxCountInARow;

            int totalRows = (totalCount - 1) / maxCountInARow + 1;
            int countInThisRow = (row < totalRows - 1)
                ? maxCountInARow
                : ((totalCount - 1) % maxCountInARow + 1);

            // Edge modes measure outward from the parent's origin; centre modes spread evenly
            // around it, and horizontal centring uses this row's own count.
            float x, y;
            switch (alignType)
            {
                case AlignType.TopLeft:
                    x = LeftX(col);
                    y = TopY(row);
                    break;
                case AlignType.TopCenter:
                    x = CenterAxis(col, countInThisRow, cellW);
                    y = TopY(row);
                    break;
                case AlignType.TopRight:
                    x = RightX(col);
                    y = TopY(row);
                    break;
                case AlignType.MiddleLeft:
                    x = LeftX(col);
                    y = CenterAxis(row, totalRows, cellH);
                    break;
                case AlignType.MiddleCenter:
                    x = CenterAxis(col, countInThisRow, cellW);
                    y = CenterAxis(row, totalRows, cellH);
                    break;
                case AlignType.MiddleRight:
                    x = RightX(col);
                    y = CenterAxis(row, totalRows, cellH);
                    break;
                case AlignType.BottomLeft:
                    x = LeftX(col);
                    y = BottomY(row);
                    break;
                case AlignType.BottomCenter:
                    x = CenterAxis(col, countInThisRow, cellW);
                    y = BottomY(row);
                    break;
                case AlignType.BottomRight:
                    x = RightX(col);
                    y = BottomY(row);
                    break;
                default:
                    x = LeftX(col);
                    y = TopY(row);
                    break;
            }

            // Every instance sits at z 0 in the parent's space, shifted by the pivot offset.
            t.localPosition = new Vector3(x, y, 0) - offset;
        }

        /// <summary>第 col 个从该方向的最外侧排序</summary>
        private float LeftX(int col) => (col + 1) * gap + col * cellW + halfW;

        /// <summary>
        /// Mirror of LeftX. Example with gap 0.1, cellW 1, halfW 0.5 and col 2: LeftX gives 2.8 and
        /// RightX gives -2.8. Left and bottom grow positive, right and top negative.
        /// </summary>
        private float RightX(int col) => -((col + 1) * gap + col * cellW + halfW);

        private float TopY(int row) => -((row + 1) * gap + row * cellH + halfH);

        private float BottomY(int row) => (row + 1) * gap + row * cellH + halfH;

        private float CenterAxis(int index, int count, float cellSize)
        {
            if (count <= 0) return 0;
            // Example: count 3, cell 1, gap 0.1 gives -1.1, 0 and 1.1. Steps are cell plus gap,
            // with no outer gap at the ends.
            return (index - (count - 1) * 0.5f) * (cellSize + gap);
        }

        private void TrimToCount(int count)
        {
            // Walks backward so RemoveAt does not shift unvisited items; a count at or above the
            // list size removes nothing.
            for (int i = resultTransforms.Count - 1; i >= count; i--)
            {
                Transform t = resultTransforms[i];
                if (t != null) Destroy(t.gameObject);
                resultTransforms.RemoveAt(i);
            }
        }

        /// <summary>
        /// Calls the base Reset first, then destroys all instances. Unity's Destroy is deferred to
        /// the end of the frame, so in replace mode old and new instances briefly coexist.
        /// </summary>
        public override void Reset()
        {
            base.Reset();
            TrimToCount(0);
            totalCount = 0;
        }
    }
}
