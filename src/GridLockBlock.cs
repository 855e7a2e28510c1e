/*
 * A grid block the player drags along one axis, two or three cells long. Drag start removes any
 * SpringPosition and asks onBlockDragged whether the block may move. While dragging, the off-axis
 * part of each delta is zeroed and passed to onBlockMoved. On release, HoveredSpaces finds the
 * cells under the block, which sets a target that lines the block up with the cell it was moving
 * toward. Update then slides the block to that target, snaps it into place, re-enables the
 * collider and calls onBlockFinished. Grid must be assigned before a release, because
 * HoveredSpaces reads Grid.Grid.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// A cell centre in which x is matched against a block's local y and y against its local x, as
/// HoveredSpaces compares them.
/// </summary>
public class GridSpace
{
  public float x;
  public float y;

  public GridSpace(float x, float y)
  {
    this.x = x;
    this.y = y;
  }
}

public class GridLockBlock : UIDragDropItem
{
  /// <summary>
  /// Receives the delta by ref, so a handler can change it before it is recorded.
  /// </summary>
  public delegate bool OnBlockMoved(GridLockBlock block, ref Vector2 delta);
  /// <summary>
  /// Returning false keeps the drag from starting.
  /// </summary>
  public delegate bool OnBlockDragging(GridLockBlock block);
  public delegate void OnBlockFinished(GridLockBlock block);

  public OnBlockMoved onBlockMoved;
  public OnBlockDragging onBlockDragged;
  public OnBlockFinished onBlockFinished;

  public string _spriteFormat;
  UISprite _sprite;
  Vector3 _dragStartPos;
  Vector3 _dragLastDelta;
  int _cells;
  int _cellSize;

  public GridLock Grid { get; set; }

  public Color color
  {
    get {
      return _sprite.color;
    }
    set {
      _sprite.color = value;
    }
  }

  public int cells
  {
    get {
      return _cells;
    }

    set {
      // Only 2 and 3 are accepted; any other value is ignored. Start must already have cached the
      // sprite and cell size: with a cell size of 100, setting 3 gives width 300 and a sprite name
      // formatted with 3.
      if(_cells != value) {
        if(value == 2 || value == 3) {
          _cells = value;
          _sprite.spriteName = string.Format(_spriteFormat, value);
          _sprite.width = _cellSize * value;
        }
      }
    }
  }

  public bool rotated
  {
    get {
      return restriction == Restriction.Vertical;
    }
    set {
      // Restriction is set first because the next line reads it back through the getter to choose
      // the rotation.
      restriction = value ? Restriction.Vertical : Restriction.Horizontal;
      transform.localRotation = rotated ? Quaternion.Euler(0, 0, 90) : Quaternion.identity;
    }
  }

  Vector3 _targetPos;
  bool _snapToPosition = false;
  float _snapSpeed = 0;

  void Start()
  {
    base.Start();

    _sprite = GetComponent<UISprite>();
    // The cell size is the sprite height and the cell count is the whole-number ratio, so a 300 by
    // 100 sprite gives 3 cells. Any restriction other than Horizontal is forced to Vertical.
    _cellSize = _sprite.height;
    _cells = _sprite.width / _cellSize;

    if(restriction == Restriction.Horizontal) {
      // Nothing for now
    } else {
      restriction = Restriction.Vertical;
    }

    _snapSpeed = 1f;
  }

  bool _draggingSelf = false;

  protected override void OnDragDropStart()
  {
    {
      // Destroy any existing spring positions, mainly for a smooth return to position after
      // a drag where the mover moves to a position in an uncertain amount of time.
      var spring = GetComponent<SpringPosition>();
      if(spring) {
        Destroy(spring);
      }
      // Starting _targetPos at the current position gives Update a defined target even when
      // release computes none.
      _targetPos = transform.localPosition;
    }

    _dragStartPos = transform.localPosition;
    _snapToPosition = false;
    _draggingSelf = true;

    // _draggingSelf is already set, so when the handler refuses, OnPress still runs the release
    // logic even though the base drag never started.
    if(onBlockDragged != null && !onBlockDragged(this)) {
      // This block cannot be moved by the player.
      return;
    }

    _dragStartPos = transform.localPosition;
    mDragging = true;
    base.OnDragDropStart();
  }

  protected override void OnDragDropMove(Vector2 delta)
  {
    // Restrict movement to the block's restriction
    if(restriction == Restriction.Horizontal) {
      delta.y = 0;
    }
    if(restriction == Restriction.Vertical) {
      delta.x = 0;
    }

    // The base OnDragDropMove is not called here. The method only records the delta, after
    // onBlockMoved may have changed it through ref, and release reads the sign of that delta as
    // the travel direction.
    if(onBlockMoved == null || onBlockMoved(this, ref delta)) {
      _dragLastDelta = delta;
    } else {
      // for now, nothing happens on failure
      _dragLastDelta = delta;
    }
  }

  protected override void OnDragDropRelease(GameObject surface)
  {
    _snapToPosition = true;
    _draggingSelf = false;

    if(restriction == Restriction.Horizontal) {
      // Are we even moving?
      if(transform.localPosition.x == _dragStartPos.x) {
        // Returns before any target is computed, leaving _targetPos as it was set at drag start.
        return;
      }

      // 1 if we're moving right, -1 if we're moving left
      var direction = Mathf.Sign(_dragLastDelta.x) >= 0 ? 1 : -1;
      // Find out which grid space we've traveled over

      var hoveredSpaces = HoveredSpaces();
      // Mathf.Sign returns 1 for zero, so a zero last delta counts as moving right. Moving right
      // takes the furthest hovered space and moving left the nearest. If no space is hovered, Last
      // and First throw.
      var travelSpace = (direction > 0) ? hoveredSpaces.Last() : hoveredSpaces.First();

      var vertHalf = (_cells % 2 == 0) ? _cellSize/2f : _cellSize;
      // This sets the block centre so that travelSpace becomes its leading cell. For example, with
      // 3 cells of size 100 moving right and travelSpace.y at 250, vertHalf is 100 and the centre
      // is 150, so the block spans 0 to 300.
      var ourEdge = (direction > 0) ? travelSpace.y - vertHalf : travelSpace.y + vertHalf;
      // The speed keeps its size but takes the travel sign, which Update uses to pick its
      // overshoot test.
      _snapSpeed = Mathf.Sign(direction) * Mathf.Abs(_snapSpeed);
      _targetPos = new Vector2(ourEdge, transform.localPosition.y);
    } else if(restriction == Restriction.Vertical) {
      // Are we even moving?
      if(transform.localPosition.y == _dragStartPos.y) {
        return;
      }

      // +1 if we're moving up, -1 if we're moving down
      var direction = Mathf.Sign(_dragLastDelta.y) > 0 ? 1 : -1;
      // Find out which grid space we've traveled over

      var hoveredSpaces = HoveredSpaces(); 
      // The same choice as the horizontal branch, made along y.
      var travelSpace = (direction > 0) ? hoveredSpaces.Last() : hoveredSpaces.First();

      var vertHalf = (_cells % 2 == 0) ? _cellSize/2f : _cellSize;
      var ourEdge = (direction > 0) ? travelSpace.x - vertHalf : travelSpace.x + vertHalf;
      _snapSpeed = Mathf.Sign(direction) * Mathf.Abs(_snapSpeed);
      _targetPos = new Vector2(transform.localPosition.x, ourEdge);
    }

    // The release position becomes the start position for the next drag.
    _dragStartPos = transform.localPosition;
  }

  public void OnPress(bool down)
  {
    base.OnPress(down);
    // Ending a press while _draggingSelf is set runs the release logic. This also covers presses
    // whose drag was refused and never started the base drag.
    if(!down && _draggingSelf) {
      OnDragDropRelease(null);
    }
  }

  public override string ToString() {
    return name + "(" + this.restriction + ", " + this.cells + ")";
  }

  /// <summary>
  /// Flattens Grid.Grid and keeps the spaces on the block's line, matched by exact float equality.
  /// It then keeps the spaces whose cell span overlaps the block's span and sorts them ascending
  /// along the block's axis.
  /// </summary>
  GridSpace[] HoveredSpaces()
  {
    var allSpaces = new List<GridSpace>();
    GridSpace gridSpace;
    var spaceArray = Grid.Grid;
    int l = spaceArray.GetLength(0);
    int k = spaceArray.GetLength(1);
    for(var i = 0; i < l; i++) {
      for(var j = 0; j < k; j++) {
        gridSpace = spaceArray[i, j];
        allSpaces.Add(gridSpace);
      }
    }

    // For example, 2 cells of size 100 at position 100 give a half width of 100, so the block
    // covers 0.005 to 199.995 after eps. A space at 250 starts at 200 and is left out.
    float halfWidth = (_cells * _cellSize) / 2f;

    float pos = restriction == Restriction.Horizontal ? transform.localPosition.x : transform.localPosition.y;

    GridSpace[] hovered = allSpaces.Where(space => restriction == Restriction.Horizontal ? space.x == transform.localPosition.y : space.y == transform.localPosition.x)
      .Where(delegate(GridSpace space){
        float p = restriction == Restriction.Horizontal ? space.y : space.x;
        // Shrinking the block span by eps means a space that only touches the block's edge is not
        // counted.
        const float eps = .005f;
        float leftEdge = pos - halfWidth + eps;
        float rightEdge = pos + halfWidth - eps;
        float blockLeftEdge = p - _cellSize / 2f;
        float blockRightEdge = p + _cellSize / 2f;
        
        // Our rightmost part is still left of the spot's leftmost
        if(blockRightEdge <= leftEdge) {
          return false;
        } 
        // Our leftmost side is already right of the spot's rightmost
        if(blockLeftEdge >= rightEdge) {
          return false;
        }
        // Otherwise, intersection occurs
        return true;
      })
      .OrderBy(space => restriction == Restriction.Horizontal ? space.y : space.x).ToArray();

    return hovered;
  }

  void Update()
  {
    if(_snapToPosition) {
      // Translate works in the block's own space, so for a block turned 90 degrees by rotated,
      // local x runs along the parent's y axis.
      var speed = new Vector2(_snapSpeed * Time.deltaTime, 0);
      transform.Translate(speed);

      // Snap if we've gone past the line
      if(restriction == Restriction.Horizontal) {
        // Stops once the block reaches or passes the target in the direction of _snapSpeed.
        if(_snapSpeed > 0) {
          if(transform.localPosition.x >= _targetPos.x) {
            _snapToPosition = false;
          }
        } else {
          if(transform.localPosition.x <= _targetPos.x) {
            _snapToPosition = false;
          }
        }
      } else {
        if(_snapSpeed > 0) {
          if(transform.localPosition.y >= _targetPos.y) {
            _snapToPosition = false;
          }
        } else {
          if(transform.localPosition.y <= _targetPos.y) {
            _snapToPosition = false;
          }
        }
      }

      if(_snapToPosition == false) {
        // Sets the position exactly on the target to remove any overshoot, then re-enables the
        // collider and reports through onBlockFinished.
        transform.localPosition = _targetPos;
        collider.enabled = true;
        if(onBlockFinished != null) {
          onBlockFinished(this);
        }
      }
    }
  }
}
