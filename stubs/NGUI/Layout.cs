// Replacement for the NGUI interface library (layout: UIGrid, UIWrapContent, UIScrollView,
// UIProgressBar, UIScrollBar, UIDragScrollView, UICenterOnChild), written from the scripts' calls.
using System.Collections.Generic;
using UnityEngine;

public class UIGrid : MonoBehaviour
{
    public delegate void OnReposition();
    public enum Arrangement { Horizontal, Vertical, CellSnap }
    public enum Sorting { None, Alphabetic, Horizontal, Vertical, Custom }

    public Arrangement arrangement = Arrangement.Horizontal;
    public Sorting sorting = Sorting.None;
    public UIWidget.Pivot pivot = UIWidget.Pivot.TopLeft;
    public int maxPerLine;
    public float cellWidth = 200f;
    public float cellHeight = 200f;
    public bool animateSmoothly;
    public bool hideInactive = true;
    public bool keepWithinPanel;
    public OnReposition onReposition;
    public System.Comparison<Transform> onCustomSort;

    protected bool mReposition;
    protected UIPanel mPanel;
    protected bool mInitDone;

    // Setting it lays the grid out on its next Update.
    public bool repositionNow { set { if (value) { mReposition = true; enabled = true; } } }

    // The children that take part in the layout, in layout order.
    public List<Transform> GetChildList()
    {
        Transform myTrans = transform;
        var list = new List<Transform>();
        for (int i = 0; i < myTrans.childCount; i++)
        {
            Transform t = myTrans.GetChild(i);
            if (!hideInactive || (t && t.gameObject.activeSelf)) list.Add(t);
        }
        if (sorting != Sorting.None)
        {
            if (sorting == Sorting.Alphabetic) list.Sort(SortByName);
            else if (sorting == Sorting.Horizontal) list.Sort(SortHorizontal);
            else if (sorting == Sorting.Vertical) list.Sort(SortVertical);
            else if (onCustomSort != null) list.Sort(onCustomSort);
            else Sort(list);
        }
        return list;
    }

    public Transform GetChild(int index)
    {
        List<Transform> list = GetChildList();
        return index < list.Count ? list[index] : null;
    }

    protected virtual void Init()
    {
        mInitDone = true;
        mPanel = NGUITools.FindInParents<UIPanel>(gameObject);
    }

    protected virtual void Start()
    {
        if (!mInitDone) Init();
        bool smooth = animateSmoothly;
        animateSmoothly = false;
        Reposition();
        animateSmoothly = smooth;
        enabled = false;
    }

    protected virtual void Update()
    {
        Reposition();
        enabled = false;
    }

    public static int SortByName(Transform a, Transform b) { return string.CompareOrdinal(a.name, b.name); }
    public static int SortHorizontal(Transform a, Transform b) { return a.localPosition.x.CompareTo(b.localPosition.x); }
    public static int SortVertical(Transform a, Transform b) { return b.localPosition.y.CompareTo(a.localPosition.y); }

    protected virtual void Sort(List<Transform> list) { }

