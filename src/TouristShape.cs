using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// A complete shape, possibly containing a cell, draggable and holding a set of blocks
/// </summary>
public class TouristShape : UIDragDropItem
{
    public delegate void OnShapeMoved(TouristShape answer);

	#region MEMBERS

    // FLAGS

	/// <summary>
	/// Convenience variable for showing that this shape being dragged.
	/// </summary>
    private bool _draggingSelf = false;

    // CALLBACKS

    /// <summary>
    /// For when this shape is dropped in a free _cell
    /// </summary>
    public OnShapeMoved onShapeDropped;

    /// <summary>
    /// For when this shape is lifted from a _cell and starts to be dragged
    /// </summary>
    public OnShapeMoved onShapeDragged;

    /// <summary>
    /// For when this shape is being dropped back to the lineup. The shape is still visible at this point.
    /// </summary>
    public OnShapeMoved onShapeReturning;

    /// <summary>
    /// For when this shape is finished being dropped back to the lineup. The shape is inactive at this point.
    /// </summary>
    public OnShapeMoved onShapeReturned;

	// COLORING
	private Color _color;
	public Color _lockedColor;
	public Color _unlockedColor;

    // GRID & BLOCK REFERENCES
    private UIGrid _grid;
    private UIWidget _gridWidget;
    private TouristBlock[] _blocks;
    private char[,] _shapeLayout;
    private TouristCell[] _allCells;
    private HashSet<TouristCell> _occupiedCells;

    // ANIMATIONS
    private TweenPosition _fallOffTween;
    private Vector3 _defaultFallOff;
    private Vector3 _fallOffStart;
	#endregion

	#region PROPERTIES
	
	/// <summary>
	/// Blocks are stored row by row, four per row; the row limit assumes _blocks.Length / 2, so
	/// anything outside that range yields null.
	/// </summary>
	public TouristBlock this[int row, int col]
    {
        get
        {
            if (row < 0 || row >= _blocks.Length / 2 ||
                col < 0 || col >= 4)
            {
                return null;
            }

            return _blocks[row * 4 + col];
        }
    }

	/// <summary>
	/// Gets or sets the shape.
	/// </summary>
	public char[,] shape
    {
        get
        {
            return _shapeLayout;
        }
        set
        {
            // The old colliders from the previous layout are removed first; otherwise colliders
            // from an earlier shape would stay on the object.
            BoxCollider[] colliders = GetComponents<BoxCollider>();

            foreach (BoxCollider collider in colliders)
            {
                Destroy(collider);
            }

            _shapeLayout = value;

            foreach (TouristBlock block in _blocks)
            {
                block.visible = false;
            }

            for (int row = 0; row < value.GetLength(0); ++row)
            {
                for (int col = 0; col < value.GetLength(1); ++col)
                {
                    // The layout must be at most as large as the block grid, because this[row,
                    // col] returns null outside that range.
                    this[row, col].visible = value[row, col] != '_';
                    this[row, col].shape = value[row, col];

                    if (value[row, col] != '_')
                    {
                        BoxCollider newCollider = gameObject.AddComponent<BoxCollider>();
                        BoxCollider gridCollider = this[row, col].GetComponent<BoxCollider>();

                        // Each visible block's collider is copied onto the shape root, offset by
                        // the block's local position, so the whole shape is dragged as one object.
                        newCollider.center = gridCollider.center + gridCollider.transform.localPosition;
                        newCollider.size = gridCollider.size;

                        gridCollider.enabled = false;
                    }
                }
            }

            _grid.Reposition();
            // The grid widget is switched off while bounds are measured so that only the blocks
            // are counted, then switched back on.
            _gridWidget.enabled = false;
            bounds = NGUIMath.CalculateRelativeWidgetBounds(_gridWidget.transform);
            _gridWidget.enabled = true;
        }
    }

	/// <summary>
	/// True bounds that will accommodate all active answer blocks (given that the grid produces accurate results and that we're working a rectilinear grid)
	/// </summary>
	public Bounds bounds
	{
	    get;
	    private set;
	}

	/// <summary>
	/// Gets or sets the color, which will change the appearance of all blocks that compose this shape
	/// </summary>
	public Color color
	{
        get
        {
			return _color;
        }
        set
        {
			_color = value;
			foreach (TouristBlock block in _blocks)
            {
                block.color = value;
            }
        }
	}

	/// <summary>
	/// Gets or sets if this <see cref="TouristShape"/> can be dragged.
	/// </summary>
	/// <value><c>true</c> if draggable; otherwise, <c>false</c>.</value>
	public bool draggable
	{
		get;
		set;
	}

