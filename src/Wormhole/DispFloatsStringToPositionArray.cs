/*
 * Drives the local positions of a parent's children from a comma-separated list of numbers. Tokens
 * are parsed with invariant culture, multiplied by scaleRatio and written child by child, in
 * sibling order, into the axis or axes chosen by drivingAxis. averageToTarget decides how values
 * and children are paired when their counts differ. Awake caches each child's starting
 * localPosition so Reset can restore it, as long as the child count has not changed.
 */
using System.Globalization;
using UnityEngine;

namespace Wormhole
{
    /// <summary>
    /// 字符串中的数值序列按顺序对应到父节点下的子物体，
    /// 按驱动轴的 local position 赋值。
    /// </summary>
    public class DispFloatsStringToPositionArray : DisplayBase
    {
        [Header("子物体序列的父节点；按子物体顺序驱动 localPosition，为空则使用当前物体")]
        public Transform targetTransformsParent;      // 子物体顺序驱动本物体的父节点

        [Header("输入 float 映射到 localPosition 时的倍率（字段名 scaleRatio 为历史命名，实际作用于位置）")]
        public float scaleRatio = 1f;                 // 作用于位置的倍率

        // 当子物体数量对不上时的处理策略：
        // false = 按顺序一一对应（较短一方用完即停）
        // true  = 头对头、尾对尾，中间按下标比例均匀取样一个输入值
        [Header("输入数量与子物体数量不一致时：勾选则头对头、尾对尾，中间均匀取样；不勾选则按顺序一一对应，较短一方用完即停")]
        public bool averageToTarget = false;

        [Header("要写入的轴；未选中的轴保持原 localPosition")]
        public Axis drivingAxis;                      // 要写入的轴

        /// <summary>
        /// Indexed by sibling order at Awake; Reset relies on the children keeping that order.
        /// </summary>
        private Vector3[] oriPositions;

        private void Awake()
        {
            // Defaulting to this transform means the object's own children are driven.
            if (targetTransformsParent == null)
                targetTransformsParent = transform;
            CacheOriginalPositions();
        }

        /// <summary>
        /// 缓存各子物体当前 localPosition，供 <see cref="Reset"/> 还原使用。
        /// </summary>
        void CacheOriginalPositions()
        {
            if (targetTransformsParent == null || targetTransformsParent.childCount == 0)
            {
                oriPositions = null;
                return;
            }
            int count = targetTransformsParent.childCount;
            oriPositions = new Vector3[count];
            for (int i = 0; i < count; i++)
                oriPositions[i] = targetTransformsParent.GetChild(i).localPosition;
        }

        /// <summary>
        /// 解析字符串里的 float 序列，按数量策略驱动子物体位置。
        /// </summary>
        /// <param name="value">形如 "0,1,2,3" 的数值序列字符串。
        /// 分隔符支持英文逗号与全角逗号，组数可以不等于子物体数量，
        /// 字段 <see cref="averageToTarget"/> 决定不等量时的对应策略。</param>
        public void Show(string value)
        {
            OnStartShow();

            if (string.IsNullOrWhiteSpace(value))
            {
                Debug.LogWarning(name + " 的 DispFloatsStringToPositionArray.Show 收到空字符串", this);
                OnEndShow();
                return;
            }

            if (targetTransformsParent == null)
            {
                Debug.LogWarning(name + " 的 DispFloatsStringToPositionArray.targetTransformsParent 为空", this);
                OnEndShow();
                return;
            }

            int childCount = targetTransformsParent.childCount;
            if (childCount == 0)
            {
                Debug.LogWarning(name + " 的 DispFloatsStringToPositionArray 父节点下没有子物体", this);
                OnEndShow();
                return;
            }

            // Uses the same separators as the color variant: ASCII and full-width commas, with
            // empty pieces dropped.
            string[] tokens = value.Split(new char[] { ',', '，' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 0)
            {
                Debug.LogWarning(name + " 的 DispFloatsStringToPositionArray 未能解析出任何数值: " + value, this);
                OnEndShow();
                return;
            }

            float[] values = new float[tokens.Length];
            for (int i = 0; i < tokens.Length; i++)
            {
                string token = tokens[i].Trim();
                // An unparsable token becomes 0 after a warning, so the values after it keep their
                // index.
                if (!float.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                {
                    Debug.LogWarning(name + " 的 DispFloatsStringToPositionArray 第 " + i + " 个参数解析失败，按 0 处理: \"" + token + "\"", this);
                    v = 0f;
                }
                // No clamping is applied here; with scaleRatio 0.5, input 3 becomes a position of
                // 1.5.
                values[i] = v * scaleRatio;
            }

            int valueCount = values.Length;

            if (averageToTarget)
            {
                // 头对头、尾对尾：第 i 个子物体对应输入下标 i*(valueCount-1)/(childCount-1)
                float step = childCount > 1 ? (float)(valueCount - 1) / (childCount - 1) : 0f;
                for (int i = 0; i < childCount; i++)
                {
                    // Example: 9 values on 5 children gives a step of 2, so the children take
                    // values 0, 2, 4, 6 and 8. With a single child the step is 0, and only the
                    // first value is used.
                    int sampleIndex = Mathf.Clamp(Mathf.RoundToInt(step * i), 0, valueCount - 1);
                    ApplyPosition(targetTransformsParent.GetChild(i), values[sampleIndex]);
                }
            }
            else
            {
                // Children past the last value, and values past the last child, are ignored.
                int n = Mathf.Min(childCount, valueCount);
                for (int i = 0; i < n; i++)
                {
                    ApplyPosition(targetTransformsParent.GetChild(i), values[i]);
                }
            }

            OnEndShow();
        }

        /// <summary>
        /// 将数值写入指定子物体的驱动轴 localPosition，其他轴保持原位。
        /// </summary>
        void ApplyPosition(Transform target, float value)
        {
            // Reads the current position, so unselected components keep their present values
            // rather than the cached Awake values.
            Vector3 pos = target.localPosition;
            switch (drivingAxis)
            {
                case Axis.X:
                    target.localPosition = new Vector3(value, pos.y, pos.z);
                    break;
                case Axis.Y:
                    target.localPosition = new Vector3(pos.x, value, pos.z);
                    break;
                case Axis.Z:
                    target.localPosition = new Vector3(pos.x, pos.y, value);
                    break;
                // Two-axis cases write the same value into both selected components; for example,
                // XZ with 2 gives (2, y, 2).
                case Axis.XZ:
                    target.localPosition = new Vector3(value, pos.y, value);
                    break;
                case Axis.XY:
                    target.localPosition = new Vector3(value, value, pos.z);
                    break;
                case Axis.YZ:
                    target.localPosition = new Vector3(pos.x, value, value);
                    break;
                // Any Axis value not listed above sets all three components to the value.
                default:
                    target.localPosition = new Vector3(value, value, value);
                    break;
            }
        }

        /// <summary>
        /// 致盲复位：用 Awake 时缓存的 localPosition 还原每个子物体。
        /// </summary>
        public override void Reset()
        {
            // Does nothing if Awake found no children to cache.
            if (targetTransformsParent == null || oriPositions == null)
                return;
            int count = targetTransformsParent.childCount;
            // A changed child count means the cache no longer lines up by index, so nothing is
            // restored.
            if (count != oriPositions.Length)
                return;
            for (int i = 0; i < count; i++)
                targetTransformsParent.GetChild(i).localPosition = oriPositions[i];
        }
    }
}
