// Stand-in for the Unity engine: the frame loop, message dispatch, coroutines and Time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; } = 0.02f;
        public static float realtimeSinceStartup { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float seconds) { this.seconds = seconds; }
    }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator root;
        internal readonly Stack<IEnumerator> stack = new();
        internal Func<bool> wait;
        internal bool done;
        internal int frame = -1;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; root = routine; stack.Push(routine); }
    }

    public static class EngineLoop
    {
        private static readonly List<Coroutine> Coroutines = new();
        private static readonly List<(Object obj, float due)> PendingDestroys = new();
        private static readonly Dictionary<(Type, string, int), MethodInfo> Methods = new();

        // Runs one frame: time, input, Start/Update, coroutines, LateUpdate, the GUI passes, then due destroys.
        public static void Step(float dt)
        {
            Time.unscaledDeltaTime = dt;
            Time.deltaTime = dt * Time.timeScale;
            Time.unscaledTime += dt;
            // Advances by the fixed step dt like the other clocks, instead of reading the wall
            // clock as Unity does, so WaitForSecondsRealtime counts frames: at a dt of 0.02, 50
            // frames make one second however long they really take.
            Time.realtimeSinceStartup += dt;
            Time.time += Time.deltaTime;
            Time.frameCount++;
            Input.BeginFrame();

            MonoBehaviour[] live = LiveBehaviours();
            foreach (MonoBehaviour b in live) if (!b.started && Running(b)) { b.started = true; Send(b, "Start"); }
            // FixedUpdate runs exactly once per frame whenever scaled time moves, unlike Unity,
            // which runs it zero or more times a frame to keep pace with fixedDeltaTime;
            // fixedDeltaTime is not read in this step.
            if (Time.deltaTime > 0f) foreach (MonoBehaviour b in live) if (Running(b)) Send(b, "FixedUpdate");
            Physics.RunTriggers();
            foreach (MonoBehaviour b in live) if (Running(b)) Send(b, "Update");
            foreach (Coroutine c in Coroutines.ToArray()) if (!c.done && c.frame != Time.frameCount && (c.wait == null || c.wait())) Advance(c);
            foreach (MonoBehaviour b in live) if (Running(b)) Send(b, "LateUpdate");
            GUIUtility.RunPasses(InvokeOnGui);

            foreach (var (obj, due) in PendingDestroys.ToArray())
                if (due <= Time.time) { PendingDestroys.Remove((obj, due)); Object.DestroyNow(obj); }
        }

        private static bool Running(MonoBehaviour b) => Object.Alive(b) && b.enabled && b.gameObject.activeInHierarchy;

        private static MonoBehaviour[] LiveBehaviours() =>
            GameObject.All.ToArray().Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<MonoBehaviour>()).ToArray();

        private static void InvokeOnGui()
        {
            foreach (MonoBehaviour b in LiveBehaviours()) if (Running(b)) Send(b, "OnGUI");
        }

        internal static void ScheduleDestroy(Object obj, float due) => PendingDestroys.Add((obj, due));

        // Calls a life-cycle message (private or public instance method of that name) if the type has one.
        internal static void Send(object target, string message, object arg = null)
        {
            Type type = target.GetType();
            int arity = arg == null ? 0 : 1;
            if (!Methods.TryGetValue((type, message, arity), out MethodInfo m))
            {
                for (Type t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(x => x.Name == message && x.GetParameters().Length == arity);
                Methods[(type, message, arity)] = m;
            }
            if (m == null) return;
            try
            {
                object result = m.Invoke(target, arity == 0 ? null : new[] { arg });
                if (result is IEnumerator e && target is MonoBehaviour mb) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogException(ex.InnerException);
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            Coroutines.Add(c);
            Advance(c);
            return c;
        }

        // Moves the routine on until it yields something to wait for; a nested IEnumerator runs inside it.
        private static void Advance(Coroutine c)
        {
            c.wait = null;
            c.frame = Time.frameCount;
            while (!c.done && c.stack.Count > 0)
            {
                if (!Object.Alive(c.owner)) { Finish(c); return; }
                IEnumerator top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); Finish(c); return; }
                if (!more) { c.stack.Pop(); continue; }
                object y = top.Current;
                switch (y)
                {
                    case IEnumerator nested: c.stack.Push(nested); continue;
                    case WaitForSeconds w: { float until = Time.time + w.seconds; c.wait = () => Time.time >= until; return; }
                    case WaitForSecondsRealtime w: { float until = Time.realtimeSinceStartup + w.seconds; c.wait = () => Time.realtimeSinceStartup >= until; return; }
                    case Coroutine other: c.wait = () => other.done; return;
                    // In Unity, WaitForEndOfFrame resumes later in the same frame after rendering,
                    // and WaitForFixedUpdate resumes after the next physics step; here all three
                    // resume in the next frame's coroutine pass, after Update.
                    default: return; // null, WaitForFixedUpdate, WaitForEndOfFrame: the next frame
                }
            }
            Finish(c);
        }

        private static void Finish(Coroutine c)
        {
            c.done = true;
            Coroutines.Remove(c);
        }

        internal static void StopCoroutine(Coroutine c) { if (c != null) Finish(c); }
        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine c in Coroutines.Where(c => c.owner == owner && c.root == routine).ToArray()) Finish(c);
        }
        internal static void StopCoroutinesOf(MonoBehaviour owner)
        {
            foreach (Coroutine c in Coroutines.Where(c => ReferenceEquals(c.owner, owner)).ToArray()) Finish(c);
        }
        internal static void StopCoroutinesOf(GameObject go)
        {
            foreach (Coroutine c in Coroutines.Where(c => ReferenceEquals(c.owner.gameObject, go)).ToArray()) Finish(c);
        }
    }
}
