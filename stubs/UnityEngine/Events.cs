// Stand-in for the Unity engine: UnityEvent and the UnityAction delegates.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public partial class UnityEvent
    {
        // Only listeners added at run time: the stand-in has no editor to wire persistent calls.
        private List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => listeners.Add(call);

        public void RemoveAllListeners() => listeners.Clear();

        public int GetPersistentEventCount() => 0;

        public void Invoke()
        {
            foreach (UnityAction call in listeners.ToArray()) call();
        }
    }
}
