// Replacement for the NGUI interface library (input: UICamera, buttons, UIToggle, UIInput,
// UIKeyBinding, UIEventTrigger, UIEventListener, UIPlayTween, UIPlaySound), written from the scripts'
// calls. There is no screen to ray-cast: the host names the object pressed, dragged over or dropped
// on through UICamera.Press/Drag/Release/Click, which send NGUI's messages (OnPress, OnClick,
// OnDragStart, OnDrag, OnDragEnd, OnDrop, OnDoubleClick) as the real event system does.
using System.Collections.Generic;
using UnityEngine;
using AnimationOrTween;

public class UICamera : MonoBehaviour
{
    public delegate void VoidDelegate(GameObject go);
    public delegate void BoolDelegate(GameObject go, bool state);
    public delegate void VectorDelegate(GameObject go, Vector2 delta);
    public delegate void ObjectDelegate(GameObject go, GameObject obj);

    public class MouseOrTouch
    {
        public Vector2 pos;
        public Vector2 lastPos;
        public Vector2 delta;
        public Vector2 totalDelta;
        public GameObject last;
        public GameObject current;
        public GameObject pressed;
        public GameObject dragged;
        public float pressTime;
        public bool pressStarted;
        public bool dragStarted;
    }

    static readonly List<UICamera> sList = new List<UICamera>();
    static bool sNotifying;
    static GameObject sLastClicked;
    static float sLastClickTime = -10f;

    public bool allowMultiTouch = true;

    public static MouseOrTouch currentTouch;
    public static int currentTouchID = -100;
    public static GameObject hoveredObject;
    /// <summary>
    /// UICamera here never assigns it; NGUI fills it from the raycast that found the hovered
    /// object.
    /// </summary>
    public static RaycastHit lastHit;
    public static bool isDragging;
    public static GameObject genericEventHandler;

    public static VoidDelegate onClick;
    public static VoidDelegate onDoubleClick;
    public static BoolDelegate onPress;
    public static VoidDelegate onDragStart;
    public static VectorDelegate onDrag;
    public static VoidDelegate onDragEnd;
    public static ObjectDelegate onDrop;

    static GameObject sSelected;
    public static GameObject selectedObject
    {
        get { return sSelected; }
        set
        {
            if (sSelected == value) return;
            GameObject old = sSelected;
            sSelected = value;
            if (old != null) Notify(old, "OnSelect", false);
            if (value != null) Notify(value, "OnSelect", true);
        }
    }

    public static UICamera current { get { return sList.Count > 0 ? sList[0] : null; } }
    public static int dragCount { get { return currentTouch != null && currentTouch.dragStarted && currentTouch.pressed != null ? 1 : 0; } }

    protected void OnEnable() { if (!sList.Contains(this)) sList.Add(this); }
    protected void OnDisable() { sList.Remove(this); }

    // Sends the message to an active object; a message sent while another is being delivered is dropped, as in NGUI.
    public static void Notify(GameObject go, string funcName, object obj)
    {
        if (sNotifying) return;
        sNotifying = true;
        try
        {
            if (NGUITools.GetActive(go))
            {
                Send(go, funcName, obj);
                if (genericEventHandler != null && genericEventHandler != go) Send(genericEventHandler, funcName, obj);
            }
        }
        finally { sNotifying = false; }
    }

    static void Send(GameObject go, string funcName, object obj)
    {
        if (obj == null) go.SendMessage(funcName, SendMessageOptions.DontRequireReceiver);
        else go.SendMessage(funcName, obj, SendMessageOptions.DontRequireReceiver);
    }

    // Host input: a touch goes down on go.
    public static void Press(GameObject go)
    {
        if (currentTouch != null && currentTouch.pressed != null) Release(null);
        // All input shares this one touch with ID 0, and allowMultiTouch is not read by UICamera;
        // NGUI keeps an entry per touch and gives the mouse buttons the IDs -1 to -3.
        currentTouchID = 0;
        currentTouch = new MouseOrTouch { current = go, last = go, pressed = go, dragged = go, pressStarted = true, pressTime = RealTime.time };
        hoveredObject = go;
        Notify(go, "OnPress", true);
        if (onPress != null) onPress(go, true);
        selectedObject = go;
    }

