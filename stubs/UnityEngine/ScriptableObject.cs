// Stand-in for the Unity engine: ScriptableObject, data objects made with CreateInstance.
using System;
using System.Reflection;

namespace UnityEngine
{
    public partial class ScriptableObject
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            // An abstract type throws here through Activator, where Unity logs a message and
            // returns null.
            var instance = (ScriptableObject)Activator.CreateInstance(type, true);
            instance.Created();
            return instance;
        }

        internal void Created()
        {
            SendMessageNow("Awake");
            SendMessageNow("OnEnable");
        }

        internal void SendMessageNow(string message)
        {
            MethodInfo method = Messages.Find(GetType(), message);
            if (method != null) Messages.Invoke(method, this);
        }
    }
}
