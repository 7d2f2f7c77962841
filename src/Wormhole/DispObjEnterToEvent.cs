/*
 * Turns trigger contacts of this object into UnityEvents, split by whether the other collider's
 * object name is in targetObjsNames. Enter, stay and exit each get the name through
 * TryGetOtherName, then InvokeMatch fires the matching or the mismatching event. Enter and exit
 * are wrapped in OnStartShow/OnEndShow while stay is not. A null or empty name list suppresses
 * every event, wrong ones included.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;

namespace Wormhole
{
    [RequireComponent(typeof(Rigidbody))]
    public class DispObjEnterToEvent : DisplayBase
    {
        [Header("白名单物体名称；对方名与其中任一项相同视为正确")]
        public string[] targetObjsNames;

        [Header("进入白名单物体 Trigger 时")]
        public UnityEvent enterEvent;

        [Header("停留在白名单物体 Trigger 内时（每物理帧）")]
        public UnityEvent stayEvent;

        [Header("离开白名单物体 Trigger 时")]
        public UnityEvent exitEvent;

        /// <summary>
        /// Loads Inspector bindings serialized under the given name into this field so they are not
        /// lost.
        /// </summary>
        [Header("进入非白名单物体 Trigger 时")]
        [FormerlySerializedAs("enterWronrEvent")]
        public UnityEvent enterWrongEvent;

        [Header("停留在非白名单物体 Trigger 内时（每物理帧）")]
        public UnityEvent stayWrongEvent;

        [Header("离开非白名单物体 Trigger 时")]
        [FormerlySerializedAs("exitWronrEvent")]
        public UnityEvent exitWrongEvent;

        public void SetTargetObjs(string name)
        {
            // Replaces the list with a single name; null or empty empties it and mutes all six
            // events.
            targetObjsNames = string.IsNullOrEmpty(name) ? new string[0] : new[] { name };
        }

        public void SetTargetObjsByGameObject(GameObject obj)
        {
            // Copies the object's current name; later renames of that object are not tracked.
            targetObjsNames = obj == null ? new string[0] : new[] { obj.name };
        }

        private void OnTriggerEnter(Collider other)
        {
            string otherName;
            if (!TryGetOtherName(other, out otherName))
            {
                return;
            }

            OnStartShow();
            InvokeMatch(otherName, enterEvent, enterWrongEvent);
            OnEndShow();
        }

        /// <summary>
        /// Fires each physics step while overlapping, so it is not wrapped in
        /// OnStartShow/OnEndShow.
        /// </summary>
        private void OnTriggerStay(Collider other)
        {
            string otherName;
            if (!TryGetOtherName(other, out otherName))
            {
                return;
            }

            InvokeMatch(otherName, stayEvent, stayWrongEvent);
        }

        private void OnTriggerExit(Collider other)
        {
            string otherName;
            if (!TryGetOtherName(other, out otherName))
            {
                return;
            }

            OnStartShow();
            InvokeMatch(otherName, exitEvent, exitWrongEvent);
            OnEndShow();
        }

        private bool TryGetOtherName(Collider other, out string otherName)
        {
            otherName = null;
            if (other == null || other.gameObject == null)
            {
                return false;
            }

            // Returning false here both mutes every event for an empty list and lets IsTargetName
            // index the array without a null check.
            if (targetObjsNames == null || targetObjsNames.Length == 0)
            {
                return false;
            }

            // The name comes from the collider's GameObject, which may be a child of the object
            // that holds the Rigidbody.
            otherName = other.gameObject.name;
            return true;
        }

        private void InvokeMatch(string otherName, UnityEvent matchEvent, UnityEvent mismatchEvent)
        {
            if (IsTargetName(otherName))
            {
                matchEvent?.Invoke();
            }
            else
            {
                mismatchEvent?.Invoke();
            }
        }

        /// <summary>
        /// Exact, case-sensitive comparison over the whole list; returns at the first hit.
        /// </summary>
        private bool IsTargetName(string otherName)
        {
            for (int i = 0; i < targetObjsNames.Length; i++)
            {
                if (targetObjsNames[i] == otherName)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
