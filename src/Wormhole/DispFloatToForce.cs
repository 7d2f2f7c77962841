/*
 * Applies one force to a rigidbody along a single chosen axis, with magnitude equal to the input
 * times a scale. Awake resolves the rigidbody in order: the inspector field, then the
 * targetRigidboy field, then this object. Show builds the axis vector and applies it in local or
 * world space with the configured ForceMode. Nothing is remembered between calls, so each Show
 * applies its force exactly once.
 */
using UnityEngine;
using UnityEngine.Serialization;

namespace Wormhole
{
    /// <summary>
    /// 通过 Rigidbody 施加一个力。输入值乘以倍率 floatToForceScale 得到力的数值，再按 forceAxis 选择施加轴
    /// （X/Y/Z 用于生成力向量）。relative 决定用 AddRelativeForce（局部坐标系）还是 AddForce（世界坐标系）。
    /// forceMode 指定 ForceMode（Force/Acceleration/Impulse/VelocityChange）。
    /// 未重写 Reset：力是一次性的，没有需要还原的状态。
    /// </summary>
    public class DispFloatToForce : DisplayBase
    {
        [FormerlySerializedAs("targetRigidboy")]
        [Header("要加力的目标刚体；为空则取自身上的 Rigidbody")]
        public Rigidbody targetRigidbody;

        [Header("输入值到力的倍率。例如输入 0.5、倍率 10，则力大小为 5")]
        public float floatToForceScale = 1f;

        [Header("勾选则在局部坐标施加（AddRelativeForce），否则在世界坐标施加（AddForce）")]
        public bool relative;

        [Header("施加力的轴向")]
        public AxisXYZ forceAxis;

        [Header("力模式（Force / Acceleration / Impulse / VelocityChange）")]
        public ForceMode forceMode;

        // 仅作兼容：旧数据中残留的 targetRigidboy 字段在 Awake 中迁移到 targetRigidbody。
        [HideInInspector]
        public Rigidbody targetRigidboy;

        private void Awake()
        {
            if (targetRigidbody == null)
            {
                // This branch is reached only when targetRigidbody is empty, so an explicitly
                // assigned targetRigidbody takes precedence over targetRigidboy.
                if (targetRigidboy != null)
                {
                    targetRigidbody = targetRigidboy;
                }
                else
                {
                    targetRigidbody = GetComponent<Rigidbody>();
                }
            }
        }

        public void Show(float floatValue)
        {
            OnStartShow();
            if (targetRigidbody == null)
            {
                Debug.LogWarning($"{name} 的 DispFloatToForce 没有可用的 targetRigidbody", this);
                OnEndShow();
                return;
            }
            // Every component equals floatValue times floatToForceScale, and the switch then keeps
            // only one of them.
            Vector3 target = floatValue * floatToForceScale * Vector3.one;
            Vector3 force;
            // Example: input 2, scale -3 and axis Y give (0, -6, 0). Any axis value other than X
            // or Y falls through to Z.
            switch (forceAxis)
            {
                case AxisXYZ.X:
                    force = new Vector3(target.x, 0f, 0f);
                    break;
                case AxisXYZ.Y:
                    force = new Vector3(0f, target.y, 0f);
                    break;
                default:
                    force = new Vector3(0f, 0f, target.z);
                    break;
            }
            // With relative set, the vector follows the body's rotation, so the Z axis means the
            // body's own forward instead of world Z.
            if (relative)
            {
                targetRigidbody.AddRelativeForce(force, forceMode);
            }
            else
            {
                targetRigidbody.AddForce(force, forceMode);
            }
            OnEndShow();
        }
    }
}
