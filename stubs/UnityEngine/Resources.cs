// Stand-in for the Unity engine: Resources, answering Load from the assets the host registered.
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Resources
    {
        private static readonly Dictionary<string, Object> registered = new Dictionary<string, Object>();
        private static readonly Dictionary<string, Object> builtin = new Dictionary<string, Object>();

        // Stand-in-only: what Load answers for a path. A GameObject becomes an asset (out of the scene, no messages).
        public static void Register(string path, Object asset)
        {
            if (asset is GameObject go) go.MarkAsset();
            registered[path] = asset;
        }

        public static T Load<T>(string path) where T : Object => Load(path) as T;

        public static Object Load(string path) =>
            registered.TryGetValue(path, out Object asset) && asset ? asset : null;

        // Every loaded object of the type, assets and inactive objects included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var found = new List<T>();
            foreach (Object o in World.Snapshot())
                if (o is T t) found.Add(t);
            return found.ToArray();
        }

        // The engine's built-in assets always exist; each is made once, named after its path.
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            string key = typeof(T).FullName + ":" + path;
            if (!builtin.TryGetValue(key, out Object asset) || !asset)
            {
                asset = (Object)System.Activator.CreateInstance(typeof(T), true);
                asset.name = path;
                builtin[key] = asset;
            }
            return (T)asset;
        }

        internal static void Reset()
        {
            registered.Clear();
            builtin.Clear();
        }
    }
}
