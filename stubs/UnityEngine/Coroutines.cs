// Stand-in for the Unity engine: coroutines and the yield instructions they wait on.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal bool done;
        internal Coroutines.WaitKind wait;
        internal double waitUntil;
        internal int waitFrame;
        internal Coroutine waitChild;
        internal AsyncOperation waitOperation;

        internal Coroutine() { }
    }

    public sealed partial class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public partial class WaitForSecondsRealtime
    {
        public WaitForSecondsRealtime(float time) => waitTime = time;

        public float waitTime { get; set; }
    }

    public partial class AsyncOperation
    {
        public bool isDone { get; internal set; }
    }

    internal static class Coroutines
    {
        internal enum WaitKind { None, Frame, Seconds, Realtime, EndOfFrame, FixedUpdate, Child, Operation }

        private static readonly List<Coroutine> running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { owner = owner, routine = routine };
            running.Add(co);
            Step(co);
            return co;
        }

        // Runs the routine up to its next yield and records what it waits for.
        private static void Step(Coroutine co)
        {
            while (true)
            {
                bool more;
                try
                {
                    more = co.routine.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    more = false;
                }
                if (co.done) return;
                if (!more)
                {
                    Finish(co);
                    return;
                }
                object current = co.routine.Current;
                co.wait = WaitKind.None;
                switch (current)
                {
                    case null:
                        co.wait = WaitKind.Frame;
                        co.waitFrame = Time.frameCount + 1;
                        return;
                    case WaitForSeconds w:
                        co.wait = WaitKind.Seconds;
                        co.waitUntil = Time.timeValue + w.seconds;
                        return;
                    case WaitForSecondsRealtime r:
                        co.wait = WaitKind.Realtime;
                        co.waitUntil = Time.unscaledTimeValue + r.waitTime;
                        return;
                    case WaitForEndOfFrame _:
                        co.wait = WaitKind.EndOfFrame;
                        return;
                    case WaitForFixedUpdate _:
                        co.wait = WaitKind.FixedUpdate;
                        return;
                    case Coroutine child:
                        if (child.done) continue;
                        co.wait = WaitKind.Child;
                        co.waitChild = child;
                        return;
                    case IEnumerator nested:
                        Coroutine m_Started = Start(co.owner, nested);
                        if (m_Started.done) continue;
                        co.wait = WaitKind.Child;
                        co.waitChild = m_Started;
                        return;
                    case AsyncOperation op:
                        if (op.isDone) continue;
                        co.wait = WaitKind.Operation;
                        co.waitOperation = op;
                        return;
                    default:
                        co.wait = WaitKind.Frame;
                        co.waitFrame = Time.frameCount + 1;
                        return;
                }
            }
        }

        private static void Finish(Coroutine co)
        {
            co.done = true;
            running.Remove(co);
        }

        private static bool Ready(Coroutine co)
        {
            switch (co.wait)
            {
                case WaitKind.Frame: return Time.frameCount >= co.waitFrame;
                case WaitKind.Seconds: return Time.timeValue + Time.Tolerance >= co.waitUntil;
                case WaitKind.Realtime: return Time.unscaledTimeValue + Time.Tolerance >= co.waitUntil;
                case WaitKind.Child: return co.waitChild.done;
                case WaitKind.Operation: return co.waitOperation.isDone;
                default: return false;
            }
        }

        // Resumes the coroutines whose wait is over (the per-frame step after Update).
        internal static void RunFrame() => Resume(co => Ready(co));

        internal static void RunEndOfFrame() => Resume(co => co.wait == WaitKind.EndOfFrame);

        internal static void RunAfterFixedUpdate() => Resume(co => co.wait == WaitKind.FixedUpdate);

        private static void Resume(Func<Coroutine, bool> ready)
        {
            foreach (Coroutine co in running.ToArray())
            {
                if (co.done || !ready(co)) continue;
                co.wait = WaitKind.None;
                Step(co);
            }
        }

        internal static void Stop(Coroutine co)
        {
            if (co != null && !co.done) Finish(co);
        }

        internal static void Stop(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine co in running.ToArray())
                if (co.owner == (object)owner && co.routine == routine) Finish(co);
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine co in running.ToArray())
                if ((object)co.owner == owner) Finish(co);
        }

        internal static void Reset() => running.Clear();
    }
}