    // Host input: the pressed touch moves by delta (UI units) over the object 'over' (null: over nothing).
    public static void Drag(Vector2 delta, GameObject over)
    {
        MouseOrTouch t = currentTouch;
        if (t == null || t.pressed == null) return;
        t.lastPos = t.pos;
        t.pos += delta;
        t.delta = delta;
        t.totalDelta += delta;
        t.last = t.current;
        t.current = over;
        // hoveredObject follows the touch, but UICamera here sends no OnHover message, unlike
        // NGUI, which sends OnHover(true/false) as the mouse enters and leaves objects; the Hover
        // states of the buttons below are reached only through state or SetState.
        hoveredObject = over;
        // The first Drag call starts the drag however small its delta; NGUI waits until the touch
        // has moved past mouseDragThreshold or touchDragThreshold.
        if (!t.dragStarted)
        {
            t.dragStarted = true;
            isDragging = true;
            Notify(t.dragged, "OnDragStart", null);
            if (onDragStart != null) onDragStart(t.dragged);
            t = currentTouch;
            if (t == null) return;
        }
        // the object the drag moves onto hears what is dragged over it (and the one it left, OnDragOut)
        if (over != t.last)
        {
            if (t.last != null) Notify(t.last, "OnDragOut", t.dragged);
            t.current = over;
            if (over != null) Notify(over, "OnDragOver", t.dragged);
        }
        isDragging = true;
        Notify(t.dragged, "OnDrag", delta);
        if (onDrag != null) onDrag(t.dragged, delta);
        isDragging = false;
    }

    // Host input: the touch is lifted over 'over' (null: where it is). A touch lifted over the pressed
    // object clicks it; a dragged one is dropped on 'over'.
    public static void Release(GameObject over)
    {
        MouseOrTouch t = currentTouch;
        if (t == null || t.pressed == null) return;
        // Example: Press(a) then Release(null) keeps current at a, so a is clicked; after a Drag,
        // Release(null) sets current to null, so nothing is clicked and OnDrop is addressed to
        // null; released back over a after a drag, it clicks rather than drops.
        if (over != null || t.dragStarted) t.current = over;
        hoveredObject = t.current;
        if (t.dragStarted)
        {
            Notify(t.dragged, "OnDragEnd", null);
            if (onDragEnd != null) onDragEnd(t.dragged);
        }
        Notify(t.pressed, "OnPress", false);
        if (onPress != null) onPress(t.pressed, false);
        if (t.dragged == t.current)
        {
            GameObject go = t.pressed;
            float now = RealTime.time;
            Notify(go, "OnClick", null);
            if (onClick != null) onClick(go);
            if (sLastClicked == go && now - sLastClickTime < 0.25f)
            {
                Notify(go, "OnDoubleClick", null);
                if (onDoubleClick != null) onDoubleClick(go);
                sLastClicked = null;
            }
            else { sLastClicked = go; sLastClickTime = now; }
        }
        else if (t.dragStarted)
        {
            Notify(t.current, "OnDrop", t.dragged);
            if (onDrop != null) onDrop(t.current, t.dragged);
        }
        t.dragStarted = false;
        t.pressStarted = false;
        t.pressed = null;
        t.dragged = null;
        isDragging = false;
    }

    public static void Click(GameObject go)
    {
        Press(go);
        Release(go);
    }
}

// Tints its target's widgets by state (normal, hover, pressed, disabled).
public class UIButtonColor : MonoBehaviour
{
    public enum State { Normal, Hover, Pressed, Disabled }

    public GameObject tweenTarget;
    public Color hover = new Color(225f / 255f, 200f / 255f, 150f / 255f, 1f);
    public Color pressed = new Color(183f / 255f, 163f / 255f, 123f / 255f, 1f);
    public Color disabledColor = Color.grey;
    public float duration = 0.2f;

    protected Color mDefaultColor;
    protected bool mInitDone;
    protected State mState = State.Normal;

    public State state { get { return mState; } set { SetState(value, false); } }

    public Color defaultColor
    {
        get { if (!mInitDone) OnInit(); return mDefaultColor; }
        set { if (!mInitDone) OnInit(); mDefaultColor = value; if (mState == State.Normal) ApplyColor(value, true); }
    }

    public virtual bool isEnabled { get { return enabled; } set { enabled = value; } }

    protected virtual void OnInit()
    {
        mInitDone = true;
        if (tweenTarget == null) tweenTarget = gameObject;
        UIWidget w = tweenTarget.GetComponent<UIWidget>();
        // Only a UIWidget's colour is read and set here; NGUI also takes and tints the colour of a
        // Renderer's material or a Light, which here start from white.
        mDefaultColor = w != null ? w.color : Color.white;
    }

