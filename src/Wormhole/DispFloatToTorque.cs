/*
 * Turns a float into a torque along one axis of a Rigidbody, scaled by floatToTorqueScale and
 * applied in local or world space with the chosen ForceMode. The Rigidbody is resolved once in
 * Awake: the assigned field, then the hidden targetRigidboy field, then a Rigidbody on this
 * object. Each Show adds the torque once, so continuous spin needs repeated calls.
 */
using UnityEngine;
using UnityEngine.Serialization;

namespace Wormhole
{
    public class DispFloatToTorque : DisplayBase
    {
        [Header("勾选则在局部坐标施加（AddRelativeTorque），否则在世界坐标施加（AddTorque）")]
        public bool relative = true;

        [Header("输入值到力矩的倍率。例如输入 0.5、倍率 10，则力矩大小为 5")]
        public float floatToTorqueScale = 1f;

        /// <summary>
        /// Hidden from the Inspector; read only in Awake as a fallback when targetRigidbody is
        /// empty.
        /// </summary>
        [HideInInspector]
        public Rigidbody targetRigidboy;

        [Header("要加力矩的目标刚体；为空则取自身上的 Rigidbody")]
        [FormerlySerializedAs("targetRigidboy")]
        public Rigidbody targetRigidbody;

        [Header("施加力矩的轴向")]
        public AxisXYZ torqueAxis;

        [Header("力模式（Force / Acceleration / Impulse / VelocityChange）")]
        public ForceMode forceMode = ForceMode.Force;

        private float value;


        private void Awake()
        {
            // Resolved only here, so if no Rigidbody is found, every Show logs a warning and
            // applies nothing.
            if (targetRigidbody == null)
            {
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
            value = floatValue;
            OnStartShow();
            if (targetRigidbody == null)
            {
                Debug.LogWarning($"{name} 的 DispFloatToTorque 没有可用的 targetRigidbody", this);
                OnEndShow();
                return;
            }
            // Example: input 0.5, scale 10, axis Y gives torque (0,5,0).
            float scaled = floatValue * floatToTorqueScale;
            Vector3 torque;
            switch (torqueAxis)
            {
                case AxisXYZ.X:
                    torque = new Vector3(scaled, 0, 0);
                    break;
                case AxisXYZ.Y:
                    torque = new Vector3(0, scaled, 0);
                    break;
                // Z and any AxisXYZ value not listed fall here.
                default:
                    torque = new Vector3(0, 0, scaled);
                    break;
            }
            if (relative)
                targetRigidbody.AddRelativeTorque(torque, forceMode);
            else
                targetRigidbody.AddTorque(torque, forceMode);
            OnEndShow();
        }
    }
}
