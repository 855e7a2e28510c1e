/*
 * A draggable NGUI tile that locks each drag to one axis, chosen from the touch's first movement,
 * and carries a set of linked tiles along with it. When the drag starts, onTileDragged supplies
 * the linked tiles. Each frame the axis-limited delta moves this tile through the base class and
 * is forwarded to every linked tile. Each tile's movement passes through onTileMoved, which may
 * replace the delta. On release, the tile's input is turned back on, onTileDropped receives the
 * linked list, and then the list is emptied. Bounce plays a looping scale pulse and turns off the
 * tile's collider.
 */
using System.Collections.Generic;
using UnityEngine;

public class RubiksTile : UIDragDropItem
{
    public struct Point2D
    {
        public int x;
        public int y;
    }

    /// <summary>
    /// The returned list is kept for the whole drag as the tiles that move with this one.
    /// </summary>
    public delegate List<RubiksTile> OnTileDragged(RubiksTile tile);
    public OnTileDragged onTileDragged;
    public delegate void OnTileDropped(RubiksTile tile, List<RubiksTile> linkedTiles);
    public OnTileDropped onTileDropped;
    /// <summary>
    /// The returned vector is applied instead of the incoming delta.
    /// </summary>
    public delegate Vector2 OnTileMoved(RubiksTile tile, Vector2 delta);
    public OnTileMoved onTileMoved;

    public Point2D index;

    private UISprite _sprite;
    private List<RubiksTile> _linkedTiles;
    private TweenScale _tweenScale;

    /// <summary>
    /// Works only after Start, because _sprite is assigned there.
    /// </summary>
    public Color32 color { get { return _sprite.color; } set { _sprite.color = value; } }

    private void Start()
    {
        _tweenScale = gameObject.AddComponent<TweenScale>();
        // The curve goes 0, 1, 0, so each 0.5 s loop scales from 1 to 0.9 and back to 1.
        AnimationCurve animCurve = new AnimationCurve();
        animCurve.AddKey(new Keyframe(0, 0));
        animCurve.AddKey(new Keyframe(.5f, 1));
        animCurve.AddKey(new Keyframe(1, 0));
        _tweenScale.animationCurve = animCurve;
        _tweenScale.duration = 0.5f;
        _tweenScale.style = UITweener.Style.Loop;
        _tweenScale.from = Vector3.one;
        _tweenScale.to = new Vector3(0.9f, 0.9f, 1f);
        _tweenScale.enabled = false;

        _sprite = GetComponent<UISprite>();

        base.Start();
    }

    public void Bounce()
    {
        _tweenScale.ResetToBeginning();
        _tweenScale.PlayForward();
        // A bouncing tile takes no touches.
        collider.enabled = false;
    }

    public void StopBouncing()
    {
        _tweenScale.ResetToBeginning();
        _tweenScale.enabled = false;
    }

    protected override void OnDragStart()
    {
        if (!interactable) return;
        if (!enabled || mTouch != UICamera.currentTouch) return;

        Vector2 totalDelta = mTouch.totalDelta;
        // Whichever axis dominates the total movement wins, e.g. totalDelta (3, -8) gives 3 < 8,
        // so Vertical. A tie goes to Horizontal.
        if (Mathf.Abs(totalDelta.x) < Mathf.Abs(totalDelta.y))
        {
            restriction = Restriction.Vertical;
        }
        else
        {
            restriction = Restriction.Horizontal;
        }

        if(onTileDragged != null)
        {
            _linkedTiles = onTileDragged(this);
        }
        else
        {
            // An empty list lets OnDrag iterate and OnDragDropRelease clear it without null
            // checks.
            _linkedTiles = new List<RubiksTile>();
        }

        base.OnDragStart();
    }

    protected override void OnDragDropStart()
    {
        if (mDragScrollView != null) mDragScrollView.enabled = false;

        if (mButton != null)
        {
            mButton.isEnabled = false;
        }
        else if (mCollider != null)
        {
            mCollider.enabled = false;
        }
        else if (mCollider2D != null)
        {
            mCollider2D.enabled = false;
        }

        // The tile stays under its current parent; only the cached parent and root are refreshed.
        mParent = mTrans.parent;
        // mRoot supplies pixelSizeAdjustment in OnDrag.
        mRoot = NGUITools.FindInParents<UIRoot>(mParent);

        Vector3 localPos = mTrans.localPosition;
        localPos.z = 0f;
        mTrans.localPosition = localPos;

        TweenPosition tween = GetComponent<TweenPosition>();
        // Position tweens and springs are stopped so they don't pull the tile while it is dragged.
        if (tween != null) tween.enabled = false;

        SpringPosition sp = GetComponent<SpringPosition>();
        if (sp != null) sp.enabled = false;

        NGUITools.MarkParentAsChanged(gameObject);
    }

    protected override void OnDrag(Vector2 delta)
    {
        if (!interactable) return;

        if (!mDragging || !enabled || mTouch != UICamera.currentTouch)
            return;

        // Zeroes the off-axis component so the tile and its linked tiles slide along one line.
        if (restriction == Restriction.Horizontal)
        {
            delta.y = 0f;
        }
        else if (restriction == Restriction.Vertical)
        {
            delta.x = 0f;
        }

        base.OnDrag(delta);

        foreach (RubiksTile linkedTile in _linkedTiles)
        {
            // Linked tiles get the delta scaled by the root's pixel adjustment, e.g. (10, 0) with
            // adjustment 2 becomes (20, 0). Each one still passes it through its own onTileMoved.
            linkedTile.OnDragDropMove(delta * mRoot.pixelSizeAdjustment);
        }
    }

    protected override void OnDragDropMove(Vector2 delta)
    {
        if(onTileMoved != null)
        {
            delta = onTileMoved(this, delta);
        }

        base.OnDragDropMove(delta);
    }

    protected override void OnDragDropRelease(GameObject surface)
    {
        if (mButton != null)
        {
            mButton.isEnabled = true;
        }
        else if (mCollider != null)
        {
            mCollider.enabled = true;
        }
        else if (mCollider2D != null)
        {
            mCollider2D.enabled = true;
        }

        OnDragDropEnd();

        if(onTileDropped != null)
        {
            // The handler gets the same list object that is cleared right after it returns, so it
            // must copy the list to keep the contents.
            onTileDropped(this, _linkedTiles);
        }

        _linkedTiles.Clear();
    }
}