    protected virtual void Awake() { if (!mInitDone) OnInit(); }

    /// <summary>
    /// Release always returns to Normal, and there are no OnHover, OnDragOver or OnDragOut
    /// handlers; NGUI turns to Hover when released under the mouse and goes Normal or Pressed as a
    /// drag leaves or re-enters the button.
    /// </summary>
    protected virtual void OnPress(bool isPressed)
    {
        if (isEnabled) SetState(isPressed ? State.Pressed : State.Normal, false);
    }

    public virtual void SetState(State state, bool instant)
    {
        if (!mInitDone) OnInit();
        if (mState == state) return;
        mState = state;
        Color c = state == State.Hover ? hover : state == State.Pressed ? pressed : state == State.Disabled ? disabledColor : mDefaultColor;
        ApplyColor(c, instant);
    }

    void ApplyColor(Color c, bool instant)
    {
        if (tweenTarget == null) return;
        if (instant || duration <= 0f || !tweenTarget.activeInHierarchy)
        {
            UIWidget w = tweenTarget.GetComponent<UIWidget>();
            if (w != null) w.color = c;
        }
        else TweenColor.Begin(tweenTarget, duration, c);
    }
}

public class UIButton : UIButtonColor
{
    public static UIButton current;

    public string hoverSprite;
    public string pressedSprite;
    public string disabledSprite;
    public List<EventDelegate> onClick = new List<EventDelegate>();
    [SerializeField] string mNormalSprite;
    UISprite mSprite;

    // Enabled when the component is on and its collider (if any) is on; setting it switches the collider.
    public override bool isEnabled
    {
        get
        {
            if (!enabled) return false;
            Collider c = GetComponent<Collider>();
            // With no Collider this counts as enabled, and a Collider2D is not looked at; NGUI's
            // UIButton reports disabled when neither collider is present and also switches a
            // Collider2D.
            return c == null || c.enabled;
        }
        set
        {
            Collider c = GetComponent<Collider>();
            if (c != null) c.enabled = value;
            else enabled = value;
            SetState(value ? State.Normal : State.Disabled, false);
        }
    }

    public string normalSprite
    {
        get { if (!mInitDone) OnInit(); return mNormalSprite; }
        set
        {
            if (!mInitDone) OnInit();
            mNormalSprite = value;
            if (mSprite != null && mState == State.Normal) mSprite.spriteName = value;
        }
    }

    protected override void OnInit()
    {
        base.OnInit();
        mSprite = tweenTarget != null ? tweenTarget.GetComponent<UISprite>() : null;
        if (mSprite != null && string.IsNullOrEmpty(mNormalSprite)) mNormalSprite = mSprite.spriteName;
    }

    public override void SetState(State state, bool instant)
    {
        base.SetState(state, instant);
        if (mSprite == null) return;
        string name = state == State.Hover ? hoverSprite : state == State.Pressed ? pressedSprite : state == State.Disabled ? disabledSprite : mNormalSprite;
        if (!string.IsNullOrEmpty(name)) mSprite.spriteName = name;
    }

    protected virtual void OnClick()
    {
        if (current == null && isEnabled)
        {
            current = this;
            try { EventDelegate.Execute(onClick); }
            finally { current = null; }
        }
    }
}

// Moves its target by an offset while pressed.
public class UIButtonOffset : MonoBehaviour
{
    public Transform tweenTarget;
    public Vector3 pressed = new Vector3(2f, -2f);
    public float duration = 0.2f;
    Vector3 mPos;
    bool mStarted;

    protected void Start()
    {
        if (mStarted) return;
        mStarted = true;
        if (tweenTarget == null) tweenTarget = transform;
        mPos = tweenTarget.localPosition;
    }

    /// <summary>
    /// Only pressing moves the target; NGUI's UIButtonOffset also offsets it on hover.
    /// </summary>
    protected void OnPress(bool isPressed)
    {
        if (!enabled) return;
        Start();
        TweenPosition.Begin(tweenTarget.gameObject, duration, isPressed ? mPos + pressed : mPos).method = UITweener.Method.EaseInOut;
    }
}

// Scales its target while pressed.
public class UIButtonScale : MonoBehaviour
{
    public Transform tweenTarget;
    public Vector3 pressed = new Vector3(1.05f, 1.05f, 1.05f);
    public float duration = 0.2f;
    Vector3 mScale;
    bool mStarted;

