// Stand-in for Unity's UI (UnityEngine.UI), its event system (UnityEngine.EventSystems) and
// UnityEvent (UnityEngine.Events): graphics and layout as plain data, selection with select and
// deselect handlers, explicit navigation, submit, and clicks that go to the nearest handler up the tree.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke() { foreach (var call in listeners.ToArray()) call(); }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }
    public interface IMoveHandler : IEventSystemHandler { void OnMove(AxisEventData eventData); }
    public enum MoveDirection { Left, Up, Right, Down, None }

    public class BaseEventData { }
    public class PointerEventData : BaseEventData { }
    public class AxisEventData : BaseEventData { public MoveDirection moveDir; }

    public abstract class BaseInputModule : MonoBehaviour { }

    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }
        public BaseInputModule currentInputModule { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }

        public void SetSelectedGameObject(GameObject selected)
        {
            if (ReferenceEquals(selected, currentSelectedGameObject)) return;
            var previous = currentSelectedGameObject;
            // Unity's EventSystem sends the deselect event before it switches
            // currentSelectedGameObject and refuses, with an error, a selection started from
            // inside a select or deselect handler; this stub switches first, so deselect handlers
            // already see the new object, and it has no such guard.
            currentSelectedGameObject = selected;
            if (previous != null) Execute<IDeselectHandler>(previous, h => h.OnDeselect(new BaseEventData()));
            if (selected != null) Execute<ISelectHandler>(selected, h => h.OnSelect(new BaseEventData()));
        }

        /// <summary>A pointer click: it goes to the nearest object up the tree that handles clicks.</summary>
        public void Click(GameObject target)
        {
            for (var t = target.transform; t != null; t = t.parent)
                if (Execute<IPointerClickHandler>(t.gameObject, h => h.OnPointerClick(new PointerEventData()))) return;
        }
        public void Move(MoveDirection direction)
        {
            if (currentSelectedGameObject != null)
                Execute<IMoveHandler>(currentSelectedGameObject, h => h.OnMove(new AxisEventData { moveDir = direction }));
        }
        public void Submit()
        {
            if (currentSelectedGameObject != null)
                Execute<ISubmitHandler>(currentSelectedGameObject, h => h.OnSubmit(new BaseEventData()));
        }

        /// <summary>Sends an event to the object's handlers that are active and enabled.</summary>
        private static bool Execute<T>(GameObject target, Action<T> send)
        {
            bool handled = false;
            foreach (var component in target.components.ToArray())
                if (component is T handler && !(component is Behaviour b && !b.isActiveAndEnabled)) { send(handler); handled = true; }
            return handled;
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.EventSystems;
    using UnityEngine.Events;

    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; }
        public int resizeTextMaxSize { get; set; }
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Automatic = 3, Explicit = 4 }
        public Mode mode;
        public Selectable selectOnUp, selectOnDown, selectOnLeft, selectOnRight;
    }

    public class Selectable : MonoBehaviour, ISelectHandler, IDeselectHandler, IMoveHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        protected enum SelectionState { Normal, Highlighted, Pressed, Selected, Disabled }
        private bool canInteract = true, hasSelection;

        public bool interactable
        {
            get => canInteract;
            // Setting interactable to false here leaves the object selected, whereas Unity's
            // Selectable also clears the event system's selection when this object holds it.
            set { if (canInteract != value) { canInteract = value; DoStateTransition(currentSelectionState, false); } }
        }
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
        public Transition transition { get; set; } = Transition.ColorTint;
        public Graphic targetGraphic { get; set; }
        protected SelectionState currentSelectionState
            => !IsInteractable() ? SelectionState.Disabled : hasSelection ? SelectionState.Selected : SelectionState.Normal;

        /// <summary>Nothing is drawn here, so the base transition changes nothing.</summary>
        protected virtual void DoStateTransition(SelectionState state, bool instant) { }
        /// <summary>
        /// Unity's version also returns false when an enclosing CanvasGroup disallows interaction;
        /// this stub looks only at its own flag.
        /// </summary>
        public virtual bool IsInteractable() => canInteract;
        public virtual bool IsActive() => isActiveAndEnabled;

        public virtual void OnSelect(BaseEventData eventData) { hasSelection = true; DoStateTransition(currentSelectionState, false); }
        public virtual void OnDeselect(BaseEventData eventData) { hasSelection = false; DoStateTransition(currentSelectionState, false); }
        /// <summary>Only explicit navigation is followed: there is no layout to search.</summary>
        public virtual void OnMove(AxisEventData eventData)
        {
            if (navigation.mode != Navigation.Mode.Explicit) return;
            var next = eventData.moveDir switch
            {
                MoveDirection.Left => navigation.selectOnLeft,
                MoveDirection.Right => navigation.selectOnRight,
                MoveDirection.Up => navigation.selectOnUp,
                MoveDirection.Down => navigation.selectOnDown,
                _ => null
            };
            if (next != null && next.IsActive()) EventSystem.current.SetSelectedGameObject(next.gameObject);
        }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        private void Press() { if (IsActive() && IsInteractable()) onClick.Invoke(); }
        /// <summary>
        /// Unity's Button presses only for the left pointer button; this stub's event carries no
        /// button, so every click presses.
        /// </summary>
        public virtual void OnPointerClick(PointerEventData eventData) => Press();
        public virtual void OnSubmit(BaseEventData eventData) => Press();

        internal override Component CopyTo(GameObject owner)
        {
            var copy = (Button)base.CopyTo(owner);
            copy.onClick = new ButtonClickedEvent();
            return copy;
        }
    }

    public class LayoutElement : Behaviour
    {
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
    }

    public class ContentSizeFitter : Behaviour { }

    public class HorizontalOrVerticalLayoutGroup : Behaviour
    {
        public TextAnchor childAlignment { get; set; }
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        public float spacing { get; set; }
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
    }
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
}
