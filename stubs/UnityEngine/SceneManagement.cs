// Stand-in for the Unity engine: scenes, the active scene and scene loading.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public partial struct Scene : IEquatable<Scene>
    {
        private readonly int m_Handle;

        internal Scene(int handle) => m_Handle = handle;

        public int handle => m_Handle;

        public string name => SceneManager.NameOf(m_Handle);

        public bool IsValid() => SceneManager.NameOf(m_Handle) != null;

        public static bool operator ==(Scene lhs, Scene rhs) => lhs.m_Handle == rhs.m_Handle;
        public static bool operator !=(Scene lhs, Scene rhs) => lhs.m_Handle != rhs.m_Handle;

        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }

    public static partial class SceneManager
    {
        internal const string FirstSceneName = "Main";
        internal const int DontDestroyOnLoadHandle = -1;

        private static readonly Dictionary<int, string> scenes = new Dictionary<int, string>();
        private static int nextHandle;
        private static int activeHandle;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        internal static int ActiveHandle
        {
            get
            {
                if (activeHandle == 0) activeHandle = NewScene(FirstSceneName);
                return activeHandle;
            }
        }

        internal static string NameOf(int handle)
        {
            if (handle == DontDestroyOnLoadHandle) return "DontDestroyOnLoad";
            return scenes.TryGetValue(handle, out string name) ? name : null;
        }

        private static int NewScene(string name)
        {
            int handle = ++nextHandle;
            scenes[handle] = name;
            return handle;
        }

        public static Scene GetActiveScene() => new Scene(ActiveHandle);

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        // Loads at once: a single load destroys every scene object not kept by DontDestroyOnLoad.
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            // Unity finishes a load in the next frame, but here the old objects are destroyed and
            // sceneLoaded fires before this call returns.
            if (mode == LoadSceneMode.Single)
            {
                foreach (Object o in World.Snapshot())
                {
                    if (o is GameObject go && !go.m_Destroyed && go.transform.parent == null
                        && go.m_SceneHandle != 0 && go.m_SceneHandle != DontDestroyOnLoadHandle)
                    {
                        World.DestroyNow(go);
                    }
                }
                scenes.Clear();
            }
            // Any name is accepted and gets a new scene here, whereas Unity logs an error and
            // loads nothing for a scene that is not in the build.
            int handle = NewScene(sceneName);
            if (mode == LoadSceneMode.Single) activeHandle = handle;
            sceneLoaded?.Invoke(new Scene(handle), mode);
        }

        internal static void Reset()
        {
            scenes.Clear();
            activeHandle = 0;
            sceneLoaded = null;
        }
    }
}
