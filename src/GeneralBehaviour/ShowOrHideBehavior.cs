/*
 * Base visibility behaviour. Hide either deactivates the object at once or, when it is active in
 * the hierarchy, starts the overridable DelayDisactive coroutine. Show reactivates the object and
 * stops any pending deactivation.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GeneralBehaviour
{
    public class ShowOrHideBehavior:MonoBehaviour
    {
        public float behaviorTime = 0.5f;
        [Multiline(5)]
        public string behaviorDescrption="";
        IEnumerator delayDisactiveEnumerator;
        
        public virtual void Hide(bool immediatly = false)
        {
            if (immediatly)
            {
                gameObject.SetActive(false);
                return;
            }
            // A coroutine cannot start on an inactive object, so a delayed hide is skipped when
            // the object is already hidden.
            if (gameObject.activeInHierarchy)
            {
                delayDisactiveEnumerator = DelayDisactive();
                StartCoroutine(delayDisactiveEnumerator);
            }
        }
        public virtual void Show()
        {
            gameObject.SetActive(true);
            if (delayDisactiveEnumerator != null)
            {
                StopCoroutine(delayDisactiveEnumerator);
            }
        }

        protected virtual IEnumerator DelayDisactive()
        {
            // The subclasses here override this to wait behaviorTime and then deactivate; this
            // version only waits one frame.
            yield return 0;
        }


    }
}
