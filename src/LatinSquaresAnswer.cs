using UnityEngine;

/// <summary>
/// Latin Squares Answer class.
/// </summary>
public class LatinSquaresAnswer : UIDragDropItem {

	/// <summary>
	/// An answer selected / clicked callback.
	/// </summary>
	public delegate void OnAnswerClick( LatinSquaresAnswer answer, out LatinSquaresAnswer target );

	/// <summary>
	/// An answer drop callback.
	/// </summary>
	public delegate void OnAnswerDropped( LatinSquaresAnswer answer );

	private TweenColor _colorTween;
	private UISprite _sprite;
	private UILabel _text;
	private LatinSquaresCell _container;
	private LatinSquaresCell _lastCell;
	private int _number;

	/// <summary>
	/// Distribution callback of answer drop.
	/// </summary>
	public OnAnswerDropped onAnswerDropped;

	/// <summary>
	/// Distribution callback of answer click.
	/// </summary>
	public OnAnswerClick onAnswerClicked;

	private bool _draggingSelf = false;
	private bool _draggable = true;

	/// <summary>
	/// Gets or sets the displaying number.
	/// </summary>
	/// <value>The answer number.</value>
	public int number {
		get {
			return _number;
		}
		set {
			_number = value;
			_text.text = _number.ToString();
		}
	}

	/// <summary>
	/// Gets or sets the background color.
	/// </summary>
	/// <value>The new color.</value>
	public Color color {
		get {
			return _sprite.color;
		}
		set {
			_colorTween.from = _sprite.color;
			_colorTween.to = value;
			_colorTween.ResetToBeginning();
			_colorTween.PlayForward();
		}
	}

	/// <summary>
	/// Gets or sets a value indicating whether this <see cref="LatinSquaresAnswer"/> is draggable.
	/// </summary>
	/// <value><c>true</c> if draggable; otherwise, <c>false</c>.</value>
	public bool draggable {
		get {
			return _draggable;
		}
		set {
			_draggable = value;
		}
	}

	private void Start()
	{
		_sprite = GetComponentInChildren<UISprite>();
		_text = GetComponentInChildren<UILabel>();
		_colorTween = _sprite.GetComponent<TweenColor>();

		// Base class logic
		base.Start();
		
		// Turn on cloning
		cloneOnDrag = true;
	}

	/// <summary>
	/// Gets or sets the origin object of cloning.
	/// </summary>
	/// <value>The orign.</value>
	public LatinSquaresAnswer cloneSource {
		get;
		set;
	}

	// OVERRIDE: NGUI restriction
	protected override void StartDragging()
	{
		// The LatinSquares controller hears about every drag attempt, even one rejected just below
		// for being undraggable, disabled or off-axis.
		FindObjectOfType<LatinSquares>().onDragStart();

		// Can't drag if not allowed
		if (!draggable )
			return;

		if ( !enabled )
			return;
		
		if (restriction != Restriction.None)
		{
			if (restriction == Restriction.Horizontal)
			{
				Vector2 totalDelta = UICamera.currentTouch.totalDelta;
				
				if (Mathf.Abs(totalDelta.x) < Mathf.Abs(totalDelta.y))
					return;
			}
			else if (restriction == Restriction.Vertical)
			{
				Vector2 totalDelta = UICamera.currentTouch.totalDelta;
				
				if (Mathf.Abs(totalDelta.x) > Mathf.Abs(totalDelta.y))
					return;
			}
		}
		
		// Call on all users before cloning, so they don't
		// send the same events to multiple objects
		LatinSquaresAnswer[] answers = FindObjectsOfType<LatinSquaresAnswer>() as LatinSquaresAnswer[];
		foreach( LatinSquaresAnswer answer in answers )
		{
			answer.draggable = false;
		}
		
		if (cloneOnDrag)
		{
			// The source stops acting as pressed so the remaining press and drag events of this
			// touch go to the clone instead.
			mPressed = false;
			
			// Instantiate the cloned object
			GameObject clone = NGUITools.AddChild(transform.parent.gameObject, gameObject);
			clone.transform.localPosition = transform.localPosition;
			clone.transform.localRotation = transform.localRotation;
			clone.transform.localScale    = transform.localScale;
			// The clone is built under this answer's parent so it takes the same local transform,
			// then is moved up one level so it can leave the answer tray while being dragged.
			clone.transform.parent = transform.parent.parent;
			UISprite cloneSprite = clone.GetComponentInChildren<UISprite>();
			cloneSprite.UpdateAnchors();

			//Select current widget
			if (mTouch != null && mTouch.pressed == gameObject)
			{
				// Pointing the touch at the clone makes NGUI send the later drag, move and release
				// events to the clone rather than to this object.
				mTouch.current = clone;
				mTouch.pressed = clone;
				mTouch.dragged = clone;
				mTouch.last    = clone;
			}
			
			// Re-target the drag and scroll view events
			LatinSquaresAnswer drag = clone.GetComponent<LatinSquaresAnswer>();
			drag.cloneSource = this;
			drag.mTouch = mTouch;
			drag.mPressed = true;
			drag.mDragging = true;
			
			// Set number
			drag.Start();
			drag.number = _number;
			
			// Call drag started
			drag.OnDragDropStart();
			
			if (UICamera.currentTouch == null)
				UICamera.currentTouch = mTouch;
			
			// Setup parent object, parenting this object to target object
			UICamera.Notify(gameObject, "OnPress",	 false);
			UICamera.Notify(gameObject, "OnHover",   false);
		}
		else
		{
			mDragging = true;
			OnDragDropStart();
		}
	}

