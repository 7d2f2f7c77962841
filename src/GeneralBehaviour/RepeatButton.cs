/*
 * Lets a held Button keep firing. Once the pointer has been down for a little over 0.5 seconds,
 * Update invokes onClick every frame until the pointer is released.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace GeneralBehaviour
{
    /// <summary>重复按钮，长按会重复做事。</summary>
    [RequireComponent(typeof(Button))]
    public class RepeatButton : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
    {
        Button m_Button;

        bool m_Repeat;
        float m_RepeatInterval;

        void Awake()
        {
            m_Button = GetComponent<Button>();
        }

        void Update()
        {
            if (m_Repeat)
            {
                // m_RepeatInterval stops growing once it passes 0.5, so the repeat rate is one
                // click per frame, not one per interval. OnPointerUp resets it to zero.
                if (m_RepeatInterval > 0.5f)
                {
                    m_Button.onClick.Invoke();
                }
                else
                {
                    m_RepeatInterval += Time.deltaTime;
                }
            }
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            m_Repeat = true;
           
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            m_Repeat = false;
            m_RepeatInterval = 0.0f;
        }
    }
}
