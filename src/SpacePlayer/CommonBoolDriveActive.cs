/*
 * Shows or hides two groups of GameObjects from one JSON boolean. The caller must set valueNode
 * before calling DriveStatus. Objects in the first array become active when the value is true;
 * objects in the second array become active when it is false.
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
    public class CommonBoolDriveActive : BaseDatumDriver
    {
        /// <summary>
        /// 取决于变量valueNode存储的数据的布尔值驱动的激活的目标组件，是相等的情况下激活的物体(当变量valueNode存储的数据的布尔值等于true的情况下的目标组件)
        /// </summary>
        /// 
        [Header("被驱动目标,GameObject物体")]
        public GameObject[] equalDriveActiveGameObjects;

        /// <summary>
        /// 取决于变量valueNode存储的数据的布尔值驱动的激活的目标组件，是不想等的情况下激活的物体(当变量valueNode存储的数据的布尔值等于false的情况下为激活状态的目标组件)
        /// </summary>
        /// 
        [Header("被驱动目标,GameObject物体")]
        public GameObject[] notEqualDriveActiveGameObjects;

        public override void DriveStatus()
        {
            foreach (GameObject _equalDriveActiveGameObject in equalDriveActiveGameObjects)
            {
                // Each object in this group copies the boolean directly, so true activates it and
                // false deactivates it.
                _equalDriveActiveGameObject.SetActive(valueNode.AsBool);
            }

            foreach (GameObject _notEqualDriveActiveGameObject in notEqualDriveActiveGameObjects)
            {
                // The negation keeps the two groups opposite, so after any call one group is
                // active and the other is inactive.
                _notEqualDriveActiveGameObject.SetActive(!valueNode.AsBool);
            }
        }
    }
}
