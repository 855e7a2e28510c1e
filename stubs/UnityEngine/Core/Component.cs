// Stand-in for the Unity engine (UnityEngine.Component, Behaviour, MonoBehaviour): headless,
// written from the scripts' calls. Lifecycle calls (Awake, OnEnable, Start, Update…) come from Engine.
using System;
using System.Collections;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject { get { return m_GameObject; } }
        public Transform transform { get { return m_GameObject?.m_Transform; } }

        public override string name
        {
            get { return m_GameObject != null ? m_GameObject.name : base.name; }
            set { if (m_GameObject != null) m_GameObject.name = value; else base.name = value; }
        }

        public string tag
        {
            get { return m_GameObject.tag; }
            set { m_GameObject.tag = value; }
        }


        // Shortcuts of older Unity versions.
        public Collider collider { get { return m_GameObject.GetComponent<Collider>(); } }
        /// <summary>
        /// These return GetComponent's result, as older Unity did; current Unity marks these
        /// shortcuts obsolete, so scripts using them fail to compile there.
        /// </summary>
        public Renderer renderer { get { return m_GameObject.GetComponent<Renderer>(); } }
        public Rigidbody rigidbody { get { return m_GameObject.GetComponent<Rigidbody>(); } }
        public AudioSource audio { get { return m_GameObject.GetComponent<AudioSource>(); } }

        public T GetComponent<T>() { return m_GameObject.GetComponent<T>(); }
        public Component GetComponent(Type type) { return m_GameObject.GetComponent(type); }
        public Component GetComponent(string type) { return m_GameObject.GetComponent(type); }
        public T[] GetComponents<T>() { return m_GameObject.GetComponents<T>(); }
        public Component[] GetComponents(Type type) { return m_GameObject.GetComponents(type); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return m_GameObject.GetComponentInChildren<T>(includeInactive); }
        public Component GetComponentInChildren(Type type, bool includeInactive = false) { return m_GameObject.GetComponentInChildren(type, includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return m_GameObject.GetComponentsInChildren<T>(includeInactive); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) { return m_GameObject.GetComponentsInChildren(type, includeInactive); }
        public T GetComponentInParent<T>() { return m_GameObject.GetComponentInParent<T>(); }
        public Component GetComponentInParent(Type type) { return m_GameObject.GetComponentInParent(type); }
        public T[] GetComponentsInParent<T>(bool includeInactive = false) { return m_GameObject.GetComponentsInParent<T>(includeInactive); }

        public void SendMessage(string methodName) { m_GameObject.SendMessage(methodName); }
        public void SendMessage(string methodName, object value) { m_GameObject.SendMessage(methodName, value); }
        public void SendMessage(string methodName, SendMessageOptions options) { m_GameObject.SendMessage(methodName, options); }
        public void SendMessage(string methodName, object value, SendMessageOptions options) { m_GameObject.SendMessage(methodName, value, options); }
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;
        internal bool m_Awoken;     // Awake ran
        internal bool m_Live;       // OnEnable ran and OnDisable has not since
        internal bool m_Started;    // Start ran

        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (m_Destroyed || m_GameObject == null || !m_GameObject.m_Running || !m_Awoken) return;
                if (value && !m_Live) { m_Live = true; Engine.CallMessage(this, "OnEnable"); }
                else if (!value && m_Live) { m_Live = false; Engine.CallMessage(this, "OnDisable"); }
            }
        }

        public bool isActiveAndEnabled { get { return m_Live; } }

        // The object became active in the scene (or this was added to an active object).
        internal void Activate()
        {
            if (!m_Awoken) { m_Awoken = true; Engine.CallMessage(this, "Awake"); }
            if (m_Enabled && !m_Live && !m_Destroyed && m_GameObject.m_Running)
            {
                m_Live = true;
                Engine.CallMessage(this, "OnEnable");
            }
        }

        // The object became inactive, or is being destroyed: OnDisable, and its coroutines end.
        internal void Deactivate()
        {
            if (m_Live) { m_Live = false; Engine.CallMessage(this, "OnDisable"); }
            if (this is MonoBehaviour mb) Engine.StopCoroutines(mb, null);
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) { return Engine.StartCoroutine(this, routine, null); }

        public Coroutine StartCoroutine(string methodName, object value = null)
        {
            var m = Engine.FindMessage(GetType(), methodName, value);
            if (m == null || !typeof(IEnumerator).IsAssignableFrom(m.ReturnType))
            {
                Debug.LogError("Coroutine '" + methodName + "' couldn't be started!");
                return null;
            }
            var routine = Engine.Invoke(this, m, m.GetParameters().Length == 1 ? new[] { value } : null) as IEnumerator;
            return routine == null ? null : Engine.StartCoroutine(this, routine, methodName);
        }

        public void StopCoroutine(IEnumerator routine) { if (routine != null) Engine.StopCoroutines(this, c => c.m_Routine == routine); }
        public void StopCoroutine(Coroutine routine) { if (routine != null) Engine.StopCoroutines(this, c => c == routine); }
        public void StopCoroutine(string methodName) { Engine.StopCoroutines(this, c => c.m_MethodName == methodName); }

        /// <summary>
        /// Only the one-shot form is here, passing a rate of -1 so the timer is dropped once it
        /// fires; Unity's MonoBehaviour also has InvokeRepeating and StopAllCoroutines, which this
        /// stub lacks.
        /// </summary>
        public void Invoke(string methodName, float time) { Engine.AddInvoke(this, methodName, time, -1f); }

        public void CancelInvoke() { Engine.CancelInvokes(this, null); }
        public void CancelInvoke(string methodName) { Engine.CancelInvokes(this, methodName); }
        public bool IsInvoking() { return Engine.IsInvoking(this, null); }
        public bool IsInvoking(string methodName) { return Engine.IsInvoking(this, methodName); }

    }
}
