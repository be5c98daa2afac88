// Stand-in for the Unity engine: Component and Behaviour, the parts attached to a GameObject.
using System;

namespace UnityEngine
{
    public partial class Component
    {
        internal GameObject go;

        public GameObject gameObject => go;

        public Transform transform => go?.transform;

        internal override string GetName() => go != null ? go.name : base.GetName();

        internal override void SetName(string value)
        {
            if (go != null) go.name = value;
            else base.SetName(value);
        }

        public string tag
        {
            get => go.tag;
            set => go.tag = value;
        }

        public bool CompareTag(string tag) => go.CompareTag(tag);

        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public Component GetComponent(string type) => go.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);
        public bool TryGetComponent(Type type, out Component component) => go.TryGetComponent(type, out component);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public Component[] GetComponents(Type type) => go.GetComponents(type);
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type t) => go.GetComponentInChildren(t);
        public Component GetComponentInChildren(Type t, bool includeInactive) => go.GetComponentInChildren(t, includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public Component[] GetComponentsInChildren(Type t) => go.GetComponentsInChildren(t);
        public Component[] GetComponentsInChildren(Type t, bool includeInactive) => go.GetComponentsInChildren(t, includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => go.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type t) => go.GetComponentInParent(t);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => go.GetComponentsInParent<T>(includeInactive);
    }

    public partial class Behaviour
    {
        internal bool enabledValue = true;

        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                if (this is MonoBehaviour mb && !destroyed)
                {
                    if (value)
                    {
                        if (World.IsLive(go)) mb.Wake();
                    }
                    else
                    {
                        mb.Disable();
                    }
                }
            }
        }

        public bool isActiveAndEnabled => enabledValue && go != null && go.activeInHierarchy;
    }
}