    // Places the children in cells of cellWidth x cellHeight, maxPerLine to a line (0 = one line),
    // starting at the origin and going right and down, then shifts them for the pivot.
    public virtual void Reposition()
    {
        if (Application.isPlaying && !mInitDone && NGUITools.GetActive(this))
        {
            mReposition = true;
            return;
        }
        if (!mInitDone) Init();
        mReposition = false;

        List<Transform> list = GetChildList();
        int x = 0, y = 0, maxX = 0, maxY = 0;
        foreach (Transform t in list)
        {
            float depth = t.localPosition.z;
            // CellSnap falls into the second branch here and is laid out like Vertical, unlike
            // NGUI, where CellSnap rounds each child's position to the nearest cell and does no
            // line layout.
            Vector3 pos = arrangement == Arrangement.Horizontal
                ? new Vector3(cellWidth * x, -cellHeight * y, depth)
                : new Vector3(cellWidth * y, -cellHeight * x, depth);
            Place(t, pos);
            maxX = Mathf.Max(maxX, x);
            maxY = Mathf.Max(maxY, y);
            if (++x >= maxPerLine && maxPerLine > 0) { x = 0; ++y; }
        }

        if (pivot != UIWidget.Pivot.TopLeft)
        {
            Vector2 po = NGUIMath.GetPivotOffset(pivot);
            float fx, fy;
            if (arrangement == Arrangement.Horizontal)
            {
                fx = Mathf.Lerp(0f, maxX * cellWidth, po.x);
                fy = Mathf.Lerp(-maxY * cellHeight, 0f, po.y);
            }
            else
            {
                fx = Mathf.Lerp(0f, maxY * cellWidth, po.x);
                fy = Mathf.Lerp(-maxX * cellHeight, 0f, po.y);
            }
            foreach (Transform t in list)
            {
                SpringPosition sp = t.GetComponent<SpringPosition>();
                if (sp != null && sp.enabled) { sp.target.x -= fx; sp.target.y -= fy; }
                else { Vector3 pos = t.localPosition; pos.x -= fx; pos.y -= fy; t.localPosition = pos; }
            }
        }

        if (keepWithinPanel && mPanel != null) mPanel.ConstrainTargetToBounds(transform, true);
        if (onReposition != null) onReposition();
    }

    void Place(Transform t, Vector3 pos)
    {
        if (animateSmoothly && Application.isPlaying) SpringPosition.Begin(t.gameObject, pos, 15f).updateScrollView = true;
        else t.localPosition = pos;
    }
}

public class UIScrollView : MonoBehaviour
{
    public enum Movement { Horizontal, Vertical, Unrestricted, Custom }

    public Movement movement = Movement.Horizontal;
    public UIProgressBar horizontalScrollBar;
    public UIProgressBar verticalScrollBar;
    UIPanel mPanel;

    public UIPanel panel { get { if (mPanel == null) mPanel = GetComponent<UIPanel>(); return mPanel; } }
    /// <summary>
    /// Custom movement allows neither axis in this stub, so a Custom scroll view never moves;
    /// NGUI's scroll view also moves along the axes that its customMovement vector sets.
    /// </summary>
    public bool canMoveHorizontally { get { return movement == Movement.Horizontal || movement == Movement.Unrestricted; } }
    public bool canMoveVertically { get { return movement == Movement.Vertical || movement == Movement.Unrestricted; } }

    // Moves the content; the clipped area keeps its place, so the panel's clip offset moves the other way.
    public void MoveRelative(Vector3 relative)
    {
        transform.localPosition += relative;
        if (panel != null) panel.clipOffset -= new Vector2(relative.x, relative.y);
        UpdateScrollbars();
    }

    // Scrolls back to the start: the content's top-left corner at the clipped area's top-left.
    public void ResetPosition()
    {
        if (panel == null) return;
        Bounds b = NGUIMath.CalculateRelativeWidgetBounds(transform);
        if (b.size == Vector3.zero) return;
        Vector3[] c = panel.localCorners;
        Vector3 off = Vector3.zero;
        if (canMoveHorizontally) off.x = c[0].x - b.min.x;
        if (canMoveVertically) off.y = c[1].y - b.max.y;
        MoveRelative(off);
    }

    // Scroll bar values from where the content sits inside the clipped area.
    public void UpdateScrollbars()
    {
        if (panel == null) return;
        Bounds b = NGUIMath.CalculateRelativeWidgetBounds(transform);
        Vector3[] c = panel.localCorners;
        if (horizontalScrollBar != null)
        {
            float range = b.size.x - (c[2].x - c[0].x);
            if (range > 0f) horizontalScrollBar.value = Mathf.Clamp01((c[0].x - b.min.x) / range);
        }
        if (verticalScrollBar != null)
        {
            float range = b.size.y - (c[2].y - c[0].y);
            if (range > 0f) verticalScrollBar.value = Mathf.Clamp01((b.max.y - c[2].y) / range);
        }
    }

