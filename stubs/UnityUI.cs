// Stand-in for the Unity engine: the UnityEngine.UI controls, with Unity's rules and no drawing.
// Slider clamps and rounds through its protected virtual Set and fires onValueChanged only on a
// change; Toggle, Dropdown and InputField fire theirs only on a change too. Dropdown.value
// updates captionText before it fires. InputField gets focus when selected or activated and loses it
// (firing onEndEdit) when deactivated, deselected, disabled, or on Return/Escape while focused. A
// slider's handle is placed along its parent's rect by the value, as Unity's slider does.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace UnityEngine
{
    /// <summary>
    /// Canvas has no members here, unlike Unity's, which holds render mode, scale factor and
    /// sorting settings.
    /// </summary>
    public sealed class Canvas : Behaviour { }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] Color m_Color = Color.white;
        public virtual Color color { get => m_Color; set => m_Color = value; }
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Text : MaskableGraphic
    {
        [SerializeField] string m_Text = "";
        public virtual string text { get => m_Text; set => m_Text = value ?? ""; }
    }

    public class Image : MaskableGraphic
    {
        [SerializeField] float m_FillAmount = 1f;
        public Sprite sprite { get; set; }
        public float fillAmount { get => m_FillAmount; set => m_FillAmount = Mathf.Clamp01(value); }
    }

    public class Selectable : UIBehaviour, IMoveHandler, IPointerDownHandler, ISelectHandler, IDeselectHandler
    {
        [SerializeField] bool m_Interactable = true;
        [SerializeField] Graphic m_TargetGraphic;

        /// <summary>Made non-interactable while selected, the object is deselected (as Unity).</summary>
        public bool interactable
        {
            get => m_Interactable;
            set
            {
                if (m_Interactable == value) return;
                m_Interactable = value;
                if (!value && EventSystem.selected == gameObject) EventSystem.Select(null, null);
            }
        }
        public Graphic targetGraphic { get => m_TargetGraphic; set => m_TargetGraphic = value; }
        public Image image { get => m_TargetGraphic as Image; set => m_TargetGraphic = value; }
        /// <summary>
        /// Only the flag is read, unlike Unity, which also returns false when a parent CanvasGroup
        /// blocks interaction.
        /// </summary>
        public virtual bool IsInteractable() => m_Interactable;

        /// <summary>As Unity: without a target graphic, the Graphic on the same object is taken.</summary>
        protected override void Awake()
        {
            if (m_TargetGraphic == null) m_TargetGraphic = GetComponent<Graphic>();
        }

        public virtual void Select()
        {
            if (!EventSystem.selecting) EventSystem.Select(gameObject, null);
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && IsInteractable()) EventSystem.Select(gameObject, eventData);
        }

        /// <summary>
        /// Empty here; Unity's Selectable moves the selection to the neighbouring selectable in the
        /// event's direction.
        /// </summary>
        public virtual void OnMove(AxisEventData eventData) { }
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        [SerializeField] ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }

        void Press()
        {
            if (IsActive() && IsInteractable()) m_OnClick.Invoke();
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) Press();
        }

        public virtual void OnSubmit(BaseEventData eventData) => Press();
    }

    public class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable] public class ToggleEvent : UnityEvent<bool> { }
        public ToggleEvent onValueChanged = new ToggleEvent();
        [SerializeField] bool m_IsOn;

        public bool isOn { get => m_IsOn; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        /// <summary>
        /// Only the flag changes: Unity's Toggle also shows or hides its checkmark graphic and, in
        /// a ToggleGroup, follows the group's rules, which this stub lacks.
        /// </summary>
        void Set(bool value, bool sendCallback)
        {
            if (m_IsOn == value) return;
            m_IsOn = value;
            if (sendCallback) onValueChanged.Invoke(m_IsOn);
        }

        void InternalToggle()
        {
            if (IsActive() && IsInteractable()) isOn = !isOn;
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) InternalToggle();
        }

        public virtual void OnSubmit(BaseEventData eventData) => InternalToggle();
    }

    public class Slider : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        [Serializable] public class SliderEvent : UnityEvent<float> { }

        [SerializeField] RectTransform m_FillRect, m_HandleRect;
        [SerializeField] Direction m_Direction;
        [SerializeField] float m_MinValue, m_MaxValue = 1f;
        [SerializeField] bool m_WholeNumbers;
        [SerializeField] protected float m_Value;
        [SerializeField] SliderEvent m_OnValueChanged = new SliderEvent();

        public RectTransform fillRect { get => m_FillRect; set { m_FillRect = value; UpdateVisuals(); } }
        public RectTransform handleRect { get => m_HandleRect; set { m_HandleRect = value; UpdateVisuals(); } }
        public Direction direction { get => m_Direction; set { m_Direction = value; UpdateVisuals(); } }
        public SliderEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        public float minValue
        {
            get => m_MinValue;
            set { if (m_MinValue == value) return; m_MinValue = value; Set(m_Value); UpdateVisuals(); }
        }
        public float maxValue
        {
            get => m_MaxValue;
            set { if (m_MaxValue == value) return; m_MaxValue = value; Set(m_Value); UpdateVisuals(); }
        }
        public bool wholeNumbers
        {
            get => m_WholeNumbers;
            set { if (m_WholeNumbers == value) return; m_WholeNumbers = value; Set(m_Value); UpdateVisuals(); }
        }

        public virtual float value { get => wholeNumbers ? Mathf.Round(m_Value) : m_Value; set => Set(value); }
        public float normalizedValue
        {
            get => Mathf.Approximately(minValue, maxValue) ? 0 : Mathf.InverseLerp(minValue, maxValue, value);
            set => this.value = Mathf.Lerp(minValue, maxValue, value);
        }

        /// <summary>Clamps to minValue..maxValue, rounds when wholeNumbers, and fires onValueChanged only when the value changes.</summary>
        protected virtual void Set(float input, bool sendCallback = true)
        {
            float newValue = Mathf.Clamp(input, minValue, maxValue);
            if (wholeNumbers) newValue = Mathf.Round(newValue);
            if (m_Value == newValue) return;
            m_Value = newValue;
            UpdateVisuals();
            if (sendCallback) m_OnValueChanged.Invoke(newValue);
        }

        bool Horizontal => m_Direction == Direction.LeftToRight || m_Direction == Direction.RightToLeft;
        bool Reversed => m_Direction == Direction.RightToLeft || m_Direction == Direction.TopToBottom;
        float StepSize => wholeNumbers ? 1 : (maxValue - minValue) * 0.1f;

        protected override void OnEnable() => UpdateVisuals();

        /// <summary>Anchors the fill and the handle at the value and moves the handle along its parent's rect.</summary>
        void UpdateVisuals()
        {
            float n = Reversed ? 1 - normalizedValue : normalizedValue;
            int axis = Horizontal ? 0 : 1;
            Vector2 Along(Vector2 v, float f) { if (axis == 0) v.x = f; else v.y = f; return v; }
            if (m_FillRect != null)
            {
                m_FillRect.anchorMin = Along(m_FillRect.anchorMin, Reversed ? n : 0);
                m_FillRect.anchorMax = Along(m_FillRect.anchorMax, Reversed ? 1 : n);
            }
            if (m_HandleRect != null)
            {
                m_HandleRect.anchorMin = Along(m_HandleRect.anchorMin, n);
                m_HandleRect.anchorMax = Along(m_HandleRect.anchorMax, n);
                if (m_HandleRect.parent is RectTransform area)
                {
                    Rect r = area.rect;
                    Vector3 p = m_HandleRect.localPosition;
                    if (axis == 0) p.x = r.xMin + r.width * n + m_HandleRect.anchoredPosition.x;
                    else p.y = r.yMin + r.height * n + m_HandleRect.anchoredPosition.y;
                    m_HandleRect.localPosition = p;
                }
            }
        }

        public override void OnMove(AxisEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) return;
            bool horizontalMove = eventData.moveDir == MoveDirection.Left || eventData.moveDir == MoveDirection.Right;
            // A move across the slider's axis is dropped here, and a move along it always steps;
            // Unity passes cross-axis moves to navigation and navigates rather than steps when a
            // neighbour selectable lies that way.
            if (horizontalMove != Horizontal) return;
            bool increase = eventData.moveDir == MoveDirection.Right || eventData.moveDir == MoveDirection.Up;
            Set(increase != Reversed ? value + StepSize : value - StepSize);
        }
    }

    public class Scrollbar : Selectable
    {
        [SerializeField] float m_Value;

        /// <summary>
        /// Only clamps to 0..1: unlike Unity's Scrollbar, this one fires no onValueChanged and
        /// moves no handle.
        /// </summary>
        public float value { get => m_Value; set => m_Value = Mathf.Clamp01(value); }
    }

    /// <summary>
    /// Nothing opens on click or submit here, unlike Unity's Dropdown, which shows its options for
    /// picking; the value changes only through code.
    /// </summary>
    public class Dropdown : Selectable
    {
        [Serializable]
        public class OptionData
        {
            [SerializeField] string m_Text;
            public OptionData(string text) { m_Text = text; }
            public string text { get => m_Text; set => m_Text = value; }
        }

        [Serializable] public class DropdownEvent : UnityEvent<int> { }

        [SerializeField] Text m_CaptionText;
        [SerializeField] int m_Value;
        [SerializeField] List<OptionData> m_Options = new List<OptionData>();
        [SerializeField] DropdownEvent m_OnValueChanged = new DropdownEvent();

        public Text captionText { get => m_CaptionText; set { m_CaptionText = value; RefreshShownValue(); } }
        public DropdownEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public List<OptionData> options { get => m_Options; set { m_Options = value; RefreshShownValue(); } }

        public int value { get => m_Value; set => Set(value, true); }
        public void SetValueWithoutNotify(int input) => Set(input, false);

        /// <summary>Ignored when unchanged or when there are no options; clamps, shows the caption, then fires.</summary>
        void Set(int input, bool sendCallback)
        {
            if (input == m_Value || m_Options.Count == 0) return;
            m_Value = Mathf.Clamp(input, 0, m_Options.Count - 1);
            RefreshShownValue();
            if (sendCallback) m_OnValueChanged.Invoke(m_Value);
        }

        public void RefreshShownValue()
        {
            var data = m_Options.Count > 0 ? m_Options[Mathf.Clamp(m_Value, 0, m_Options.Count - 1)] : null;
            if (m_CaptionText != null) m_CaptionText.text = data?.text ?? "";
        }

        public void AddOptions(List<string> options)
        {
            foreach (var text in options) m_Options.Add(new OptionData(text));
            RefreshShownValue();
        }

        public void ClearOptions()
        {
            m_Options.Clear();
            m_Value = 0;
            RefreshShownValue();
        }
    }

    public class InputField : Selectable, IUpdateSelectedHandler, ISubmitHandler
    {
        public enum ContentType { Standard, Password = 7 }
        public enum LineType { SingleLine, MultiLineNewline = 2 }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }

        [SerializeField] Text m_TextComponent;
        [SerializeField] string m_Text = "";
        [SerializeField] SubmitEvent m_OnEndEdit = new SubmitEvent();
        bool focused, wasCanceled;
        string originalText = "";

        public Text textComponent { get => m_TextComponent; set { m_TextComponent = value; UpdateLabel(); } }
        public ContentType contentType { get; set; }
        public LineType lineType { get; set; }
        public int characterLimit { get; set; }
        public SubmitEvent onEndEdit { get => m_OnEndEdit; set => m_OnEndEdit = value; }
        public bool isFocused => focused;

        public string text { get => m_Text; set => SetText(value); }

        void SetText(string value)
        {
            if (m_Text == value) return;
            value = (value ?? "").Replace("\0", "");
            if (lineType == LineType.SingleLine) value = value.Replace("\n", "").Replace("\t", "");
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            m_Text = value;
            // Unity's InputField also fires onValueChanged after a change and checks characters
            // against the content type; this stub does neither.
            UpdateLabel();
        }

        void UpdateLabel()
        {
            if (m_TextComponent != null) m_TextComponent.text = contentType == ContentType.Password ? new string('*', m_Text.Length) : m_Text;
        }

        /// <summary>Selects the field and gives it focus (at once; Unity does it in the field's next update).</summary>
        public void ActivateInputField()
        {
            if (focused || !IsActive() || !IsInteractable()) return;
            if (EventSystem.selected != gameObject) EventSystem.Select(gameObject, null);
            if (focused) return;
            focused = true;
            wasCanceled = false;
            originalText = m_Text;
        }

        /// <summary>Ends the edit: focus goes, and onEndEdit fires with the text (the text from before the edit after Escape).</summary>
        public void DeactivateInputField()
        {
            if (!focused) return;
            focused = false;
            if (wasCanceled) text = originalText;
            wasCanceled = false;
            if (IsInteractable()) m_OnEndEdit.Invoke(m_Text);
        }

        /// <summary>Extra, for whoever plays the user: focus the field, type the whole text and end the edit.</summary>
        public void SubmitText(string value)
        {
            ActivateInputField();
            text = value;
            DeactivateInputField();
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
        }

        protected override void OnDisable() => DeactivateInputField();

        public virtual void OnUpdateSelected(BaseEventData eventData)
        {
            if (!focused) return;
            // Only Return, keypad Enter and Escape are read; Unity's field also takes typed
            // characters and editing keys, so here text changes only through text or SubmitText.
            if ((Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) && lineType != LineType.MultiLineNewline)
                DeactivateInputField();
            else if (Input.GetKeyDown(KeyCode.Escape))
            {
                wasCanceled = true;
                DeactivateInputField();
            }
            eventData.Use();
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (IsActive() && IsInteractable() && !focused) ActivateInputField();
        }
    }

    public abstract class LayoutGroup : UIBehaviour { }

    /// <summary>
    /// Arranges nothing here; Unity's HorizontalLayoutGroup lays its children out side by side, so
    /// child positions stay as set.
    /// </summary>
    public class HorizontalLayoutGroup : LayoutGroup { }
}
