// Stand-in for Unity's player loop, Time, coroutines, Application and Debug. Engine is this
// stand-in's own driver: the host and tests advance simulated time with Step/Advance.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        /// <summary>
        /// realtimeSinceStartup follows the simulated unscaledTime, so it moves only when Engine
        /// steps, unlike Unity, which reads the real clock.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        /// <summary>
        /// deltaTime always equals fixedDeltaTime here, and Step advances Time.time without
        /// applying timeScale; in Unity, deltaTime is the measured frame time and Time.time is
        /// scaled by timeScale.
        /// </summary>
        public static float deltaTime => fixedDeltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal Func<bool> waitUntil;
        internal bool done;
    }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float until;
        public WaitForSecondsRealtime(float time) { until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < until;
    }

    /// <summary>The loop: one Step is one frame of Time.fixedDeltaTime (Start, FixedUpdate, timers,
    /// Update, coroutines, LateUpdate).</summary>
    public static class Engine
    {
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<(float at, Action action)> timers = new List<(float, Action)>();
        private static readonly List<Object> pendingDestroy = new List<Object>();

        internal static void Track(MonoBehaviour behaviour) => behaviours.Add(behaviour);
        internal static void Schedule(float delay, Action action) => timers.Add((Time.time + delay, action));
        internal static void QueueDestroy(Object obj) { if (!pendingDestroy.Contains(obj)) pendingDestroy.Add(obj); }

        /// <summary>Destroys what Object.Destroy marked (done at the end of every frame).</summary>
        public static void FlushDestroyed()
        {
            while (pendingDestroy.Count > 0)
            {
                Object obj = pendingDestroy[0];
                pendingDestroy.RemoveAt(0);
                Object.DestroyImmediate(obj);
            }
        }

        public static void Step()
        {
            FlushDestroyed();
            Time.frameCount++;
            Time.time += Time.fixedDeltaTime;
            Time.fixedTime += Time.fixedDeltaTime;
            Time.unscaledTime += Time.fixedDeltaTime;
            behaviours.RemoveAll(b => b.destroyed);
            MonoBehaviour[] current = behaviours.ToArray();
            foreach (MonoBehaviour b in current)
                if (!b.started && b.isActiveAndEnabled) { b.started = true; Messages.Send(b, "Start"); }
            // Each Step runs exactly one FixedUpdate before Update, while Unity may run none or
            // several FixedUpdates in one frame.
            Broadcast(current, "FixedUpdate");
            foreach (var timer in timers.Where(t => t.at <= Time.time + 1e-4f).ToArray())
            {
                timers.Remove(timer);
                timer.action();
            }
            Broadcast(current, "Update");
            foreach (Coroutine routine in coroutines.ToArray()) Resume(routine);
            Broadcast(current, "LateUpdate");
            FlushDestroyed();
        }

        public static void Advance(float seconds)
        {
            int frames = (int)Math.Ceiling(seconds / Time.fixedDeltaTime - 1e-4);
            for (int i = 0; i < frames; i++) Step();
        }

        private static void Broadcast(MonoBehaviour[] current, string message)
        {
            foreach (MonoBehaviour b in current)
                if (b && b.started && b.isActiveAndEnabled && Messages.Find(b.GetType(), message) != null) Messages.Send(b, message);
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine { owner = owner };
            coroutine.stack.Push(routine);
            coroutines.Add(coroutine);
            Resume(coroutine);
            return coroutine;
        }

        internal static void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.done = true;
            coroutines.Remove(routine);
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine c in coroutines.Where(c => c.owner == owner).ToArray()) StopCoroutine(c);
        }

        private static void Resume(Coroutine routine)
        {
            if (routine.done) return;
            if (!routine.owner || !routine.owner.gameObject.activeInHierarchy) { StopCoroutine(routine); return; }
            if (routine.waitUntil != null && !routine.waitUntil()) return;
            routine.waitUntil = null;
            while (routine.stack.Count > 0)
            {
                IEnumerator top = routine.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); StopCoroutine(routine); return; }
                if (!more) { routine.stack.Pop(); continue; }
                object yielded = top.Current;
                switch (yielded)
                {
                    case null:
                    // These two yields resume at the next frame's coroutine pass after Update
                    // here; Unity resumes WaitForFixedUpdate after the next physics step and
                    // WaitForEndOfFrame at the end of the current frame.
                    case WaitForFixedUpdate _:
                    case WaitForEndOfFrame _:
                        int frame = Time.frameCount;
                        routine.waitUntil = () => Time.frameCount > frame;
                        return;
                    case WaitForSeconds wait:
                        float until = Time.time + wait.seconds;
                        routine.waitUntil = () => Time.time >= until - 1e-4f;
                        return;
                    case Coroutine other:
                        routine.waitUntil = () => other.done;
                        return;
                    case IEnumerator nested:
                        routine.stack.Push(nested);
                        continue;
                    default:
                        int next = Time.frameCount;
                        routine.waitUntil = () => Time.frameCount > next;
                        return;
                }
            }
            routine.done = true;
            coroutines.Remove(routine);
        }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static bool isQuitting { get; private set; }
        public static event Action quitting;
        public static void Quit()
        {
            if (isQuitting) return;
            isQuitting = true;
            quitting?.Invoke();
        }
        internal static void Log(string message, LogType type)
        {
            // The stack trace argument is always empty here, while Unity passes the trace it
            // captured.
            if (logMessageReceived != null) logMessageReceived(message, string.Empty, type);
            else Console.WriteLine(message);
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Application.Log(message?.ToString() ?? "Null", LogType.Log);
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
        public static void LogWarning(object message) => Application.Log(message?.ToString() ?? "Null", LogType.Warning);
        public static void LogError(object message) => Application.Log(message?.ToString() ?? "Null", LogType.Error);
        public static void LogException(Exception exception) => Application.Log(exception.ToString(), LogType.Exception);
    }
}
