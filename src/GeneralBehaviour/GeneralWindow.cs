/*
 * Base class for windows that hand their visibility to a ShowOrHideBehavior. It uses the inspector
 * reference if set, otherwise one found on the same object, and otherwise adds a
 * UIShowHideViaAlpha. Start then shows the window or hides it instantly according to
 * defaultIsOpening. OpenWindow and CloseWindow call the behaviour first and the overridable hooks
 * after it.
 */
using UnityEngine;

namespace GeneralBehaviour
{
    public class GeneralWindow : MonoBehaviour
    {
        public ShowOrHideBehavior myShowOrHideBehaviour;
        public bool defaultIsOpening = false;

        protected virtual void Awake()
        {
            if (myShowOrHideBehaviour == null)
            {
                myShowOrHideBehaviour = GetComponent<ShowOrHideBehavior>();
            }
            if (myShowOrHideBehaviour == null)
            {
                myShowOrHideBehaviour = gameObject.AddComponent<UIShowHideViaAlpha>();
            }

        }
        protected virtual void Start()
        {
            if (defaultIsOpening)
            {
                myShowOrHideBehaviour.Show();
            }
            else
            {
                // Passing true deactivates the object at once, so a window that is closed by
                // default skips the hide animation.
                myShowOrHideBehaviour.Hide(true);
            }

        }
        protected virtual void Update()
        {

        }

        public void OpenWindow()
        {
            myShowOrHideBehaviour.Show();
            OnOpenWindow();
        }
        protected virtual void OnOpenWindow() { }

        public void CloseWindow()
        {
            myShowOrHideBehaviour.Hide();
            OnCloseWindow();
        }
        protected virtual void OnCloseWindow() { }
    }

}
