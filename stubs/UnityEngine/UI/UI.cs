// Stand-in for Unity's UI package (UnityEngine.UI) and TextMesh Pro (TMPro): graphics and controls that keep values and raise events.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>A UI element drawn in a canvas; every one is a raycast target.</summary>
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] Color m_Color = Color.white;
        public virtual Color color { get => m_Color; set => m_Color = value; }

        /// <summary>Whether a screen point (in its root canvas's units) falls inside this rect and no CanvasGroup above blocks raycasts.</summary>
        internal bool HitBy(Vector3 screen)
        {
            // Every active Graphic can be hit here, because Unity's raycastTarget switch is
            // absent. A CanvasGroup with ignoreParentGroups also does not stop the walk up the
            // parents, as it does in Unity.
            if (!isActiveAndEnabled || !(transform is RectTransform rt)) return false;
            foreach (var g in GetComponentsInParent<CanvasGroup>()) if (g.enabled && !g.blocksRaycasts) return false;
            var local = rt.InverseTransformPoint(screen);
            return rt.rect.Contains(new Vector2(local.x, local.y));
        }
    }

    public class Image : Graphic
    {
        [SerializeField] Sprite m_Sprite;
        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
    }

    public class RawImage : Graphic
    {
        [SerializeField] Texture m_Texture;
        public Texture texture { get => m_Texture; set => m_Texture = value; }
    }

    public class Text : Graphic
    {
        [SerializeField] string m_Text = "";
        public virtual string text { get => m_Text; set => m_Text = value ?? ""; }
    }

    [Serializable]
    public struct ColorBlock
    {
        [SerializeField] float m_ColorMultiplier;
        public float colorMultiplier { get => m_ColorMultiplier; set => m_ColorMultiplier = value; }
    }

    /// <summary>Base of the controls: interactable (also through parent CanvasGroups), colours, selection on press.</summary>
    public class Selectable : UIBehaviour, IPointerDownHandler
    {
        [SerializeField] bool m_Interactable = true;
        [SerializeField] ColorBlock m_Colors = new ColorBlock { colorMultiplier = 1f };
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
        public ColorBlock colors { get => m_Colors; set => m_Colors = value; }

        internal bool IsInteractable()
        {
            if (!m_Interactable) return false;
            foreach (var g in GetComponentsInParent<CanvasGroup>()) if (g.enabled && !g.interactable) return false;
            return true;
        }
        public virtual void Select()
        {
            var es = EventSystem.current;
            if (es != null && !es.alreadySelecting) es.SetSelectedGameObject(gameObject);
        }
        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && IsInteractable() && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(gameObject, eventData);
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        [SerializeField] ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }
        /// <summary>A left click raises onClick while the button is active and interactable.</summary>
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable()) m_OnClick.Invoke();
        }
    }

    public class Slider : Selectable
    {
        [Serializable] public class SliderEvent : UnityEvent<float> { }
        [SerializeField] float m_MinValue, m_MaxValue = 1f, m_Value;
        [SerializeField] SliderEvent m_OnValueChanged = new SliderEvent();
        public SliderEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public float minValue { get => m_MinValue; set { if (m_MinValue == value) return; m_MinValue = value; Set(m_Value, true); } }
        public float maxValue { get => m_MaxValue; set { if (m_MaxValue == value) return; m_MaxValue = value; Set(m_Value, true); } }
        public virtual float value { get => m_Value; set => Set(value, true); }
        public virtual void SetValueWithoutNotify(float input) => Set(input, false);
        /// <summary>Clamps to [minValue, maxValue]; raises onValueChanged only when the value changes.</summary>
        void Set(float input, bool notify)
        {
            float v = Mathf.Clamp(input, m_MinValue, m_MaxValue);
            if (v == m_Value) return;
            m_Value = v;
            if (notify) m_OnValueChanged.Invoke(v);
        }
    }

    /// <summary>Text entry: a text change raises onValueChanged; leaving the selected field raises onEndEdit.</summary>
    public class InputField : Selectable, ISelectHandler, IDeselectHandler
    {
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [SerializeField] string m_Text = "";
        [SerializeField] SubmitEvent m_OnEndEdit = new SubmitEvent();
        [SerializeField] OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        bool editing;
        public SubmitEvent onEndEdit { get => m_OnEndEdit; set => m_OnEndEdit = value; }
        public OnChangeEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public string text
        {
            get => m_Text;
            // No character limit or content validation is applied. Unity's InputField trims and
            // validates the text before raising onValueChanged.
            set { value = value ?? ""; if (m_Text == value) return; m_Text = value; m_OnValueChanged.Invoke(value); }
        }
        /// <summary>
        /// No keyboard input is read while the field is selected, so text changes only through the
        /// text property. Unity's field takes typed characters while it is focused.
        /// </summary>
        public virtual void OnSelect(BaseEventData eventData) => editing = IsInteractable();
        public virtual void OnDeselect(BaseEventData eventData)
        {
            if (!editing) return;
            editing = false;
            m_OnEndEdit.Invoke(m_Text);
        }
    }

    /// <summary>A choice among options; value is the chosen index.</summary>
    public class Dropdown : Selectable
    {
        [Serializable]
        public class OptionData
        {
            [SerializeField] string m_Text;
            public string text { get => m_Text; set => m_Text = value; }
            public OptionData() { }
            public OptionData(string text) { m_Text = text; }
        }
        [Serializable] public class DropdownEvent : UnityEvent<int> { }
        [SerializeField] List<OptionData> m_Options = new List<OptionData>();
        [SerializeField] int m_Value;
        [SerializeField] DropdownEvent m_OnValueChanged = new DropdownEvent();
        public List<OptionData> options { get => m_Options; set => m_Options = value; }
        public DropdownEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public int value { get => m_Value; set => Set(value, true); }
        public void SetValueWithoutNotify(int input) => Set(input, false);
        /// <summary>Clamps to the options; nothing happens when there are none or the index stays.</summary>
        void Set(int input, bool notify)
        {
            if (m_Options.Count == 0) return;
            int v = Mathf.Clamp(input, 0, m_Options.Count - 1);
            if (v == m_Value) return;
            m_Value = v;
            if (notify) m_OnValueChanged.Invoke(m_Value);
        }
    }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.UI;

    public abstract class TMP_Text : Graphic
    {
        [SerializeField] protected string m_text = "";
        public virtual string text { get => m_text; set => m_text = value ?? ""; }
    }

    /// <summary>The UI text component a scene holds (TMP_Text is abstract).</summary>
    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        [SerializeField] protected string m_Text = "";
        /// <summary>
        /// Assigning only stores the text. TextMesh Pro's TMP_InputField also raises its
        /// onValueChanged event, which this stub does not have.
        /// </summary>
        public string text { get => m_Text; set => m_Text = value ?? ""; }
    }
}
