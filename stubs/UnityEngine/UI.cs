// Stand-in of Unity's UI and EventSystems components (hold their values and run their listeners; no rendering; not Unity's code).
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.EventSystems
{
    public partial class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }

    public partial class BaseEventData
    {
        public BaseEventData() { }
        /// <summary>
        /// The event system passed in is ignored in this stub, unlike Unity, whose BaseEventData
        /// keeps it for the current input module and the selected object.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
        public bool used { get; private set; }
        public void Use() => used = true;
    }

    public partial class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public PointerEventData() { }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public InputButton button { get; set; }
        public Vector2 position { get; set; }
        public Vector2 scrollDelta { get; set; }
    }

    public partial class EventSystem : UIBehaviour
    {
        static EventSystem s_current;
        public static EventSystem current { get => s_current ? s_current : null; set => s_current = value; }
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
        protected virtual void OnEnable() { if (!s_current) s_current = this; }
    }

    public static partial class ExecuteEvents
    {
        public static bool Click(GameObject target, PointerEventData eventData = null)
        {
            bool any = false;
            foreach (IPointerClickHandler h in target.GetComponents<IPointerClickHandler>())
                if (h is not Behaviour b || b.isActiveAndEnabled) { h.OnPointerClick(eventData ?? new PointerEventData()); any = true; }
            return any;
        }
        public static bool Scroll(GameObject target, PointerEventData eventData)
        {
            bool any = false;
            foreach (IScrollHandler h in target.GetComponents<IScrollHandler>())
                if (h is not Behaviour b || b.isActiveAndEnabled) { h.OnScroll(eventData); any = true; }
            return any;
        }
    }
}

namespace UnityEngine.UI
{
    public partial class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        public virtual Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
    }
    public partial class MaskableGraphic : Graphic
    {
    }
    public partial class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
        public Type type { get; set; }
    }

    public partial class Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";
    }

    public partial class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        /// <summary>
        /// Only the interactable flag is read here. Unity's Selectable also returns false when a
        /// parent CanvasGroup disallows interaction, so a CanvasGroup has no effect on this result
        /// in the stub.
        /// </summary>
        public virtual bool IsInteractable() => interactable;
        public virtual void Select() => EventSystem.current?.SetSelectedGameObject(gameObject);
    }

    public partial class Button : Selectable, IPointerClickHandler
    {
        public partial class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new();
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable()) onClick.Invoke();
        }
    }


    public partial class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public partial class ScrollEvent : UnityEvent<float> { }
        public ScrollEvent onValueChanged { get; set; } = new();
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
        public float size { get; set; } = 0.2f;
        float m_value;
        public float value
        {
            get => m_value;
            set { float v = Mathf.Clamp01(value); if (v == m_value) return; m_value = v; onValueChanged.Invoke(v); }
        }
        public void SetValueWithoutNotify(float input) => m_value = Mathf.Clamp01(input);
    }


    public partial class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
    }
    public partial class RectMask2D : UIBehaviour { }

    public partial class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new(800f, 600f);
        public float matchWidthOrHeight { get; set; }
    }
    public partial class GraphicRaycaster : UIBehaviour { }
}
