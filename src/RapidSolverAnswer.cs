/*
 * A draggable number tile that scrolls along a tween path. Starting a drag spawns a clone that
 * follows the touch while the original hides. Dropping the clone on an unfilled slot writes the
 * number into the slot and reports the drop through onAnswerDropped; any other release springs the
 * clone back to the original. While one tile is being dragged every tile's draggable flag is off,
 * and it is turned back on when the clone lands or returns.
 */
using UnityEngine;

public class RapidSolverAnswer : UIDragDropItem
{
    private TweenTransform _scrollTween;
    private UISprite _sprite;
    private UILabel _text;
    private RapidSolverSlot _container;
    private RapidSolverSlot _lastCell;
    private float timer;
    private bool _draggingSelf;

    /// <summary>
    /// Raised with the clone and the target slot, or with a null slot when the clone returns to its
    /// source.
    /// </summary>
    public delegate void OnAnswerDropped(RapidSolverAnswer answer, RapidSolverSlot slot);
    public OnAnswerDropped onAnswerDropped;

    #region Properties
    public bool visible
    {
        get
        {
            return _visible;
        }
        set
        {
            _sprite.enabled = value;
            _text.enabled = value;
            _visible = value;
        }
    }
    private bool _visible;

    public RapidSolver.Answer realAnswer
    {
        get
        {
            return _realAnswer;
        }
        set
        {
            _realAnswer = value;
            number = value.answer;
        }
    }
    private RapidSolver.Answer _realAnswer;

    public int number
    {
        get
        {
            return _number;
        }
        set
        {
            _number = value;
            _text.text = _number.ToString();
        }
    }
    private int _number;

    /// <summary>
    /// Duration of the scroll tween; RapidSolver sets it from the difficulty's curanswerDuraction.
    /// </summary>
    public float speed
    {
        get
        {
            return _scrollTween.duration;
        }
        set
        {
            _scrollTween.duration = value;
        }
    }
    #endregion

    #region Drag and Drop
    private bool _draggable = true;
    public bool draggable
    {
        get
        {
            return _draggable;
        }
        set
        {
            _draggable = value;
        }
    }
    #endregion
    
    #region Unity Callbacks
    /// <summary>
    /// The label's starting text has to parse as an integer, or int.Parse throws. The field is
    /// assigned directly, so the label is not rewritten.
    /// </summary>
    void Start()
    {
        _sprite = GetComponentInChildren<UISprite>();
        _text = GetComponentInChildren<UILabel>();
        _number = int.Parse(_text.text);
        _scrollTween = GetComponent<TweenTransform>();
        base.Start();
        cloneOnDrag = true;
    }

    public RapidSolverAnswer cloneSource { get; set; }

    /// <summary>
    /// The prompt changes before any of the early returns, so it updates even when the drag is
    /// refused.
    /// </summary>
    protected override void StartDragging()
    {
        FindObjectOfType<RapidSolver>().needDrag();
        if (!enabled) return;

        if (restriction != Restriction.None)
        {
            if (restriction == Restriction.Horizontal)
            {
                Vector2 totalDrag = UICamera.currentTouch.totalDelta;
                if (Mathf.Abs(totalDrag.x) < Mathf.Abs(totalDrag.y)) return;
            }
            else if (restriction == Restriction.Vertical)
            {
                Vector2 totalDrag = UICamera.currentTouch.totalDelta;
                if (Mathf.Abs(totalDrag.x) > Mathf.Abs(totalDrag.y)) return;
            }
        }

        if (!_draggable) return;

        // Dragging is turned off on every tile, this one included, so no second tile can be picked
        // up until onSpringBack or onSpringToContainer turns it back on.
        RapidSolverAnswer[] allAnswers = FindObjectsOfType<RapidSolverAnswer>();

        //Turn off dragging for other answers
        foreach (RapidSolverAnswer answer in allAnswers)
            answer.draggable = false;
        if (cloneOnDrag)
        {
            GameObject clone = NGUITools.AddChild(transform.parent.gameObject, gameObject);
            clone.transform.localPosition = transform.localPosition;
            clone.transform.localRotation = transform.localRotation;
            clone.transform.localScale = transform.localScale;

            UISprite convertedSprite = clone.GetComponentInChildren<UISprite>();
            convertedSprite.UpdateAnchors();

            // Set the pressed object to the cached clone
            if (mTouch != null && mTouch.pressed == gameObject)
            {
                // The active touch is handed to the clone so that later drag moves and the release
                // reach it.
                mTouch.current = clone;
                mTouch.pressed = clone;
                mTouch.dragged = clone;
                mTouch.last = clone;
            }

            // Set our clone's properties
            RapidSolverAnswer newAnswer = clone.GetComponent<RapidSolverAnswer>();
            
            // Disabling the clone's scroll tween lets it follow the touch instead of the scroll
            // path.
            newAnswer.GetComponent<TweenTransform>().enabled = false;
            newAnswer.onAnswerDropped = this.onAnswerDropped;
            newAnswer.cloneSource = this;
            newAnswer.mTouch = mTouch;
            newAnswer.mPressed = true;
            newAnswer.mDragging = true;
            // Start is called directly so the clone caches its own sprite, label and tween before
            // the number setter writes to its label.
            newAnswer.Start();
            
            newAnswer.number = _number;
            newAnswer.OnDragDropStart();

            // The original hides in place; it shows again through onSpringBack or its next reset.
            visible = false;

            // Hand off the touch
            if (UICamera.currentTouch == null) UICamera.currentTouch = mTouch;
            // The original is told it is no longer pressed or hovered, because the touch now
            // belongs to the clone.
            UICamera.Notify(gameObject, "OnPress", false);
            UICamera.Notify(gameObject, "OnHover", false);
        }
        else
        {
            mPressed = true;
            OnDragDropStart();
        }        
    }

