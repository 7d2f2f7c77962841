/*
 * Turns physics collisions of this object into UnityEvents, split by whether the other object's
 * name is in targetObjsNames. Enter, stay and exit each get the name through TryGetOtherName, then
 * InvokeMatch fires the matching or the mismatching event. Enter and exit are wrapped in
 * OnStartShow/OnEndShow while stay is not. With a null or empty name list nothing fires, not even
 * the wrong-object events.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;

namespace Wormhole
{
    [RequireComponent(typeof(Rigidbody))]
    public class DispObjCollisionToEvent : DisplayBase
    {
        [Header("白名单物体名称；碰撞对方名与其中任一项相同视为正确")]
        public string[] targetObjsNames;

        [Header("与白名单物体发生碰撞进入时")]
        public UnityEvent collisionEnterEvent;

        [Header("与白名单物体保持碰撞时（每物理帧）")]
        public UnityEvent stayEvent;

        [Header("与白名单物体结束碰撞时")]
        public UnityEvent collisionExitEvent;

        [Header("与非白名单物体发生碰撞进入时")]
        public UnityEvent collisionEnterWrongEvent;

        [Header("与非白名单物体保持碰撞时（每物理帧）")]
        public UnityEvent stayWrongEvent;

        [Header("与非白名单物体结束碰撞时")]
        public UnityEvent collisionExitWrongEvent;

        public void SetTargetObjs(string name)
        {
            // Replaces the whole list with one name; null or empty leaves an empty list, which
            // silences all six events.
            targetObjsNames = string.IsNullOrEmpty(name) ? new string[0] : new[] { name };
        }

        public void SetTargetObjsByGameObject(GameObject obj)
        {
            // Stores the object's name at call time only; renaming the object later does not
            // update the list.
            targetObjsNames = obj == null ? new string[0] : new[] { obj.name };
        }

        private void OnCollisionEnter(Collision collision)
        {
            string otherName;
            if (!TryGetOtherName(collision, out otherName))
            {
                return;
            }

            OnStartShow();
            InvokeMatch(otherName, collisionEnterEvent, collisionEnterWrongEvent);
            OnEndShow();
        }

        /// <summary>
        /// Runs every physics step during contact, so it skips the OnStartShow/OnEndShow pair used
        /// by enter and exit.
        /// </summary>
        private void OnCollisionStay(Collision collision)
        {
            string otherName;
            if (!TryGetOtherName(collision, out otherName))
            {
                return;
            }

            InvokeMatch(otherName, stayEvent, stayWrongEvent);
        }

        private void OnCollisionExit(Collision collision)
        {
            string otherName;
            if (!TryGetOtherName(collision, out otherName))
            {
                return;
            }

            OnStartShow();
            InvokeMatch(otherName, collisionExitEvent, collisionExitWrongEvent);
            OnEndShow();
        }

        private bool TryGetOtherName(Collision collision, out string otherName)
        {
            otherName = null;
            if (collision == null || collision.gameObject == null)
            {
                return false;
            }

            // Returning false here both silences every event for an empty list and lets
            // IsTargetName index the array without a null check.
            if (targetObjsNames == null || targetObjsNames.Length == 0)
            {
                return false;
            }

            // Matching is by exact, case-sensitive name, so an instantiated copy named with the
            // "(Clone)" suffix does not match its prefab's name.
            otherName = collision.gameObject.name;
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
        /// Linear scan; duplicate names in the list have no extra effect.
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
