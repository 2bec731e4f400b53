// Stand-in for the Unity engine: UnityEngine.EventSystems. No raycasts: pointer events reach a
// GameObject only through ExecuteEvents (or by calling the handler). The selection works with or
// without an EventSystem in the scene. An active EventSystem sends, each frame, UpdateSelected to the
// selected object and then, from the keys pressed that frame, Move (arrows), Submit (Return, keypad
// Enter, Space) or Cancel (Escape), as the standalone input module does.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface IUpdateSelectedHandler : IEventSystemHandler { void OnUpdateSelected(BaseEventData eventData); }
    public interface IMoveHandler : IEventSystemHandler { void OnMove(AxisEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }
    public interface ICancelHandler : IEventSystemHandler { void OnCancel(BaseEventData eventData); }

    public enum MoveDirection { Left, Up, Right, Down, None }

    public class BaseEventData
    {
        /// <summary>
        /// The event system argument is dropped in this stub, while Unity keeps it and reaches
        /// currentInputModule and selectedObject through it.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
        public bool used { get; private set; }
        public void Use() => used = true;
    }

    public class PointerEventData : BaseEventData
    {
        /// <summary>
        /// Only Left exists here; Unity also has Right and Middle.
        /// </summary>
        public enum InputButton { Left = 0 }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public InputButton button { get; set; }
    }

    public class AxisEventData : BaseEventData
    {
        public AxisEventData(EventSystem eventSystem) : base(eventSystem) { }
        public MoveDirection moveDir { get; set; }
    }

    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> systems = new List<EventSystem>();
        /// <summary>
        /// One selection is shared by every EventSystem here, where Unity keeps one per
        /// EventSystem.
        /// </summary>
        internal static GameObject selected;
        internal static bool selecting;

        public static EventSystem current
        {
            get => systems.Count > 0 ? systems[0] : null;
            // Setting a system that is not in the list, or null, inserts it here; Unity logs an
            // error and leaves the list as it is.
            set { systems.Remove(value); systems.Insert(0, value); }
        }

        public bool sendNavigationEvents { get; set; } = true;
        public GameObject currentSelectedGameObject => selected;
        public void SetSelectedGameObject(GameObject selected) => Select(selected, new BaseEventData(this));

        /// <summary>Deselect handlers of the old selection, then select handlers of the new one.</summary>
        internal static void Select(GameObject go, BaseEventData data)
        {
            if (selecting) { Debug.LogError("Attempting to select " + go + " while already selecting an object."); return; }
            if (go == selected) return;
            selecting = true;
            try
            {
                data ??= new BaseEventData(current);
                var old = selected;
                selected = go;
                if (old != null) ExecuteEvents.Execute(old, data, ExecuteEvents.deselectHandler);
                if (go != null) ExecuteEvents.Execute(go, data, ExecuteEvents.selectHandler);
            }
            finally { selecting = false; }
        }

        protected override void OnEnable() { if (!systems.Contains(this)) systems.Add(this); }
        protected override void OnDisable() => systems.Remove(this);

        void Update()
        {
            if (current != this || selected == null || !selected.activeInHierarchy) return;
            var data = new BaseEventData(this);
            ExecuteEvents.Execute(selected, data, ExecuteEvents.updateSelectedHandler);
            if (data.used || !sendNavigationEvents || selected == null) return;
            // These are fixed keys read with GetKeyDown, so there is one move per press and no
            // repeat while a key is held; Unity's standalone module reads the Horizontal and
            // Vertical axes and repeats.
            var dir = Input.GetKeyDown(KeyCode.LeftArrow) ? MoveDirection.Left
                : Input.GetKeyDown(KeyCode.RightArrow) ? MoveDirection.Right
                : Input.GetKeyDown(KeyCode.UpArrow) ? MoveDirection.Up
                : Input.GetKeyDown(KeyCode.DownArrow) ? MoveDirection.Down : MoveDirection.None;
            if (dir != MoveDirection.None)
            {
                var axis = new AxisEventData(this) { moveDir = dir };
                ExecuteEvents.Execute(selected, axis, ExecuteEvents.moveHandler);
                if (axis.used || selected == null) return;
            }
            // Cancel goes only when no submit key is down; Unity's module checks both buttons and
            // can send both in one frame.
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetKeyDown(KeyCode.Space))
                ExecuteEvents.Execute(selected, new BaseEventData(this), ExecuteEvents.submitHandler);
            else if (Input.GetKeyDown(KeyCode.Escape))
                ExecuteEvents.Execute(selected, new BaseEventData(this), ExecuteEvents.cancelHandler);
        }

        internal static void ClearState()
        {
            systems.Clear();
            selected = null;
            selecting = false;
        }
    }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        public static T ValidateEventData<T>(BaseEventData data) where T : class =>
            data as T ?? throw new ArgumentException("Invalid type: " + data?.GetType() + " passed to event expecting " + typeof(T));

        public static EventFunction<IPointerDownHandler> pointerDownHandler => (h, d) => h.OnPointerDown(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IPointerUpHandler> pointerUpHandler => (h, d) => h.OnPointerUp(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IPointerClickHandler> pointerClickHandler => (h, d) => h.OnPointerClick(ValidateEventData<PointerEventData>(d));
        public static EventFunction<ISelectHandler> selectHandler => (h, d) => h.OnSelect(d);
        public static EventFunction<IDeselectHandler> deselectHandler => (h, d) => h.OnDeselect(d);
        public static EventFunction<IUpdateSelectedHandler> updateSelectedHandler => (h, d) => h.OnUpdateSelected(d);
        public static EventFunction<IMoveHandler> moveHandler => (h, d) => h.OnMove(ValidateEventData<AxisEventData>(d));
        public static EventFunction<ISubmitHandler> submitHandler => (h, d) => h.OnSubmit(d);
        public static EventFunction<ICancelHandler> cancelHandler => (h, d) => h.OnCancel(d);

        /// <summary>Calls the handler on every active and enabled component of target that implements T; exceptions are logged.</summary>
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            if (target == null) return false;
            // Unity returns early for a target that is not active in the hierarchy; here only
            // Behaviour handlers are filtered, so a handler that is a plain Component on an
            // inactive object is still called.
            var handlers = target.components.OfType<T>().Where(h => h is not Behaviour b || b.isActiveAndEnabled).ToList();
            foreach (var h in handlers)
            {
                try { functor(h, eventData); }
                catch (Exception e) { Debug.LogException(e); }
            }
            return handlers.Count > 0;
        }
    }

    public class EventTrigger : MonoBehaviour, IPointerDownHandler, IPointerUpHandler,
        IPointerClickHandler, ISelectHandler, IDeselectHandler,
        IUpdateSelectedHandler, IMoveHandler, ISubmitHandler, ICancelHandler
    {
        [Serializable] public class TriggerEvent : UnityEvent<BaseEventData> { }

        [Serializable]
        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerClick;
            public TriggerEvent callback = new TriggerEvent();
        }

        [SerializeField] List<Entry> m_Delegates = new List<Entry>();
        public List<Entry> triggers { get => m_Delegates; set => m_Delegates = value; }

        void Execute(EventTriggerType id, BaseEventData eventData)
        {
            foreach (var entry in m_Delegates.ToArray())
                if (entry.eventID == id) entry.callback?.Invoke(eventData);
        }

        public virtual void OnPointerDown(PointerEventData eventData) => Execute(EventTriggerType.PointerDown, eventData);
        public virtual void OnPointerUp(PointerEventData eventData) => Execute(EventTriggerType.PointerUp, eventData);
        public virtual void OnPointerClick(PointerEventData eventData) => Execute(EventTriggerType.PointerClick, eventData);
        public virtual void OnSelect(BaseEventData eventData) => Execute(EventTriggerType.Select, eventData);
        public virtual void OnDeselect(BaseEventData eventData) => Execute(EventTriggerType.Deselect, eventData);
        public virtual void OnUpdateSelected(BaseEventData eventData) => Execute(EventTriggerType.UpdateSelected, eventData);
        public virtual void OnMove(AxisEventData eventData) => Execute(EventTriggerType.Move, eventData);
        public virtual void OnSubmit(BaseEventData eventData) => Execute(EventTriggerType.Submit, eventData);
        public virtual void OnCancel(BaseEventData eventData) => Execute(EventTriggerType.Cancel, eventData);
    }

    public enum EventTriggerType
    {
        PointerDown = 2, PointerUp = 3, PointerClick = 4, Drag = 5,
        UpdateSelected = 8, Select = 9, Deselect = 10, Move = 11,
        Submit = 15, Cancel = 16,
    }
}
