// Stand-in for the Unity engine's uGUI (UnityEngine.UI: Graphic, Text, Button) and
// UnityEngine.Events (UnityEvent, UnityAction): headless, written from the scripts' calls.
// Widgets hold their state; a button's onClick calls its listeners when invoked, and when the button
// is tapped (the host's tap delivers OnClick to the object, as the EventSystem's pointer click does).
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke() { foreach (var call in listeners.ToArray()) call(); }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
    }

    public class MaskableGraphic : Graphic { }

    public class Text : MaskableGraphic
    {
        public string text { get; set; } = string.Empty;
    }

    public class Button : MonoBehaviour
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        void OnClick() { onClick.Invoke(); }
    }
}
