// Stand-in for the Unity engine: the UI event system's base behaviour and event data.
namespace UnityEngine.EventSystems
{
    // The UI m_Components' base: message methods the UI classes override.
    public partial class UIBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }

    }

    public partial class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public partial class PointerEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public Vector2 position { get; set; }
    }

    public partial class EventSystem
    {
        public static EventSystem current { get; set; }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (current == null) current = this;
        }

        protected override void OnDisable()
        {
            if (current == this) current = null;
            base.OnDisable();
        }
    }
}
