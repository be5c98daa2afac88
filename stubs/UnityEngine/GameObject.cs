// Stand-in for the Unity engine: GameObject, a named holder of components in the transform hierarchy.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed partial class GameObject
    {
        internal List<Component> m_Components = new List<Component>();
        internal bool m_IsActive = true;
        internal int m_SceneHandle;
        private string m_Tag = "Untagged";

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, null) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            m_SceneHandle = SceneManager.ActiveHandle;
            bool rect = components != null && Array.IndexOf(components, typeof(RectTransform)) >= 0;
            Transform t = rect ? new RectTransform() : new Transform();
            t.m_GameObject = this;
            m_Components.Add(t);
            if (components == null) return;
            foreach (Type type in components)
                if (type != typeof(Transform) && type != typeof(RectTransform)) AddComponent(type);
        }

        public Transform transform => (Transform)m_Components[0];

        public GameObject gameObject => this;

        public int layer { get; set; }

        public string tag
        {
            get => m_Tag;
            // Any string is accepted and null becomes "Untagged" in this stub, whereas Unity
            // throws when the tag is not defined in the Tag Manager.
            set => m_Tag = value ?? "Untagged";
        }

        /// <summary>
        /// This is a plain string comparison here, while Unity also reports an error when the tag
        /// is not defined.
        /// </summary>
        public bool CompareTag(string tag) => m_Tag == tag;

        public Scene scene => new Scene(transform.root.gameObject.m_SceneHandle);

        // Whether the root sits in a scene (assets such as registered prefabs do not).
        internal bool InScene => transform.root.gameObject.m_SceneHandle != 0;

        public bool activeSelf => m_IsActive;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; t != null; t = t.m_Parent)
                    if (!t.gameObject.m_IsActive) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (m_Destroyed || m_IsActive == value) return;
            bool wasLive = World.IsLive(this);
            m_IsActive = value;
            World.LivenessChanged(this, wasLive);
        }

        // Takes the object out of every scene: it keeps its components but gets no messages and is not found.
        internal void MarkAsset()
        {
            if (transform.parent != null) return;
            bool wasLive = World.IsLive(this);
            m_SceneHandle = 0;
            World.LivenessChanged(this, wasLive);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            switch (type)
            {
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    go.AddComponent<CapsuleCollider>();
                    break;
                // Plane and Quad fall into this case and get a BoxCollider here, while Unity gives
                // both a MeshCollider.
                default:
                    go.AddComponent<BoxCollider>();
                    break;
            }
            PrimitiveVisuals.Add(go, type);
            return go;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError("AddComponent asking for invalid type " + componentType);
                return null;
            }
            if (componentType == typeof(RectTransform)) return MakeRectTransform();
            if (componentType == typeof(Transform)) return null;
            foreach (RequireComponent require in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type needed in new[] { require.m_Type0, require.m_Type1, require.m_Type2 })
                    if (needed != null && GetComponent(needed) == null) AddComponent(needed);
            }
            Component component;
            try
            {
                component = (Component)Activator.CreateInstance(componentType, true);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
            component.m_GameObject = this;
            m_Components.Add(component);
            if (component is MonoBehaviour mb && World.IsLive(this)) mb.Wake();
            return component;
        }

        // Turns the object's Transform into a RectTransform that keeps its place in the hierarchy.
        private RectTransform MakeRectTransform()
        {
            if (transform is RectTransform existing) return existing;
            Transform old = transform;
            var rect = new RectTransform();
            rect.m_GameObject = this;
            rect.m_LocalPosition = old.m_LocalPosition;
            rect.m_LocalRotation = old.m_LocalRotation;
            rect.m_LocalScale = old.m_LocalScale;
            rect.m_Parent = old.m_Parent;
            rect.m_Children.AddRange(old.m_Children);
            foreach (Transform child in rect.m_Children) child.m_Parent = rect;
            if (old.m_Parent != null)
            {
                List<Transform> siblings = old.m_Parent.m_Children;
                siblings[siblings.IndexOf(old)] = rect;
            }
            m_Components[0] = rect;
            old.m_Children.Clear();
            old.m_Parent = null;
            old.m_Destroyed = true;
            World.objects.Remove(old);
            return rect;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components)
                if (c is T t) return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
                if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public Component GetComponent(string type)
        {
            foreach (Component c in m_Components)
                if (c.GetType().Name == type) return c;
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public bool TryGetComponent(Type type, out Component component)
        {
            component = GetComponent(type);
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in m_Components)
                if (c is T t) list.Add(t);
            return list.ToArray();
        }

        public Component[] GetComponents(Type type)
        {
            var list = new List<Component>();
            foreach (Component c in m_Components)
                if (type.IsInstanceOfType(c)) list.Add(c);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            CollectInChildren(this, includeInactive, found, true);
            return found.Count > 0 ? found[0] : default;
        }

        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            var found = new List<Component>();
            CollectInChildren(this, includeInactive, found, true, type);
            return found.Count > 0 ? found[0] : null;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            CollectInChildren(this, includeInactive, found, false);
            return found.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            CollectInChildren(this, includeInactive, result, false);
        }

        public Component[] GetComponentsInChildren(Type type) => GetComponentsInChildren(type, false);

        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            var found = new List<Component>();
            CollectInChildren(this, includeInactive, found, false, type);
            return found.ToArray();
        }

        // Depth-first, the object itself first; inactive objects are skipped unless includeInactive.
        private static bool CollectInChildren<T>(GameObject go, bool includeInactive, List<T> found, bool firstOnly, Type type = null)
        {
            if (!includeInactive && !go.activeInHierarchy) return false;
            foreach (Component c in go.m_Components)
            {
                if (type != null ? type.IsInstanceOfType(c) : c is T)
                {
                    found.Add((T)(object)c);
                    if (firstOnly) return true;
                }
            }
            foreach (Transform child in go.transform.m_Children)
                if (CollectInChildren(child.gameObject, includeInactive, found, firstOnly, type)) return true;
            return false;
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.m_Parent)
            {
                GameObject g = t.gameObject;
                if (!includeInactive && !g.activeInHierarchy) continue;
                foreach (Component c in g.m_Components)
                    if (c is T found) return found;
            }
            return default;
        }

        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);

        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.m_Parent)
            {
                GameObject g = t.gameObject;
                if (!includeInactive && !g.activeInHierarchy) continue;
                foreach (Component c in g.m_Components)
                    if (type.IsInstanceOfType(c)) return c;
            }
            return null;
        }
    }
}
