/*
 * Turns a press held for more than 1.2 seconds into an edit mode. In that mode a child named
 * "RemoveBtn", hidden at Awake, is shown and selected, and this object's own Button is made
 * non-interactable. Pointer down and up only record the press, Update does the timing each frame,
 * and CancelEditMode undoes the change.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace GeneralBehaviour
{
    public class CanRemoveBtn : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
    {
        bool down;
        float downTime;
        bool isEditMode = false;

        Button removeBtn;
        public void OnPointerDown(PointerEventData eventData)
        {
            down = true;
            downTime = Time.time;
        }
        public void OnPointerUp(PointerEventData eventData)
        {
            down = false;
        }


        private void Awake()
        {
            // Without that child, removeBtn stays null, and Update and CancelEditMode then do
            // nothing.
            if (transform.Find("RemoveBtn") != null)
            {
                removeBtn = transform.Find("RemoveBtn").GetComponent<Button>();
                removeBtn.gameObject.SetActive(false);
            }

        }
        private void Update()
        {
            if (down && removeBtn!=null)
            {
                // The check repeats every frame while the press is held, so once 1.2 s have passed
                // these steps run again each frame until the pointer is released.
                if (Time.time - downTime > 1.2f)
                {
                    removeBtn.gameObject.SetActive(true);
                    removeBtn.Select();
                    GetComponent<Button>().interactable = false;
                    isEditMode = true;
                }
            }
        }

        public void CancelEditMode()
        {
            if(isEditMode && removeBtn!=null)
            {
                removeBtn.gameObject.SetActive(false);
                GetComponent<Button>().interactable = true;
                isEditMode = false;
            }
        }

    }
}
