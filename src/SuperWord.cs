/*
 * Implements a draggable word made of a row of cell sprites, each showing the correctShape of a
 * SuperCell added through addShape. With cloneOnDrag set, StartDragging builds a clone under the
 * grandparent, hands it the active touch and the same shapes, and hides the original until the
 * clone lands. OnDragDropRelease asks onWordDropped whether the target SuperCell accepts the word;
 * on acceptance the word is reparented and sprung to the returned target. On rejection a clone
 * springs back to its source and is destroyed, while a non-clone is destroyed at once. Sprite
 * depths are raised to 3 and 4 while dragging and restored to 1 and 2 by resetDepth.
 */
using System.Collections.Generic;
using UnityEngine;

public class SuperWord : UIDragDropItem {
    /// <summary>
    /// Returns true when the drop is accepted and gives the world-space spring target through
    /// target; onSpringBack also calls it with a null cell after a clone returns to its source.
    /// </summary>
    public delegate bool OnWordDropped(SuperWord word, SuperCell cell, out Vector3 target);

    public delegate void OnWordPressed(SuperWord word, bool down);

    public OnWordDropped onWordDropped;
    public OnWordPressed onWordPressed;
    /// <summary>
    /// The widget size is the word's footprint: length along one axis and a single cell along the
    /// other, swapped by rotated.
    /// </summary>
    UIWidget _widget;
    UISprite _background;
    UISprite[] _cells;
    UIGrid _cellGrid;
    List<UISprite> _activeSprites;
    List<SuperCell> _activeCells;
    /// <summary>
    /// Taken from the grid's cellHeight in Start; _cellSize is this times the number of filled
    /// cells.
    /// </summary>
    int _defaultCellSize;
    int _cellSize;
    bool _draggingSelf;
    bool _rotated;
    SuperCell _container;

    public bool dragging {
        get { return _draggingSelf; }
    }

    public bool allowInput {
        set { collider.enabled = value; }
    }

    public SuperWord droppedAnswer { get; set; }

    public bool rotatedAnswer { get; set; }

    public bool rotated {
        get { return _rotated; }
        set {
            _rotated = value;
            // Rotated words stack cells in one column (maxPerLine 1); unrotated words use 0, which
            // leaves the grid on a single line.
            if (value) {
                _widget.height = _cellSize;
                _widget.width = _defaultCellSize;

                _cellGrid.maxPerLine = 1;
                _background.pivot = UIWidget.Pivot.Center;
                _background.transform.localPosition = Vector3.zero;
            } else {
                _widget.width = _cellSize;
                _widget.height = _defaultCellSize;

                _cellGrid.maxPerLine = 0;
                _background.pivot = UIWidget.Pivot.Center;
                _background.transform.localPosition = Vector3.zero;
            }
            _cellGrid.Reposition();
            
            // Something is wrong with the touch point
            // After rotation, it thinks we are pressing on a corner instead of the center
            // So, when we are pressing the widget, change the position of the widget instead
            if(UICamera.currentTouch != null) {
                if(UICamera.currentTouch.pressed == gameObject) {
                    Vector3 p = UICamera.lastHit.point;
                    // A zero hit point is treated as no hit, and the position is left alone.
                    if(p != Vector3.zero) {
                        transform.position = p;
                        if(value) {
                            // Offsets are local and use shapes.Count. With 3 shapes and a 40-unit
                            // cell this is (-20, 60), half a cell across and half the word's
                            // length.
                            transform.position = transform.TransformPoint(-_defaultCellSize*0.5f, _defaultCellSize*shapes.Count/2f, 0);
						} else {
							transform.position = transform.TransformPoint(-_defaultCellSize*shapes.Count/2f, _defaultCellSize*0.5f, 0f);
                        }
                    }
                }
            }
        }
    }

    public SuperWord cloneSource { get; set; }

    /// <summary>
    /// Empties every sprite name, because addShape treats an empty name as a free slot.
    /// </summary>
    public void clear() {
        foreach (UISprite cell in _cells) {
            cell.spriteName = string.Empty;
            cell.gameObject.SetActive(false);
        }
        _activeCells.Clear();
        _activeSprites.Clear();
    }