    /// <summary>
    /// This stub moves the content by the raw delta at once, with no momentum and no pull back
    /// within the panel bounds, unlike NGUI's scroll view.
    /// </summary>
    public void Drag(Vector2 delta)
    {
        if (!enabled || !gameObject.activeInHierarchy) return;
        MoveRelative(new Vector3(canMoveHorizontally ? delta.x : 0f, canMoveVertically ? delta.y : 0f, 0f));
    }
}

public class UIDragScrollView : MonoBehaviour
{
    public UIScrollView scrollView;

    protected void Start() { if (scrollView == null) scrollView = NGUITools.FindInParents<UIScrollView>(gameObject); }
    protected void OnDrag(Vector2 delta) { if (scrollView != null && enabled) scrollView.Drag(delta); }
}

public class UIProgressBar : MonoBehaviour
{
    public enum FillDirection { LeftToRight, RightToLeft, BottomToTop, TopToBottom }

    public static UIProgressBar current;

    public Transform thumb;
    [SerializeField] protected UIWidget mBG;
    [SerializeField] protected UIWidget mFG;
    [SerializeField] protected float mValue = 1f;
    public FillDirection fillDirection = FillDirection.LeftToRight;
    public int numberOfSteps;
    public List<EventDelegate> onChange = new List<EventDelegate>();

    public UIWidget backgroundWidget { get { return mBG; } set { mBG = value; } }

    public float value
    {
        get { return numberOfSteps > 1 ? Mathf.Round(mValue * (numberOfSteps - 1)) / (numberOfSteps - 1) : mValue; }
        set
        {
            float before = this.value;
            mValue = Mathf.Clamp01(value);
            if (before == this.value) return;
            ForceUpdate();
            if (current == null) Notify();
        }
    }

    void Notify()
    {
        current = this;
        try { EventDelegate.Execute(onChange); }
        finally { current = null; }
    }

    protected void Start()
    {
        OnStart();
        if (current == null && onChange != null) Notify();
        ForceUpdate();
    }

    protected virtual void OnStart() { }

    // Shows the value: a filled foreground sprite gets it as fill amount, the thumb moves along the background.
    public virtual void ForceUpdate()
    {
        float v = value;
        // A foreground that is not a Filled sprite is left unchanged in this stub, unlike NGUI,
        // which shrinks that widget's draw region to the value.
        if (mFG is UIBasicSprite sprite && sprite.type == UIBasicSprite.Type.Filled) sprite.fillAmount = v;
        if (thumb != null && mBG != null)
        {
            Vector3[] c = mBG.worldCorners;
            bool vertical = fillDirection == FillDirection.BottomToTop || fillDirection == FillDirection.TopToBottom;
            bool reverse = fillDirection == FillDirection.RightToLeft || fillDirection == FillDirection.TopToBottom;
            float f = reverse ? 1f - v : v;
            thumb.position = vertical ? Vector3.Lerp((c[0] + c[3]) * 0.5f, (c[1] + c[2]) * 0.5f, f) : Vector3.Lerp((c[0] + c[1]) * 0.5f, (c[2] + c[3]) * 0.5f, f);
        }
    }
}

/// <summary>
/// Empty in this stub, so a scroll bar acts as a plain progress bar; NGUI's scroll bar also has a
/// bar size and sizes its foreground to it.
/// </summary>
public class UIScrollBar : UIProgressBar
{
}

// Scrolls its children around the panel's centre so a few of them seem an endless list.
public class UIWrapContent : MonoBehaviour
{
    public int itemSize = 100;
    List<Transform> mChildren = new List<Transform>();

    bool horizontal
    {
        get
        {
            UIScrollView sv = NGUITools.FindInParents<UIScrollView>(gameObject);
            return sv == null || sv.movement != UIScrollView.Movement.Vertical;
        }
    }

    // Puts the children in name order, itemSize apart.
    public void SortAlphabetically()
    {
        mChildren.Clear();
        for (int i = 0; i < transform.childCount; i++) mChildren.Add(transform.GetChild(i));
        mChildren.Sort(UIGrid.SortByName);
        for (int i = 0; i < mChildren.Count; i++)
        {
            Transform t = mChildren[i];
            t.localPosition = horizontal ? new Vector3(i * itemSize, 0f, 0f) : new Vector3(0f, -i * itemSize, 0f);
        }
    }

