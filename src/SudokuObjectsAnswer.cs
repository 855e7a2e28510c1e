/*
 * Provides a draggable answer token built on NGUI's UIDragDropItem. When a drag begins, the
 * original usually stays put and spawns a clone that takes over the touch and follows the pointer.
 * On release over a SudokuObjectsCell, the clone writes its number into the cell and is reported
 * and destroyed at once. Otherwise it springs back to its cloneSource and is destroyed when the
 * spring finishes. Every answer is made non-draggable when a drag starts, and both completion
 * handlers turn dragging back on, call SudokuObjects.onDropped and raise onAnswerDropped.
 */
using UnityEngine;

public class SudokuObjectsAnswer : UIDragDropItem
{

	/// <summary>
	/// Lives on the child sprite and is looked up in Start; the color setter animates through it
	/// instead of assigning the color directly.
	/// </summary>
	private TweenColor _colorTween;
	private UISprite _sprite;
	private SudokuObjectsCell _container;
	private SudokuObjectsCell _lastCell;
	private int _number;

	public delegate void OnAnswerDropped(SudokuObjectsAnswer answer);
	public OnAnswerDropped onAnswerDropped;
	public delegate void OnAnswerClick(SudokuObjectsAnswer answer, out SudokuObjectsAnswer target);
	public OnAnswerClick onAnswerClicked;

	/// <summary>
	/// Set in OnDragDropStart and cleared on release; OnPress uses it to finish a drag when the
	/// button comes up away from any drop target.
	/// </summary>
	private bool _draggingSelf;
	private bool _draggable = true;

	public int number
	{
		get { return _number; }
		set { _number = value; }
	}

	// ball color
	public Color color
	{
		get { return _sprite.color; }
		set
		{
			_colorTween.from = _sprite.color;
			_colorTween.to = value;
			_colorTween.ResetToBeginning();
			_colorTween.PlayForward();
		}
	}

	public bool draggable
	{
		get { return _draggable; }
		set { _draggable = value; }
	}

	void Start()
	{
		// NGUI runs after awake since it dynamically creates the visual goodness

		_sprite = GetComponentInChildren<UISprite>();
		_colorTween = _sprite.GetComponent<TweenColor>();
		base.Start();
		// Assigned after base.Start, so this value wins over anything the base class sets up.
		cloneOnDrag = true;
	}

	// dragged clones
	public SudokuObjectsAnswer cloneSource { get; set; }

