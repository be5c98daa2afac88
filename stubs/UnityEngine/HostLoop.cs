// Stand-in for the Unity engine: the player loop, driven by the host one frame at a time (stand-in-only API).
using System;

namespace UnityEngine
{
    public static class HostLoop
    {
        // One frame: time, Start, FixedUpdate and physics steps, Update, coroutines, nav agents, LateUpdate, rendering, OnGUI, end of frame, destroys.
        public static void Tick(float deltaTime = 1f / 60f)
        {
            Input.BeginFrame();
            Time.frameCountValue++;
            Time.unscaledDeltaTimeValue = deltaTime;
            Time.deltaTimeValue = deltaTime * Time.timeScale;
            Time.unscaledTimeValue += deltaTime;
            Time.timeValue += Time.deltaTimeValue;

            RunStarts();
            while (Time.fixedTimeValue + Time.fixedDeltaTime <= Time.timeValue + Time.Tolerance)
            {
                Time.fixedTimeValue += Time.fixedDeltaTime;
                Time.inFixedStep = true;
                try
                {
                    Send("FixedUpdate");
                    Rigidbody.Step(Time.fixedDeltaTime);
                    Coroutines.RunAfterFixedUpdate();
                }
                finally
                {
                    Time.inFixedStep = false;
                }
            }
            RunStarts();
            Send("Update");
            Coroutines.RunFrame();
            AI.NavMeshAgent.Step(Time.deltaTime);
            Send("LateUpdate");
            RenderCameras();
            Send("OnGUI");
            Coroutines.RunEndOfFrame();
            World.RunPendingDestroys();
        }

        // Start runs once, before the first Update, for scripts that are enabled on a live object.
        private static void RunStarts()
        {
            foreach (MonoBehaviour mb in World.Behaviours())
            {
                if (mb.m_Started || mb.m_Destroyed || !mb.m_EnabledLive || !World.IsLive(mb.gameObject)) continue;
                mb.m_Started = true;
                mb.SendMessageNow("Start");
            }
        }

        // Every enabled camera renders once a frame, which runs its pre-cull callbacks; nothing is drawn.
        private static void RenderCameras()
        {
            foreach (Camera camera in Object.FindObjectsOfType<Camera>())
            {
                if (!camera.isActiveAndEnabled) continue;
                try
                {
                    camera.Render();
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                }
            }
        }

        private static void Send(string message)
        {
            foreach (MonoBehaviour mb in World.Behaviours())
            {
                if (!mb.m_Started || mb.m_Destroyed || !mb.m_EnabledLive || !World.IsLive(mb.gameObject)) continue;
                mb.SendMessageNow(message);
            }
        }

        // Destroys every object and clears input, time, scenes and registries.
        public static void Reset()
        {
            World.Reset();
            Coroutines.Reset();
            Input.Reset();
            Time.Reset();
            SceneManagement.SceneManager.Reset();
            Resources.Reset();
            Physics.Reset();
            Random.InitState(Environment.TickCount);
            Application.Reset();
            SetScreenSize(1920, 1080);
        }

        public static void SetKey(KeyCode key, bool down) => Input.Set(key, down);

        public static void SetMouseButton(int button, bool down) => Input.Set(KeyCode.Mouse0 + button, down);

        public static void SetMouseScroll(Vector2 delta) => Input.SetScroll(delta);

        public static void SetScreenSize(int width, int height)
        {
            Screen.width = width;
            Screen.height = height;
        }
    }
}
