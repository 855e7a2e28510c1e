// Replacement for the NGUI interface library (widgets: UIRect, UIWidget, UISprite, UILabel, UITexture,
// UIPanel, UIRoot, UIAtlas, BetterList), written from the scripts' calls. Widgets hold their state;
// nothing is drawn. Sizes, pivots and anchors are real so bounds and layout can be computed.
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public class BetterList<T> : IEnumerable<T>
{
    readonly List<T> mList = new List<T>();
    public int size { get { return mList.Count; } }
    public T this[int i] { get { return mList[i]; } set { mList[i] = value; } }
    public void Add(T item) { mList.Add(item); }
    public bool Remove(T item) { return mList.Remove(item); }
    public bool Contains(T item) { return mList.Contains(item); }
    public IEnumerator<T> GetEnumerator() { return mList.GetEnumerator(); }
    IEnumerator IEnumerable.GetEnumerator() { return mList.GetEnumerator(); }
}

public abstract class UIRect : MonoBehaviour
{
    public enum AnchorUpdate { OnEnable, OnUpdate, OnStart }

    // One side's anchor: an edge at relative (0 = left/bottom, 1 = right/top) of the target plus absolute pixels.
    public class AnchorPoint
    {
        public Transform target;
        public float relative;
        public int absolute;
        public AnchorPoint() { }
        public AnchorPoint(float relative) { this.relative = relative; }
        public void Set(float relative, float absolute) { this.relative = relative; this.absolute = Mathf.FloorToInt(absolute + 0.5f); }
        public void Set(Transform target, float relative, float absolute) { this.target = target; Set(relative, absolute); }
    }

    public AnchorPoint leftAnchor = new AnchorPoint(0f);
    public AnchorPoint rightAnchor = new AnchorPoint(1f);
    public AnchorPoint bottomAnchor = new AnchorPoint(0f);
    public AnchorPoint topAnchor = new AnchorPoint(1f);
    public AnchorUpdate updateAnchors = AnchorUpdate.OnUpdate;

    public abstract float alpha { get; set; }
    public UIRect parent { get { return transform.parent != null ? NGUITools.FindInParents<UIRect>(transform.parent) : null; } }
    public bool isAnchored { get { return leftAnchor.target || rightAnchor.target || bottomAnchor.target || topAnchor.target; } }

    /// <summary>
    /// Has an empty body in this stub. In NGUI, it re-reads each anchor target's rect component and
    /// the cameras before anchors are next updated. The anchoring here looks the targets'
    /// components up again on every update, so it needs no cache.
    /// </summary>
    public void ResetAnchors() { }
    public virtual void UpdateAnchors() { if (isAnchored) OnAnchor(); }
    protected virtual void OnAnchor() { }

    protected virtual void OnEnable() { if (updateAnchors == AnchorUpdate.OnEnable) UpdateAnchors(); }
    protected virtual void Start() { UpdateAnchors(); }
    protected virtual void Update() { if (updateAnchors == AnchorUpdate.OnUpdate) UpdateAnchors(); }

    // The x/y range an anchor target covers, in the given transform's space.
    protected static bool TargetEdges(Transform target, Transform space, out Vector3 min, out Vector3 max)
    {
        min = max = Vector3.zero;
        if (target == null) return false;
        Vector3[] c = null;
        UIWidget w = target.GetComponent<UIWidget>();
        UIPanel p = w == null ? target.GetComponent<UIPanel>() : null;
        if (w != null) c = w.localCorners;
        else if (p != null) c = p.localCorners;
        if (c == null) { min = max = space.InverseTransformPoint(target.position); return true; }
        min = max = space.InverseTransformPoint(target.TransformPoint(c[0]));
        for (int i = 1; i < 4; i++)
        {
            Vector3 v = space.InverseTransformPoint(target.TransformPoint(c[i]));
            min = Vector3.Min(min, v);
            max = Vector3.Max(max, v);
        }
        return true;
    }
}

public class UIWidget : UIRect
{
    public enum Pivot { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight }

    [SerializeField] protected Color mColor = Color.white;
    [SerializeField] protected Pivot mPivot = Pivot.Center;
    [SerializeField] protected int mWidth = 100;
    [SerializeField] protected int mHeight = 100;
    [SerializeField] protected int mDepth;
    public bool autoResizeBoxCollider;

    public Color color { get { return mColor; } set { mColor = value; MarkAsChanged(); } }
    public override float alpha { get { return mColor.a; } set { mColor.a = value; MarkAsChanged(); } }
    public Pivot pivot { get { return mPivot; } set { mPivot = value; MarkAsChanged(); } }
    public int depth { get { return mDepth; } set { mDepth = value; } }
    public int width { get { return mWidth; } set { SetDimensions(value, mHeight); } }
    public int height { get { return mHeight; } set { SetDimensions(mWidth, value); } }
    public virtual Texture mainTexture { get; set; }
    public virtual Material material { get; set; }

