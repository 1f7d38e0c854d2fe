// Stand-in for UnityEngine.EventSystems: EventSystem, event data, handler interfaces, ExecuteEvents, UIBehaviour.
using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public partial class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
        public virtual bool IsActive() { return isActiveAndEnabled; }
    }

    public partial class BaseEventData
    {
        /// <summary>
        /// The event system argument is ignored in this stub; Unity's BaseEventData keeps it.
        /// </summary>
        public BaseEventData(EventSystem theEventSystem) { }
    }

    public partial struct RaycastResult
    {
        public GameObject gameObject;
        public int depth;
        public int sortingOrder;
        public Vector2 screenPosition;
        /// <summary>
        /// In this stub a set game object is enough to be valid; Unity also requires a raycaster
        /// module.
        /// </summary>
        public bool isValid { get { return gameObject != null; } }
    }

    public partial class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }
        public PointerEventData(EventSystem theEventSystem) : base(theEventSystem) { }
        public int pointerId;
        public Vector2 position;
        public Vector2 delta;
        public Vector2 pressPosition;
        public InputButton button;
        public float clickTime;
        public bool dragging;
        public bool useDragThreshold = true;
        public bool eligibleForClick;
        public GameObject pointerEnter;
        public GameObject pointerPress;
        public GameObject rawPointerPress;
        public GameObject pointerDrag;
        public RaycastResult pointerCurrentRaycast;
        public RaycastResult pointerPressRaycast;
        public List<GameObject> hovered = new List<GameObject>();
    }

    public interface IEventSystemHandler { }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IInitializePotentialDragHandler : IEventSystemHandler { void OnInitializePotentialDrag(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }

    public static partial class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 theHandler, BaseEventData theEventData);

        public static readonly EventFunction<IPointerDownHandler> pointerDownHandler = (h, d) => h.OnPointerDown((PointerEventData)d);
        public static readonly EventFunction<IPointerUpHandler> pointerUpHandler = (h, d) => h.OnPointerUp((PointerEventData)d);
        public static readonly EventFunction<IPointerClickHandler> pointerClickHandler = (h, d) => h.OnPointerClick((PointerEventData)d);
        public static readonly EventFunction<IPointerEnterHandler> pointerEnterHandler = (h, d) => h.OnPointerEnter((PointerEventData)d);
        public static readonly EventFunction<IPointerExitHandler> pointerExitHandler = (h, d) => h.OnPointerExit((PointerEventData)d);
        public static readonly EventFunction<IInitializePotentialDragHandler> initializePotentialDrag = (h, d) => h.OnInitializePotentialDrag((PointerEventData)d);
        public static readonly EventFunction<IBeginDragHandler> beginDragHandler = (h, d) => h.OnBeginDrag((PointerEventData)d);
        public static readonly EventFunction<IDragHandler> dragHandler = (h, d) => h.OnDrag((PointerEventData)d);
        public static readonly EventFunction<IEndDragHandler> endDragHandler = (h, d) => h.OnEndDrag((PointerEventData)d);
        public static readonly EventFunction<ISubmitHandler> submitHandler = (h, d) => h.OnSubmit(d);
        public static readonly EventFunction<ISelectHandler> selectHandler = (h, d) => h.OnSelect(d);
        public static readonly EventFunction<IDeselectHandler> deselectHandler = (h, d) => h.OnDeselect(d);

        // Unity sends an event only to enabled behaviours of an active object.
        static List<T> GetHandlers<T>(GameObject theTarget) where T : class, IEventSystemHandler
        {
            List<T> aList = new List<T>();
            if (theTarget == null || !theTarget.activeInHierarchy) return aList;
            foreach (Component aComponent in theTarget.GetComponents<Component>())
            {
                if (aComponent is T aHandler && (!(aComponent is Behaviour aBehaviour) || aBehaviour.isActiveAndEnabled))
                    aList.Add(aHandler);
            }
            return aList;
        }

        public static bool CanHandleEvent<T>(GameObject theTarget) where T : class, IEventSystemHandler
        {
            return GetHandlers<T>(theTarget).Count > 0;
        }

        public static bool Execute<T>(GameObject theTarget, BaseEventData theEventData, EventFunction<T> theFunctor) where T : class, IEventSystemHandler
        {
            List<T> aHandlers = GetHandlers<T>(theTarget);
            foreach (T aHandler in aHandlers)
            {
                try { theFunctor(aHandler, theEventData); }
                catch (Exception anException) { Debug.LogException(anException); }
            }
            return aHandlers.Count > 0;
        }

        public static GameObject GetEventHandler<T>(GameObject theRoot) where T : class, IEventSystemHandler
        {
            for (Transform aTransform = theRoot != null ? theRoot.transform : null; aTransform != null; aTransform = aTransform.parent)
            {
                if (CanHandleEvent<T>(aTransform.gameObject)) return aTransform.gameObject;
            }
            return null;
        }

        public static GameObject ExecuteHierarchy<T>(GameObject theRoot, BaseEventData theEventData, EventFunction<T> theCallback) where T : class, IEventSystemHandler
        {
            GameObject aHandler = GetEventHandler<T>(theRoot);
            if (aHandler != null) Execute(aHandler, theEventData, theCallback);
            return aHandler;
        }
    }

    public partial class EventSystem : UIBehaviour
    {
        static EventSystem sCurrent;
        public static EventSystem current
        {
            get
            {
                // This stub falls back to a scene search; Unity returns the first enabled event
                // system from its own list, or null.
                if (sCurrent == null) sCurrent = Object.FindFirstObjectByType<EventSystem>();
                return sCurrent;
            }
            set { sCurrent = value; }
        }

        public int pixelDragThreshold = 10;
        GameObject itsSelected;
        public GameObject currentSelectedGameObject { get { return itsSelected; } }

        /// <summary>
        /// Only enabling sets current here, and nothing clears it on disable, while Unity drops a
        /// disabled event system from current.
        /// </summary>
        protected override void OnEnable() { sCurrent = this; }

        public void SetSelectedGameObject(GameObject theSelected)
        {
            // This stub has no guard against a select or deselect handler calling back in; Unity
            // refuses that with an error.
            if (itsSelected == theSelected) return;
            BaseEventData aData = new BaseEventData(this);
            ExecuteEvents.Execute(itsSelected, aData, ExecuteEvents.deselectHandler);
            itsSelected = theSelected;
            ExecuteEvents.Execute(itsSelected, aData, ExecuteEvents.selectHandler);
        }

        // The graphic raycast: every active raycast-target Graphic under the screen point, top-most first.
        internal static void RaycastGraphics(PointerEventData theEventData, List<RaycastResult> theResults)
        {
            theResults.Clear();
            List<(Graphic, int, List<int>)> aHits = new List<(Graphic, int, List<int>)>();
            foreach (Graphic aGraphic in Object.FindObjectsByType<Graphic>(FindObjectsSortMode.None))
            {
                if (!aGraphic.raycastTarget || !aGraphic.isActiveAndEnabled || aGraphic.canvas == null) continue;
                // The null camera treats each canvas as screen-space overlay; Unity's
                // GraphicRaycaster uses the canvas's event camera for other render modes.
                if (!RectTransformUtility.RectangleContainsScreenPoint(aGraphic.rectTransform, theEventData.position, null)) continue;
                if (!PassesParents(aGraphic.transform, theEventData.position)) continue;
                aHits.Add((aGraphic, aGraphic.canvas.rootCanvas.sortingOrder, DrawPath(aGraphic.transform)));
            }
            aHits.Sort((a, b) => a.Item2 != b.Item2 ? b.Item2.CompareTo(a.Item2) : -ComparePaths(a.Item3, b.Item3));
            for (int i = 0; i < aHits.Count; i++)
            {
                theResults.Add(new RaycastResult { gameObject = aHits[i].Item1.gameObject, depth = aHits.Count - i,
                    sortingOrder = aHits[i].Item2, screenPosition = theEventData.position });
            }
        }

        // As Unity's raycaster: a parent RectMask2D must contain the point, and no CanvasGroup on the way may block raycasts.
        static bool PassesParents(Transform theTransform, Vector2 thePosition)
        {
            bool anIgnoreGroups = false;
            for (Transform t = theTransform; t != null; t = t.parent)
            {
                // Only RectMask2D and CanvasGroup are checked here; Unity asks every
                // ICanvasRaycastFilter on the way, such as a Mask or an Image's alpha threshold.
                RectMask2D aMask = t.GetComponent<RectMask2D>();
                if (aMask != null && aMask.isActiveAndEnabled && !RectTransformUtility.RectangleContainsScreenPoint(aMask.rectTransform, thePosition, null)) return false;
                CanvasGroup aGroup = t.GetComponent<CanvasGroup>();
                if (aGroup != null && aGroup.enabled && !anIgnoreGroups)
                {
                    if (!aGroup.blocksRaycasts) return false;
                    anIgnoreGroups = aGroup.ignoreParentGroups;
                }
            }
            return true;
        }

        // Draw order of a graphic: later siblings and deeper children draw on top.
        static List<int> DrawPath(Transform theTransform)
        {
            List<int> aPath = new List<int>();
            for (Transform t = theTransform; t != null; t = t.parent) aPath.Insert(0, t.GetSiblingIndex());
            return aPath;
        }

        static int ComparePaths(List<int> a, List<int> b)
        {
            for (int i = 0; i < Math.Min(a.Count, b.Count); i++)
                if (a[i] != b[i]) return a[i].CompareTo(b[i]);
            return a.Count.CompareTo(b.Count);
        }
    }
}
