// Stand-in for the Unity engine: the Object base class (identity, "destroyed means null", destroy, find).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Object
    {
        private static int nextInstanceId;

        internal int m_InstanceID;
        internal bool m_Destroyed;
        private string m_Name = string.Empty;

        public Object()
        {
            m_InstanceID = ++nextInstanceId;
            World.objects.Add(this);
        }

        public string name
        {
            get => GetName();
            set => SetName(value);
        }

        internal virtual string GetName() => m_Name;
        internal virtual void SetName(string value) => m_Name = value ?? string.Empty;

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_InstanceID;

        // Unity's "fake null": a destroyed object compares equal to null.
        private static bool IsNull(Object o) => (object)o == null || o.m_Destroyed;

        private static bool CompareBaseObjects(Object lhs, Object rhs)
        {
            bool lhsNull = (object)lhs == null;
            bool rhsNull = (object)rhs == null;
            if (lhsNull && rhsNull) return true;
            if (rhsNull) return lhs.m_Destroyed;
            if (lhsNull) return rhs.m_Destroyed;
            return ReferenceEquals(lhs, rhs);
        }

        public static bool operator ==(Object x, Object y) => CompareBaseObjects(x, y);
        public static bool operator !=(Object x, Object y) => !CompareBaseObjects(x, y);
        public static implicit operator bool(Object exists) => !IsNull(exists);

        public override bool Equals(object other)
        {
            if (other != null && !(other is Object)) return false;
            return CompareBaseObjects(this, other as Object);
        }

        public override int GetHashCode() => m_InstanceID;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        // Destroy waits for the end of the current frame (or the given delay); DestroyImmediate does not.
        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            World.QueueDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

        /// <summary>
        /// allowDestroyingAssets is ignored in this stub, so any object is destroyed at once; Unity
        /// refuses to destroy an asset unless this argument is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNull(obj)) return;
            World.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            if (IsNull(target)) return;
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            if (go.transform.parent != null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }
            go.m_SceneHandle = SceneManagement.SceneManager.DontDestroyOnLoadHandle;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var found = new List<T>();
            foreach (Object o in World.Snapshot())
                if (o is T t && World.IsFindable(o, includeInactive)) found.Add(t);
            return found.ToArray();
        }

        public static Object[] FindObjectsOfType(Type type) => FindObjectsOfType(type, false);

        public static Object[] FindObjectsOfType(Type type, bool includeInactive)
        {
            var found = new List<Object>();
            foreach (Object o in World.Snapshot())
                if (type.IsInstanceOfType(o) && World.IsFindable(o, includeInactive)) found.Add(o);
            return found.ToArray();
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectOfType<T>(false);

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object
        {
            foreach (Object o in World.Snapshot())
                if (o is T t && World.IsFindable(o, includeInactive)) return t;
            return null;
        }
    }
}
