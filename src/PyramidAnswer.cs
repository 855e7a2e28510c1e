/*
 * Lets an answer tile be dragged between the rows of a pyramid, either by moving the tile itself
 * or by dragging a copy made from it, depending on the inherited cloneOnDrag flag. StartDragging
 * locks every other answer, then either spawns a clone that takes over the touch or lifts this
 * tile above the others. While a self-drag crosses rows, OnDragDropMove shifts the answers in
 * between one row along to make room. On release the tile tweens into a row, back to its old one,
 * or is destroyed. The tween callbacks unlock dragging and report the result through
 * onAnswerDropped.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class PyramidAnswer : UIDragDropItem
{
    UISprite _sprite;
    UILabel _label;
    /// <summary>
    /// The row this answer currently belongs to; it is reassigned on every row change during a drag
    /// and on release.
    /// </summary>
    PyramidRow _container;
    TweenPosition _posTween;

    /// <summary>
    /// True only while this tile itself is being dragged, not a clone, so that OnPress can finish
    /// the drag on touch-up.
    /// </summary>
    bool _draggingSelf = false;

    PyramidRow _lastSlot = null;

    bool _draggable = true;

    /// <summary>
    /// Raised by the source tile when a drag begins, with the row it started from.
    /// </summary>
    public delegate void OnAnswerDragged(PyramidAnswer answer, PyramidRow row);
    public OnAnswerDragged onAnswerDragged;

    /// <summary>
    /// Every call in this class passes true for snapBack.
    /// </summary>
    public delegate void OnAnswerDropped(PyramidAnswer answer, PyramidRow row, bool snapBack);
    public OnAnswerDropped onAnswerDropped;

    public string text { get { return _label.text; } set { _label.text = value; } }
    public float answer { get; set; }

    public bool allowInput { set { collider.enabled = value; } }

    public bool visible { set { _sprite.alpha = value ? 1 : 0; _label.alpha = value ? 1 : 0; } }

    new void Start()
    {
        // StartDragging calls Start on a new clone by hand before setting cloneSource. Unity's own
        // later Start call then sees cloneSource set, and this guard stops the setup from running
        // twice.
        if (cloneSource != null) return;

        base.Start();
        _container = transform.parent.GetComponent<PyramidRow>();

        _sprite = GetComponentInChildren<UISprite>();
        _label = GetComponentInChildren<UILabel>();

        _posTween = GetComponent<TweenPosition>();
    }

    public PyramidAnswer cloneSource { get; set; }

    public PyramidRow container { get { return _container; } }

    public bool draggable { get { return _draggable; } set { _draggable = value; } }

    protected override void StartDragging()
    {
        if (!draggable) return;

        if (!enabled) return;

        // Horizontal needs at least as much sideways movement as vertical, and Vertical the
        // reverse; otherwise no drag starts. The locals hold the absolute x delta in y and the y
        // delta in x. For a delta of (3, 5) under Horizontal, 3 < 5, so it returns.
        if (restriction != UIDragDropItem.Restriction.None)
        {
            if (restriction == UIDragDropItem.Restriction.Horizontal)
            {
                Vector2 totalDelta = UICamera.currentTouch.totalDelta;
                float y = Mathf.Abs(totalDelta.x);
                float x = Mathf.Abs(totalDelta.y);
                if (y < x) return;
            }
            else if (restriction == UIDragDropItem.Restriction.Vertical)
            {
                Vector2 totalDelta2 = UICamera.currentTouch.totalDelta;
                float y2 = Mathf.Abs(totalDelta2.x);
                float x2 = Mathf.Abs(totalDelta2.y);
                if (y2 > x2) return;
            }
        }

        // disable other dragging
        foreach (PyramidAnswer answer in GameObject.FindObjectsOfType<PyramidAnswer>())
        {
            answer.draggable = false;
        }

        if (cloneOnDrag)
        {
            GameObject clone = NGUITools.AddChild(transform.parent.gameObject, gameObject);
            clone.transform.localPosition = transform.localPosition;
            clone.transform.localRotation = transform.localRotation;
            clone.transform.localScale = transform.localScale;

            UISprite cloneSprite = clone.GetComponentInChildren<UISprite>();
            // The clone's sprite is re-anchored so it lines up with the copied transform straight
            // away.
            cloneSprite.UpdateAnchors();

            // The touch is handed to the clone only if this tile is the one being pressed, so
            // later move and release events go to the clone.
            if (mTouch != null && mTouch.pressed == gameObject)
            {
                mTouch.current = clone;
                mTouch.pressed = clone;
                mTouch.dragged = clone;
                mTouch.last = clone;
            }

            PyramidAnswer script = clone.GetComponent<PyramidAnswer>();
            script.mTouch = mTouch;
            script.mPressed = true;
            script.mDragging = true;

            // Start must run before the visible setter and OnDragDropStart, because those need the
            // sprite, label, row and tween that Start fetches.
            script.Start();

            script.cloneSource = this;
            script.visible = true;
            // The source is hidden rather than removed; onSpringBack shows it again if the clone
            // returns.
            this.visible = false;
            if (UICamera.currentTouch == null)
            {
                UICamera.currentTouch = mTouch;
            }

            script.OnDragDropStart();

            script.onAnswerDropped = this.onAnswerDropped;
            script.onAnswerDragged = this.onAnswerDragged;

            if (onAnswerDragged != null) onAnswerDragged(this, _container);

            // Clears the pressed and hover state on the source now that the clone owns the touch.
            UICamera.Notify(gameObject, "OnPress", false);
            UICamera.Notify(gameObject, "OnHover", false);
        }
        else
        {
            _draggingSelf = true;

            if (onAnswerDragged != null) onAnswerDragged(this, _container);

            mDragging = true;
            OnDragDropStart();

            // Raising the depth by 100 draws the dragged tile above the others. Each end path
            // subtracts it again when the depth is over 100.
            _sprite.depth += 100;
            _label.depth += 100;
        }
    }

    protected override void OnDragDropMove(Vector2 delta)
    {
        base.OnDragDropMove(delta);

        PyramidRow row = UICamera.currentTouch.current ? UICamera.currentTouch.current.GetComponent<PyramidRow>() : null;

        if (row != null && _container != row)
        {
            // Indexing the reversed list by pIndex assumes that list order matches each row's
            // pIndex.
            List<PyramidRow> rows = new List<PyramidRow>(_container.transform.parent.GetComponentsInChildren<PyramidRow>());
            rows.Reverse();

            // Each answer between the old and new row moves one row toward the slot just vacated.
            // With the old row at pIndex 1 and the new at 3, the answer in rows[2] goes to
            // rows[1], then the one in rows[3] goes to rows[2].
            if (row.pIndex > _container.pIndex)
            {
                for (int i = _container.pIndex; i < row.pIndex; ++i)
                {
                    PyramidAnswer answer = rows[i + 1].GetComponentInChildren<PyramidAnswer>();
                    answer.SpringToContainer(rows[i]);
                }
            }
            else
            {
                for (int i = _container.pIndex; i > row.pIndex; --i)
                {
                    PyramidAnswer answer = rows[i - 1].GetComponentInChildren<PyramidAnswer>();
                    answer.SpringToContainer(rows[i]);
                }
            }

            // Exit and Hover move the row highlight to the row now under the pointer.
            _container.Exit();
            row.Hover();

            this._container = row;
            transform.parent = row.transform;
        }
    }

    protected override void OnDragDropRelease(GameObject surface)
    {
        _draggingSelf = false;

        if (mCollider != null)
        {
            mCollider.enabled = true;
        }

        PyramidRow row = surface ? surface.GetComponent<PyramidRow>() : null;

        if (row != null)
        {
            row.Exit();

            // Swaps with the row's current answer by releasing that answer onto this tile's old
            // row. Setting cloneSource to this tile first stops the nested release from starting
            // another swap back onto this tile. Here GetComponentInChildren still finds the row's
            // occupant, since this tile is not reparented until afterwards.
            if (_container != row && cloneSource == null)
            {
                this.cloneSource = this;
                // if there's a clone of this number on the row already, change it back to the row that we came from
                PyramidAnswer answer = row.GetComponentInChildren<PyramidAnswer>();
                answer.OnDragDropRelease(_container.gameObject);
            }

            this._container = row;
            transform.parent = row.transform;

            // A tile that has settled into a row no longer spawns clones when dragged.
            cloneOnDrag = false;

            _posTween.from = transform.localPosition;
            _posTween.to = _container.transform.position;

            _posTween.onFinished.Clear();
            _posTween.onFinished.Add(new EventDelegate(this, "onSpringToContainer"));
            _posTween.ResetToBeginning();
            _posTween.PlayForward();

            // Input stays off until onSpringToContainer turns it back on for every answer.
            allowInput = false;
        }
        else if (!cloneOnDrag && _container != null)
        {
            _container.Exit();
            allowInput = false;

            _posTween.from = transform.localPosition;
            _posTween.to = _container.transform.position;

            _posTween.onFinished.Clear();
            _posTween.onFinished.Add(new EventDelegate(this, "onSpringBack"));
            _posTween.ResetToBeginning();
            _posTween.PlayForward();
        }
        else
        {
            allowInput = false;

            // A clone with no row under it tweens back and is removed in onSpringBack. A tile with
            // no clone source is destroyed at once.
            if (cloneSource != null)
            {
                // return to original container
                _posTween.from = transform.localPosition;
                _posTween.to = _container.transform.position;

                _posTween.onFinished.Clear();
                _posTween.onFinished.Add(new EventDelegate(this, "onSpringBack"));
                _posTween.ResetToBeginning();
                _posTween.PlayForward();
            }
            else
            {
                // just get rid of it
                NGUITools.Destroy(this.gameObject);
            }
        }
    }

    /// <summary>
    /// Used only for the answers OnDragDropMove shifts aside. Its tween callbacks are cleared, so
    /// neither onSpringToContainer nor onSpringBack runs, and the moved answer fires no drop event.
    /// </summary>
    void SpringToContainer(PyramidRow newContainer)
    {
        if (_container != newContainer && cloneSource == null)
        {
            this.cloneSource = this;
        }

        this._container = newContainer;
        transform.parent = newContainer.transform;
        // force no drag spawning on this clone
        cloneOnDrag = false;

        _posTween.onFinished.Clear();
        _posTween.from = transform.localPosition;
        _posTween.to = _container.transform.position;

        _posTween.ResetToBeginning();
        _posTween.PlayForward();

        cloneSource = null;

        if (_sprite.depth > 100)
        {
            _sprite.depth -= 100;
            _label.depth -= 100;
        }
    }

    protected override void OnPress(bool down)
    {
        base.OnPress(down);

        if (!down && _draggingSelf)
        {
            OnDragDropRelease(null);
        }
    }

    /// <summary>
    /// Releasing onto nothing sends a clone back to its source, or sends this tile back to its row
    /// when release is true. The row is then re-read from the transform parent.
    /// </summary>
    public void reset(bool release = false)
    {
        if (cloneSource != null || release)
        {
            OnDragDropRelease(null);
        }

        draggable = true;

        _container = transform.parent.GetComponent<PyramidRow>();
        cloneSource = null;
    }

    /// <summary>
    /// Runs after a tween into a row ends, unlocking every answer and re-enabling the colliders
    /// turned off on release.
    /// </summary>
    void onSpringToContainer()
    {
        // turn back on dragging
        foreach (PyramidAnswer answer in GameObject.FindObjectsOfType<PyramidAnswer>())
        {
            answer.draggable = true;
            answer.allowInput = true;
        }

        if (onAnswerDropped != null) onAnswerDropped(this, _container, true);

        cloneSource = null;

        if (_sprite.depth > 100)
        {
            _sprite.depth -= 100;
            _label.depth -= 100;
        }
    }

    void onSpringBack()
    {
        // turn back on dragging
        foreach (PyramidAnswer answer in GameObject.FindObjectsOfType<PyramidAnswer>())
        {
            answer.draggable = true;
        }

        // Unity's overloaded == is true here once this object has been destroyed.
        if (this == null || (cloneSource == null && _container == null))
        {
            return;
        }

        // For a clone, the event reports the source tile, and the clone destroys itself after
        // showing and re-enabling the source.
        if (cloneSource != null)
        {
            cloneSource.visible = true;
            cloneSource.allowInput = true;
            if (_container != null)
            {
                // do this to stop flicker
                _container.allowDrop = true;
            }

            if (onAnswerDropped != null) onAnswerDropped(cloneSource, _container, true);

            NGUITools.Destroy(this.gameObject);
        }
        else
        {
            if (onAnswerDropped != null) onAnswerDropped(this, _container, true);
        }

        if (_sprite.depth > 100)
        {
            _sprite.depth -= 100;
            _label.depth -= 100;
        }
    }
}
