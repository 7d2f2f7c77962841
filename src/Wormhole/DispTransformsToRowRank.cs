/*
 * Arranges the active direct children of a parent transform in a grid of equal cells in the
 * parent's local XY plane. Show collects the active children and records child-count snapshots,
 * then places each child by its index. Row and column come from maxInARow, and the cell position
 * comes from alignType and gap. Each child is offset so the center of its measured bounds, not its
 * pivot, lands on the cell center. Bounds come from renderers, then meshes, then RectTransforms,
 * then a cell-sized box, and with forceFixToSpace the child is first scaled uniformly to fit the
 * cell. LateUpdate compares the snapshots with the live counts each frame and lays out again when
 * they differ.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Wormhole
{
    /// <summary>
    /// 参照父物体对切出的 boundsSize 单元格布局激活的子物体，
    /// 可选 forceFixToSpace（按 boundsSize 等比缩放包围盒）
    /// 及 alignType（上下左右中组合对齐）；行列间可加 gap 间隙。
    /// </summary>
    public class DispTransformsToRowRank : DisplayBase
    {
        [Header("排列参照父物体；为空则用自身。排列对象为其下所有激活的子物体")]
        public Transform targetTransformsParent;

        [Header("每个单元格在父物体本地空间中的宽高深（XY 用于平面排列）")]
        public Vector3 boundsSize = Vector3.one;

        [Header("排列对齐方式")]
        public AlignType alignType;

        [Header("每行最大个数；≤0 视为不限制（内部按 1000）")]
        public int maxInARow = 5;

        [Header("勾选：按 boundsSize 等比缩放子物体，使其包围盒落入单元格")]
        public bool forceFixToSpace;

        [Header("单元格之间的间隙（父物体本地单位）")]
        public float gap;

        /// <summary>
        /// Active children in sibling order as of the last Show; a child's list index is its grid
        /// index.
        /// </summary>
        private readonly List<Transform> targetTransforms = new List<Transform>();
        /// <summary>
        /// -1 means no snapshot yet, which makes the next LateUpdate comparison fail and triggers a
        /// layout.
        /// </summary>
        private int lastChildCount = -1;
        private int lastActiveChildCount = -1;
        private int totalCount;
        /// <summary>
        /// Effective per-row count set by Show; a maxInARow of 0 or less becomes 1000.
        /// </summary>
        private int maxCountInARow = 5;
        /// <summary>
        /// Reentrancy guard: a Show triggered while another Show runs, for example through
        /// OnTransformChildrenChanged, returns immediately.
        /// </summary>
        private bool isShowing;

        // ================================================================
        // Unity 生命周期
        // ================================================================

        private void Awake()
        {
            if (targetTransformsParent == null)
            {
                targetTransformsParent = transform;
            }
        }

        /// <summary>
        /// 若 <see cref="targetTransformsParent"/> 子节点中已有激活的排列对象，入场即触发一次 <see cref="Show"/>。
        /// </summary>
        private void OnEnable()
        {
            // Awake has already set the parent here. Snapshots are taken first so that the
            // following LateUpdate does not lay out a second time.
            SyncChildSnapshots();
            if (lastActiveChildCount > 0)
            {
                Show();
            }
        }

        public void Show()
        {
            if (isShowing)
            {
                return;
            }

            isShowing = true;
            OnStartShow();

            try
            {
                if (targetTransformsParent == null)
                {
                    targetTransformsParent = transform;
                }

                if (targetTransformsParent == null)
                {
                    Debug.LogWarning(name + " 的 DispTransformsToRowRank 没有可用的 targetTransformsParent", this);
                    OnEndShow();
                    return;
                }

                maxCountInARow = maxInARow <= 0 ? 1000 : maxInARow;

                CollectActiveChildren();
                // Snapshots are refreshed before the empty check, so a parent with no active
                // children warns once instead of every frame from LateUpdate.
                SyncChildSnapshots();

                totalCount = targetTransforms.Count;
                if (totalCount == 0)
                {
                    Debug.LogWarning(name + " 的 DispTransformsToRowRank 没有可排列的激活子物体", this);
                    OnEndShow();
                    return;
                }

                // totalCount must be set before this loop because LayoutTransform uses it to count
                // rows.
                for (int i = 0; i < totalCount; i++)
                {
                    LayoutTransform(i);
                }

                OnEndShow();
            }
            finally
            {
                isShowing = false;
            }
        }

        private void CollectActiveChildren()
        {
            targetTransforms.Clear();
            for (int i = 0; i < targetTransformsParent.childCount; i++)
            {
                Transform child = targetTransformsParent.GetChild(i);
                // Uses activeSelf, not activeInHierarchy, so a child still counts while the parent
                // itself is inactive.
                if (child != null && child.gameObject.activeSelf)
                {
                    targetTransforms.Add(child);
                }
            }
        }

        private void SyncChildSnapshots()
        {
            if (targetTransformsParent == null)
            {
                lastChildCount = -1;
                lastActiveChildCount = -1;
                return;
            }

            lastChildCount = targetTransformsParent.childCount;
            lastActiveChildCount = CountActiveSelfChildren();
        }

        private int CountActiveSelfChildren()
        {
            if (targetTransformsParent == null)
            {
                return 0;
            }

            int n = 0;
            for (int i = 0; i < targetTransformsParent.childCount; i++)
            {
                Transform child = targetTransformsParent.GetChild(i);
                if (child != null && child.gameObject.activeSelf)
                {
                    n++;
                }
            }

            return n;
        }


        private void LayoutTransform(int index)
        {
            if (index < 0 || index >= targetTransforms.Count)
            {
                return;
            }

            Transform t = targetTransforms[index];
            if (t == null)
            {
                return;
            }

            // Bounds are measured in world space, and measured again after rescaling so the
            // centering uses the new size.
            Bounds worldBounds = GetLayoutWorldBounds(t);
            if (forceFixToSpace)
            {
                // The factor multiplies the current localScale, so a child that already fits its
                // cell gets a factor of about 1 on later runs instead of growing again.
                float s = ComputeFitScale(worldBounds);
                if (IsFinitePositive(s))
                {
                    Vector3 ls = t.localScale;
                    t.localScale = new Vector3(ls.x * s, ls.y * s, ls.z * s);
                    worldBounds = GetLayoutWorldBounds(t);
                }
            }

            // centerOffset is the distance from the child's pivot to its bounds center in parent
            // space. Subtracting it at the end puts the bounds center on the cell center, so a
            // child whose mesh sits 0.5 right of its pivot is placed 0.5 left of the cell center.
            Vector3 worldCenterInParent = targetTransformsParent.InverseTransformPoint(worldBounds.center);
            Vector3 centerOffset = worldCenterInParent - t.localPosition;

            // The clamp keeps the cell small but positive when boundsSize is zero or negative.
            float cellW = Mathf.Max(0.0001f, boundsSize.x);
            float cellH = Mathf.Max(0.0001f, boundsSize.y);
            float halfW = cellW * 0.5f;
            float halfH = cellH * 0.5f;

            // Example with 7 children and 3 per row: index 6 is row 2, column 0. totalRows is 6 /
            // 3 + 1 = 3. Rows 0 and 1 hold 3 children, and the last row holds 6 % 3 + 1 = 1, which
            // the centered alignments use to center that short row on its own.
            int row = index / maxCountInARow;
            int col = index % maxCountInARow;
            int totalRows = (totalCount - 1) / maxCountInARow + 1;
            int countInThisRow = row < totalRows - 1 ? maxCountInARow : (totalCount - 1) % maxCountInARow + 1;

            float targetLocalX;
            float targetLocalY;
            // Left and Top treat the parent origin as the grid's left or top edge and grow toward
            // +X or -Y, while Right and Bottom grow toward -X or +Y. Center spreads the cells
            // around the origin, and Middle is negated so row 0 is highest. Any other value falls
            // back to top-left.
            switch (alignType)
            {
                case AlignType.TopLeft:
                    targetLocalX = LeftX(col, cellW, halfW);
                    targetLocalY = TopY(row, cellH, halfH);
                    break;
                case AlignType.TopCenter:
                    targetLocalX = CenterAxis(col, countInThisRow, cellW);
                    targetLocalY = TopY(row, cellH, halfH);
                    break;
                case AlignType.TopRight:
                    targetLocalX = RightX(col, cellW, halfW);
                    targetLocalY = TopY(row, cellH, halfH);
                    break;
                case AlignType.MiddleLeft:
                    targetLocalX = LeftX(col, cellW, halfW);
                    targetLocalY = -CenterAxis(row, totalRows, cellH);
                    break;
                case AlignType.MiddleCenter:
                    targetLocalX = CenterAxis(col, countInThisRow, cellW);
                    targetLocalY = -CenterAxis(row, totalRows, cellH);
                    break;
                case AlignType.MiddleRight:
                    targetLocalX = RightX(col, cellW, halfW);
                    targetLocalY = -CenterAxis(row, totalRows, cellH);
                    break;
                case AlignType.BottomLeft:
                    targetLocalX = LeftX(col, cellW, halfW);
                    targetLocalY = BottomY(row, cellH, halfH);
                    break;
                case AlignType.BottomCenter:
                    targetLocalX = CenterAxis(col, countInThisRow, cellW);
                    targetLocalY = BottomY(row, cellH, halfH);
                    break;
                case AlignType.BottomRight:
                    targetLocalX = RightX(col, cellW, halfW);
                    targetLocalY = BottomY(row, cellH, halfH);
                    break;
                default:
                    targetLocalX = LeftX(col, cellW, halfW);
                    targetLocalY = TopY(row, cellH, halfH);
                    break;
            }

            // Z becomes 0 minus the pivot offset, so each child's bounds center lies in the
            // parent's local Z = 0 plane.
            t.localPosition = new Vector3(targetLocalX, targetLocalY, 0) - centerOffset;
        }

        /// <summary>
        /// 计算把 <paramref name="worldBounds"/> 量按 <c>boundsSize ⊙ parent.lossyScale</c> 铺满时
        /// 物体需要叠加的（保持宽高比的）统一缩放；未拉伸到铺满框里的多余空间保留原样。
        /// </summary>
        private float ComputeFitScale(Bounds worldBounds)
        {
            // The cell size in world units, the same space as worldBounds. A 2 x 1 cell and 4 x 1
            // bounds give sx = 0.5 and sy = 1, so the child shrinks to half; a smaller child is
            // scaled up the same way. Only X and Y are compared, so depth is not limited.
            Vector3 container = Vector3.Scale(boundsSize, targetTransformsParent.lossyScale);
            float w = worldBounds.size.x;
            float h = worldBounds.size.y;
            if (w <= 1e-5f && h <= 1e-5f)
            {
                return 1f;
            }

            // A flat axis, with size near zero, gives infinity so the other axis alone decides;
            // when both are flat the factor is 1.
            float sx = w > 1e-5f ? container.x / w : float.PositiveInfinity;
            float sy = h > 1e-5f ? container.y / h : float.PositiveInfinity;
            float scale = Mathf.Min(sx, sy);
            // Catches zero or negative container sizes, which would give a zero, negative or NaN
            // factor.
            if (!IsFinitePositive(scale))
            {
                return 1f;
            }

            return scale;
        }

        private static bool IsFinitePositive(float v)
        {
            // Also rejects tiny positive values, so a factor at or below 1e-8 is never applied.
            return !float.IsNaN(v) && !float.IsInfinity(v) && v > 1e-8f;
        }

        /// <summary>
        /// 布局用包围盒：优先 Renderer；否则 MeshFilter 世界 AABB；
        /// 再否则 RectTransform 角点；最后以物体位置为中心、按 boundsSize 乘父物体缩放构造。
        /// </summary>
        private Bounds GetLayoutWorldBounds(Transform t)
        {
            // Each Try method returns false for a zero-size result, so a degenerate source falls
            // through to the next one.
            if (TryGetRendererWorldBounds(t, out Bounds fromRenderers))
            {
                return fromRenderers;
            }

            if (TryGetMeshWorldBounds(t, out Bounds fromMeshes))
            {
                return fromMeshes;
            }

            if (TryGetRectTransformWorldBounds(t, out Bounds fromRect))
            {
                return fromRect;
            }

            // The fallback box is centered on the child's position, which makes centerOffset zero.
            // Its size equals the cell in world units, so forceFixToSpace gives it a factor of
            // about 1.
            Vector3 localSize = targetTransformsParent != null
                ? Vector3.Scale(boundsSize, targetTransformsParent.lossyScale)
                : boundsSize;

            return new Bounds(t.position, new Vector3(
                Mathf.Max(0.0001f, localSize.x),
                Mathf.Max(0.0001f, localSize.y),
                Mathf.Max(0.0001f, localSize.z)));
        }

        private static bool TryGetRendererWorldBounds(Transform t, out Bounds bounds)
        {
            // includeInactive is true, so renderers on inactive descendants also widen the bounds.
            Renderer[] renderers = t.GetComponentsInChildren<Renderer>(true);
            if (renderers == null || renderers.Length == 0)
            {
                bounds = default;
                return false;
            }

            bool success = false;
            bounds = default;
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                if (r == null)
                {
                    continue;
                }

                // The first non-null renderer seeds the box; starting from default bounds would
                // pull in the world origin.
                if (!success)
                {
                    bounds = r.bounds;
                    success = true;
                }
                else
                {
                    bounds.Encapsulate(r.bounds);
                }
            }

            return success && bounds.size.sqrMagnitude > 1e-12f;
        }

        private static bool TryGetMeshWorldBounds(Transform t, out Bounds bounds)
        {
            MeshFilter[] filters = t.GetComponentsInChildren<MeshFilter>(true);
            if (filters == null || filters.Length == 0)
            {
                bounds = default;
                return false;
            }

            bool success = false;
            bounds = default;
            for (int i = 0; i < filters.Length; i++)
            {
                MeshFilter f = filters[i];
                if (f == null || f.sharedMesh == null)
                {
                    continue;
                }

                // sharedMesh.bounds is in the mesh's local space, so it is turned into a world box
                // by TransformBounds before merging.
                Bounds localBounds = f.sharedMesh.bounds;
                Bounds worldBounds = TransformBounds(f.transform, localBounds);
                if (!success)
                {
                    bounds = worldBounds;
                    success = true;
                }
                else
                {
                    bounds.Encapsulate(worldBounds);
                }
            }

            return success && bounds.size.sqrMagnitude > 1e-12f;
        }

        private static bool TryGetRectTransformWorldBounds(Transform t, out Bounds bounds)
        {
            RectTransform[] rects = t.GetComponentsInChildren<RectTransform>(true);
            if (rects == null || rects.Length == 0)
            {
                bounds = default;
                return false;
            }

            bool success = false;
            bounds = default;
            Vector3[] corners = new Vector3[4];
            for (int i = 0; i < rects.Length; i++)
            {
                RectTransform rect = rects[i];
                if (rect == null)
                {
                    continue;
                }

                rect.GetWorldCorners(corners);
                if (!success)
                {
                    // Seeded with a zero-size box at the first corner; then all four corners of
                    // every rect are added.
                    bounds = new Bounds(corners[0], Vector3.zero);
                    success = true;
                }

                for (int c = 0; c < 4; c++)
                {
                    bounds.Encapsulate(corners[c]);
                }
            }

            return success && bounds.size.sqrMagnitude > 1e-12f;
        }

        /// <summary>
        /// Builds the world axis-aligned box that contains a local box: each local half-axis is
        /// transformed, and the absolute components are summed per world axis. For a 1 x 1 box
        /// rotated 45 degrees about Z, ex = (0.354, 0.354, 0) and ey = (-0.354, 0.354, 0), giving
        /// world extents of 0.707 and a size of about 1.414.
        /// </summary>
        private static Bounds TransformBounds(Transform t, Bounds localBounds)
        {
            Vector3 worldCenter = t.TransformPoint(localBounds.center);
            Vector3 e = localBounds.extents;
            Vector3 ex = t.TransformVector(e.x, 0f, 0f);
            Vector3 ey = t.TransformVector(0f, e.y, 0f);
            Vector3 ez = t.TransformVector(0f, 0f, e.z);

            Vector3 worldExtents = new Vector3(
                Mathf.Abs(ex.x) + Mathf.Abs(ey.x) + Mathf.Abs(ez.x),
                Mathf.Abs(ex.y) + Mathf.Abs(ey.y) + Mathf.Abs(ez.y),
                Mathf.Abs(ex.z) + Mathf.Abs(ey.z) + Mathf.Abs(ez.z));

            return new Bounds(worldCenter, worldExtents * 2f);
        }

        private float LeftX(int col, float cellW, float halfW)
        {
            // One gap before the first cell, then a gap and a cell for each earlier column, then
            // half a cell to the center. For col 2, cell 1 and gap 0.1: 0.3 + 2 + 0.5 = 2.8.
            return (col + 1) * gap + col * cellW + halfW;
        }

        private float RightX(int col, float cellW, float halfW)
        {
            // Mirror of LeftX, growing toward -X.
            return -((col + 1) * gap + col * cellW + halfW);
        }

        private float TopY(int row, float cellH, float halfH)
        {
            // Rows grow downward, toward -Y, from the parent origin.
            return -((row + 1) * gap + row * cellH + halfH);
        }

        private float BottomY(int row, float cellH, float halfH)
        {
            // Rows grow upward, toward +Y, from the parent origin.
            return (row + 1) * gap + row * cellH + halfH;
        }

        private float CenterAxis(int index, int count, float cellSize)
        {
            if (count <= 0)
            {
                return 0f;
            }

            // Centers count cells on 0 with no outer gap; for count 3, cell 1 and gap 0.1 the
            // positions are -1.1, 0 and 1.1.
            return (index - (count - 1) * 0.5f) * (cellSize + gap);
        }

        // ================================================================
        // 自动刷新：direct child 数量变更时重新排列
        // ================================================================

        private void LateUpdate()
        {
            if (targetTransformsParent == null)
            {
                return;
            }

            // Polling also catches a child being activated or deactivated, which changes only
            // curActive, and it works when the parent is another object. Show updates the
            // snapshots, so each change causes one layout.
            int cur = targetTransformsParent.childCount;
            int curActive = CountActiveSelfChildren();
            if (cur == lastChildCount && curActive == lastActiveChildCount)
            {
                return;
            }

            Show();
        }

        /// <summary>
        /// 本物体即为排列父物体时，其子节点变化会自动触发排列；Show 期间会忽略回调。
        /// </summary>
        private void OnTransformChildrenChanged()
        {
            // With a separate parent this callback does not concern the arranged children, so
            // layout relies on LateUpdate polling.
            if (targetTransformsParent != null && targetTransformsParent != transform)
            {
                return;
            }

            // Skipped while disabled; OnEnable lays out again on re-enable.
            if (!isActiveAndEnabled)
            {
                return;
            }

            Show();
        }

        // ================================================================
        // Reset
        // ================================================================

        public override void Reset()
        {
            base.Reset();

            // With the snapshots at -1, the next LateUpdate sees a mismatch and lays out again;
            // until then children keep their current positions and scales.
            targetTransforms.Clear();
            totalCount = 0;
            lastChildCount = -1;
            lastActiveChildCount = -1;
        }
    }
}
