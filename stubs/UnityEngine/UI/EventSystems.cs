// Stand-in for Unity's event system (UnityEngine.EventSystems): EventSystem with mouse processing, event data, handlers, ExecuteEvents.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        internal virtual bool IsActive() => isActiveAndEnabled;
    }

    public interface IEventSystemHandler { }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }

    public class BaseEventData
    {
        /// <summary>
        /// The event system argument is dropped, so the data keeps no link to it. Unity's
        /// BaseEventData holds it and serves currentInputModule and selectedObject from it.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public int pointerId { get; set; } = -1;
        public Vector2 position { get; set; }
        public InputButton button { get; set; }
        public GameObject pointerPress { get; set; }
    }

    /// <summary>Delivers an event to every active component of a GameObject that implements the handler interface.</summary>
    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);
        public static EventFunction<IPointerDownHandler> pointerDownHandler { get; } = (h, e) => h.OnPointerDown(ValidateEventData<PointerEventData>(e));
        public static EventFunction<IPointerUpHandler> pointerUpHandler { get; } = (h, e) => h.OnPointerUp(ValidateEventData<PointerEventData>(e));
        public static EventFunction<IPointerClickHandler> pointerClickHandler { get; } = (h, e) => h.OnPointerClick(ValidateEventData<PointerEventData>(e));
        public static EventFunction<ISelectHandler> selectHandler { get; } = (h, e) => h.OnSelect(e);
        public static EventFunction<IDeselectHandler> deselectHandler { get; } = (h, e) => h.OnDeselect(e);

        public static T ValidateEventData<T>(BaseEventData data) where T : class =>
            data as T ?? throw new ArgumentException($"Invalid type: {data?.GetType()} passed to event expecting {typeof(T)}");

        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            var handlers = Handlers<T>(target);
            foreach (var h in handlers)
            {
                try { functor(h, eventData); }
                catch (Exception e) { Debug.LogException(e); }
            }
            return handlers.Count > 0;
        }
        static List<T> Handlers<T>(GameObject go) =>
            go == null || !go.activeInHierarchy ? new List<T>() : go.GetComponents<T>().Where(h => !(h is Behaviour b) || b.isActiveAndEnabled).ToList();
        /// <summary>The first GameObject from root upwards that handles T.</summary>
        internal static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
        {
            for (var t = root == null ? null : root.transform; t != null; t = t.parent)
                if (Handlers<T>(t.gameObject).Count > 0) return t.gameObject;
            return null;
        }
        internal static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            var go = GetEventHandler<T>(root);
            if (go != null) Execute(go, eventData, functor);
            return go;
        }
    }

    /// <summary>Keeps the selection, raycasts the UI under a pointer and, as the scene's input module, turns mouse presses into pointer events.</summary>
    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> systems = new List<EventSystem>();
        public static EventSystem current => systems.Count > 0 ? systems[0] : null;
        public GameObject currentSelectedGameObject { get; private set; }
        internal bool alreadySelecting;
        readonly GameObject[] pressed = new GameObject[3];

        void OnEnable() => systems.Add(this);
        void OnDisable() => systems.Remove(this);

        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer = null)
        {
            pointer = pointer ?? new BaseEventData(this);
            if (alreadySelecting) { Debug.LogError("Attempting to select " + selected + " while already selecting an object."); return; }
            if (selected == currentSelectedGameObject) return;
            alreadySelecting = true;
            try
            {
                ExecuteEvents.Execute(currentSelectedGameObject, pointer, ExecuteEvents.deselectHandler);
                currentSelectedGameObject = selected;
                ExecuteEvents.Execute(selected, pointer, ExecuteEvents.selectHandler);
            }
            finally { alreadySelecting = false; }
        }

        /// <summary>Whether the mouse (negative id) or the touch with that finger id is over a UI Graphic.</summary>
        public bool IsPointerOverGameObject(int pointerId = -1)
        {
            // Unity answers from the input module's last raycast for that pointer. Here a fresh
            // raycast is made at the time of the call.
            if (pointerId < 0) return RaycastTop(Input.mousePosition) != null;
            foreach (var t in Input.touches) if (t.fingerId == pointerId) return RaycastTop(t.position) != null;
            return false;
        }

        /// <summary>The top-most Graphic under a screen point (z = display index) on the root canvases of that display.</summary>
        internal static GameObject RaycastTop(Vector3 screen)
        {
            GameObject top = null;
            // Canvases are visited in the order FindObjectsOfType returns them, and graphics in
            // hierarchy order; the last hit wins. Unlike Unity's GraphicRaycaster, canvas sorting
            // order plays no part in choosing the top-most graphic.
            foreach (var canvas in FindObjectsOfType<Canvas>())
            {
                if (!canvas.isActiveAndEnabled || !canvas.isRootCanvas || canvas.targetDisplay != (int)screen.z) continue;
                canvas.FitToScreen();
                foreach (var g in canvas.GetComponentsInChildren<Graphic>())
                    if (g.HitBy(new Vector3(screen.x, screen.y, 0f))) top = g.gameObject;
            }
            return top;
        }

        /// <summary>
        /// The EventSystem reads the mouse itself, whereas Unity leaves this to an input module
        /// component such as StandaloneInputModule. Only the three mouse buttons produce events
        /// here, as down, up and click, with no drag, scroll, keyboard navigation or touch events.
        /// </summary>
        void Update()
        {
            if (current != this) return;
            var pos = Input.mousePosition;
            for (int b = 0; b < pressed.Length; b++)
            {
                if (Input.GetMouseButtonDown(b))
                {
                    var hit = RaycastTop(pos);
                    var data = new PointerEventData(this) { position = pos, button = (PointerEventData.InputButton)b, pointerId = -1 - b };
                    if (ExecuteEvents.GetEventHandler<ISelectHandler>(hit) != currentSelectedGameObject) SetSelectedGameObject(null, data);
                    pressed[b] = ExecuteEvents.ExecuteHierarchy(hit, data, ExecuteEvents.pointerDownHandler) ?? ExecuteEvents.GetEventHandler<IPointerClickHandler>(hit);
                }
                if (Input.GetMouseButtonUp(b) && pressed[b] != null)
                {
                    var data = new PointerEventData(this) { position = pos, button = (PointerEventData.InputButton)b, pointerId = -1 - b, pointerPress = pressed[b] };
                    ExecuteEvents.Execute(pressed[b], data, ExecuteEvents.pointerUpHandler);
                    if (ExecuteEvents.GetEventHandler<IPointerClickHandler>(RaycastTop(pos)) == pressed[b]) ExecuteEvents.Execute(pressed[b], data, ExecuteEvents.pointerClickHandler);
                    pressed[b] = null;
                }
            }
        }
    }
}