    // Corners in local space: bottom-left, top-left, top-right, bottom-right.
    public Vector3[] localCorners
    {
        get
        {
            Vector2 po = NGUIMath.GetPivotOffset(mPivot);
            float x0 = -po.x * mWidth, y0 = -po.y * mHeight, x1 = x0 + mWidth, y1 = y0 + mHeight;
            return new[] { new Vector3(x0, y0, 0f), new Vector3(x0, y1, 0f), new Vector3(x1, y1, 0f), new Vector3(x1, y0, 0f) };
        }
    }

    public Vector3[] worldCorners
    {
        get
        {
            Vector3[] c = localCorners;
            for (int i = 0; i < 4; i++) c[i] = transform.TransformPoint(c[i]);
            return c;
        }
    }

    public void SetDimensions(int w, int h)
    {
        w = Mathf.Max(w, 2);
        h = Mathf.Max(h, 2);
        if (w == mWidth && h == mHeight) return;
        mWidth = w;
        mHeight = h;
        if (autoResizeBoxCollider) ResizeCollider();
        MarkAsChanged();
    }

    // Nothing is drawn, so there is no geometry to rebuild.
    public virtual void MarkAsChanged() { }
    public virtual bool UpdateGeometry(int frame) { return true; }

    public void ResizeCollider()
    {
        BoxCollider box = GetComponent<BoxCollider>();
        if (box == null) return;
        Vector3[] c = localCorners;
        box.center = (c[0] + c[2]) * 0.5f;
        box.size = new Vector3(mWidth, mHeight, box.size.z);
    }

    // Moves and resizes the widget so its edges follow the anchors' targets (in the parent's space).
    protected override void OnAnchor()
    {
        Transform parent = transform.parent;
        if (parent == null) return;
        Vector3[] c = localCorners;
        Vector3 pos = transform.localPosition;
        Vector3 s = transform.localScale;
        float left = pos.x + c[0].x * s.x, right = pos.x + c[2].x * s.x;
        float bottom = pos.y + c[0].y * s.y, top = pos.y + c[2].y * s.y;
        Vector3 min, max;
        if (TargetEdges(leftAnchor.target, parent, out min, out max)) left = Mathf.Lerp(min.x, max.x, leftAnchor.relative) + leftAnchor.absolute;
        if (TargetEdges(rightAnchor.target, parent, out min, out max)) right = Mathf.Lerp(min.x, max.x, rightAnchor.relative) + rightAnchor.absolute;
        if (TargetEdges(bottomAnchor.target, parent, out min, out max)) bottom = Mathf.Lerp(min.y, max.y, bottomAnchor.relative) + bottomAnchor.absolute;
        if (TargetEdges(topAnchor.target, parent, out min, out max)) top = Mathf.Lerp(min.y, max.y, topAnchor.relative) + topAnchor.absolute;
        int w = Mathf.RoundToInt((right - left) / (s.x != 0f ? s.x : 1f));
        int h = Mathf.RoundToInt((top - bottom) / (s.y != 0f ? s.y : 1f));
        SetDimensions(w, h);
        Vector2 po = NGUIMath.GetPivotOffset(mPivot);
        transform.localPosition = new Vector3(Mathf.Lerp(left, right, po.x), Mathf.Lerp(bottom, top, po.y), pos.z);
    }
}

public class UIBasicSprite : UIWidget
{
    public enum Type { Simple, Sliced, Tiled, Filled, Advanced }
    public enum FillDirection { Horizontal, Vertical, Radial90, Radial180, Radial360 }
    public enum Flip { Nothing, Horizontally, Vertically, Both }

    [SerializeField] protected Type mType = Type.Simple;
    [SerializeField] protected float mFillAmount = 1f;
    public FillDirection fillDirection = FillDirection.Radial360;
    public Flip flip = Flip.Nothing;

    public Type type { get { return mType; } set { mType = value; MarkAsChanged(); } }
    public float fillAmount { get { return mFillAmount; } set { mFillAmount = Mathf.Clamp01(value); MarkAsChanged(); } }
}

public class UISprite : UIBasicSprite
{
    [SerializeField] UIAtlas mAtlas;
    [SerializeField] string mSpriteName;

    public UIAtlas atlas { get { return mAtlas; } set { mAtlas = value; MarkAsChanged(); } }
    public string spriteName { get { return mSpriteName; } set { mSpriteName = value; MarkAsChanged(); } }
}