	/// <summary>
	/// Gets or sets the clone source.
	/// </summary>
	public TouristShape cloneSource
    {
        get;
        set;
    }

	// Provides external access to the cells this shape occupies.
	public HashSet<TouristCell> occupiedCells
	{
		get
		{
            return _occupiedCells;
		}
	}
	
	#endregion
	
	#region METHODS
	
    void Start()
    {
        _occupiedCells = new HashSet<TouristCell>();

        _allCells = GameObject.FindObjectsOfType<TouristCell>();
        _grid = GetComponentInChildren<UIGrid>();
        _gridWidget = _grid.GetComponent<UIWidget>();
		// Sorting by name keeps the index in the same order as the "block RC" names that
		// renameBlocks gives.
		_blocks = _grid.GetComponentsInChildren<TouristBlock>(true); // Flag for enabling inactive blocks since they are cells too.

        System.Array.Sort<TouristBlock>(_blocks, (left, right) =>
        {
            return left.name.CompareTo(right.name);
        });

        draggable = true;

        if (_fallOffTween == null)
        {
            _fallOffTween = GetComponent<TweenPosition>();
            _defaultFallOff = _fallOffTween.from;
        }

        base.Start();
    }
    
    /// <summary>
    /// Editor helper. It renames blocks by row and column, and it also mirrors the tween curve in
    /// both time and value.
    /// </summary>
    [ContextMenu("rename")]
    void renameBlocks()
    {
        TouristBlock[] blocks = GetComponentsInChildren<TouristBlock>();

        for (int i = 0; i < blocks.Length; ++i)
        {
            blocks[i].name = "block " + i / 4 + i % 4;
        }
        
        GetComponentInChildren<UIGrid>().Reposition();

        TweenPosition tween = GetComponent<TweenPosition>();

        List<Keyframe> keys = new List<Keyframe>(tween.animationCurve.keys);

        keys.Reverse();

        tween.animationCurve = new AnimationCurve();

        for (int i = 0; i < keys.Count; ++i)
        {
            tween.animationCurve.AddKey(1f - keys[i].time, -keys[i].value);
        }
    }
    
	/// <summary>
	/// Triggered whenever the user attempts to drag this shape around.
	/// Could be from a cell or from the lineup list.
	/// </summary>
    protected override void StartDragging()
	{
		if (!draggable)
        {
            return;
        }

        // Cells are freed before the enabled check, so a disabled shape still gives up its cells.
        foreach (TouristCell cell in _occupiedCells)
        {
            cell.shape = '_';
        }

		if (!enabled)
        {
            return;
        }

        // Dragging is locked on every shape until the current one finishes springing.
        foreach (TouristShape shape in GameObject.FindObjectsOfType<TouristShape>())
        {
            shape.draggable = false;
        }

		// The original stays in the lineup but hidden, and a clone receives the touch so the drag
		// carries on seamlessly.
		if (cloneOnDrag)
		{
			mPressed = false;
            GameObject go = NGUITools.AddChild(transform.parent.gameObject, gameObject);
            go.transform.position = transform.position;
            // The clone is moved three levels up out of the lineup grid so that repositioning the
            // lineup does not move it.
            go.transform.parent = transform.parent.parent.parent;
            UISprite background = go.GetComponentInChildren<UISprite>();
            background.UpdateAnchors();

			if (mTouch != null && mTouch.pressed == gameObject)
			{
				mTouch.current = go;
				mTouch.pressed = go;
				mTouch.dragged = go;
				mTouch.last = go;
			}

			TouristShape newShape = go.GetComponent<TouristShape>();
			newShape.cloneSource = this;
			newShape.mTouch = mTouch;
			newShape.mPressed = true;
			newShape.mDragging = true;
            // Start is called by hand so the clone's blocks and tween exist before the shape is
            // assigned to it.
            newShape.Start();
            newShape.shape = shape;

            newShape._defaultFallOff = _defaultFallOff;

            newShape.onShapeDragged = onShapeDragged;
            newShape.onShapeDropped = onShapeDropped;
            newShape.onShapeReturning = onShapeReturning;
            newShape.onShapeReturned = onShapeReturned;

            newShape.OnDragDropStart();
            
			if (UICamera.currentTouch == null) UICamera.currentTouch = mTouch;
			gameObject.SetActive(false);
			transform.parent.GetComponent<UIGrid>().repositionNow = true;
			UICamera.Notify(gameObject, "OnPress", false);
			UICamera.Notify(gameObject, "OnHover", false);
		}
		else
		{
			mDragging = true;
			OnDragDropStart();
		}
	}

