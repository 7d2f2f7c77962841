/*
 * Reads one axis of a transform's local position, local Euler angles or local scale as a float and
 * sends it to events. StartTransData reads a value and drives the first-datum event, each
 * OnUpdateDrivingEvent call rereads it and drives the continuous event, and EndTransData rereads
 * it and drives the last-datum event. The base class flags drivenByFirstDatum and
 * drivenByLastDatum keep those two events from firing again while they stay set.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Wormhole
{
    /// <summary>
    /// 得到某Transform机身某类型的属性数据
    /// </summary>
    public class WmhTransformAttributeToFloat : WormHoleBase
    {
        [Header("要取值的Transform，不指定的话就是取自身的")]
        public Transform targetTransform;

        [Header("要使用的Transform属性类型")]
        public TransformType targetAttributeType;
        [Header("要取值的具体轴")]
        public AxisXYZ targetAxis;

        [Header("是否在开始的时候就直接启动")]
        public bool startAtBeginning;

        /// <summary>
        /// 其中的属性值
        /// </summary>
        private float value;

        [Header("【方法参数必须是float值】StartTransData启动的时候执行一次的事件")]
        public UnityEvent drivingEventByFirstDatum;
        [Header("【方法参数必须是float值】StartTransData启动后持续自动刷新执行的事件")]
        public UnityEvent drivingEventAllways;
        [Header("【方法参数必须是float值】StartTransData启动的时候执行一次的事件")]
        public UnityEvent drivingEventByLastDatum;

        public override void Initialize()
        {
            base.Initialize();

            // Falls back to this object's own transform, so GetValue has a target when none is
            // assigned.
            if (targetTransform == null)
            {
                targetTransform = this.transform;
            }

            if (startAtBeginning)
            {
                StartTransData();
            }
        }

        /// <summary>
        /// 开始转化并自动的更新
        /// </summary>
        public void StartTransData()
        {
            OnStartTransData();

            value = GetValue();

            haveResultData = true;

            // Fires only while drivenByFirstDatum is false; the out argument then records the
            // send, so a repeated start does not resend while that flag stays set.
            if (drivingEventByFirstDatum != null && !drivenByFirstDatum)
            {
                DriveEventWithFloat(drivingEventByFirstDatum, value, out drivenByFirstDatum);
            }
        }

        protected override void OnUpdateDrivingEvent()
        {
            base.OnUpdateDrivingEvent();

            value = GetValue();
            // Rereads on every update so the event follows a transform that is moving, rotating or
            // scaling.
            DriveEventWithFloat(drivingEventAllways, value, out transferring);
        }

        public override void EndTransData()
        {
            base.EndTransData();

            // The value is read fresh here instead of reusing the last update's value, so the
            // event gets the transform's state at the moment the transfer ends.
            if (drivingEventByLastDatum != null && !drivenByLastDatum)
            {
                value = GetValue();
                DriveEventWithFloat(drivingEventByLastDatum, value, out drivenByLastDatum);
            }
        }

        /// <summary>
        /// 得到Transform某属性某轴的数据
        /// </summary>
        /// <returns></returns>
        private float GetValue()
        {
            // Also stores the result in the value field. Any attribute type other than
            // LocalEulerAngle and LocalScale reads localPosition, and any axis other than X and Y
            // reads Z.
            switch (targetAttributeType)
            {
                case TransformType.LocalEulerAngle:
                    // Unity reports local Euler angles in the 0 to 360 range, so a rotation of -10
                    // degrees reads as 350.
                    switch (targetAxis)
                    {
                        case AxisXYZ.X:
                            value = targetTransform.localEulerAngles.x;
                            break;
                        case AxisXYZ.Y:
                            value = targetTransform.localEulerAngles.y;
                            break;
                        default:
                            value = targetTransform.localEulerAngles.z;
                            break;
                    }
                    break;
                case TransformType.LocalScale:
                    switch (targetAxis)
                    {
                        case AxisXYZ.X:
                            value = targetTransform.localScale.x;
                            break;
                        case AxisXYZ.Y:
                            value = targetTransform.localScale.y;
                            break;
                        default:
                            value = targetTransform.localScale.z;
                            break;
                    }
                    break;
                default:
                    switch (targetAxis)
                    {
                        case AxisXYZ.X:
                            value = targetTransform.localPosition.x;
                            break;
                        case AxisXYZ.Y:
                            value = targetTransform.localPosition.y;
                            break;
                        default:
                            value = targetTransform.localPosition.z;
                            break;
                    }
                    break;
            }
            return value;
        }
    }
}