	/// <summary>
	/// Let the drag start successfully.
	/// </summary>
	protected override void OnDragDropStart()
	{
		_draggingSelf = true;

		// Bring it to front
		_sprite.depth += 100;
		_text.depth += 101;

		base.OnDragDropStart();
	}

	/// <summary>
	/// Track on draggging move.
	/// Find out the hovering LatinSquareCell.
	/// </summary>
	/// <param name="delta">Delta.</param>
	protected override void OnDragDropMove(Vector2 delta)
	{
		// Current logic
		base.OnDragDropMove(delta);

		// Find out the LatinSquareCell hovering
		LatinSquaresCell target = UICamera.currentTouch.current && UICamera.currentTouch.current.GetComponent<LatinSquaresCell>() ? UICamera.currentTouch.current.GetComponent<LatinSquaresCell>() : null;
		if (target != null)
		{
			// Only one cell is lit at a time: the cell lit last is dimmed when the pointer moves
			// to a different cell.
			if ( _lastCell != null && _lastCell != target )
			{
				_lastCell.bright = false;
			}
			target.bright = true;
			_lastCell = target;
		} else if ( _lastCell != null ) {
			_lastCell.bright = false;
			_lastCell = null;
		}
	}

	/// <summary>
	/// Releases the dragging when dropped.
	/// Reset iteself to origin position by using a spring motion.
	/// 
	/// Notice: If clone, the origin source node needs to be responsible to destroy clone node.
	/// So spring the clone node to source node, then let the source node call OnSpringCallback to destory the clone node.
	/// Release the dragging by increase the settle up.
	/// If the clone node is not currently hovering on any LatinSquaresCell, the return to origin position.
	/// If the clone node is currently hovering on the LatinSquaresCell, the attach its poistion and number to the target LatinSquaresCell.
	/// </summary>
	/// <param name="surface">Surface.</param>
	protected override void OnDragDropRelease( GameObject surface )
	{	
		_draggingSelf = false;

		if (mCollider != null) mCollider.enabled = true;
		// The dropped answer stops taking input while it springs, so it cannot be grabbed again
		// mid-motion.
		collider.enabled = false;
		
		// Find out the LatinSquareCell hovering
		LatinSquaresCell target = surface ? surface.GetComponent<LatinSquaresCell>() : null;
		if ( target != null )
		{
			FindObjectOfType<LatinSquares>().onDrop();
		
			_container = target;
			target.bright = false;
			// The cell takes the number now; the answer object itself is destroyed once the spring
			// settles.
			target.number = _number;
			transform.parent = target.transform;

			// Stop cloning
			cloneOnDrag = false;

			// Shrink a little
			GetComponent<TweenScale>().PlayForward();

			// Settle onto LatinSquareCell
			SpringPosition spring = SpringPosition.Begin( gameObject, target.transform.position, 10f );
			spring.onFinished += onSpringToContainer;
			spring.worldSpace = true;
		}
		else
		{
			// An answer with no cloneSource has nowhere to return to, so it is removed at once; it
			// then never unlocks the other answers.
			if ( cloneSource == null )
			{
				// No clone source, just destory this one
				NGUITools.Destroy( gameObject );
			}
			else
			{
				// Return to origin position
				SpringPosition spring = SpringPosition.Begin( gameObject, cloneSource.transform.position, 20f );
				spring.worldSpace = true;
				
				// Clone source will destroy clone node
				spring.onFinished += onSpringBack;
			}
		}
	}

	// OVERRIDE: NGUI UIDragDropItem
	protected override void OnPress( bool down )
	{
		// Base class logic
		base.OnPress( down );

		// Code is running on clone node, which means clone is dragged
		// release dragging while pressed up.
		if ( !down && _draggingSelf )
		{
			OnDragDropRelease( null);
		}
	}

	/// <summary>
	/// Clone source's spring back callback.
	/// Let all other LatinSquareAnswer to be able to drag again.
	/// Distribute onAnswerDropped callback.
	/// </summary>
	private void onSpringBack()
	{
		foreach( LatinSquaresAnswer answer in FindObjectsOfType( typeof(LatinSquaresAnswer) ) )
		{
			answer.draggable = true;
		}
		// The drop counts as failed; _container stays null unless this answer was placed on a cell
		// earlier.
		FindObjectOfType<LatinSquares>().onDropped( false, _container );

		// To extract this answer from form
		if ( cloneSource != null )
		{
			if ( onAnswerDropped != null )
			{
				onAnswerDropped( this );
			}

			// Destroy clone
			NGUITools.Destroy( gameObject );
		}
	}

	/// <summary>
	/// On spring to LatinSquareCell successfully.
	/// Let all other LatinSquareAnswer to be able to drag again.
	/// Distribute onAnswerDropped callback.
	/// </summary>
	private void onSpringToContainer()
	{
		foreach (LatinSquaresAnswer answer in FindObjectsOfType(typeof(LatinSquaresAnswer)) )
		{
			answer.draggable = true;
		}
		FindObjectOfType<LatinSquares>().onDropped( true, _container );

		if ( onAnswerDropped != null )
		{
			onAnswerDropped( this );
		}
		// The cell already shows the number, so the dragged copy is no longer needed.
		NGUITools.Destroy(gameObject);
	}

}
