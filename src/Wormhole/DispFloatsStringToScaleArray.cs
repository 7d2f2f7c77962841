/*
 * Parses a comma-separated list of numbers and writes each one, times scaleRatio, into the
 * localScale of one parent's children on the selected axes. Awake defaults the parent to this
 * object and caches every child's scale by child index. Show splits and parses the string, then
 * maps values to children either one-to-one or by even resampling. Reset restores the cached
 * scales only when the child count still equals the cache length.
 */
using System.Globalization;
using UnityEngine;

namespace Wormhole
{
    /// <summary>
    /// 把形式为 "0.1,0.2,0.3" 的逗号分隔浮点字符串解析后写入一组 Transform 的 localScale。
    /// targetTransformsParent 是要驱动的子物体父节点，
    /// 输入的浮点数序列按顺序与这些 Transform 对应。
    /// </summary>
    public class DispFloatsStringToScaleArray : DisplayBase
    {
        [Header("要改变 Scale 的 Transform 序列的父物体；数值按顺序与子物体对应；为空则默认当前物体")]
        public Transform targetTransformsParent;

        [Header("输入数量与子物体数量不一致时：勾选则头对头、尾对尾，中间均匀取样；不勾选则按顺序一一对应，较短一方用完即停")]
        public bool averageToTarget;

        [Header("输入 float 映射到目标 localScale 时的倍率")]
        public float scaleRatio = 1f;

        [Header("指定驱动的轴，其它轴保持原样")]
        public Axis drivingAxis;

        /// <summary>
        /// Indexed by child order at Awake time and never refreshed by Show. If children are added
        /// or removed later, the count check in Reset makes it skip.
        /// </summary>
        private Vector3[] oriValue;

        private void Awake()
        {
            if (targetTransformsParent == null)
            {
                targetTransformsParent = transform;
            }
            CacheOriginalScales();
        }

        private void CacheOriginalScales()
        {
            if (targetTransformsParent == null || targetTransformsParent.childCount == 0)
            {
                oriValue = null;
                return;
            }
            int count = targetTransformsParent.childCount;
            oriValue = new Vector3[count];
            for (int i = 0; i < count; i++)
            {
                oriValue[i] = targetTransformsParent.GetChild(i).localScale;
            }
        }

        public void Show(string value)
        {
            OnStartShow();
            if (string.IsNullOrWhiteSpace(value))
            {
                Debug.LogWarning($"{name} 的 DispFloatsStringToScaleArray.Show 收到空字符串", this);
                OnEndShow();
                return;
            }
            if (targetTransformsParent == null)
            {
                Debug.LogWarning($"{name} 的 DispFloatsStringToScaleArray 没有可用的 targetTransformsParent", this);
                OnEndShow();
                return;
            }
            // Children are counted on every Show, so the mapping follows the current hierarchy
            // rather than the cached one.
            int targetCount = targetTransformsParent.childCount;
            if (targetCount == 0)
            {
                OnEndShow();
                return;
            }

            // 按半角逗号与全角逗号拆分
            string[] pieces = value.Split(new[] { ',', '，' }, System.StringSplitOptions.RemoveEmptyEntries);
            // Empty pieces are dropped, so "1,,2" yields two values, and a string of only commas
            // yields none.
            if (pieces.Length == 0)
            {
                Debug.LogWarning($"{name} 的 DispFloatsStringToScaleArray 未能解析出任何数值: {value}", this);
                OnEndShow();
                return;
            }

            float[] inputValues = new float[pieces.Length];
            for (int i = 0; i < pieces.Length; i++)
            {
                string trimmed = pieces[i].Trim();
                // Invariant culture makes "0.5" parse the same under every system locale.
                // NumberStyles.Float also accepts exponents such as "1e-1".
                if (!float.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed))
                {
                    Debug.LogWarning($"{name} 的 DispFloatsStringToScaleArray 第 {i} 个参数解析失败，按 0 处理: \"{trimmed}\"", this);
                    // A piece that fails to parse keeps its slot as 0, so later values stay paired
                    // with their children.
                    parsed = 0f;
                }
                inputValues[i] = parsed * scaleRatio;
            }

            int inputLen = inputValues.Length;
            if (averageToTarget)
            {
                // Example: 5 values over 3 children gives step 2, so the children take values 0, 2
                // and 4. Two values over 4 children gives step 1/3, which rounds to indexes 0, 0,
                // 1, 1. With one child the step is 0, so that child takes the first value.
                float step = targetCount > 1 ? (float)(inputLen - 1) / (targetCount - 1) : 0f;
                for (int i = 0; i < targetCount; i++)
                {
                    // The clamp keeps the computed index within the value array if float rounding
                    // pushes it past inputLen - 1.
                    int idx = Mathf.Clamp(Mathf.RoundToInt(step * i), 0, inputLen - 1);
                    ApplyScale(targetTransformsParent.GetChild(i), inputValues[idx]);
                }
            }
            else
            {
                // Example: 3 values and 5 children scale only the first 3 children. The other 2
                // keep their current scale.
                int count = Mathf.Min(targetCount, inputLen);
                for (int i = 0; i < count; i++)
                {
                    ApplyScale(targetTransformsParent.GetChild(i), inputValues[i]);
                }
            }

            OnEndShow();
        }

        private void ApplyScale(Transform t, float f)
        {
            // Undriven axes keep the child's current scale, not the cached original.
            Vector3 s = t.localScale;
            switch (drivingAxis)
            {
                case Axis.X:
                    t.localScale = new Vector3(f, s.y, s.z);
                    break;
                case Axis.Y:
                    t.localScale = new Vector3(s.x, f, s.z);
                    break;
                case Axis.Z:
                    t.localScale = new Vector3(s.x, s.y, f);
                    break;
                case Axis.XZ:
                    t.localScale = new Vector3(f, s.y, f);
                    break;
                case Axis.XY:
                    t.localScale = new Vector3(f, f, s.z);
                    break;
                case Axis.YZ:
                    t.localScale = new Vector3(s.x, f, f);
                    break;
                // Any Axis value not listed above sets a uniform scale.
                default:
                    t.localScale = new Vector3(f, f, f);
                    break;
            }
        }

        public override void Reset()
        {
            if (targetTransformsParent == null || oriValue == null)
            {
                return;
            }
            // If the hierarchy changed since Awake, index pairing with the cache is no longer
            // valid, so nothing is restored.
            if (targetTransformsParent.childCount != oriValue.Length)
            {
                return;
            }
            for (int i = 0; i < oriValue.Length; i++)
            {
                targetTransformsParent.GetChild(i).localScale = oriValue[i];
            }
        }
    }
}