    // Moves children that went further than half the list from the panel's centre to the other end.
    public void WrapContent()
    {
        if (mChildren.Count == 0) SortAlphabetically();
        float extents = itemSize * mChildren.Count * 0.5f;
        UIPanel panel = NGUITools.FindInParents<UIPanel>(gameObject);
        Vector3 center = Vector3.zero;
        if (panel != null)
        {
            Vector3[] c = panel.localCorners;
            center = transform.InverseTransformPoint(panel.transform.TransformPoint((c[0] + c[2]) * 0.5f));
        }
        bool h = horizontal;
        foreach (Transform t in mChildren)
        {
            if (t == null || t.parent != transform) continue;
            Vector3 pos = t.localPosition;
            float d = h ? pos.x - center.x : pos.y - center.y;
            if (d < -extents) d += extents * 2f;
            else if (d > extents) d -= extents * 2f;
            else continue;
            if (h) pos.x = center.x + d; else pos.y = center.y + d;
            t.localPosition = pos;
        }
    }
}

// Scrolls the scroll view so a child sits at the centre of the panel, with a spring, then calls onFinished.
public class UICenterOnChild : MonoBehaviour
{
    public delegate void OnCenterCallback(GameObject centeredObject);
    public delegate void OnFinished();

    public float springStrength = 8f;
    public OnCenterCallback onCenter;
    public OnFinished onFinished;
    GameObject mCenteredObject;
    UIScrollView mScrollView;
    Vector3 mMoveLeft;
    bool mMoving;

    public GameObject centeredObject { get { return mCenteredObject; } }

    protected void Start() { if (mCenteredObject == null) Recenter(); }

    UIScrollView scrollView
    {
        get { if (mScrollView == null) mScrollView = NGUITools.FindInParents<UIScrollView>(gameObject); return mScrollView; }
    }

    Vector3 PanelCenter()
    {
        UIPanel p = scrollView != null ? scrollView.panel : null;
        if (p == null) return transform.position;
        Vector3[] c = p.localCorners;
        return p.transform.TransformPoint((c[0] + c[2]) * 0.5f);
    }

    // Centres on the active child nearest to the panel's centre.
    public void Recenter()
    {
        Vector3 center = PanelCenter();
        Transform best = null;
        float min = float.MaxValue;
        for (int i = 0; i < transform.childCount; i++)
        {
            Transform t = transform.GetChild(i);
            if (!t.gameObject.activeInHierarchy) continue;
            float d = (t.position - center).sqrMagnitude;
            if (d < min) { min = d; best = t; }
        }
        if (best != null) CenterOn(best);
    }

    public void CenterOn(Transform target)
    {
        if (target == null) return;
        mCenteredObject = target.gameObject;
        UIScrollView sv = scrollView;
        Vector3 move = Vector3.zero;
        if (sv != null && sv.transform.parent != null)
        {
            Transform space = sv.transform.parent;
            move = space.InverseTransformPoint(PanelCenter()) - space.InverseTransformPoint(target.position);
            if (!sv.canMoveHorizontally) move.x = 0f;
            if (!sv.canMoveVertically) move.y = 0f;
            move.z = 0f;
        }
        mMoveLeft = move;
        mMoving = true;
        if (onCenter != null) onCenter(mCenteredObject);
    }

    protected void Update()
    {
        if (!mMoving) return;
        float f = NGUIMath.SpringLerp(springStrength, RealTime.deltaTime);
        Vector3 step = mMoveLeft.sqrMagnitude < 0.01f ? mMoveLeft : mMoveLeft * f;
        mMoveLeft -= step;
        if (scrollView != null && step != Vector3.zero) scrollView.MoveRelative(step);
        if (mMoveLeft == Vector3.zero)
        {
            mMoving = false;
            if (onFinished != null) onFinished();
        }
    }
}
