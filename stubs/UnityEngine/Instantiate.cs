// Stand-in for the Unity engine: Object.Instantiate, copying objects, hierarchies and their components.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public partial class Object
    {
        public static Object Instantiate(Object original) => Clone(original, null, false, null, null);

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null, null);

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object =>
            (T)Clone(original, parent, instantiateInWorldSpace, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Clone(original, null, false, position, rotation);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Clone(original, parent, false, position, rotation);

        private static Object Clone(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject rootOriginal = original as GameObject ?? (original as Component)?.gameObject;
            if (rootOriginal == null)
            {
                Object copy = CopyObject(original);
                copy.name = original.name + "(Clone)";
                if (copy is ScriptableObject so) so.Created();
                return copy;
            }

            var map = new Dictionary<Object, Object>();
            GameObject clone = CopyHierarchy(rootOriginal, map);
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Value is Component c && !(c is Transform)) Instantiation.Remap(c, map);
            clone.name = rootOriginal.name + "(Clone)";

            Transform source = rootOriginal.transform;
            Transform t = clone.transform;
            if (parent != null)
            {
                t.m_Parent = parent;
                parent.m_Children.Add(t);
            }
            if (position.HasValue)
            {
                t.position = position.Value;
                t.rotation = rotation.Value;
            }
            else if (parent == null || worldSpace)
            {
                t.position = source.position;
                t.rotation = source.rotation;
            }
            clone.m_SceneHandle = parent != null ? 0 : SceneManager.ActiveHandle;
            if (World.IsLive(clone)) World.Activate(clone);
            return map[original];
        }

        private static GameObject CopyHierarchy(GameObject original, Dictionary<Object, Object> map)
        {
            var go = (GameObject)CopyObject(original);
            go.m_Components = new List<Component>();
            go.m_SceneHandle = 0;
            map[original] = go;
            foreach (Component c in original.m_Components)
            {
                var copy = (Component)CopyObject(c);
                copy.m_GameObject = go;
                if (copy is Transform t)
                {
                    t.m_Parent = null;
                    t.m_Children = new List<Transform>();
                }
                if (copy is MonoBehaviour mb)
                {
                    mb.m_Awoken = mb.m_Started = mb.m_EnabledLive = false;
                    World.behaviours.Add(mb);
                }
                go.m_Components.Add(copy);
                map[c] = copy;
            }
            foreach (Transform child in original.transform.m_Children)
            {
                GameObject childCopy = CopyHierarchy(child.gameObject, map);
                childCopy.transform.m_Parent = go.transform;
                go.transform.m_Children.Add(childCopy.transform);
            }
            return go;
        }

        // A member-wise copy with its own identity; collections are copied so that the copy does not share them.
        private static Object CopyObject(Object original)
        {
            // Every field is copied, private and non-serialized ones too, unlike Unity, whose
            // Instantiate copies only serialized fields and leaves the rest at their initial
            // values. So a Dictionary or HashSet here reaches the clone with the original's
            // entries.
            var copy = (Object)original.MemberwiseClone();
            copy.m_InstanceID = ++nextInstanceId;
            copy.m_Destroyed = false;
            World.objects.Add(copy);
            if (!(copy is Component) && !(copy is GameObject)) Instantiation.Remap(copy, null);
            return copy;
        }
    }

    internal static class Instantiation
    {
        private static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        // The fields a script or asset declares (the engine's own bookkeeping fields are left out).
        private static FieldInfo[] FieldsOf(Type type)
        {
            if (fieldCache.TryGetValue(type, out FieldInfo[] fields)) return fields;
            var list = new List<FieldInfo>();
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour)
                && t != typeof(MonoBehaviour) && t != typeof(Transform) && t != typeof(GameObject); t = t.BaseType)
            {
                list.AddRange(t.GetFields(flags));
            }
            fields = list.ToArray();
            fieldCache[type] = fields;
            return fields;
        }

        // Points references into the copied hierarchy at the copies; gives arrays and lists their own copy.
        internal static void Remap(object target, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo field in FieldsOf(target.GetType()))
            {
                if (field.FieldType.IsPrimitive || field.FieldType.IsEnum) continue;
                object value = field.GetValue(target);
                object remapped = RemapValue(value, map);
                if (!ReferenceEquals(value, remapped)) field.SetValue(target, remapped);
            }
        }

        private static object RemapValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object o:
                    return map != null && map.TryGetValue(o, out Object copy) ? copy : o;
                case Array array:
                    var newArray = (Array)array.Clone();
                    if (!newArray.GetType().GetElementType().IsValueType)
                        for (int i = 0; i < newArray.Length; i++) newArray.SetValue(RemapValue(newArray.GetValue(i), map), i);
                    return newArray;
                case Events.UnityEvent _:
                    // Listeners added at run time are not part of the copy.
                    return new Events.UnityEvent();
            }
            Type type = value.GetType();
            // An instance of a plain class is returned as it is, so the clone shares it with the
            // original. In Unity, serialization gives the clone its own copy of a serializable
            // class.
            if (!type.IsGenericType) return value;
            Type definition = type.GetGenericTypeDefinition();
            if (definition == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type, value);
                if (typeof(Object).IsAssignableFrom(type.GetGenericArguments()[0]))
                    for (int i = 0; i < list.Count; i++) list[i] = RemapValue(list[i], map);
                return list;
            }
            if (definition == typeof(Dictionary<,>) || definition == typeof(HashSet<>))
                return Activator.CreateInstance(type, value);
            return value;
        }
    }
}