    protected void Start()
    {
        if (mStarted) return;
        mStarted = true;
        if (tweenTarget == null) tweenTarget = transform;
        mScale = tweenTarget.localScale;
    }

    /// <summary>
    /// Likewise only pressing scales the target here; NGUI also scales it on hover.
    /// </summary>
    protected void OnPress(bool isPressed)
    {
        if (!enabled) return;
        Start();
        TweenScale.Begin(tweenTarget.gameObject, duration, isPressed ? Vector3.Scale(mScale, pressed) : mScale).method = UITweener.Method.EaseInOut;
    }
}

// A checkbox or, with a group, a radio button; a click flips it.
public class UIToggle : MonoBehaviour
{
    public static BetterList<UIToggle> list = new BetterList<UIToggle>();
    public static UIToggle current;

    public int group;
    public UIWidget activeSprite;
    public bool startsActive;
    public bool instantTween;
    public bool optionCanBeNone;
    public List<EventDelegate> onChange = new List<EventDelegate>();

    bool mIsActive = true;
    bool mStarted;

    public bool value
    {
        get { return mStarted ? mIsActive : startsActive; }
        set
        {
            if (!mStarted) startsActive = value;
            else if (group == 0 || value || optionCanBeNone) Set(value);
        }
    }

    protected void OnEnable() { if (!list.Contains(this)) list.Add(this); }
    protected void OnDisable() { list.Remove(this); }

    protected void Start()
    {
        if (mStarted) return;
        mIsActive = !startsActive;
        mStarted = true;
        bool instant = instantTween;
        instantTween = true;
        Set(startsActive);
        instantTween = instant;
    }

    protected void OnClick() { if (enabled) value = !value; }

    public void Set(bool state)
    {
        if (!mStarted)
        {
            mIsActive = state;
            startsActive = state;
            if (activeSprite != null) activeSprite.alpha = state ? 1f : 0f;
            return;
        }
        if (mIsActive == state) return;
        if (group != 0 && state)
        {
            foreach (UIToggle t in new List<UIToggle>(list))
                if (t != this && t.group == group) t.Set(false);
        }
        mIsActive = state;
        if (activeSprite != null)
        {
            if (instantTween || !NGUITools.GetActive(this)) activeSprite.alpha = state ? 1f : 0f;
            else TweenAlpha.Begin(activeSprite.gameObject, 0.15f, state ? 1f : 0f);
        }
        if (current == null)
        {
            current = this;
            try { EventDelegate.Execute(onChange); }
            finally { current = null; }
        }
    }
}

// A text field: value passes through onValidate and characterLimit, shows on the label (defaultText
// when empty) and is kept in PlayerPrefs under savedAs.
public class UIInput : MonoBehaviour
{
    public delegate char OnValidate(string text, int charIndex, char addedChar);

    public static UIInput current;

    public UILabel label;
    public int characterLimit;
    public string savedAs;
    public OnValidate onValidate;
    public List<EventDelegate> onSubmit = new List<EventDelegate>();
    public List<EventDelegate> onChange = new List<EventDelegate>();
    [SerializeField] protected string mValue = "";
    [SerializeField] protected string mDefaultText;
    bool mInit;

    void Init()
    {
        if (mInit) return;
        mInit = true;
        if (label == null) label = GetComponentInChildren<UILabel>();
        if (mDefaultText == null) mDefaultText = label != null ? label.text : "";
        if (!string.IsNullOrEmpty(savedAs) && PlayerPrefs.HasKey(savedAs)) { mValue = ""; value = PlayerPrefs.GetString(savedAs); }
        else UpdateLabel();
    }

    protected void Start() { Init(); }

    public string defaultText
    {
        get { Init(); return mDefaultText; }
        set { Init(); mDefaultText = value; UpdateLabel(); }
    }

    public string value
    {
        get { Init(); return mValue; }
        set
        {
            Init();
            value = Validate(value);
            if (mValue == value) return;
            mValue = value;
            if (!string.IsNullOrEmpty(savedAs))
            {
                if (string.IsNullOrEmpty(mValue)) PlayerPrefs.DeleteKey(savedAs);
                else PlayerPrefs.SetString(savedAs, mValue);
            }
            UpdateLabel();
            if (current == null)
            {
                current = this;
                try { EventDelegate.Execute(onChange); }
                finally { current = null; }
            }
        }
    }

    public bool isSelected
    {
        get { return UICamera.selectedObject == gameObject; }
        set
        {
            if (value) UICamera.selectedObject = gameObject;
            else if (UICamera.selectedObject == gameObject) UICamera.selectedObject = null;
        }
    }

