/*
 * Provides the draggable boxes and the column containers for the stacking puzzle, built on NGUI's
 * drag-and-drop item. Starting a drag clones the pressed box, hides the original and hands the
 * touch to the clone, which is the object that moves and is released. A release on a container
 * that is empty or whose top box has a lower item number pops the original from its old column,
 * springs the clone to the new top slot and pushes the original there. Any other release springs
 * the clone back and may flash it red. When the spring ends, the original reappears, the clone is
 * destroyed and PackingDay is told, which counts a move on success.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class PackingDayDraggableBox : UIDragDropItem
{
    /// <summary>
    /// Stacked boxes sit 90% of a sprite height apart, so each overlaps the one below by a tenth.
    /// </summary>
    const float kRestHeightPercent = 90f;
    PackingDay _app;
    /// <summary>
    /// Item number. It selects the drop sound and decides stacking, since a box may only go onto a
    /// lower number.
    /// </summary>
    public int _thisItem;
    UISprite _sprite;
    PackingDayDropContainer _container;
    TweenColor _colorTween;
    TweenPosition _fallOnTween;
    TweenPosition _fallOffTween;
    TweenPosition _slideOffTween;
    public Vector3 _defaultFallOn;
    public Vector3 _defaultSlideOff;
    Vector3 _fallOffStart;
    /// <summary>
    /// True while a spring animation is carrying a released clone.
    /// </summary>
    public bool snapping;

    public delegate void OnBoxDropped(PackingDayDraggableBox box);
    public OnBoxDropped onBoxDropped;

    public delegate void OnBoxClick(PackingDayDraggableBox box, out PackingDayDraggableBox target);
    public OnBoxClick onBoxClicked;
    

    bool draggingSelf;
    /// <summary>
    /// Fades from the current sprite colour to the new one with the box's TweenColor.
    /// </summary>
    public Color color
    {
        set
        {
            _colorTween.from = _sprite.color;
            _colorTween.to = value;
            _colorTween.PlayForward();
        }
    }

    public PackingDayDropContainer myContainer
    {
        get
        {
            return _container;
        }
        set
        {
            _container = value;
        }
    }

    /// <summary>
    /// Only full opacity counts as visible, and the setter switches alpha between 0 and 1.
    /// </summary>
    public bool visible
    {
        get
        {
            return _sprite.alpha == 1.0f;
        }

        set
        {
            _sprite.alpha = value ? 1 : 0;
        }
    }

    /// <summary>
    /// Set on drag clones to the box they stand in for, and left null on the boxes placed in
    /// columns.
    /// </summary>
    public PackingDayDraggableBox cloneSource
    {
        get;
        set;
    }

    public int thisItem
    {
        get
        {
            return _thisItem;
        }
    }

    /// <summary>
    /// Turns the collider on or off, so a box with input off receives no presses or drags.
    /// </summary>
    public bool allowInput
    {
        set
        {
            collider.enabled = value;
        }
    }

    /// <summary>
    /// Where the next box on top should sit. For a sprite 100 high at y = -270, that is -270 + 90 =
    /// -180.
    /// </summary>
    public Vector3 restPosition
    {
        get
        {
            Vector3 ret = transform.localPosition;
            ret.y += _sprite.height * kRestHeightPercent / 100f;
            return ret;
        }
    }

    /// <summary>
    /// Expects three TweenPosition components, used in component order as fall-on, fall-off and
    /// slide-off.
    /// </summary>
    void Awake()
    {
        _sprite = GetComponentInChildren<UISprite>();
        _colorTween = GetComponent<TweenColor>();
        TweenPosition[] tweens = GetComponents<TweenPosition>();
        _fallOnTween = tweens[0];
        _fallOffTween = tweens[1];
        _slideOffTween = tweens[2];
    }

    /// <summary>
    /// StartDragging calls Start on a clone directly before cloneSource is set. The null check
    /// keeps Unity's own later Start call from repeating that setup on the clone.
    /// </summary>
    void Start()
    {
        if (cloneSource == null)
        {
            // Do the normal Start() operation
            base.Start();
            
            _app = GameObject.FindObjectOfType<PackingDay>();
            myContainer = null;

            if (cloneSource != null)
            {
                _fallOnTween = null;
            }
        }
    }
    // NOTE: This is a combination of Start() and UIDragDropItem's Start()
    void CloneStart()
    {
        // Do the normal Start() operation
        base.Start();

        _app = GameObject.FindObjectOfType<PackingDay>();
        myContainer = null;

        _fallOnTween = null;
    }

    /// <summary>
    /// Refuses a drag while another box is held, outside AwaitingInput, while the colour tween has
    /// not reached its target, or for a box that is not the top of its column. It then applies
    /// NGUI's axis restriction by comparing the drag's total horizontal and vertical distance.
    /// </summary>
    protected override void StartDragging()
    {
        if (_app.dragging)
            return;

        
        if (!enabled || _app.dragDropAllowed == false)
            return;

        if (_colorTween.value != _colorTween.to)
            return;

        if (myContainer && myContainer.topItem != this)
            return;

        if (restriction != Restriction.None)
        {
            if (restriction == Restriction.Horizontal)
            {
                Vector2 totalDRag = UICamera.currentTouch.totalDelta;
                if (Mathf.Abs(totalDRag.x) < Mathf.Abs(totalDRag.y)) return;
            }
            else if (restriction == Restriction.Vertical)
            {
                Vector2 totalDRag = UICamera.currentTouch.totalDelta;
                if (Mathf.Abs(totalDRag.x) > Mathf.Abs(totalDRag.y)) return;
            }
        }

        // The copy is parented beside the original and placed at its world position. The current
        // touch's press, drag and hover targets move to it so that NGUI keeps dragging the clone.
        GameObject clone = NGUITools.AddChild(transform.parent.gameObject, gameObject);
        clone.transform.position = transform.position;

        UISprite cloneSprite = clone.GetComponentInChildren<UISprite>();
        cloneSprite.UpdateAnchors();

        UIButtonColor buttonColor = clone.GetComponent<UIButtonColor>();
        if (buttonColor != null)
            buttonColor.defaultColor = GetComponent<UIButtonColor>().defaultColor;

        if (mTouch != null && mTouch.pressed == gameObject)
        {
            mTouch.current = clone;
            mTouch.pressed = clone;
            mTouch.dragged = clone;
            mTouch.last = clone;
        }

        PackingDayDraggableBox item = clone.GetComponent<PackingDayDraggableBox>();
        item.mTouch = mTouch;
        item.mPressed = true;
        item.mDragging = true;
        // Start runs while cloneSource is still null, which clears myContainer on the clone, so
        // OnDragDropStart treats it as free-standing.
        item.Start();
        item.cloneSource = this;
        item.OnDragDropStart();

        item.onBoxDropped = onBoxDropped;

        // The original stays in its container but is hidden until the clone settles.
        visible = false;

        if (UICamera.currentTouch == null)
            UICamera.currentTouch = mTouch;
        // Ends press and hover on the original now that the clone owns the touch.
        UICamera.Notify(gameObject, "OnPress", false);
        UICamera.Notify(gameObject, "OnHover", false);
    }

    // Sets up visuals for the drag operation.
    protected override void OnDragDropStart()
    {
        base.OnDragDropStart();
        // For a clone with no container, the drawing depth is raised by 100 so the dragged box
        // renders above the stacks.
        if (_container == null && cloneOnDrag)
        {
            _sprite.depth += 100;
		}

        _app.OnDragStart();

        draggingSelf = true;
    }

    // Implements NGUI's drag and drop functionality.
    protected override void OnDragDropRelease(GameObject surface)
    {
        if (mCollider != null) mCollider.enabled = true;
        allowInput = false;
        draggingSelf = false;

        PackingDayDropContainer surfaceContainer = surface ? surface.GetComponent<PackingDayDropContainer>() : null;
        PackingDayDraggableBox surfaceTopItem = surfaceContainer ? surfaceContainer.topItem : null;
        // We did drop it on a tower
        if (surfaceContainer != null && 
            (surfaceTopItem == null || surfaceTopItem.thisItem < cloneSource.thisItem))
        {
            // Accepted drop: the original leaves its old column. topPosition is read before Push,
            // so the clone aims at the free slot above the current top.
            cloneSource.myContainer.Pop();

            SpringPosition sp = SpringPosition.Begin(gameObject, surfaceContainer.topPosition, 20);
            snapping = true;
            sp.onFinished += onSpringToContainer;

            surfaceContainer.Push(cloneSource);
        }
        else // Wrong object, spring back to our original position
        {
            // A release with no source box just removes this object.
            if (cloneSource == null)
            {
                NGUITools.Destroy(gameObject);
                return;
            }
            
            SpringPosition sp = SpringPosition.Begin(gameObject, cloneSource.transform.position, 20);
            sp.worldSpace = true;
            sp.onFinished += onSpringBack;
            snapping = true;
            // No red flash or fail sound when the surface's top box has the same item number, as
            // when a box is dropped back on its own column.
            if (surfaceTopItem == null || surfaceTopItem.thisItem != cloneSource.thisItem)
            {
                _sprite.color = Color.red;
                TweenColor.Begin(_sprite.gameObject, 0.25f, Color.white);
                _app.OnDropFail();
            }
        }
    }

    /// <summary>
    /// A release while still dragging is handled as a drop on nothing, which springs the clone
    /// back. Pressing a box buried under others flashes it red and plays the fail sound instead of
    /// starting a drag.
    /// </summary>
    void OnPress(bool onPress)
    {
        if (!onPress && draggingSelf)
        {
            OnDragDropRelease(null);
        }

        if (_app.dragging)
            return;

        if (onPress && myContainer && myContainer.topItem != this)
        {
            _sprite.color = Color.red;
            TweenColor.Begin(_sprite.gameObject, 0.25f, Color.white);
            _app.OnDragFailed();
            return;
        }
        base.OnPress(onPress);
    }

    /// <summary>
    /// Cancels a drag in progress on a clone by releasing it onto nothing.
    /// </summary>
    public void reset()
    {
        if (cloneSource != null)
        {
            OnDragDropRelease(null);
        }
    }


    /// <summary>
    /// The clone shares the original's parent, so copying its local position places the original
    /// exactly where the spring ended. The app is told last and counts the move.
    /// </summary>
    void onSpringToContainer()
    {
        snapping = false;
        cloneSource.visible = true;
        cloneSource.transform.localPosition = transform.localPosition;
        if (onBoxDropped != null)
        {
            onBoxDropped(this);
        }
        NGUITools.Destroy(gameObject);

        _app.OnDropSuccess(this);
    }
    /// <summary>
    /// Does nothing unless cloneSource is set. Otherwise the original reappears in its old place
    /// and the clone is removed.
    /// </summary>
    void onSpringBack()
    {
        snapping = false;
        if (cloneSource != null)
        {
            if (onBoxDropped != null)
            {
                onBoxDropped(this);
            }
            cloneSource.visible = true;
            NGUITools.Destroy(gameObject);

            _app.OnDropFailed(this);
        }
    }

    /// <summary>
    /// fallOff and fallIn share _defaultFallOn as their offset, so boxes leave toward the point
    /// they arrived from. fallIn ends at the current position, and fallOff starts there.
    /// </summary>
    public void fallOff(float delay)
    {
        allowInput = false;
        _fallOffTween.delay = delay;
        _fallOffTween.from = transform.localPosition;
        _fallOffTween.to = _fallOffTween.from + _defaultFallOn;
        _fallOffTween.ResetToBeginning();
        _fallOffTween.PlayForward();
    }

    public void slideOff(float delay)
    {
        allowInput = false;
        _slideOffTween.delay = delay;
        _slideOffTween.from = transform.localPosition;
        _slideOffTween.to = _slideOffTween.from + _defaultSlideOff;
        _slideOffTween.ResetToBeginning();
        _slideOffTween.PlayForward();
    }

    public void fallIn(float delay)
    {
        allowInput = false;
        _fallOnTween.delay = delay;
        _fallOnTween.to = transform.localPosition;
        _fallOnTween.from = _fallOnTween.to + _defaultFallOn;
        _fallOnTween.ResetToBeginning();
        _fallOnTween.PlayForward();
    }
}

/// <summary>
/// One column: a stack of boxes whose top is the last one pushed, plus the position where the next
/// box would rest.
/// </summary>
public class PackingDayDropContainer : MonoBehaviour
{
    const float kFloorHeight = -270f;
    public UIWidget _lane;
    Stack<PackingDayDraggableBox> _items;
    UISprite _sprite;

    public void Push(PackingDayDraggableBox box)
    {
        _items.Push(box);
        box.myContainer = this;
    }

    /// <summary>
    /// Returns null on an empty or uncreated stack rather than throwing.
    /// </summary>
    public PackingDayDraggableBox Pop()
    {
        if (_items == null || _items.Count == 0)
            return null;
        return _items.Pop();
    }

    public void Reset()
    {
        if (_items != null)
            _items.Clear();
    }

    public PackingDayDraggableBox topItem
    {
        get
        {
            return _items.Count > 0 ? _items.Peek() : null;
        }
    }

    public int boxCount
    {
        get
        {
            return _items.Count;
        }
    }

    /// <summary>
    /// Takes x and z from the lane widget and y from the top box's rest height, or the floor height
    /// -270 for an empty column.
    /// </summary>
    public Vector3 topPosition
    {
        get
        {
            Vector3 ret = _lane.transform.localPosition;

            PackingDayDraggableBox lastItem = topItem;

            if (topItem != null)
            {
                ret.y = topItem.restPosition.y;
            }
            else
            {
                ret.y = kFloorHeight;
            }

            return ret;
        }
    }

    /// <summary>
    /// The stack is created here, so Push, topItem and boxCount need Awake to have run.
    /// </summary>
    void Awake()
    {
        _sprite = GetComponentInChildren<UISprite>();
        _items = new Stack<PackingDayDraggableBox>();
    }
}