	/// <summary>
	/// Begin dragging. This will trigger whether this item was grabbed from list or is a clone of a shape in a cell.
	/// </summary>
	protected override void OnDragDropStart()
	{
        _draggingSelf = true;

        foreach (UIWidget widget in GetComponentsInChildren<UIWidget>())
        {
            // Dragged widgets are raised by 100 in depth so they draw above the board;
            // onSpringToContainer lowers them by 100 again.
            widget.depth += 100;
        }

        BoxCollider[] colliders = GetComponents<BoxCollider>();

        foreach (BoxCollider collider in colliders)
        {
            collider.enabled = false;
        }

        foreach (TouristCell cell in _occupiedCells)
        {
            cell.shape = '_';
        }

        _occupiedCells.Clear();

        if (onShapeDragged != null)
        {
            onShapeDragged(this);
        }

        base.OnDragDropStart();
    }

	/// <summary>
	/// Handle what occurs when the dragging ends.
	/// </summary>
	/// <param name="surface">Surface.</param>
	protected override void OnDragDropRelease(GameObject surface)
	{
        _draggingSelf = false;
        TouristCell cell = surface ? surface.GetComponent<TouristCell>() : null;

        // Only a free cell accepts the drop; otherwise the shape is destroyed or springs back to
        // its source.
        if (cell != null && cell.shape == '_')
        {
            // Do not allow the possibility of cloning going back into play.
            cloneOnDrag = false;

            // Calculate which block the cell will be moving to the cell position
            TouristBlock closestBlock = null;
            float closestDistance = float.MaxValue;

            foreach (TouristBlock block in _blocks)
            {
                if (!block.gameObject.activeSelf) continue;
                
                float blockDistance = Vector3.Distance(block.transform.position, surface.transform.position);

                if (blockDistance < closestDistance)
                {
                    closestBlock = block;
                    closestDistance = blockDistance;
                }
            }

            // Get the block bounds in order to loop the cell around the shape
            Bounds blockBounds = NGUIMath.CalculateRelativeWidgetBounds(closestBlock.transform, transform);

            // Get the shape's center in order to calculate position
            Bounds bounds = NGUIMath.CalculateAbsoluteWidgetBounds(transform);
            Vector3 center = bounds.center + cell.transform.position;
            // The target is the cell position offset by the nearest block's offset, so that block
            // lands exactly on the cell.
            Vector3 position = cell.transform.TransformPoint(blockBounds.center);

            // Remove already attached springs
            SpringPosition spring = GetComponent<SpringPosition>();
            // Any existing spring is removed so two springs do not pull toward different targets.
            Destroy(spring);

            // Spring toward the cell in world space
            SpringPosition cachedSpring = gameObject.AddComponent<SpringPosition>();

            cachedSpring.target = position;
            cachedSpring.strength = 10f;

            cachedSpring.onFinished += onSpringToContainer;
            cachedSpring.worldSpace = true;

            BoxCollider[] colliders = GetComponents<BoxCollider>();

            foreach (BoxCollider collider in colliders)
            {
                collider.enabled = false;
            }
        }
        else if (cloneSource == null)
        {
            // If this was cloned directly from another cell, then this present shape is excess and can be snuffed out.
            NGUITools.Destroy(gameObject);
        }
        else
        {
            // Remove already attached springs
            SpringPosition spring = GetComponent<SpringPosition>();
            Destroy(spring);

            // Create a new one to target the clone source.
            SpringPosition newSpring = gameObject.AddComponent<SpringPosition>();

            newSpring.target = cloneSource.transform.position;
            newSpring.strength = 20f;

            newSpring.onFinished += onSpringBack;
            newSpring.worldSpace = true;

            if (onShapeReturning != null)
            {
                onShapeReturning(this);
            }
        }
    }

	/// <summary>
	/// Presses the shape. Handles press and dragged events
	/// </summary>
	/// <param name="down">True for press, false for released</param>
	protected override void OnPress(bool down)
	{
        base.OnPress(down);

        if (!down)
        {
            if (_draggingSelf)
            {
                // A release that occurs with no drop surface is still handled as a drop, so the
                // shape returns.
                OnDragDropRelease(null);
            }
        }
    }

