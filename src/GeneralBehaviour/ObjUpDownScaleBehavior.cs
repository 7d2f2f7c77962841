/*
 * Shows and hides an object by sliding it vertically by yDelta world units with DOTween. After a
 * non-immediate Hide, the object is deactivated behaviorTime seconds later.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;

namespace GeneralBehaviour
{
    public class ObjUpDownScaleBehavior : ShowOrHideBehavior
    {
        readonly float yDelta = 0.1f;
       
        Renderer[] renderers;//指定的子物体
        void Awake()
        {
            renderers = GetComponentsInChildren<Renderer>();
        }
        Vector3 oriScale;
        // Start is called before the first frame update
        void Start()
        {
            oriScale = transform.localScale;

        }
        public override void Hide(bool immediatly = false)
        {
            if (!immediatly)
            {
                // Moves relative to the current position, so each non-immediate hide lowers the
                // object by 0.1 and each show raises it by 0.1. An immediate hide skips the move,
                // but Show still raises the object.
                transform.DOMove(transform.position - Vector3.up * yDelta, behaviorTime);

            }

            base.Hide(immediatly);
        }
        public override void Show()
        {
            base.Show();
            transform.DOMove(transform.position + Vector3.up * yDelta, behaviorTime);
        }
        protected override IEnumerator DelayDisactive()
        {
            yield return new UnityEngine.WaitForSeconds(behaviorTime);
            gameObject.SetActive(false);
        }
    }
}
