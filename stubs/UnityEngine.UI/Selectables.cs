// Stand-in of Unity's UI selectables: Selectable (interactable state from itself and its canvas groups, the pointer
// and selection state shown as a colour tint or sprite swap on the target graphic), ColorBlock, SpriteState, Button
// (onClick on a left click while interactable), Toggle (isOn flipped by a click, onValueChanged) and Scrollbar
// (holds value and size, places its handle) and Slider (value clamped to [minValue, maxValue], onValueChanged).
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }
        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color32(255, 255, 255, 255),
            highlightedColor = new Color32(245, 245, 245, 255),
            pressedColor = new Color32(200, 200, 200, 255),
            selectedColor = new Color32(245, 245, 245, 255),
            disabledColor = new Color32(200, 200, 200, 128),
            colorMultiplier = 1f,
            fadeDuration = 0.1f,
        };
    }

    [Serializable]
    public struct SpriteState
    {
        public Sprite highlightedSprite { get; set; }
        public Sprite pressedSprite { get; set; }
        public Sprite selectedSprite { get; set; }
        public Sprite disabledSprite { get; set; }
    }

    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        protected enum SelectionState { Normal, Highlighted, Pressed, Selected, Disabled }

        [SerializeField] Transition m_Transition = Transition.ColorTint;
        [SerializeField] ColorBlock m_Colors = ColorBlock.defaultColorBlock;
        [SerializeField] SpriteState m_SpriteState;
        [SerializeField] bool m_Interactable = true;
        [SerializeField] Graphic m_TargetGraphic;
        [NonSerialized] bool m_GroupsAllowInteraction = true;
        [NonSerialized] bool isPointerInside, isPointerDown, hasSelection;

        public Transition transition { get => m_Transition; set { m_Transition = value; OnSetProperty(); } }
        public ColorBlock colors { get => m_Colors; set { m_Colors = value; OnSetProperty(); } }
        public SpriteState spriteState { get => m_SpriteState; set { m_SpriteState = value; OnSetProperty(); } }
        public Graphic targetGraphic { get => m_TargetGraphic; set { m_TargetGraphic = value; OnSetProperty(); } }
        public Image image { get => m_TargetGraphic as Image; set { m_TargetGraphic = value; OnSetProperty(); } }
        public bool interactable
        {
            get => m_Interactable;
            set
            {
                if (m_Interactable == value) return;
                m_Interactable = value;
                var es = EventSystem.current;
                if (!value && es != null && es.currentSelectedGameObject == gameObject) es.SetSelectedGameObject(null);
                OnSetProperty();
            }
        }
        public virtual bool IsInteractable() => m_GroupsAllowInteraction && m_Interactable;

        protected override void Awake() { if (m_TargetGraphic == null) m_TargetGraphic = GetComponent<Graphic>(); }
        protected override void OnEnable() { base.OnEnable(); OnCanvasGroupChanged(); DoStateTransition(currentSelectionState, true); }
        /// <summary>
        /// Clearing goes through DoStateTransition here, so it sets the normal tint and is skipped
        /// while the object is inactive in the hierarchy; Unity's clear state tints straight back
        /// to white or drops the sprite override.
        /// </summary>
        protected override void OnDisable() { isPointerInside = isPointerDown = hasSelection = false; DoStateTransition(SelectionState.Normal, true); base.OnDisable(); }

        // Interaction is allowed unless a canvas group above (up to one ignoring its parents) forbids it.
        protected override void OnCanvasGroupChanged()
        {
            bool allow = true;
            for (var t = transform; t != null && allow; t = t.parent)
            {
                bool stop = false;
                foreach (var g in t.GetComponents<CanvasGroup>())
                {
                    if (!g.enabled) continue;
                    if (!g.interactable) allow = false;
                    if (g.ignoreParentGroups) stop = true;
                }
                if (stop) break;
            }
            if (allow != m_GroupsAllowInteraction) { m_GroupsAllowInteraction = allow; OnSetProperty(); }
        }

        protected SelectionState currentSelectionState
            => !IsInteractable() ? SelectionState.Disabled : isPointerDown ? SelectionState.Pressed : hasSelection ? SelectionState.Selected
             : isPointerInside ? SelectionState.Highlighted : SelectionState.Normal;

        /// <summary>
        /// Property changes always switch the look at once here; Unity's fades over fadeDuration
        /// while playing.
        /// </summary>
        void OnSetProperty() => DoStateTransition(currentSelectionState, true);
        void Evaluate() { if (IsActive()) DoStateTransition(currentSelectionState, false); }

        /// <summary>
        /// The Animation transition does nothing here; Unity's sets the matching trigger on the
        /// Animator.
        /// </summary>
        protected virtual void DoStateTransition(SelectionState state, bool instant)
        {
            if (!gameObject.activeInHierarchy) return;
            switch (m_Transition)
            {
                case Transition.ColorTint:
                    if (m_TargetGraphic == null) return;
                    var c = state switch
                    {
                        SelectionState.Highlighted => m_Colors.highlightedColor,
                        SelectionState.Pressed => m_Colors.pressedColor,
                        SelectionState.Selected => m_Colors.selectedColor,
                        SelectionState.Disabled => m_Colors.disabledColor,
                        _ => m_Colors.normalColor,
                    };
                    m_TargetGraphic.CrossFadeColor(c * m_Colors.colorMultiplier, instant ? 0f : m_Colors.fadeDuration, true, true);
                    break;
                case Transition.SpriteSwap:
                    if (image == null) return;
                    image.overrideSprite = state switch
                    {
                        SelectionState.Highlighted => m_SpriteState.highlightedSprite,
                        SelectionState.Pressed => m_SpriteState.pressedSprite,
                        SelectionState.Selected => m_SpriteState.selectedSprite,
                        SelectionState.Disabled => m_SpriteState.disabledSprite,
                        _ => null,
                    };
                    break;
            }
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            // This stub has no navigation, so a left press selects the object whenever it is
            // interactable; Unity also needs a navigation mode other than None.
            if (IsInteractable() && EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            isPointerDown = true;
            Evaluate();
        }
        public virtual void OnPointerUp(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            isPointerDown = false;
            Evaluate();
        }
        public virtual void OnPointerEnter(PointerEventData eventData) { isPointerInside = true; Evaluate(); }
        public virtual void OnPointerExit(PointerEventData eventData) { isPointerInside = false; Evaluate(); }
        public virtual void OnSelect(BaseEventData eventData) { hasSelection = true; Evaluate(); }
        public virtual void OnDeselect(BaseEventData eventData) { hasSelection = false; Evaluate(); }
        public virtual void Select() { var es = EventSystem.current; if (es != null && !es.alreadySelecting) es.SetSelectedGameObject(gameObject); }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        [SerializeField] ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }

        void Press() { if (IsActive() && IsInteractable()) m_OnClick.Invoke(); }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) Press(); }
        /// <summary>
        /// Submit only invokes onClick here; Unity's also shows the pressed state for fadeDuration
        /// before going back.
        /// </summary>
        public virtual void OnSubmit(BaseEventData eventData) => Press();
    }

    /// <summary>
    /// No toggle group is kept here, so turning one toggle on never turns others off as Unity's
    /// ToggleGroup does.
    /// </summary>
    public class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public enum ToggleTransition { None, Fade }
        [Serializable] public class ToggleEvent : UnityEvent<bool> { }

        /// <summary>
        /// toggleTransition is only stored: the check mark always switches at once here, where
        /// Unity's fades it briefly for Fade.
        /// </summary>
        public ToggleTransition toggleTransition = ToggleTransition.Fade;
        public Graphic graphic;
        public ToggleEvent onValueChanged = new ToggleEvent();
        [SerializeField] bool m_IsOn;

        public bool isOn { get => m_IsOn; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);
        void Set(bool value, bool sendCallback)
        {
            if (m_IsOn == value) return;
            m_IsOn = value;
            PlayEffect();
            if (sendCallback) onValueChanged.Invoke(m_IsOn);
        }
        // The check mark shows only while on.
        void PlayEffect() { if (graphic != null) graphic.CrossFadeAlpha(m_IsOn ? 1f : 0f, 0f, true); }
        protected override void OnEnable() { base.OnEnable(); PlayEffect(); }

        void InternalToggle() { if (IsActive() && IsInteractable()) isOn = !isOn; }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) InternalToggle(); }
        public virtual void OnSubmit(BaseEventData eventData) => InternalToggle();
    }

    /// <summary>
    /// Unlike Unity's Scrollbar, this stub takes no drag or click on its track, so value changes
    /// only through code.
    /// </summary>
    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        [Serializable] public class ScrollEvent : UnityEvent<float> { }

        [SerializeField] RectTransform m_HandleRect;
        [SerializeField] Direction m_Direction = Direction.LeftToRight;
        [SerializeField] float m_Value;
        [SerializeField] float m_Size = 0.2f;
        [SerializeField] int m_NumberOfSteps;
        [SerializeField] ScrollEvent m_OnValueChanged = new ScrollEvent();

        public RectTransform handleRect { get => m_HandleRect; set { m_HandleRect = value; UpdateVisuals(); } }
        public Direction direction { get => m_Direction; set { m_Direction = value; UpdateVisuals(); } }
        public float size { get => m_Size; set { m_Size = Mathf.Clamp01(value); UpdateVisuals(); } }
        public int numberOfSteps { get => m_NumberOfSteps; set { m_NumberOfSteps = value; Set(m_Value, true); } }
        public ScrollEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public float value
        {
            get { float v = m_Value; if (m_NumberOfSteps > 1) v = Mathf.Round(v * (m_NumberOfSteps - 1)) / (m_NumberOfSteps - 1); return v; }
            set => Set(value, true);
        }
        public void SetValueWithoutNotify(float input) => Set(input, false);
        void Set(float input, bool sendCallback)
        {
            float before = m_Value;
            m_Value = Mathf.Clamp01(input);
            if (before == value) return;
            UpdateVisuals();
            if (sendCallback) m_OnValueChanged.Invoke(value);
        }
        protected override void OnEnable() { base.OnEnable(); UpdateVisuals(); }

        int axis => m_Direction == Direction.LeftToRight || m_Direction == Direction.RightToLeft ? 0 : 1;
        bool reverse => m_Direction == Direction.RightToLeft || m_Direction == Direction.TopToBottom;
        // The handle covers size of the track, at value along it.
        void UpdateVisuals()
        {
            if (m_HandleRect == null) return;
            Vector2 mn = Vector2.zero, mx = Vector2.one;
            float movement = Mathf.Clamp01(value) * (1f - size);
            if (reverse) { mn[axis] = 1f - movement - size; mx[axis] = 1f - movement; }
            else { mn[axis] = movement; mx[axis] = movement + size; }
            m_HandleRect.anchorMin = mn; m_HandleRect.anchorMax = mx;
        }
    }

    /// <summary>
    /// Unlike Unity's Slider, this stub takes no drag, click or move input, so value changes only
    /// through code.
    /// </summary>
    public class Slider : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        [Serializable] public class SliderEvent : UnityEvent<float> { }

        [SerializeField] RectTransform m_FillRect, m_HandleRect;
        [SerializeField] Direction m_Direction = Direction.LeftToRight;
        [SerializeField] float m_MinValue, m_MaxValue = 1f, m_Value;
        [SerializeField] bool m_WholeNumbers;
        [SerializeField] SliderEvent m_OnValueChanged = new SliderEvent();

        public RectTransform fillRect { get => m_FillRect; set { m_FillRect = value; UpdateVisuals(); } }
        public RectTransform handleRect { get => m_HandleRect; set { m_HandleRect = value; UpdateVisuals(); } }
        public Direction direction { get => m_Direction; set { m_Direction = value; UpdateVisuals(); } }
        public float minValue { get => m_MinValue; set { m_MinValue = value; Set(m_Value, true); } }
        public float maxValue { get => m_MaxValue; set { m_MaxValue = value; Set(m_Value, true); } }
        public bool wholeNumbers { get => m_WholeNumbers; set { m_WholeNumbers = value; Set(m_Value, true); } }
        public SliderEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public float value { get => m_WholeNumbers ? Mathf.Round(m_Value) : m_Value; set => Set(value, true); }
        public float normalizedValue
        {
            get => Mathf.Approximately(m_MinValue, m_MaxValue) ? 0f : Mathf.Clamp01((value - m_MinValue) / (m_MaxValue - m_MinValue));
            set => this.value = Mathf.Lerp(m_MinValue, m_MaxValue, value);
        }
        public void SetValueWithoutNotify(float input) => Set(input, false);
        void Set(float input, bool sendCallback)
        {
            float v = Mathf.Clamp(input, Mathf.Min(m_MinValue, m_MaxValue), Mathf.Max(m_MinValue, m_MaxValue));
            if (m_WholeNumbers) v = Mathf.Round(v);
            if (m_Value == v) return;
            m_Value = v;
            UpdateVisuals();
            if (sendCallback) m_OnValueChanged.Invoke(v);
        }
        protected override void OnEnable() { base.OnEnable(); Set(m_Value, false); UpdateVisuals(); }

        // The fill covers the track up to the value; the handle sits at it.
        void UpdateVisuals()
        {
            int axis = m_Direction == Direction.LeftToRight || m_Direction == Direction.RightToLeft ? 0 : 1;
            bool reverse = m_Direction == Direction.RightToLeft || m_Direction == Direction.TopToBottom;
            float n = normalizedValue;
            // A fill that is a filled Image is still resized by anchors here; Unity's sets its
            // fillAmount to the normalized value instead.
            if (m_FillRect != null)
            {
                Vector2 mn = Vector2.zero, mx = Vector2.one;
                if (reverse) mn[axis] = 1f - n; else mx[axis] = n;
                m_FillRect.anchorMin = mn; m_FillRect.anchorMax = mx;
            }
            if (m_HandleRect != null)
            {
                Vector2 mn = Vector2.zero, mx = Vector2.one;
                mn[axis] = mx[axis] = reverse ? 1f - n : n;
                m_HandleRect.anchorMin = mn; m_HandleRect.anchorMax = mx;
            }
        }
    }
}
