// Stand-in for the Unity engine: the engine's bookkeeping of live objects, activation and destruction.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class World
    {
        internal static readonly List<Object> objects = new List<Object>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<KeyValuePair<Object, double>> pendingDestroys = new List<KeyValuePair<Object, double>>();

        internal static Object[] Snapshot() => objects.ToArray();

        internal static MonoBehaviour[] Behaviours() => behaviours.ToArray();

        // Scene objects are found when active in the hierarchy (or always with includeInactive);
        // assets (objects outside any scene) are not. Other objects (ScriptableObjects...) always are.
        internal static bool IsFindable(Object o, bool includeInactive)
        {
            if (o.m_Destroyed) return false;
            GameObject go = o as GameObject;
            if (go == null && o is Component c)
            {
                go = c.gameObject;
                if (go == null) return false;
            }
            if (go == null) return true;
            return go.InScene && (includeInactive || go.activeInHierarchy);
        }

        // A GameObject is live (its scripts receive messages) when it is active in the hierarchy and in a scene.
        internal static bool IsLive(GameObject go) => go != null && !go.m_Destroyed && go.activeInHierarchy && go.InScene;

        // Runs Awake/OnEnable on a subtree that has just become live.
        internal static void Activate(GameObject go)
        {
            foreach (Component c in go.m_Components.ToArray())
            {
                if (!IsLive(go)) return;
                if (c is MonoBehaviour mb && !mb.m_Destroyed) mb.Wake();
            }
            foreach (Transform child in go.transform.m_Children.ToArray())
                if (child.gameObject.activeSelf) Activate(child.gameObject);
        }

        // Runs OnDisable on a subtree that is no longer live and stops its coroutines.
        internal static void Deactivate(GameObject go)
        {
            foreach (Component c in go.m_Components.ToArray())
            {
                if (c is MonoBehaviour mb && !mb.m_Destroyed)
                {
                    mb.Disable();
                    Coroutines.StopAll(mb);
                }
            }
            foreach (Transform child in go.transform.m_Children.ToArray())
                if (child.gameObject.activeSelf) Deactivate(child.gameObject);
        }

        // Applies the message side of a change in liveness of go's subtree.
        internal static void LivenessChanged(GameObject go, bool wasLive)
        {
            bool isLive = IsLive(go);
            if (wasLive == isLive) return;
            if (isLive) Activate(go);
            else Deactivate(go);
        }

        internal static void QueueDestroy(Object obj, float delay)
        {
            pendingDestroys.Add(new KeyValuePair<Object, double>(obj, Time.timeAsDouble + Math.Max(0f, delay)));
        }

        internal static void RunPendingDestroys()
        {
            if (pendingDestroys.Count == 0) return;
            double now = Time.timeAsDouble;
            var due = new List<Object>();
            for (int i = 0; i < pendingDestroys.Count; i++)
            {
                if (pendingDestroys[i].Value <= now + Time.Tolerance)
                {
                    due.Add(pendingDestroys[i].Key);
                    pendingDestroys.RemoveAt(i);
                    i--;
                }
            }
            foreach (Object o in due) DestroyNow(o);
        }

        internal static void DestroyNow(Object obj)
        {
            if ((object)obj == null || obj.m_Destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                case Transform t:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    break;
                case Component c:
                    DestroyComponent(c);
                    break;
                default:
                    if (obj is ScriptableObject so) so.SendMessageNow("OnDestroy");
                    MarkDestroyed(obj);
                    break;
            }
        }

        private static void DestroyGameObject(GameObject go)
        {
            if (IsLive(go)) Deactivate(go);
            var all = new List<GameObject>();
            Collect(go, all);
            foreach (GameObject g in all)
            {
                foreach (Component c in g.m_Components.ToArray())
                {
                    if (c is MonoBehaviour mb && !mb.m_Destroyed && mb.m_Awoken) mb.SendMessageNow("OnDestroy");
                }
            }
            Transform parent = go.transform.parent;
            if (parent != null) parent.m_Children.Remove(go.transform);
            go.transform.m_Parent = null;
            foreach (GameObject g in all)
            {
                foreach (Component c in g.m_Components)
                {
                    if (c is MonoBehaviour mb) Coroutines.StopAll(mb);
                    MarkDestroyed(c);
                }
                MarkDestroyed(g);
            }
        }

        private static void Collect(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (Transform child in go.transform.m_Children) Collect(child.gameObject, into);
        }

        private static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                mb.Disable();
                if (mb.m_Awoken) mb.SendMessageNow("OnDestroy");
                Coroutines.StopAll(mb);
            }
            c.gameObject?.m_Components.Remove(c);
            MarkDestroyed(c);
        }

        private static void MarkDestroyed(Object o)
        {
            if (o.m_Destroyed) return;
            o.m_Destroyed = true;
            objects.Remove(o);
            if (o is MonoBehaviour mb) behaviours.Remove(mb);
        }

        // Destroys every GameObject (scene objects, kept ones and prefabs, with their components). Other objects
        // (shaders, materials, ScriptableObjects) are forgotten but not destroyed, so a cache that holds them stays valid.
        internal static void Reset()
        {
            foreach (Object o in objects.ToArray())
            {
                if (o is GameObject go && !go.m_Destroyed && go.transform.parent == null)
                {
                    try
                    {
                        DestroyNow(go);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
            foreach (Object o in objects.ToArray())
                if (o is GameObject || o is Component) o.m_Destroyed = true;
            objects.Clear();
            behaviours.Clear();
            pendingDestroys.Clear();
        }
    }
}
