// Replacement for the NGUI interface library (EventDelegate), written from the scripts' calls:
// a callback that is either a delegate or a target object plus a method name called by reflection.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

[Serializable]   // as in Unity, a copied object's delegates point at the copy's targets
public class EventDelegate
{
    public delegate void Callback();

    // One argument of the target method: an object reference or a plain value.
    [Serializable]
    public class Parameter
    {
        public UnityEngine.Object obj;
        object mValue;
        public object value { get { return mValue ?? obj; } set { mValue = value; } }
    }

    MonoBehaviour mTarget;
    string mMethodName;
    Parameter[] mParameters;
    Callback mCallback;
    public bool oneShot;

    public EventDelegate() { }
    public EventDelegate(Callback call) { Set(call); }
    public EventDelegate(MonoBehaviour target, string methodName) { Set(target, methodName); }

    public MonoBehaviour target
    {
        get { return mTarget; }
        set { mTarget = value; mCallback = null; mParameters = null; }
    }

    public string methodName
    {
        get { return mMethodName; }
        set { mMethodName = value; mCallback = null; mParameters = null; }
    }

    public Parameter[] parameters
    {
        get
        {
            if (mParameters == null && mTarget != null && !string.IsNullOrEmpty(mMethodName))
            {
                MethodInfo mi = FindMethod();
                int n = mi != null ? mi.GetParameters().Length : 0;
                mParameters = new Parameter[n];
                for (int i = 0; i < n; i++) mParameters[i] = new Parameter();
            }
            return mParameters;
        }
    }

    public void Set(Callback call)
    {
        mCallback = call;
        mParameters = null;
        if (call != null && call.Target is MonoBehaviour mb) { mTarget = mb; mMethodName = call.Method.Name; }
        else { mTarget = null; mMethodName = null; }
    }

    public void Set(MonoBehaviour target, string methodName)
    {
        mTarget = target;
        mMethodName = methodName;
        mCallback = null;
        mParameters = null;
    }

    MethodInfo FindMethod()
    {
        const BindingFlags f = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        for (Type t = mTarget.GetType(); t != null; t = t.BaseType)
        {
            foreach (MethodInfo mi in t.GetMethods(f | BindingFlags.DeclaredOnly))
                if (mi.Name == mMethodName) return mi;
        }
        return null;
    }

    public bool Execute()
    {
        if (mCallback != null) { mCallback(); return true; }
        if (mTarget == null || string.IsNullOrEmpty(mMethodName)) return false;
        MethodInfo mi = FindMethod();
        if (mi == null) { Debug.LogError("EventDelegate: no method " + mMethodName + " on " + mTarget.GetType().Name); return false; }
        ParameterInfo[] pis = mi.GetParameters();
        object[] args = null;
        if (pis.Length > 0)
        {
            Parameter[] ps = parameters;
            args = new object[pis.Length];
            for (int i = 0; i < pis.Length; i++)
            {
                object v = ps != null && i < ps.Length ? ps[i].value : null;
                args[i] = v == null && pis[i].ParameterType.IsValueType ? Activator.CreateInstance(pis[i].ParameterType) : v;
            }
        }
        try { mi.Invoke(mTarget, args); }
        catch (TargetInvocationException e) { throw e.InnerException ?? e; }
        return true;
    }

    public override bool Equals(object obj)
    {
        if (obj is Callback cb) return mCallback != null ? mCallback.Equals(cb) : (cb.Target == (object)mTarget && cb.Method.Name == mMethodName);
        if (obj is EventDelegate d)
        {
            if (ReferenceEquals(d, this)) return true;
            if (mCallback != null || d.mCallback != null) return mCallback != null && mCallback.Equals(d.mCallback);
            return mTarget == d.mTarget && mMethodName == d.mMethodName;
        }
        return false;
    }

    public override int GetHashCode() { return 0; }

    // Runs every delegate of the list; one-shot delegates are removed after running.
    public static void Execute(List<EventDelegate> list)
    {
        if (list == null) return;
        for (int i = 0; i < list.Count;)
        {
            EventDelegate del = list[i];
            if (del != null)
            {
                del.Execute();
                if (i >= list.Count) break;
                if (list[i] != del) continue;
                if (del.oneShot) { list.RemoveAt(i); continue; }
            }
            i++;
        }
    }

    public static EventDelegate Set(List<EventDelegate> list, Callback callback)
    {
        if (list == null) return null;
        EventDelegate d = new EventDelegate(callback);
        list.Clear();
        list.Add(d);
        return d;
    }

    public static void Set(List<EventDelegate> list, EventDelegate del)
    {
        if (list == null) return;
        list.Clear();
        list.Add(del);
    }

    public static EventDelegate Add(List<EventDelegate> list, Callback callback) { return Add(list, callback, false); }

    public static EventDelegate Add(List<EventDelegate> list, Callback callback, bool oneShot)
    {
        if (list == null) return null;
        foreach (EventDelegate d in list) if (d != null && d.Equals(callback)) return d;
        EventDelegate ed = new EventDelegate(callback) { oneShot = oneShot };
        list.Add(ed);
        return ed;
    }

    public static void Add(List<EventDelegate> list, EventDelegate ev) { Add(list, ev, ev != null && ev.oneShot); }

    public static void Add(List<EventDelegate> list, EventDelegate ev, bool oneShot)
    {
        if (list == null || ev == null) return;
        foreach (EventDelegate d in list) if (d != null && d.Equals(ev)) return;
        // The given instance itself goes into the list and has its oneShot overwritten; NGUI adds
        // a new copy built from its target, method name and parameters and leaves the passed
        // delegate unchanged.
        ev.oneShot = oneShot;
        list.Add(ev);
    }

    public static bool Remove(List<EventDelegate> list, Callback callback)
    {
        if (list == null) return false;
        for (int i = 0; i < list.Count; i++)
            if (list[i] != null && list[i].Equals(callback)) { list.RemoveAt(i); return true; }
        return false;
    }

    public static bool Remove(List<EventDelegate> list, EventDelegate ev)
    {
        if (list == null) return false;
        for (int i = 0; i < list.Count; i++)
            if (list[i] != null && list[i].Equals(ev)) { list.RemoveAt(i); return true; }
        return false;
    }
}