    protected override void OnDragDropStart()
    {
        _draggingSelf = true;
        // Raised depths draw the dragged tile above slots and other tiles, with the label one step
        // above its sprite.
        _sprite.depth += 100;
        _text.depth += 101;
        base.OnDragDropStart();
    }

    protected override void OnDragDropMove(Vector2 delta)
    {
        base.OnDragDropMove(delta);

        // Remember the slot currently under the touch
        RapidSolverSlot cell = UICamera.currentTouch.current ? UICamera.currentTouch.current.GetComponent<RapidSolverSlot>() : null;

        if (cell != null)
            _lastCell = cell;
        else if (_lastCell != null)
            _lastCell = null;
    }

    /// <summary>
    /// surface is the object under the release point; OnPress also calls this with null, which
    /// takes the spring-back path.
    /// </summary>
    protected override void OnDragDropRelease(GameObject surface)
    {
        _draggingSelf = false;
        FindObjectOfType<RapidSolver>().needTap();
        if (mCollider != null) mCollider.enabled = true;
        collider.enabled = false;
        RapidSolverSlot slot = surface ? surface.GetComponent<RapidSolverSlot>() : null;

        if (slot != null && !slot.filled)
        {
            _container = slot;
            slot.number = _number;
            transform.parent = slot.transform;
            cloneOnDrag = false;
            GetComponent<TweenScale>().PlayForward();
            // This runs at once rather than after a spring; it reports the drop and then destroys
            // the clone.
            onSpringToContainer();
        }
        else
        {
            if (cloneSource == null) 
            {
                NGUITools.Destroy(gameObject);
            }
            else
            {
                // Springs back to the original's world position with strength 20, and onSpringBack
                // runs when it arrives.
                SpringPosition sp = SpringPosition.Begin(gameObject, cloneSource.transform.position, 20f);
                sp.worldSpace = true;
                sp.onFinished += this.onSpringBack;
            }

        }
    }

    protected override void OnPress(bool down)
    {
        base.OnPress(down);
        // Releasing the press while this tile is being dragged counts as a drop on nothing.
        if (!down && _draggingSelf)
        {
            OnDragDropRelease(null);
        }
    }

    /// <summary>
    /// Called when the spring finishes without a valid slot container
    /// </summary>
    private void onSpringBack()
    {
        RapidSolverAnswer[] allAnswers = FindObjectsOfType<RapidSolverAnswer>();

        //Turn dragging back on for other answers
        foreach (RapidSolverAnswer answer in allAnswers)
            answer.draggable = true;

        // Remove the clone and bring back the source
        if (cloneSource != null)
        {
            if (onAnswerDropped != null)
                onAnswerDropped(this, null);
                
            cloneSource.visible = true;
            NGUITools.Destroy(gameObject);
        }
    }

    private void onSpringToContainer()
    {
        RapidSolverAnswer[] allAnswers = FindObjectsOfType<RapidSolverAnswer>();

        //Turn dragging back on for other answers
        foreach (RapidSolverAnswer answer in allAnswers)
            answer.draggable = true;
        if (onAnswerDropped != null)
            onAnswerDropped(this, _container);

        NGUITools.Destroy(gameObject);
    }
    #endregion

    #region Methods
    /// <summary>
    /// Restarts the scroll from the start of the path and shows the tile; RapidSolver calls it each
    /// time the tile's scroll finishes.
    /// </summary>
    public void reset()
    {
        _scrollTween.ResetToBeginning();
        _scrollTween.PlayForward();
        visible = true;
    }

    /// <summary>
    /// Hides the tile and starts its scroll part-way along, at tween factor pos in 0..1.
    /// </summary>
    public void place(float pos)
    {
        visible = false;
        _scrollTween.delay = 0;
        _scrollTween.tweenFactor = pos;
        _scrollTween.PlayForward();
    }
    #endregion
}