    // FOR TESTING
    public void reset()
    {
        if (cloneSource != null)
        {
            foreach (TouristCell cell in _occupiedCells)
            {
                cell.shape = '_';
            }
            _occupiedCells.Clear();
            onShapeReturning = null;
            OnDragDropRelease(null);
        }
    }

	/// <summary>
	/// Handle what happens once this shape is finished springing back to the lineup
	/// </summary>
	private void onSpringBack()
	{
        if (onShapeReturned != null)
        {
            onShapeReturned(this);
        }

        if (cloneSource != null) // Only actual clones have clone sources so this should work just fine
        {
            cloneSource.gameObject.SetActive(true);
            NGUITools.Destroy(gameObject);
        }

        TouristShape[] shapes = GameObject.FindObjectsOfType<TouristShape>();

        foreach (TouristShape shape in shapes)
        {
            shape.draggable = true;
        }

        // This runs after the clone has been queued for destruction; Destroy is deferred, so
        // cloneSource can still be read within this same call.
        BoxCollider[] colliders = cloneSource.GetComponents<BoxCollider>();

        foreach (BoxCollider collider in colliders)
        {
            collider.enabled = true;
        }

        cloneSource.GetComponentInParent<UIGrid>().repositionNow = true;
    }

	/// <summary>
	/// Either delete this shape and spring the drag target back, or this shape
	/// has been dropped properly and should finish it's drop logic.
	/// </summary>
    private void onSpringToContainer()
    {
        TouristShape[] shapes = GameObject.FindObjectsOfType<TouristShape>();

        foreach (TouristShape shape in shapes)
        {
            shape.draggable = true;
        }

        BoxCollider[] colliders = GetComponents<BoxCollider>();

        foreach (BoxCollider collider in colliders)
        {
            collider.enabled = true;
        }

        // Occupy/consume cells
        char lastShape = '_';

        // Each visible block claims its nearest cell. If any nearest cell is already taken, the
        // whole claim is dropped.
        foreach (TouristBlock block in _blocks)
        {
            if (!block.gameObject.activeSelf) continue;
            if (block.visible) lastShape = block.shape;

            float closestDistance = float.MaxValue;
            TouristCell closestCell = null;

            foreach (TouristCell cell in _allCells)
            {
                float cellDistance = Vector3.Distance(cell.transform.position, block.transform.position);

                if (cellDistance < closestDistance)
                {
                    closestDistance = cellDistance;
                    closestCell = cell;
                }
            }

            if (closestCell != null && closestCell.shape != '_')
            {
                _occupiedCells.Clear();
                break;
            }

            _occupiedCells.Add(closestCell);
        }

        // Exactly four distinct cells must be claimed. If two blocks share a nearest cell, the set
        // holds fewer and the shape springs back.
        if (_occupiedCells.Count != 4)
        {
            _occupiedCells.Clear();

            SpringPosition spring = GetComponent<SpringPosition>();
            Destroy(spring);

            SpringPosition newSpring = gameObject.AddComponent<SpringPosition>();

            newSpring.target = cloneSource.transform.position;
            newSpring.strength = 20f;

            newSpring.onFinished += onSpringBack;
            newSpring.worldSpace = true;

            if (onShapeReturning != null)
            {
                onShapeReturning(this);
            }

            return;
        }

        foreach (TouristCell cell in _occupiedCells)
        {
            // Every claimed cell is given the letter of the last visible block.
            cell.shape = lastShape;
        }

        foreach (UIWidget widget in GetComponentsInChildren<UIWidget>())
        {
            widget.depth -= 100;
        }

        if (onShapeDropped != null)
        {
            onShapeDropped(this);
        }
    }

    /// <summary>
    /// Drops the shape and the cells it occupies together with the same delay, and returns the time
    /// the shape finishes falling.
    /// </summary>
    public float fallOff(float delay)
    {
        SpringPosition spring = GetComponent<SpringPosition>();
        Destroy(spring);

        BoxCollider[] colliders = GetComponents<BoxCollider>();

        foreach (BoxCollider collider in colliders)
        {
            collider.enabled = false;
        }

        foreach (TouristCell cell in _occupiedCells)
        {
            cell.fallOff(delay);
        }

        _fallOffStart = transform.localPosition;

        _fallOffTween.delay = delay;

        _fallOffTween.from = transform.localPosition;

        _fallOffTween.to = _fallOffTween.from - _defaultFallOff;
        
        _fallOffTween.ResetToBeginning();
        _fallOffTween.tweenFactor = 0f;


        _fallOffTween.PlayForward();

        return delay + _fallOffTween.duration;
    }
	
	#endregion
}
