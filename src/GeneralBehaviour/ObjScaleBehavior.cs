/*
 * Shows and hides an object by tweening its local scale with DOTween, on top of the activation
 * handling in ShowOrHideBehavior. The scale captured in Awake is the shown size. Hide shrinks the
 * object toward hideScale, and Show grows it back.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;

namespace GeneralBehaviour
{
    public class ObjScaleBehavior : ShowOrHideBehavior
    {

        public Vector3 hideScale = new Vector3(0.1f, 0.1f, 0.1f);

        Vector3 oriScale;
        void Awake()
        {
            oriScale = transform.localScale;
        }
        internal void SetTarget(Vector3 _hideScale)
        {
            hideScale = _hideScale;
        }
        public override void Hide(bool immediatly = false)
        {
            if (immediatly)
            {
                transform.localScale = hideScale;
            }
            else
            {
                transform.DOScale(hideScale, behaviorTime);
            }
            base.Hide(immediatly);

        }
        public override void Show()
        {
            base.Show();
            // Two-stage show: with behaviorTime 0.5, the object tweens for 0.4 s to one tenth of
            // its original scale, then for 0.1 s up to its full original scale.
            transform.DOScale(oriScale * 0.1f, behaviorTime * 0.8f).onComplete=()=> {
                transform.DOScale(oriScale, behaviorTime * 0.2f);
            };
        }
        protected override IEnumerator DelayDisactive()
        {
            yield return new WaitForSeconds(behaviorTime);
            gameObject.SetActive(false);
        }
    }
}
