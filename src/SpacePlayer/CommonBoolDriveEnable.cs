/*
 * Turns two sets of MonoBehaviour components on or off from one JSON boolean held in valueNode.
 * Components in the first array are enabled when the value is true, and those in the second array
 * are enabled when it is false.
 */
using Wormhole;

using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Video;
using DG.Tweening;
using TFFrame.Networking;
using SimpleJSON;

namespace SpacePlayer
{
    public class CommonBoolDriveEnable : BaseDatumDriver
    {
        /// <summary>
        /// 取决于变量valueNode存储的数据的布尔值驱动Enable的目标组件，是相等的情况下激活的组件(当变量valueNode存储的数据的布尔值等于true的情况下Enable的目标组件)
        /// </summary>
        /// 
        [Header("被驱动目标,GameObject物体")]
        public MonoBehaviour[] equalDriveEnableComponents;

        /// <summary>
        /// 取决于变量valueNode存储的数据的布尔值驱动Enable的目标组件，是不相等的情况下激活的组件(当变量valueNode存储的数据的布尔值等于false的情况下Enable的目标组件)
        /// </summary>
        /// 
        [Header("被驱动目标,GameObject物体")]
        public MonoBehaviour[] notEqualDriveEnableComponents;

        public override void DriveStatus()
        {
            foreach (MonoBehaviour _equalDriveEnableComponent in equalDriveEnableComponents)
            {
                // Only the component's enabled flag changes, and its GameObject stays active, so
                // the component's Update and similar callbacks stop while the GameObject remains
                // visible.
                _equalDriveEnableComponent.enabled=valueNode.AsBool;
            }

            foreach (MonoBehaviour _notEqualDriveEnableComponent in notEqualDriveEnableComponents)
            {
                // Inverting the value keeps this set opposite to the first, so the two sets swap
                // state whenever the boolean flips.
                _notEqualDriveEnableComponent.enabled = !valueNode.AsBool;
            }
        }
    }
}