	protected override void StartDragging()
	{
		// The board is told a drag began before any of the checks below, so it hears about drags
		// that end up rejected.
		var sudoku = FindObjectOfType<SudokuObjects>();
		sudoku.onDragStart();

		if (enabled == false)
		{
			return;
		}
		
		// The total touch delta decides the direction: a Horizontal item with delta (3, 10)
		// returns without dragging because 3 < 10.
		if (restriction != Restriction.None)
		{
			if (restriction == Restriction.Horizontal)
			{
				Vector2 delta = UICamera.currentTouch.totalDelta;

				if (Mathf.Abs(delta.x) < Mathf.Abs(delta.y))
				{
					return;
				}
			}
			else if (restriction == Restriction.Vertical)
			{
				Vector2 delta = UICamera.currentTouch.totalDelta;

				if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y))
				{
					return;
				}
			}
		}

		if (!_draggable) return;

		// Locks every answer, this one included, so a second drag cannot start; onSpringBack and
		// onSpringToContainer unlock them.
		var answers = FindObjectsOfType<SudokuObjectsAnswer>();
		foreach (var a in answers)
		{
			a.draggable = false;
		}

		if (cloneOnDrag)
		{
			// The original stops treating this press as its own; the clone below becomes the
			// pressed and dragging object.
			mPressed = false;
			GameObject go = NGUITools.AddChild(transform.parent.gameObject, gameObject);
			go.transform.localPosition = transform.localPosition;
			go.transform.localRotation = transform.localRotation;
			go.transform.localScale = transform.localScale;
			// The clone is made under the same parent so it copies the local transform, then moved
			// up one level out of that container.
			go.transform.parent = transform.parent.parent;

			var clonedSprite = go.GetComponentInChildren<UISprite>();
			clonedSprite.UpdateAnchors();

			// The touch is pointed at the clone only when this object held it, so later drag
			// events go to the clone.
			if (mTouch != null && mTouch.pressed == gameObject)
			{
				mTouch.current = go;
				mTouch.pressed = go;
				mTouch.dragged = go;
				mTouch.last = go;
			}

			var sudokuObjectsAnswer = go.GetComponent<SudokuObjectsAnswer>();
			sudokuObjectsAnswer.cloneSource = this;
			sudokuObjectsAnswer.mTouch = mTouch;
			sudokuObjectsAnswer.mPressed = true;
			sudokuObjectsAnswer.mDragging = true;
			// Start is called by hand because OnDragDropStart reads _sprite, which Unity has not
			// cached yet on a just-created object.
			sudokuObjectsAnswer.Start();
			sudokuObjectsAnswer.number = _number;
			sudokuObjectsAnswer.OnDragDropStart();

			if (UICamera.currentTouch == null)
			{
				UICamera.currentTouch = mTouch;
			}

			// Notify the widget that the mouse is no longer over it. This will make it so it can be dragged out.
			UICamera.Notify(gameObject, "OnPress", false);
			UICamera.Notify(gameObject, "OnHover", false);
		}
		else
		{
			mDragging = true;
			OnDragDropStart();
		}
	}

	protected override void OnDragDropStart()
	{
		_draggingSelf = true;

		// Removes only a sprite on the root object; the child sprite stays and is raised 100 depth
		// units to draw above the board.
		var uiSprite = gameObject.GetComponent<UISprite>();
		if (uiSprite != null)
		{
			Destroy(uiSprite);
		}

		_sprite.depth += 100;

		base.OnDragDropStart();
	}


	protected override void OnDragDropMove(Vector2 delta)
	{
		base.OnDragDropMove(delta);

		var obj = UICamera.currentTouch.current
			? UICamera.currentTouch.current.GetComponent<SudokuObjectsCell>()
			: null;
	}

	protected override void OnDragDropRelease(GameObject surface)
	{
		_draggingSelf = false;

		if (mCollider != null)
		{
			mCollider.enabled = true;
		}
		// This object stops receiving input after it is released.
		collider.enabled = false;

		var cell = surface
			? surface.GetComponent<SudokuObjectsCell>()
			: null;

		if (cell != null)
		{
			var sudoku = FindObjectOfType<SudokuObjects>();
			sudoku.onDrop();

			_container = cell;

			// does the cell need to display this number?
			if (cell.number != _number)
			{
				cell.number = _number;

				// receiving cell needs to be the new parent
				transform.parent = cell.transform;

				// the next time we clone this item, the clone itself will not clone
				cloneOnDrag = false;
			}

			// Called directly rather than when a spring finishes, so the object is destroyed
			// straight away after a drop on a cell.
			onSpringToContainer();
		}
		else
		{
			// An object with no source is destroyed at once, without going through either
			// completion handler.
			if (cloneSource == null)
			{
				NGUITools.Destroy(gameObject);
			}
			else
			{
				// did not drop on a valid surface - return to previous position
				var sp = SpringPosition.Begin(gameObject, cloneSource.transform.position, 20);
				sp.worldSpace = true;
				sp.onFinished += onSpringBack;
			}
		}
	}

	protected override void OnPress(bool down)
	{
		base.OnPress(down);

		if (!down)
		{
			// the user didn't release while still over the drop target
			// let the drag and drop system handle this permissive release.
			if (_draggingSelf)
			{
				// Passing null sends the release down the no-cell branch, which springs the clone
				// back.
				OnDragDropRelease(null);
			}
		}
	}

	#region Events

	void onSpringBack()
	{
		var answers = FindObjectsOfType<SudokuObjectsAnswer>();
		foreach (var a in answers)
		{
			a.draggable = true;
		}

		var sudoku = FindObjectOfType<SudokuObjects>();
		// False means no cell took the answer; _container is null or still holds the cell from an
		// earlier drop.
		sudoku.onDropped(false, _container);

		// Only clones report themselves and are destroyed; an original that sprang back stays.
		if (cloneSource != null)
		{
			if (onAnswerDropped != null)
			{
				onAnswerDropped(this);
			}
			NGUITools.Destroy(gameObject);

		}
	}

	void onSpringToContainer()
	{
		var answers = FindObjectsOfType<SudokuObjectsAnswer>();
		foreach (var a in answers)
		{
			a.draggable = true;
		}

		var sudoku = FindObjectOfType<SudokuObjects>();
		sudoku.onDropped(true, _container);

		if (onAnswerDropped != null)
		{
			onAnswerDropped(this);
		}
		NGUITools.Destroy(gameObject);
	}
	#endregion
}
