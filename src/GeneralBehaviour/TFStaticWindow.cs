/*
 * Adds an optional slide animation to StaticWindow's open and close. Awake records the local
 * position as the resting place. With moveToShow on, a shown window rests there, and a hidden one
 * sits one RectTransform width to the right. Opening slides the window in over 0.3 s and closing
 * slides it out over 0.2 s, while immediate calls just place it.
 */
using DG.Tweening;
using UnityEngine;

namespace GeneralBehaviour
{
    public class TFStaticWindow : StaticWindow
    {
        public bool moveToShow = false;
        Vector3 originalPosition;
        bool inited = false;
        protected override void Awake()
        {
            base.Awake();
            originalPosition = transform.localPosition;

        }

        public override void OpenWindow(bool immediate = false)
        {
           
            base.OpenWindow(immediate);
            if (immediate)
            {
                transform.localPosition = originalPosition;
            }
            else
            {
                if (moveToShow)
                {

                    // For example, an original x of 0 and a width of 400 place the window at x
                    // 400, and it then tweens back to 0.
                    transform.localPosition = new Vector3(originalPosition.x + transform.GetComponent<RectTransform>().rect.width
                        , originalPosition.y, originalPosition.z);
                    transform.DOLocalMove(originalPosition, 0.3f);
                }
            }

        }

        public override void CloseWindow(bool immediate = false)
        {
            if (immediate)
            {
                if (moveToShow)
                {
                    transform.localPosition = new Vector3(originalPosition.x + transform.GetComponent<RectTransform>().rect.width
                       , originalPosition.y, originalPosition.z);
                }
            }
            base.CloseWindow(immediate);
            if (!immediate)
            {
                if (moveToShow)
                {

                    // Snaps to the resting place first, so the slide-out starts from there.
                    transform.localPosition = originalPosition;
                    transform.DOLocalMove(new Vector3(originalPosition.x + transform.GetComponent<RectTransform>().rect.width
                        , originalPosition.y, originalPosition.z), 0.2f);
                }
            }
        }
    }
}