    public string Validate(string val)
    {
        if (string.IsNullOrEmpty(val)) return "";
        var sb = new System.Text.StringBuilder(val.Length);
        foreach (char ch in val)
        {
            char c = onValidate != null ? onValidate(sb.ToString(), sb.Length, ch) : ch;
            if (c != 0) sb.Append(c);
        }
        if (characterLimit > 0 && sb.Length > characterLimit) sb.Length = characterLimit;
        return sb.ToString();
    }

    public void RemoveFocus() { isSelected = false; }

    // Host input: the player pressed Enter in the field.

    void UpdateLabel()
    {
        if (label != null) label.text = string.IsNullOrEmpty(mValue) ? mDefaultText : mValue;
    }
}

// Turns a key press into a press and click on this object.
public class UIKeyBinding : MonoBehaviour
{
    public enum Action { PressAndClick, Select, All }
    public enum Modifier { None, Shift, Control, Alt }

    public KeyCode keyCode = KeyCode.None;
    public Modifier modifier = Modifier.None;
    public Action action = Action.PressAndClick;

    // The headless keyboard has no modifier keys held, so only bindings without one fire.
    bool IsModifierActive() { return modifier == Modifier.None; }

    protected void Update()
    {
        if (keyCode == KeyCode.None || !Input.GetKeyDown(keyCode) || !IsModifierActive()) return;
        // Press, release and click all go out on the frame the key goes down; NGUI sends the press
        // on key down and the release and click on key up.
        if (action == Action.PressAndClick || action == Action.All)
        {
            UICamera.Notify(gameObject, "OnPress", true);
            UICamera.Notify(gameObject, "OnPress", false);
            UICamera.Notify(gameObject, "OnClick", null);
        }
        if (action == Action.Select || action == Action.All) UICamera.selectedObject = gameObject;
    }
}

// Runs its delegate lists when the object gets the matching event.
public class UIEventTrigger : MonoBehaviour
{
    public static UIEventTrigger current;

    public List<EventDelegate> onPress = new List<EventDelegate>();
    public List<EventDelegate> onRelease = new List<EventDelegate>();
    public List<EventDelegate> onClick = new List<EventDelegate>();
    public List<EventDelegate> onDoubleClick = new List<EventDelegate>();

    void Run(List<EventDelegate> list)
    {
        if (current != null) return;
        current = this;
        try { EventDelegate.Execute(list); }
        finally { current = null; }
    }

    /// <summary>
    /// Only these four lists exist; NGUI's UIEventTrigger also has lists for hover, select,
    /// deselect and drag events.
    /// </summary>
    protected void OnPress(bool pressed) { Run(pressed ? onPress : onRelease); }
    protected void OnClick() { Run(onClick); }
    protected void OnDoubleClick() { Run(onDoubleClick); }
}

// Plain delegates for one object's events: UIEventListener.Get(go).onClick += ...
public class UIEventListener : MonoBehaviour
{
    public delegate void VoidDelegate(GameObject go);
    public delegate void BoolDelegate(GameObject go, bool state);
    public delegate void VectorDelegate(GameObject go, Vector2 delta);
    public delegate void ObjectDelegate(GameObject go, GameObject obj);

    public object parameter;
    public VoidDelegate onClick;
    public VoidDelegate onDoubleClick;
    public BoolDelegate onPress;
    public VoidDelegate onDragStart;
    public VectorDelegate onDrag;
    public VoidDelegate onDragEnd;
    public ObjectDelegate onDrop;

    /// <summary>
    /// Only these events are forwarded; NGUI's UIEventListener also has onHover, onSelect,
    /// onDragOver and onDragOut, among others.
    /// </summary>
    protected void OnClick() { if (onClick != null) onClick(gameObject); }
    protected void OnDoubleClick() { if (onDoubleClick != null) onDoubleClick(gameObject); }
    protected void OnPress(bool isPressed) { if (onPress != null) onPress(gameObject, isPressed); }
    protected void OnDragStart() { if (onDragStart != null) onDragStart(gameObject); }
    protected void OnDrag(Vector2 delta) { if (onDrag != null) onDrag(gameObject, delta); }
    protected void OnDragEnd() { if (onDragEnd != null) onDragEnd(gameObject); }
    protected void OnDrop(GameObject go) { if (onDrop != null) onDrop(gameObject, go); }

