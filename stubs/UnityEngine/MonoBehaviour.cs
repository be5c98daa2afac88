// Stand-in for the Unity engine: MonoBehaviour, scripts whose messages (Awake, Update, ...) the engine calls by name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public partial class MonoBehaviour
    {
        internal bool m_Awoken;
        internal bool m_Started;
        internal bool m_EnabledLive;

        public MonoBehaviour()
        {
            World.behaviours.Add(this);
        }

        // Awake once, then OnEnable if enabled; called when the object becomes live or the script is enabled.
        internal void Wake()
        {
            if (!m_Awoken)
            {
                m_Awoken = true;
                SendMessageNow("Awake");
                if (m_Destroyed || !World.IsLive(m_GameObject)) return;
            }
            if (m_Enabled && !m_EnabledLive)
            {
                m_EnabledLive = true;
                SendMessageNow("OnEnable");
            }
        }

        internal void Disable()
        {
            if (!m_EnabledLive) return;
            m_EnabledLive = false;
            SendMessageNow("OnDisable");
        }

        internal void SendMessageNow(string message)
        {
            MethodInfo method = Messages.Find(GetType(), message);
            if (method == null) return;
            object result = Messages.Invoke(method, this);
            if (result is IEnumerator routine && World.IsLive(m_GameObject)) StartCoroutine(routine);
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!World.IsLive(m_GameObject))
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            return Coroutines.Start(this, routine);
        }

        public void StopCoroutine(Coroutine routine) => Coroutines.Stop(routine);

        public void StopCoroutine(IEnumerator routine) => Coroutines.Stop(this, routine);

        public void StopAllCoroutines() => Coroutines.StopAll(this);
    }

    // Finds message methods by name on the runtime type: public or private, the most derived declaration first.
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string name)
        {
            if (cache.TryGetValue((type, name), out MethodInfo method)) return method;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
            {
                method = t.GetMethod(name, flags, null, Type.EmptyTypes, null);
                if (method != null && !method.IsGenericMethodDefinition) break;
                method = null;
            }
            cache[(type, name)] = method;
            return method;
        }

        // As in Unity, an exception thrown by a message is logged and the frame goes on.
        internal static object Invoke(MethodInfo method, object target)
        {
            try
            {
                return method.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }
    }
}
