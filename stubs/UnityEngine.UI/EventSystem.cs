// Stand-in of Unity's UnityEngine.EventSystems: UIBehaviour, the pointer event data and handler interfaces, ExecuteEvents
// (dispatch to the first handler up the parent chain), raycasters, and EventSystem, whose Update does what Unity's
// standalone input module does with Input (enter/exit, down/up/click, begin-drag/drag/end-drag/drop, scroll).
using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
        public virtual bool IsActive() => isActiveAndEnabled;
        protected virtual void OnRectTransformDimensionsChange() { }
        protected virtual void OnTransformParentChanged() { }
        protected virtual void OnCanvasGroupChanged() { }
        protected virtual void OnCanvasHierarchyChanged() { }
        public bool IsDestroyed() => this == null;
    }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IInitializePotentialDragHandler : IEventSystemHandler { void OnInitializePotentialDrag(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IDropHandler : IEventSystemHandler { void OnDrop(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }

    public class BaseEventData
    {
        readonly EventSystem m_EventSystem;
        public BaseEventData(EventSystem eventSystem) { m_EventSystem = eventSystem; }
        public bool used { get; private set; }
        public void Use() => used = true;
        public void Reset() => used = false;
        public GameObject selectedObject { get => m_EventSystem?.currentSelectedGameObject; set => m_EventSystem?.SetSelectedGameObject(value, this); }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public int pointerId { get; set; } = -1;
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 pressPosition { get; set; }
        public Vector2 scrollDelta { get; set; }
        public InputButton button { get; set; }
        public GameObject pointerEnter { get; set; }
        public GameObject pointerPress { get; set; }
        public GameObject rawPointerPress { get; set; }
        public GameObject pointerDrag { get; set; }
        public GameObject lastPress { get; private set; }
        public RaycastResult pointerCurrentRaycast { get; set; }
        public RaycastResult pointerPressRaycast { get; set; }
        public List<GameObject> hovered = new List<GameObject>();
        public bool eligibleForClick { get; set; }
        public bool dragging { get; set; }
        public bool useDragThreshold { get; set; }
        public int clickCount { get; set; }
        public float clickTime { get; set; }
        public Camera enterEventCamera => pointerCurrentRaycast.module?.eventCamera;
        public Camera pressEventCamera => pointerPressRaycast.module?.eventCamera;
        public bool IsPointerMoving() => delta.sqrMagnitude > 0f;
        public bool IsScrolling() => scrollDelta.sqrMagnitude > 0f;
        internal void SetPress(GameObject press) { if (press != pointerPress) lastPress = pointerPress; pointerPress = press; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject;
        public BaseRaycaster module;
        public float distance;
        public float index;
        public int depth;
        public int sortingLayer;
        public int sortingOrder;
        public Vector3 worldPosition;
        public Vector3 worldNormal;
        public Vector2 screenPosition;
        public bool isValid => module != null && gameObject != null;
        public void Clear() => this = default;
        public override string ToString() => "Name: " + gameObject + "\nmodule: " + module + "\ndepth: " + depth + "\nsortingOrder: " + sortingOrder;
    }

    public abstract class BaseRaycaster : UIBehaviour
    {
        internal static readonly List<BaseRaycaster> s_Raycasters = new List<BaseRaycaster>();
        public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);
        public abstract Camera eventCamera { get; }
        public virtual int sortOrderPriority => int.MinValue;
        public virtual int renderOrderPriority => int.MinValue;
        // The topmost raycaster up the parents (its depths are comparable with this one's).
        public BaseRaycaster rootRaycaster
        {
            get
            {
                BaseRaycaster root = this;
                for (var t = transform.parent; t != null; t = t.parent) { var r = t.GetComponent<BaseRaycaster>(); if (r != null) root = r; }
                return root;
            }
        }
        protected override void OnEnable() { base.OnEnable(); if (!s_Raycasters.Contains(this)) s_Raycasters.Add(this); }
        protected override void OnDisable() { s_Raycasters.Remove(this); base.OnDisable(); }
    }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);
        static T Valid<T>(BaseEventData d) where T : class => d as T ?? throw new ArgumentException("Invalid type: " + d?.GetType() + " passed to event expecting " + typeof(T).Name);

        public static EventFunction<IPointerEnterHandler> pointerEnterHandler { get; } = (h, d) => h.OnPointerEnter(Valid<PointerEventData>(d));
        public static EventFunction<IPointerExitHandler> pointerExitHandler { get; } = (h, d) => h.OnPointerExit(Valid<PointerEventData>(d));
        public static EventFunction<IPointerDownHandler> pointerDownHandler { get; } = (h, d) => h.OnPointerDown(Valid<PointerEventData>(d));
        public static EventFunction<IPointerUpHandler> pointerUpHandler { get; } = (h, d) => h.OnPointerUp(Valid<PointerEventData>(d));
        public static EventFunction<IPointerClickHandler> pointerClickHandler { get; } = (h, d) => h.OnPointerClick(Valid<PointerEventData>(d));
        public static EventFunction<IInitializePotentialDragHandler> initializePotentialDrag { get; } = (h, d) => h.OnInitializePotentialDrag(Valid<PointerEventData>(d));
        public static EventFunction<IBeginDragHandler> beginDragHandler { get; } = (h, d) => h.OnBeginDrag(Valid<PointerEventData>(d));
        public static EventFunction<IDragHandler> dragHandler { get; } = (h, d) => h.OnDrag(Valid<PointerEventData>(d));
        public static EventFunction<IEndDragHandler> endDragHandler { get; } = (h, d) => h.OnEndDrag(Valid<PointerEventData>(d));
        public static EventFunction<IDropHandler> dropHandler { get; } = (h, d) => h.OnDrop(Valid<PointerEventData>(d));
        public static EventFunction<IScrollHandler> scrollHandler { get; } = (h, d) => h.OnScroll(Valid<PointerEventData>(d));
        public static EventFunction<ISelectHandler> selectHandler { get; } = (h, d) => h.OnSelect(d);
        public static EventFunction<IDeselectHandler> deselectHandler { get; } = (h, d) => h.OnDeselect(d);
        public static EventFunction<ISubmitHandler> submitHandler { get; } = (h, d) => h.OnSubmit(d);

        // The handlers of type T on a GameObject: components that are not behaviours, or active and enabled ones.
        static List<T> Handlers<T>(GameObject go) where T : IEventSystemHandler
        {
            var l = new List<T>();
            if (go == null || !go.activeInHierarchy) return l;
            foreach (var c in go.GetComponents<Component>())
                if (c is T h && (!(c is Behaviour b) || b.isActiveAndEnabled)) l.Add(h);
            return l;
        }

        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            var hs = Handlers<T>(target);
            foreach (var h in hs)
            {
                try { functor(h, eventData); }
                catch (Exception e) { Debug.LogException(e); }
            }
            return hs.Count > 0;
        }

        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> callbackFunction) where T : IEventSystemHandler
        {
            for (var t = root != null ? root.transform : null; t != null; t = t.parent)
                if (Execute(t.gameObject, eventData, callbackFunction)) return t.gameObject;
            return null;
        }

        public static bool CanHandleEvent<T>(GameObject go) where T : IEventSystemHandler => Handlers<T>(go).Count > 0;

        public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
        {
            for (var t = root != null ? root.transform : null; t != null; t = t.parent)
                if (CanHandleEvent<T>(t.gameObject)) return t.gameObject;
            return null;
        }
    }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> s_Systems = new List<EventSystem>();
        public static EventSystem current
        {
            get => s_Systems.Count > 0 ? s_Systems[0] : null;
            set { int i = s_Systems.IndexOf(value); if (i > 0) { s_Systems.RemoveAt(i); s_Systems.Insert(0, value); } }
        }

        [SerializeField] int m_DragThreshold = 10;
        public int pixelDragThreshold { get => m_DragThreshold; set => m_DragThreshold = value; }
        /// <summary>
        /// The flag is only stored. This stub sends no move, submit or cancel events, which Unity's
        /// standalone input module sends from keyboard and gamepad input.
        /// </summary>
        public bool sendNavigationEvents { get; set; } = true;

        [NonSerialized] GameObject m_Selected;
        [NonSerialized] bool m_SelectionGuard;
        [NonSerialized] PointerEventData[] m_Buttons;
        [NonSerialized] Vector2 m_LastPosition;
        [NonSerialized] bool m_HasLast;

        protected override void OnEnable() { base.OnEnable(); s_Systems.Add(this); }
        protected override void OnDisable() { s_Systems.Remove(this); base.OnDisable(); }

        public GameObject currentSelectedGameObject => m_Selected;
        public bool alreadySelecting => m_SelectionGuard;
        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            // A call made while a selection is under way is dropped silently here, while Unity
            // logs an error before returning.
            if (m_SelectionGuard || selected == m_Selected) return;
            m_SelectionGuard = true;
            try
            {
                ExecuteEvents.Execute(m_Selected, pointer, ExecuteEvents.deselectHandler);
                m_Selected = selected;
                ExecuteEvents.Execute(m_Selected, pointer, ExecuteEvents.selectHandler);
            }
            finally { m_SelectionGuard = false; }
        }

        // Whether the mouse pointer was over a UI object at the last pointer update.
        public bool IsPointerOverGameObject() => IsPointerOverGameObject(-1);
        /// <summary>
        /// The pointerId argument is ignored and only the left button's last hit is checked, so
        /// every id gives the same answer, and false comes back before the first Update. Unity
        /// looks up the pointer data for the given id.
        /// </summary>
        public bool IsPointerOverGameObject(int pointerId) => m_Buttons != null && m_Buttons[0].pointerEnter != null;

        // Every active raycaster's hits, topmost first.
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            foreach (var r in BaseRaycaster.s_Raycasters.ToArray())
                if (r != null && r.IsActive()) r.Raycast(eventData, raycastResults);
            raycastResults.Sort((a, b) =>
            {
                if (a.module != b.module)
                {
                    // Unlike Unity's comparer, this one does not first order hits from raycasters
                    // of different cameras by camera depth.
                    int c = b.module.sortOrderPriority.CompareTo(a.module.sortOrderPriority);
                    if (c != 0) return c;
                    c = b.module.renderOrderPriority.CompareTo(a.module.renderOrderPriority);
                    if (c != 0) return c;
                }
                // Sorting layers are compared by their raw ids here, where Unity compares their
                // order values taken from SortingLayer.
                if (a.sortingLayer != b.sortingLayer) return b.sortingLayer.CompareTo(a.sortingLayer);
                if (a.sortingOrder != b.sortingOrder) return b.sortingOrder.CompareTo(a.sortingOrder);
                if (a.depth != b.depth && a.module != null && b.module != null && a.module.rootRaycaster == b.module.rootRaycaster) return b.depth.CompareTo(a.depth);
                if (a.distance != b.distance) return a.distance.CompareTo(b.distance);
                return a.index.CompareTo(b.index);
            });
        }

        // ---- the input module: mouse pointer events from Input ----
        protected virtual void Update()
        {
            // Only the mouse is read. Touches, which Unity's standalone input module turns into
            // pointer events, produce none in this stub, and the selected object gets no per-frame
            // update-selected event.
            if (current != this) return;
            if (m_Buttons == null)
            {
                m_Buttons = new PointerEventData[3];
                for (int i = 0; i < 3; i++) m_Buttons[i] = new PointerEventData(this) { pointerId = -1 - i, button = (PointerEventData.InputButton)i };
            }
            Vector2 pos = Input.mousePosition;
            Vector2 delta = m_HasLast ? pos - m_LastPosition : Vector2.zero;
            m_LastPosition = pos; m_HasLast = true;

            var left = m_Buttons[0];
            left.position = pos; left.delta = delta; left.scrollDelta = Input.mouseScrollDelta;
            var hits = new List<RaycastResult>();
            RaycastAll(left, hits);
            var top = hits.Count > 0 ? hits[0] : default;
            foreach (var b in m_Buttons) { b.position = pos; b.delta = delta; b.pointerCurrentRaycast = top; }
            m_Buttons[1].scrollDelta = m_Buttons[2].scrollDelta = Vector2.zero;
            GameObject over = top.gameObject;

            ProcessPress(left, over, Input.GetMouseButtonDown(0), Input.GetMouseButtonUp(0));
            HandlePointerExitAndEnter(left, over);
            ProcessDrag(left);
            for (int i = 1; i < 3; i++)
            {
                ProcessPress(m_Buttons[i], over, Input.GetMouseButtonDown(i), Input.GetMouseButtonUp(i));
                ProcessDrag(m_Buttons[i]);
            }
            if (left.scrollDelta.sqrMagnitude > 0f)
                ExecuteEvents.ExecuteHierarchy(ExecuteEvents.GetEventHandler<IScrollHandler>(over), left, ExecuteEvents.scrollHandler);
        }

        void ProcessPress(PointerEventData data, GameObject over, bool pressed, bool released)
        {
            if (pressed)
            {
                data.eligibleForClick = true;
                data.delta = Vector2.zero;
                data.dragging = false;
                data.useDragThreshold = true;
                data.pressPosition = data.position;
                data.pointerPressRaycast = data.pointerCurrentRaycast;
                // a press elsewhere than the selected object deselects it
                if (ExecuteEvents.GetEventHandler<ISelectHandler>(over) != m_Selected) SetSelectedGameObject(null, data);
                var newPressed = ExecuteEvents.ExecuteHierarchy(over, data, ExecuteEvents.pointerDownHandler)
                                 ?? ExecuteEvents.GetEventHandler<IPointerClickHandler>(over);
                float time = Time.unscaledTime;
                if (newPressed == data.lastPress && time - data.clickTime < 0.3f) data.clickCount++;
                else data.clickCount = 1;
                data.clickTime = time;
                data.SetPress(newPressed);
                data.rawPointerPress = over;
                data.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(over);
                if (data.pointerDrag != null) ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.initializePotentialDrag);
            }
            if (released)
            {
                ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerUpHandler);
                var clickHandler = ExecuteEvents.GetEventHandler<IPointerClickHandler>(over);
                if (data.pointerPress != null && data.pointerPress == clickHandler && data.eligibleForClick)
                    ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerClickHandler);
                else if (data.pointerDrag != null && data.dragging)
                    ExecuteEvents.ExecuteHierarchy(over, data, ExecuteEvents.dropHandler);
                data.eligibleForClick = false;
                data.SetPress(null);
                data.rawPointerPress = null;
                if (data.pointerDrag != null && data.dragging) ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.endDragHandler);
                data.dragging = false;
                data.pointerDrag = null;
            }
        }

        void ProcessDrag(PointerEventData data)
        {
            if (!data.IsPointerMoving() || data.pointerDrag == null) return;
            if (!data.dragging && (!data.useDragThreshold || (data.pressPosition - data.position).sqrMagnitude >= (float)m_DragThreshold * m_DragThreshold))
            {
                ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.beginDragHandler);
                data.dragging = true;
            }
            if (!data.dragging) return;
            if (data.pointerPress != data.pointerDrag)
            {
                ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerUpHandler);
                data.eligibleForClick = false;
                data.SetPress(null);
                data.rawPointerPress = null;
            }
            ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.dragHandler);
        }

        // Exit for the objects left (up to the common ancestor), enter for the new ones, as Unity's input module does.
        void HandlePointerExitAndEnter(PointerEventData data, GameObject newEnter)
        {
            if (newEnter == null || data.pointerEnter == null)
            {
                foreach (var h in data.hovered.ToArray()) ExecuteEvents.Execute(h, data, ExecuteEvents.pointerExitHandler);
                data.hovered.Clear();
                if (newEnter == null) { data.pointerEnter = null; return; }
            }
            if (data.pointerEnter == newEnter) return;
            Transform common = null;
            if (data.pointerEnter != null)
                for (var t = data.pointerEnter.transform; t != null && common == null; t = t.parent)
                    if (newEnter.transform.IsChildOf(t)) common = t;
            if (data.pointerEnter != null)
                for (var t = data.pointerEnter.transform; t != null && t != common; t = t.parent)
                {
                    ExecuteEvents.Execute(t.gameObject, data, ExecuteEvents.pointerExitHandler);
                    data.hovered.Remove(t.gameObject);
                }
            data.pointerEnter = newEnter;
            for (var t = newEnter.transform; t != null && t != common; t = t.parent)
            {
                ExecuteEvents.Execute(t.gameObject, data, ExecuteEvents.pointerEnterHandler);
                data.hovered.Add(t.gameObject);
            }
        }
    }
}
