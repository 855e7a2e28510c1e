// Stand-in for the Unity engine's player loop (no Unity counterpart of this class): headless, on a
// simulated clock. One Step() is one frame: FixedUpdate steps, Start, Update, Invoke timers,
// coroutines, LateUpdate, end-of-frame coroutines, pending Destroys, then a pending level load.
// Exceptions from script callbacks are logged with Debug.LogException and the loop goes on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static partial class Engine
    {
        /// <summary>
        /// Each Step advances the simulated clock by this fixed amount, whereas a Unity frame takes
        /// however much real time has passed.
        /// </summary>
        public static float frameTime = 1f / 30f;

        static readonly List<GameObject> s_Scene = new List<GameObject>();     // creation order
        static readonly List<(Object obj, double due)> s_PendingDestroy = new List<(Object, double)>();
        static readonly Dictionary<(Type, string), MethodInfo> s_Methods = new Dictionary<(Type, string), MethodInfo>();
        static readonly Dictionary<Type, bool> s_HasFixedUpdate = new Dictionary<Type, bool>();
        static double s_FixedTime;

        public static IEnumerable<GameObject> RootObjects
        {
            get
            {
                var roots = new List<GameObject>();
                foreach (var go in s_Scene)
                    if (go.m_Transform.m_Parent == null && !go.m_Destroyed) roots.Add(go);
                return roots;
            }
        }

        // ---- The frame
        public static void Step()
        {
            float dt = frameTime;
            Time.frameCount++;
            Time.s_Unscaled += dt;
            Time.unscaledDeltaTime = dt;
            Time.deltaTime = Math.Min(dt, Time.maximumDeltaTime) * Time.timeScale;
            Time.s_Time += Time.deltaTime;

            FixedSteps();
            s_Phase = Phase.Update;
            ForEachBehaviour(b =>
            {
                if (b.m_Live && !b.m_Started)
                {
                    b.m_Started = true;
                    if (CallMessage(b, "Start") is IEnumerator routine && b is MonoBehaviour mb) mb.StartCoroutine(routine);
                }
            });
            ForEachBehaviour(b => { if (b.m_Live && b.m_Started) CallMessage(b, "Update"); });
            RunInvokes();
            ResumeCoroutines(Phase.Update);
            ForEachBehaviour(b => { if (b.m_Live && b.m_Started) CallMessage(b, "LateUpdate"); });
            ResumeCoroutines(Phase.EndOfFrame);
            ProcessDestroys();
            s_Phase = Phase.None;
            Application.ProcessPendingLevel();
            // What a new scene's Awake destroyed is gone before its first Start.
            ProcessDestroys();
        }

        // Frames until `seconds` of simulated (unscaled) time have passed.
        public static void Advance(float seconds)
        {
            double end = Time.s_Unscaled + seconds - 1e-6;
            while (Time.s_Unscaled < end) Step();
        }

        static void FixedSteps()
        {
            float fixedDt = Time.fixedDeltaTime;
            if (fixedDt <= 0f) return;
            bool any = false;
            foreach (var go in s_Scene)
                foreach (var c in go.m_Components)
                    if (c is Behaviour && HasFixedUpdate(c.GetType())) { any = true; break; }
            float frameDelta = Time.deltaTime;
            while (s_FixedTime + fixedDt <= Time.s_Time)
            {
                s_FixedTime += fixedDt;
                s_FixedSteps++;
                Time.deltaTime = fixedDt;
                if (any) ForEachBehaviour(b => { if (b.m_Live && b.m_Started) CallMessage(b, "FixedUpdate"); });
                ResumeCoroutines(Phase.FixedUpdate);
            }
            Time.deltaTime = frameDelta;
        }

        static bool HasFixedUpdate(Type t)
        {
            if (!s_HasFixedUpdate.TryGetValue(t, out bool has))
                s_HasFixedUpdate[t] = has = FindMethod(t, "FixedUpdate", 0) != null;
            return has;
        }

        // Runs `action` on a snapshot of the behaviours of the scene; ones destroyed meanwhile are skipped.
        static void ForEachBehaviour(Action<Behaviour> action)
        {
            var list = new List<Behaviour>();
            foreach (var go in s_Scene)
                foreach (var c in go.m_Components)
                    if (c is Behaviour b) list.Add(b);
            foreach (var b in list)
                if (!b.m_Destroyed && b.m_GameObject.m_Running) action(b);
        }

        // Destroys every object of the scene (DontDestroyOnLoad ones too) and resets the clock.
        public static void Reset()
        {
            foreach (var go in RootObjects) DestroyNow(go);
            s_Scene.Clear();
            s_PendingDestroy.Clear();
            s_Coroutines.Clear();
            s_Invokes.Clear();
            s_Phase = Phase.None;
            s_FixedTime = 0;
            s_FixedSteps = 0;
            Time.ResetClock();
        }

        // Destroys every root object not marked DontDestroyOnLoad (a level change).
        public static void UnloadScene()
        {
            foreach (var go in RootObjects)
                if (!go.m_DontDestroyOnLoad) DestroyNow(go);
        }

        // ---- Scene membership and activation
        internal static void AddToScene(GameObject go)
        {
            go.m_InScene = true;
            s_Scene.Add(go);
        }

        internal static IEnumerable<GameObject> SceneObjects() { return s_Scene.ToArray(); }

        // After SetParent: the subtree takes the new parent's scene membership, then (de)activates.
        internal static void Reparented(GameObject go)
        {
            var parent = go.m_Transform.m_Parent;
            if (parent != null && parent.m_GameObject.m_InScene != go.m_InScene)
                SetInScene(go, parent.m_GameObject.m_InScene);
            Refresh(go);
        }

        static void SetInScene(GameObject go, bool inScene)
        {
            go.m_InScene = inScene;
            if (inScene) s_Scene.Add(go); else s_Scene.Remove(go);
            foreach (var c in go.m_Transform.m_Children) SetInScene(c.m_GameObject, inScene);
        }

        // Brings the subtree's callbacks in line with whether each object now runs (active in the scene).
        internal static void Refresh(GameObject go)
        {
            bool run = go.m_InScene && !go.m_Destroying && go.activeInHierarchy;
            if (run != go.m_Running)
            {
                go.m_Running = run;
                foreach (var c in go.m_Components.ToArray())
                {
                    if (go.m_Running != run) break;     // a callback switched it back
                    if (c is Behaviour b && !b.m_Destroyed) { if (run) b.Activate(); else b.Deactivate(); }
                }
            }
            foreach (var child in go.m_Transform.m_Children.ToArray()) Refresh(child.m_GameObject);
        }

        // ---- Finding
        internal static IEnumerable<Object> FindAll(Type type, bool firstOnly)
        {
            foreach (var go in s_Scene.ToArray())
            {
                if (go.m_Destroyed || !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) { yield return go; if (firstOnly) yield break; continue; }
                foreach (var c in go.m_Components)
                    if (!c.m_Destroyed && type.IsInstanceOfType(c)) { yield return c; if (firstOnly) yield break; }
            }
        }

        // ---- Destroying
        internal static void ScheduleDestroy(Object obj, float t)
        {
            s_PendingDestroy.Add((obj, Time.s_Time + Math.Max(0f, t)));
        }

        static void ProcessDestroys()
        {
            while (true)
            {
                var due = s_PendingDestroy.FindAll(e => e.due <= Time.s_Time + 1e-6);
                if (due.Count == 0) return;
                s_PendingDestroy.RemoveAll(e => e.due <= Time.s_Time + 1e-6);
                foreach (var e in due)
                    if (e.obj) DestroyNow(e.obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is GameObject go) DestroyGameObject(go);
            else if (obj is Transform) Debug.LogError("Can't destroy Transform component of '" + obj.name + "'; destroy the GameObject instead.");
            else if (obj is Component c)
            {
                if (c is Behaviour b) { b.Deactivate(); if (b.m_Awoken && !b.m_Destroyed) CallMessage(b, "OnDestroy"); }
                CancelInvokes(c as MonoBehaviour, null);
                c.m_GameObject?.m_Components.Remove(c);
                c.m_Destroyed = true;
            }
            else obj.m_Destroyed = true;
        }

        static void DestroyGameObject(GameObject go)
        {
            if (go.m_Destroying || go.m_Destroyed) return;
            MarkDestroying(go);
            Refresh(go);                                   // OnDisable on what was live
            CallOnDestroy(go);
            go.m_Transform.m_Parent?.m_Children.Remove(go.m_Transform);
            go.m_Transform.m_Parent = null;
            MarkDestroyed(go);
        }

        static void MarkDestroying(GameObject go)
        {
            go.m_Destroying = true;
            foreach (var c in go.m_Transform.m_Children) MarkDestroying(c.m_GameObject);
        }

        static void CallOnDestroy(GameObject go)
        {
            foreach (var c in go.m_Components.ToArray())
            {
                if (c is MonoBehaviour mb) { StopCoroutines(mb, null); CancelInvokes(mb, null); }
                if (c is Behaviour b && b.m_Awoken && !b.m_Destroyed) CallMessage(b, "OnDestroy");
            }
            foreach (var child in go.m_Transform.m_Children.ToArray()) CallOnDestroy(child.m_GameObject);
        }

        static void MarkDestroyed(GameObject go)
        {
            foreach (var child in go.m_Transform.m_Children) MarkDestroyed(child.m_GameObject);
            foreach (var c in go.m_Components) c.m_Destroyed = true;
            go.m_Destroyed = true;
            if (go.m_InScene) s_Scene.Remove(go);
        }

        // ---- Calling script methods by name (any visibility, declared anywhere up to Component)
        internal static MethodInfo FindMethod(Type type, string name, int parameterCount)
        {
            var key = (type, name + "/" + parameterCount);
            if (s_Methods.TryGetValue(key, out var found)) return found;
            for (var t = type; t != null && t != typeof(Component); t = t.BaseType)
            {
                foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.Name == name && m.GetParameters().Length == parameterCount && !m.IsGenericMethodDefinition) { found = m; break; }
                if (found != null) break;
            }
            return s_Methods[key] = found;
        }

        // The receiver of a message with an optional argument: one taking the argument, else none.
        internal static MethodInfo FindMessage(Type type, string name, object value)
        {
            var one = FindMethod(type, name, 1);
            if (one != null && (value == null || one.GetParameters()[0].ParameterType.IsInstanceOfType(value))) return one;
            return FindMethod(type, name, 0) ?? one;
        }

        internal static object Invoke(Object target, MethodInfo m, object[] args)
        {
            try
            {
                if (args != null && m.GetParameters().Length == 0) args = null;
                return m.Invoke(target, args);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, target); }
            catch (Exception e) { Debug.LogException(e, target); }
            return null;
        }

        // A lifecycle message (Awake, Start, Update…) if the script has it.
        internal static object CallMessage(Behaviour b, string name)
        {
            var m = FindMethod(b.GetType(), name, 0);
            return m == null ? null : Invoke(b, m, null);
        }
    }
}