    public static UIEventListener Get(GameObject go) { return go.AddMissingComponent<UIEventListener>(); }
}

// Plays the tweens of a group on a target when this object is clicked (or pressed), then runs onFinished
// once they all finished. With no tween of the group to play, onFinished runs at once.
public class UIPlayTween : MonoBehaviour
{
    public static UIPlayTween current;

    public GameObject tweenTarget;
    public int tweenGroup;
    public Trigger trigger = Trigger.OnClick;
    public Direction playDirection = Direction.Forward;
    public bool resetOnPlay;
    public bool resetIfDisabled;
    public EnableCondition ifDisabledOnPlay = EnableCondition.DoNothing;
    public DisableCondition disableWhenFinished = DisableCondition.DoNotDisable;
    public bool includeChildren;
    public List<EventDelegate> onFinished = new List<EventDelegate>();

    UITweener[] mTweens;
    int mActive;

    protected void OnClick() { if (enabled && trigger == Trigger.OnClick) Play(true); }
    protected void OnDoubleClick() { if (enabled && trigger == Trigger.OnDoubleClick) Play(true); }

    protected void OnPress(bool isPressed)
    {
        if (!enabled) return;
        if (trigger == Trigger.OnPress || (trigger == Trigger.OnPressTrue && isPressed) || (trigger == Trigger.OnPressFalse && !isPressed))
            Play(trigger != Trigger.OnPress || isPressed);
    }

    public void Play(bool forward)
    {
        mActive = 0;
        GameObject go = tweenTarget == null ? gameObject : tweenTarget;
        if (!NGUITools.GetActive(go))
        {
            if (ifDisabledOnPlay != EnableCondition.EnableThenPlay) return;
            NGUITools.SetActive(go, true);
        }
        mTweens = includeChildren ? go.GetComponentsInChildren<UITweener>() : go.GetComponents<UITweener>();
        if (playDirection == Direction.Reverse) forward = !forward;
        foreach (UITweener tw in mTweens)
        {
            if (tw.tweenGroup != tweenGroup) continue;
            if (!NGUITools.GetActive(go)) NGUITools.SetActive(go, true);
            ++mActive;
            EventDelegate.Add(tw.onFinished, OnTweenFinished, true);
            if (playDirection == Direction.Toggle) tw.Toggle();
            else
            {
                if (resetOnPlay || (resetIfDisabled && !tw.enabled)) { tw.Play(forward); tw.ResetToBeginning(); }
                tw.Play(forward);
            }
        }
        if (mActive == 0)
        {
            if (disableWhenFinished != DisableCondition.DoNotDisable && tweenTarget != null) NGUITools.SetActive(tweenTarget, false);
            Finished();
        }
    }

    protected void Update()
    {
        if (disableWhenFinished == DisableCondition.DoNotDisable || mTweens == null) return;
        bool done = true, properDirection = true;
        foreach (UITweener tw in mTweens)
        {
            if (tw.tweenGroup != tweenGroup) continue;
            if (tw.enabled) { done = false; break; }
            if ((int)tw.direction != (int)disableWhenFinished) properDirection = false;
        }
        if (!done) return;
        if (properDirection) NGUITools.SetActive(tweenTarget != null ? tweenTarget : gameObject, false);
        mTweens = null;
    }

    void OnTweenFinished()
    {
        if (--mActive == 0) Finished();
    }

    void Finished()
    {
        if (current != null) return;
        current = this;
        try { EventDelegate.Execute(onFinished); }
        finally { current = null; }
    }
}

// Plays a sound when the object is clicked (or pressed/released).
public class UIPlaySound : MonoBehaviour
{
    public enum Trigger { OnClick, OnMouseOver, OnMouseOut, OnPress, OnRelease, Custom }

    public AudioClip audioClip;
    public Trigger trigger = Trigger.OnClick;
    public float volume = 1f;
    public float pitch = 1f;

    /// <summary>
    /// With no OnHover handler, the OnMouseOver and OnMouseOut triggers never play here; in NGUI
    /// they play as the pointer enters and leaves the object.
    /// </summary>
    protected void OnClick() { if (trigger == Trigger.OnClick) Play(); }
    protected void OnPress(bool isPressed) { if (trigger == (isPressed ? Trigger.OnPress : Trigger.OnRelease)) Play(); }

    public void Play()
    {
        if (enabled && gameObject.activeInHierarchy) NGUITools.PlaySound(audioClip, volume, pitch);
    }
}