public class UITexture : UIBasicSprite
{
    [SerializeField] Texture mTexture;
    [SerializeField] Material mMat;
    public override Texture mainTexture { get { return mTexture; } set { mTexture = value; MarkAsChanged(); } }
    public override Material material { get { return mMat; } set { mMat = value; MarkAsChanged(); } }
}

public class UILabel : UIWidget
{
    public enum Effect { None, Shadow, Outline, Outline8 }

    [SerializeField] string mText = "";
    [SerializeField] int mFontSize = 16;
    public int maxLineCount;
    public Effect effectStyle = Effect.None;
    public Vector2 effectDistance = Vector2.one;
    public Color gradientBottom = new Color(0.7f, 0.7f, 0.7f);

    public string text { get { return mText; } set { mText = value ?? ""; MarkAsChanged(); } }
    public int fontSize { get { return mFontSize; } set { mFontSize = Mathf.Clamp(value, 0, 256); MarkAsChanged(); } }

    public void ProcessText() { MarkAsChanged(); }

    // Word-wraps text to the label's width, estimating each character at half the font size.
    // Returns false when the text needs more lines than maxLineCount allows.
    public bool Wrap(string text, out string final)
    {
        // NGUI measures each glyph with the label's font and spacing instead, so the breaks this
        // estimate picks can fall at other words than in NGUI.
        int perLine = Mathf.Max(1, Mathf.FloorToInt(mWidth / Mathf.Max(1f, mFontSize * 0.5f)));
        var sb = new StringBuilder();
        int lines = 0;
        foreach (string para in (text ?? "").Split('\n'))
        {
            int len = 0;
            if (lines++ > 0) sb.Append('\n');
            foreach (string word in para.Split(' '))
            {
                int wl = NGUIText.StripSymbols(word).Length;
                if (len > 0 && len + 1 + wl > perLine) { sb.Append('\n'); lines++; len = 0; }
                else if (len > 0) { sb.Append(' '); len++; }
                sb.Append(word);
                len += wl;
            }
        }
        final = sb.ToString();
        if (maxLineCount > 0 && lines > maxLineCount)
        {
            final = string.Join("\n", final.Split('\n'), 0, maxLineCount);
            return false;
        }
        return true;
    }
}

public class UIPanel : UIRect
{
    public enum Clipping { None, TextureMask, SoftClip, ConstrainButDontClip }

    [SerializeField] float mAlpha = 1f;
    [SerializeField] Vector4 mClipRange = new Vector4(0f, 0f, 300f, 200f);
    [SerializeField] Vector2 mClipOffset = Vector2.zero;
    public Clipping clipping = Clipping.None;
    public int depth;

    public override float alpha { get { return mAlpha; } set { mAlpha = Mathf.Clamp01(value); } }
    // x, y = centre, z, w = size of the clipped area.
    public Vector4 baseClipRegion { get { return mClipRange; } set { mClipRange = value; } }
    public Vector2 clipOffset { get { return mClipOffset; } set { mClipOffset = value; } }
    public float width { get { return mClipRange.z; } }
    public float height { get { return mClipRange.w; } }

    public Vector3[] localCorners
    {
        get
        {
            float cx = mClipOffset.x + mClipRange.x, cy = mClipOffset.y + mClipRange.y;
            float hw = mClipRange.z * 0.5f, hh = mClipRange.w * 0.5f;
            return new[] { new Vector3(cx - hw, cy - hh), new Vector3(cx - hw, cy + hh), new Vector3(cx + hw, cy + hh), new Vector3(cx + hw, cy - hh) };
        }
    }

    // Moves the target back inside the clipped area; returns whether it moved.
    public bool ConstrainTargetToBounds(Transform target, bool immediate)
    {
        if (clipping == Clipping.None) return false;
        Bounds b = NGUIMath.CalculateRelativeWidgetBounds(transform, target);
        Vector3[] c = localCorners;
        Vector3 off = Vector3.zero;
        if (b.min.x < c[0].x) off.x = c[0].x - b.min.x; else if (b.max.x > c[2].x) off.x = c[2].x - b.max.x;
        if (b.min.y < c[0].y) off.y = c[0].y - b.min.y; else if (b.max.y > c[2].y) off.y = c[2].y - b.max.y;
        if (off == Vector3.zero) return false;
        target.localPosition += off;
        return true;
    }
}

public class UIRoot : MonoBehaviour
{
    // Screen pixels to UI units; the headless screen has the root's height.
    public float pixelSizeAdjustment { get { return 1f; } }
}

public class UIAtlas : MonoBehaviour
{
    public List<string> spriteNames = new List<string>();

    public BetterList<string> GetListOfSprites()
    {
        var list = new BetterList<string>();
        foreach (string s in spriteNames) list.Add(s);
        return list;
    }
}
