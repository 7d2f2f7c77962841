/*
 * When the pointer clicks an interactable Button on the same object, plays a sound through
 * SoundManager. It uses the assigned clip if there is one, and otherwise a random interactive
 * sound. Nothing plays if the object has no Button, the button is not interactable, or no
 * SoundManager instance exists.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace GeneralBehaviour
{
    public class ButtonSound : MonoBehaviour, IPointerClickHandler
    {
        Button myButton;//当前按钮
        public AudioClip soundAudioClip;
        public void OnPointerClick(PointerEventData eventData)
        {
            if (myButton != null)
            {
                if (myButton.interactable)
                {
                    if (soundAudioClip != null)
                    {
                        SoundManager.Instance?.PlayAudioClip(soundAudioClip);
                    }
                    else
                    {
                        if (SoundManager.Instance != null)
                        {
                            SoundManager.Instance.PlayInteractiveAudioClip();
                        }
                    }
                }
            }

        }

        private void Awake()
        {
            myButton = GetComponent<Button>();
        }
    }
}