    /// <summary>
    /// Fills the first free cell sprite and returns false when all are taken. With a 40-unit cell,
    /// a third shape sets _cellSize to 120.
    /// </summary>
    public bool addShape(SuperCell shape) {
        foreach (UISprite cell in _cells) {
            if (cell.spriteName == string.Empty) {
                cell.spriteName = shape.correctShape;
                _activeSprites.Add(cell);
                _activeCells.Add(shape);
                if (!cell.gameObject.activeSelf) {
                    cell.gameObject.SetActive(true);
                }
                _cellSize = _activeSprites.Count*_defaultCellSize;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A clone reports its source's list, so both report the same shapes.
    /// </summary>
    public List<SuperCell> shapes {
        get {
            if (cloneSource != null) {
                return cloneSource._activeCells;
            }
            return _activeCells;
        }
    }

    /// <summary>
    /// A clone gets Start called explicitly before cloneSource is set, so it builds its own lists
    /// here. Any later Start call returns early and keeps its filled cells.
    /// </summary>
    void Start() {
        // Don't initialize for clones
        if (cloneSource != null) {
            return;
        }

        base.Start();
        _widget = GetComponent<UIWidget>();
        _activeSprites = new List<UISprite>();
        _activeCells = new List<SuperCell>();
        _cellGrid = GetComponentInChildren<UIGrid>();
        _cells = _cellGrid.GetComponentsInChildren<UISprite>();
        for (int i = 0; i < _cells.Length; i++) {
            _cells[i].name = "cell " + i;
        }
        // Any child sprite that is not a grid cell is taken as the background; if there are
        // several, the last one found wins.
        foreach (UISprite sprite in GetComponentsInChildren<UISprite>()) {
            bool isCell = false;
            foreach (UISprite cell in _cells) {
                isCell |= cell == sprite;
            }
            if (!isCell) {
                _background = sprite;
            }
        }
        _defaultCellSize = (int)_cellGrid.cellHeight;
    }

    protected override void StartDragging() {
        if (!enabled) {
            return;
        }
        _background.depth = 3;
        foreach (
            UISprite sprite in _cellGrid.GetComponentsInChildren<UISprite>()) {
            sprite.depth = 4;
        }
        onWordPressed(this, true);
        // The original stops being pressed, and the clone takes over the touch and the drag.
        if (cloneOnDrag) {
            mPressed = false;

            // Duplicate the item
            GameObject clone = NGUITools.AddChild(transform.parent.parent.gameObject, gameObject);
            clone.transform.position = transform.position;
            clone.transform.localRotation = transform.localRotation;
            clone.transform.localScale = transform.localScale;

            UISprite cloneSprite = clone.GetComponentInChildren<UISprite>();
            cloneSprite.UpdateAnchors();

            // If there is something currently being dragged, carry it over to the clone
            if (mTouch != null && mTouch.pressed == gameObject) {
                mTouch.current = clone;
                mTouch.pressed = clone;
                mTouch.dragged = clone;
                mTouch.last = clone;
            }

            // Set the cloned flag
            SuperWord sw = clone.GetComponent<SuperWord>();
            sw.mTouch = mTouch;
            sw.mPressed = true;
            sw.mDragging = true;
            // Order matters: Start builds the clone's lists, and clear empties the sprite names
            // copied with the object. cloneSource must then be set before addShape refills the
            // cells from this word's shapes.
            sw.Start();
            sw.clear();
            sw.cloneSource = this;
            sw.onWordDropped = onWordDropped;
            sw.onWordPressed = onWordPressed;
            sw.OnDragDropStart();

            // The cloned object is now the object we should be dragging
            if (UICamera.currentTouch == null) {
                UICamera.currentTouch = mTouch;
            }
            mTouch = null;

            foreach (SuperCell cell in _activeCells) {
                if (!sw.addShape(cell)) {
                    // Something is wrong
                }
            }
            // The original stays in place, invisible and without input, until onSpringBack
            // restores its alpha.
            allowInput = false;
            _widget.alpha = 0f;
            // These end the original's press and hover state now that the clone owns the touch.
            UICamera.Notify(gameObject, "OnPress", false);
            UICamera.Notify(gameObject, "OnHover", false);
        } else {
            mDragging = true;
            OnDragDropStart();
        }
    }

    /// <summary>
    /// Sets _draggingSelf, which lets OnPress turn a release without a surface into a failed drop.
    /// </summary>
    protected override void OnDragDropStart() {
        _background.depth = 3;
        foreach (
            UISprite sprite in _cellGrid.GetComponentsInChildren<UISprite>()) {
            sprite.depth = 4;
        }
        _draggingSelf = true;
        base.OnDragDropStart();
    }

    protected override void OnDragDropRelease(GameObject surface) {
        _draggingSelf = false;
        if (mCollider != null) {
            mCollider.enabled = true;
        }
        allowInput = false;

        // A null surface, or one with no SuperCell, fails the drop; so does a drop onWordDropped
        // refuses.
        SuperCell cell = surface ? surface.GetComponent<SuperCell>() : null;
        SpringPosition sp = GetComponent<SpringPosition>();
        // Any running spring is removed before a new one is added, so two springs never fight over
        // the position.
        Destroy(sp);
        bool dropFailed = cell == null;
        if (cell != null) {
            Vector3 target = cell.transform.position;
            if (onWordDropped != null && onWordDropped(this, cell, out target)) {
                _container = cell;
                // Accepted words become children of the cell and are no longer cloned when dragged
                // again.
                transform.parent = cell.transform;
                cloneOnDrag = false;
                SpringPosition newSP = gameObject.AddComponent<SpringPosition>();
                newSP.target = target;
                newSP.strength = 20f;
                newSP.onFinished += onSpringToContainer;
                newSP.worldSpace = true;
            } else {
                dropFailed = true;
            }
        }
        if (dropFailed) {
            if (cloneSource == null) {
                // Snap back from the original
                NGUITools.Destroy(gameObject);
            } else {
                // Snap back to the original from the clone
                SpringPosition newSP = gameObject.AddComponent<SpringPosition>();
                newSP.target = cloneSource.transform.position;
                newSP.strength = 20f;
                newSP.worldSpace = true;
                newSP.onFinished += onSpringBack;
            }
        }
    }

    /// <summary>
    /// Releasing while dragging takes the failed-drop path with a null surface.
    /// </summary>
    public void OnPress(bool down) {
        base.OnPress(down);
        if (!down && _draggingSelf) {
            OnDragDropRelease(null);
        }
    }

    /// <summary>
    /// A clone springs back to its source; a non-clone is emptied and made visible again.
    /// </summary>
    public void reset() {
        resetDepth();
        if (cloneSource != null) {
            OnDragDropRelease(null);
        } else {
            // on the original, clear and reset transparency
            clear();
            _widget.alpha = 1f;
        }
    }

    void onSpringToContainer() {
        resetDepth();
        onWordPressed(null, false);
    }

    /// <summary>
    /// The null cell passed to onWordDropped reports that the clone returned without landing; the
    /// target value is not used.
    /// </summary>
    void onSpringBack() {
        onWordPressed(null, false);
        if (cloneSource != null) {
            Vector3 target = Vector3.zero;
            cloneSource._widget.alpha = 1f;
            cloneSource.resetDepth();
            if (onWordDropped != null) {
                onWordDropped(this, null, out target);
            }
            NGUITools.Destroy(gameObject);
        }
    }

    public void resetDepth() {
        // Background
        _background.depth = 1;
        
        // Cells
        foreach (UISprite sprite in _cellGrid.GetComponentsInChildren<UISprite>()) {
            sprite.depth = 2;
        }
    }

    /// <summary>
    /// Takes the failed-drop path: a clone springs back to its source, and a non-clone is
    /// destroyed.
    /// </summary>
    public void returnToGrid() {
        allowInput = false;
        OnDragDropRelease(null);
    }

    /// <summary>
    /// Lists incorrect shapes in upper case and correct ones as they are. Name "w" with shapes
    /// whose incorrectShape is "x" and whose correctShape is "dot" gives "w[X dot]"; with no shapes
    /// it gives "w[]".
    /// </summary>
    public override string ToString() {
        string result = name + "[";
        foreach(SuperCell cell in shapes) {
                        	if(!string.IsNullOrEmpty(cell.incorrectShape)) {
                        		result += cell.incorrectShape.ToUpper() + " ";
                        	} else {
                        		result += cell.correctShape + " ";
                        	}
                        }
        return result.TrimEnd() + "]"; 
    }
}
