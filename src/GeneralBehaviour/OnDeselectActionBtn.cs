/*
 * Invokes the Button's onClick whenever this object loses selection in the EventSystem, so
 * deselecting acts like a click.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace GeneralBehaviour
{
    public class OnDeselectActionBtn : MonoBehaviour, IDeselectHandler
    {
        public void OnDeselect(BaseEventData eventData)
        {
            if (GetComponent<Button>() != null)
            {
                GetComponent<Button>().onClick.Invoke();
            }

        }
    }
}
