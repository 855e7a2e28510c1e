// Stand-in for the Unity engine (UnityEngine.Coroutine, YieldInstruction, WaitForSeconds,
// WaitForEndOfFrame, WaitForFixedUpdate, CustomYieldInstruction, MonoBehaviour.Invoke timers):
// headless, on the simulated clock, written from the scripts' calls.
// A coroutine runs at once up to its first yield; then it resumes on: null or any other value
// (next frame, after Update), WaitForSeconds (scaled time), WaitForEndOfFrame, WaitForFixedUpdate,
// a Coroutine (when it has finished), or a nested IEnumerator (CustomYieldInstruction and WWW
// included), which runs in its place until it ends.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current { get { return null; } }
        public bool MoveNext() { return keepWaiting; }
        public virtual void Reset() { }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_Owner;
        internal IEnumerator m_Routine;
        internal string m_MethodName;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal bool m_Done;
        internal Engine.Phase m_WaitPhase;     // which phase resumes it
        internal int m_WaitFrame;              // frame in which it yielded
        internal Engine.Phase m_YieldedIn;     // phase in which it yielded
        internal int m_WaitFixedStep;
        internal double m_WaitUntil;
        internal Coroutine m_WaitFor;

        internal Coroutine() { }
    }

    public static partial class Engine
    {
        internal enum Phase { None, FixedUpdate, Update, EndOfFrame }

        static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        static Phase s_Phase;
        static int s_FixedSteps;

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            if (routine == null) return null;
            if (owner.m_Destroyed || owner.m_GameObject == null || !owner.m_GameObject.m_Running)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var c = new Coroutine { m_Owner = owner, m_Routine = routine, m_MethodName = methodName };
            c.m_Stack.Push(routine);
            s_Coroutines.Add(c);
            Run(c);
            return c;
        }

        // Moves the coroutine on until it yields something to wait for, or ends.
        static void Run(Coroutine c)
        {
            while (!c.m_Done)
            {
                var top = c.m_Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e, c.m_Owner);
                    Finish(c, false);
                    return;
                }
                if (c.m_Done) return;                  // stopped from inside
                if (!more)
                {
                    c.m_Stack.Pop();
                    if (c.m_Stack.Count == 0) { Finish(c, true); return; }
                    continue;
                }
                var y = top.Current;
                if (y is IEnumerator nested) { c.m_Stack.Push(nested); continue; }
                c.m_WaitFrame = Time.frameCount;
                c.m_YieldedIn = s_Phase;
                c.m_WaitFor = null;
                if (y is WaitForSeconds w) { c.m_WaitPhase = Phase.Update; c.m_WaitUntil = Time.s_Time + w.m_Seconds; }
                else if (y is WaitForEndOfFrame) c.m_WaitPhase = Phase.EndOfFrame;
                else if (y is WaitForFixedUpdate) { c.m_WaitPhase = Phase.FixedUpdate; c.m_WaitFixedStep = s_FixedSteps; }
                else if (y is Coroutine other && other != c) { c.m_WaitPhase = Phase.Update; c.m_WaitFor = other; c.m_WaitUntil = 0; }
                else { c.m_WaitPhase = Phase.Update; c.m_WaitUntil = 0; }
                return;
            }
        }

        static void Finish(Coroutine c, bool resumeWaiters)
        {
            c.m_Done = true;
            s_Coroutines.Remove(c);
            if (!resumeWaiters) return;
            foreach (var w in s_Coroutines.ToArray())
                if (w.m_WaitFor == c && !w.m_Done) { w.m_WaitFor = null; Run(w); }   // a finished sub-coroutine hands back at once
        }

        static void ResumeCoroutines(Phase phase)
        {
            s_Phase = phase;
            foreach (var c in s_Coroutines.ToArray())
            {
                if (c.m_Done || c.m_WaitPhase != phase) continue;
                if (c.m_Owner.m_Destroyed || !c.m_Owner.m_GameObject.m_Running) { Finish(c, false); continue; }
                bool ready;
                switch (phase)
                {
                    case Phase.FixedUpdate: ready = s_FixedSteps > c.m_WaitFixedStep; break;
                    case Phase.EndOfFrame: ready = !(c.m_WaitFrame == Time.frameCount && c.m_YieldedIn == Phase.EndOfFrame); break;
                    default:
                        ready = Time.frameCount > c.m_WaitFrame && Time.s_Time >= c.m_WaitUntil - 1e-6
                            && (c.m_WaitFor == null || c.m_WaitFor.m_Done);
                        break;
                }
                if (ready) Run(c);
            }
        }

        internal static void StopCoroutines(MonoBehaviour owner, Predicate<Coroutine> match)
        {
            foreach (var c in s_Coroutines.ToArray())
                if (ReferenceEquals(c.m_Owner, owner) && (match == null || match(c))) Finish(c, false);
        }

        // ---- Invoke timers (scaled time), run after Update
        sealed class PendingInvoke
        {
            public MonoBehaviour owner;
            public string method;
            public double due;
            public float rate;
        }

        static readonly List<PendingInvoke> s_Invokes = new List<PendingInvoke>();

        internal static void AddInvoke(MonoBehaviour owner, string method, float time, float rate)
        {
            s_Invokes.Add(new PendingInvoke { owner = owner, method = method, due = Time.s_Time + Math.Max(0f, time), rate = rate });
        }

        static void RunInvokes()
        {
            foreach (var inv in s_Invokes.ToArray())
            {
                if (!s_Invokes.Contains(inv) || inv.due > Time.s_Time + 1e-6) continue;
                if (inv.owner.m_Destroyed) { s_Invokes.Remove(inv); continue; }
                if (inv.rate > 0f) inv.due += inv.rate; else s_Invokes.Remove(inv);
                var m = FindMethod(inv.owner.GetType(), inv.method, 0);
                if (m == null) Debug.LogError("Trying to Invoke method: " + inv.owner.GetType().Name + "." + inv.method + " couldn't be called.");
                else Invoke(inv.owner, m, null);
            }
        }

        internal static void CancelInvokes(MonoBehaviour owner, string method)
        {
            if (owner != null) s_Invokes.RemoveAll(i => ReferenceEquals(i.owner, owner) && (method == null || i.method == method));
        }

        internal static bool IsInvoking(MonoBehaviour owner, string method)
        {
            return s_Invokes.Exists(i => ReferenceEquals(i.owner, owner) && (method == null || i.method == method));
        }
    }
}
