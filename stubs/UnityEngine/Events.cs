// Stand-in for the Unity engine: UnityEvent and the UnityAction delegates.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public partial class UnityEvent
    {
        // Persistent calls stand for the ones wired up in the editor; listeners are the ones added at run time.
        private List<UnityAction> persistent = new List<UnityAction>();
        private List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => listeners.Add(call);

        public void RemoveAllListeners() => listeners.Clear();

        public int GetPersistentEventCount() => persistent.Count;

        internal void AddPersistentListener(UnityAction call) => persistent.Add(call);

        public void Invoke()
        {
            foreach (UnityAction call in persistent.ToArray()) call();
            foreach (UnityAction call in listeners.ToArray()) call();
        }

        // A copy for an instantiated object: the persistent calls, retargeted at the copies.
        internal UnityEvent Copy(Dictionary<Object, Object> map)
        {
            var copy = new UnityEvent();
            foreach (UnityAction call in persistent)
            {
                if (map != null && call.Target is Object target && map.TryGetValue(target, out Object mapped))
                    copy.persistent.Add((UnityAction)Delegate.CreateDelegate(typeof(UnityAction), mapped, call.Method));
                else
                    copy.persistent.Add(call);
            }
            return copy;
        }
    }
}
