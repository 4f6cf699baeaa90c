// Stand-in for the Unity player loop: Time, coroutines and yield instructions, and Frames, the frame driver the host
// calls (Frames.Step(dt)): Start once, FixedUpdate, Update, coroutines, LateUpdate of live enabled behaviours on
// active objects, Canvas.willRenderCanvases, Invoke and delayed Destroy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float time => (float)timeAsDouble;
        public static double timeAsDouble { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime => (float)unscaledTimeAsDouble;
        public static double unscaledTimeAsDouble { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;
        public static double realtimeSinceStartupAsDouble { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    /// <summary>A running coroutine: a stack of enumerators and what the top one waits for.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal double WaitUntil = -1;
        internal Coroutine WaitFor;
        internal bool Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { Owner = owner; Stack.Push(routine); }

        /// <summary>Runs until the next yield; false when finished.</summary>
        internal void Advance()
        {
            WaitUntil = -1; WaitFor = null;
            while (!Done && Stack.Count > 0)
            {
                IEnumerator top = Stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Done = true;
                    return;
                }
                if (!more) { Stack.Pop(); continue; }
                switch (top.Current)
                {
                    case WaitForSeconds w: WaitUntil = Time.timeAsDouble + w.Seconds; return;
                    case Coroutine c: WaitFor = c; return;
                    case IEnumerator e: Stack.Push(e); continue;
                    // Anything else resumes on the next frame's coroutine pass, after Update. This
                    // includes null, WaitForEndOfFrame and WaitForFixedUpdate. Unity instead
                    // resumes WaitForEndOfFrame at the end of the same frame and
                    // WaitForFixedUpdate after the next FixedUpdate.
                    default: return;
                }
            }
            Done = true;
        }

        internal bool Ready => !Done && (WaitFor == null || WaitFor.Done) && (WaitUntil < 0 || Time.timeAsDouble >= WaitUntil);
    }

    /// <summary>The frame driver: the host calls <see cref="Step"/> once a frame.</summary>
    public static class Frames
    {
        private static readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        private static readonly List<(Object target, double due)> _destroyLater = new List<(Object, double)>();
        private static readonly List<(MonoBehaviour target, string method, double due)> _invokes = new List<(MonoBehaviour, string, double)>();
        private static double _fixedAccumulator, _frameTime;

        internal static void Register(MonoBehaviour mb) => _behaviours.Add(mb);

        /// <summary>Advances Time by <paramref name="dt"/> seconds and runs one frame.</summary>
        public static void Step(float dt)
        {
            InFrame = true;
            Time.frameCount++;
            Time.unscaledDeltaTime = dt;
            Time.unscaledTimeAsDouble += dt;
            // realtimeSinceStartup moves only by the dt passed to Step, so it is simulated frame
            // time, not the wall-clock time Unity reports.
            Time.realtimeSinceStartupAsDouble += dt;
            float scaled = Math.Min(dt, Time.maximumDeltaTime) * Time.timeScale;
            _frameTime += scaled;
            _fixedAccumulator += scaled;
            Time.deltaTime = scaled;
            Time.timeAsDouble = _frameTime;
            _behaviours.RemoveAll(b => b.Destroyed);
            StartPending();

            double fdt = Time.fixedDeltaTime;
            while (fdt > 0 && _fixedAccumulator >= fdt - 1e-6)
            {
                _fixedAccumulator -= fdt;
                Time.fixedTime += (float)fdt;
                Time.deltaTime = (float)fdt;
                Time.timeAsDouble = Time.fixedTime;
                Run("FixedUpdate");
            }

            Time.deltaTime = scaled;
            Time.timeAsDouble = _frameTime;
            Run("Update");
            RunInvokes();
            RunCoroutines();
            Run("LateUpdate");
            Canvas.Render();
            InFrame = false;
            RunDestroys();
        }

        /// <summary>True while a frame runs: Destroy then waits for the frame's end, as Unity's does.</summary>
        internal static bool InFrame;

        /// <summary>Runs <paramref name="count"/> frames of <paramref name="dt"/> seconds.</summary>
        public static void Step(float dt, int count) { for (int i = 0; i < count; i++) Step(dt); }

        private static bool Live(MonoBehaviour b) => !b.Destroyed && b.Awoken && b.isActiveAndEnabled;

        private static void StartPending()
        {
            foreach (MonoBehaviour b in _behaviours.ToArray())
                if (!b.Started && Live(b)) { b.Started = true; Messages.Send(b, "Start"); }
        }

        private static void Run(string message)
        {
            foreach (MonoBehaviour b in _behaviours.ToArray())
            {
                if (!Live(b)) continue;
                if (!b.Started) { b.Started = true; Messages.Send(b, "Start"); if (!Live(b)) continue; }
                Messages.Send(b, message);
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            _coroutines.Add(c);
            c.Advance();
            return c;
        }

        internal static void StopCoroutines(MonoBehaviour owner) { foreach (Coroutine c in _coroutines) if (ReferenceEquals(c.Owner, owner)) c.Done = true; }

        private static void RunCoroutines()
        {
            foreach (Coroutine c in _coroutines.ToArray())
            {
                if (c.Owner.Destroyed || !c.Owner.gameObject.activeInHierarchy) c.Done = true;
                if (c.Ready) c.Advance();
            }
            _coroutines.RemoveAll(c => c.Done);
        }

        internal static void InvokeLater(MonoBehaviour target, string method, float time) => _invokes.Add((target, method, Time.timeAsDouble + time));

        private static void RunInvokes()
        {
            foreach (var inv in _invokes.ToArray())
            {
                if (inv.due > Time.timeAsDouble) continue;
                _invokes.Remove(inv);
                if (!inv.target.Destroyed) Messages.Send(inv.target, inv.method);
            }
        }

        internal static void DestroyLater(Object target, float delay) => _destroyLater.Add((target, Time.timeAsDouble + delay));

        private static void RunDestroys()
        {
            foreach (var d in _destroyLater.ToArray())
            {
                if (d.due > Time.timeAsDouble) continue;
                _destroyLater.Remove(d);
                if (!d.target.Destroyed) d.target.DestroyNow();
            }
        }
    }
}
