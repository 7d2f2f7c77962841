/*
 * Shows and hides UI by fading alpha. Hide fades every listed Image and Text to targetAlpha,
 * either instantly or with DOTween over behaviorTime, before the base class deactivates the
 * object. Show sets alpha back to 1 at once and reactivates the object.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

namespace GeneralBehaviour
{

    public class UIShowHideViaAlpha : ShowOrHideBehavior
    {
        public float targetAlpha = 0.1f;
        public Image[] images;//指定的子物体
        public Text[] texts;
        private void Awake()
        {
            // Arrays left empty in the inspector are filled from this object and its children.
            // Inactive children are skipped by default, and only components present at Awake are
            // affected.
            if(images == null || images.Length==0)
            images = GetComponentsInChildren<Image>();

            if (texts == null || texts.Length == 0)
                texts = GetComponentsInChildren<Text>();
        }

        public override void Hide(bool immediatly = false)
        {

            foreach (var item in images)
            {
                if (immediatly)
                {
                    Color color = item.color;
                    color.a = targetAlpha;
                    item.color = color;

                }
                else
                {
                    item.DOFade(targetAlpha, behaviorTime);
                }

            }
            foreach (var item in texts)
            {
                if (immediatly)
                {
                    Color color = item.color;
                    color.a = targetAlpha;
                    item.color = color;

                }
                else
                {
                    item.DOFade(targetAlpha, behaviorTime);
                }

            }
            base.Hide(immediatly);
        }
        public override void Show()
        {
            // Alpha is forced to 1, not to each element's starting alpha, so an element that began
            // partly transparent becomes opaque after the first Show.
            foreach (var item in images)
            {
                Color color = item.color;

                color.a = 1;

                item.color = color;

            }
            foreach (var item in texts)
            {
                Color color = item.color;
                color.a = 1;
                item.color = color;

            }
            base.Show();
        }
        protected override IEnumerator DelayDisactive()
        {
            yield return new WaitForSeconds(behaviorTime);
            gameObject.SetActive(false);
        }
    }
}
