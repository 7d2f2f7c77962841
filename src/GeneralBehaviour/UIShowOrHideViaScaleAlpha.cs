/*
 * Hides by fading the first Image found on this object or its children to targetAlpha and
 * shrinking the transform to targetScale times its Awake scale. Show snaps both back. With the
 * defaults and an original scale of 1, a hide ends at alpha 0.6 and scale 0.8, and the object is
 * deactivated after behaviorTime.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

namespace GeneralBehaviour
{
    public class UIShowOrHideViaScaleAlpha : ShowOrHideBehavior
    {
        Image mImage;
        Vector3 oriScale;
        public float targetAlpha = 0.6f;
        public float targetScale = 0.8f;
        private void Awake()
        {
            // An Image must exist on this object or below it. Awake forces its alpha to 1, so the
            // shown state is fully opaque.
            mImage = GetComponentInChildren<Image>();

            Color oriColor = mImage.color;
            oriColor.a = 1;
            mImage.color = oriColor;
            oriScale = transform.localScale;
            
        }
        public override void Hide(bool immediatly = false)
        {
            if (immediatly)
            {
                Color color = mImage.color;

                color.a = targetAlpha;

                mImage.color = color;

                transform.localScale = oriScale * targetScale;
            }
            else
            {
                mImage.DOFade(targetAlpha, behaviorTime);

                transform.DOScale(oriScale * targetScale, behaviorTime);
            }

            base.Hide(immediatly);
        }
        public override void Show()
        {
            Color color = mImage.color;

            color.a = 1;

            mImage.color = color;

            transform.localScale = oriScale;

            base.Show();

        }

        protected override IEnumerator DelayDisactive()
        {
            yield return new WaitForSeconds(behaviorTime);
            gameObject.SetActive(false);
        }
    }
}
