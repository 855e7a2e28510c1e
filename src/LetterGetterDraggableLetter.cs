/*
 * Letter tile for NGUI drag and drop that can be dragged or clicked into a drop container. When
 * cloneOnDrag is set, dragging makes a copy that carries the letter while the original tile is
 * emptied. On release the copy springs into an empty container, springs back and returns its
 * letter to the tile it came from, or is destroyed if it has no source. Starting a drag clears
 * draggable on all active tiles, and the spring callbacks set it again. fallOff and show move the
 * tile by the offset taken from the position tween in Start.
 */
using UnityEngine;

public class LetterGetterDraggableLetter : UIDragDropItem
{
	public delegate void
	OnLetterClick(LetterGetterDraggableLetter letter, out LetterGetterDropContainer target);

	public delegate void
	OnLetterDropped(LetterGetterDraggableLetter letter);

	UISprite								_sprite;
	UILabel									_label;
	/// <summary>
	/// These hold the sprite size recorded at the first drag start. They are restored when the tile
	/// leaves a container, because a drop resizes the sprite to the container's widget.
	/// </summary>
	int										_defaultWidth;
	int										_defaultHeight;

	LetterGetterDropContainer				_container;
	TweenColor 								_colorTween;
	TweenColor 								_textColorTween;
	TweenPosition							_fallOffTween;
	/// <summary>
	/// This offset comes from the tween's authored from value in Start. show brings the tile in
	/// from the resting position plus this offset, and fallOff moves it to the current position
	/// minus this offset.
	/// </summary>
	Vector3									_defaultFallOff;
	/// <summary>
	/// This is the resting local position that show returns to. It is set in Start and replaced by
	/// the current position on each fallOff.
	/// </summary>
	Vector3									_fallOffStart;

	public OnLetterDropped					onLetterDropped;
	public OnLetterClick					onLetterClicked;

	// ###########################################################
	// Public Property
	// ###########################################################

	public string
	currentLetter
	{
		get
		{
			return _label.text;
		}
		set
		{
			_label.text = value;
		}
	}

	public bool
	filled
	{
		get
		{
			// This is true only while the sprite is named "letter filled", so any other sprite
			// name reads as not filled.
			return _sprite.spriteName == "letter filled";
		}
		set
		{
			_sprite.spriteName = value ? "letter filled" : "letter outline";
		}
	}

	public Color
	color
	{
		set
		{
			// The tween starts from the sprite's current color, so the change is animated rather
			// than instant.
			_colorTween.from = _sprite.color;
			_colorTween.to = value;
			_colorTween.PlayForward();
		}
	}

	public Color
	textColor
	{
		set
		{
			_textColorTween.from = _label.color;
			_textColorTween.to = value;
			_textColorTween.PlayForward();
		}
	}

	/// <summary>
	/// Only copies have this set, to the tile they were cloned from. A null value marks an original
	/// tile, which Start, release, click, reset and onSpringBack handle differently.
	/// </summary>
	public LetterGetterDraggableLetter
	cloneSource
	{
		get;
		set;
	}

	public bool
	allowInput
	{
		set
		{
			// Turning this off disables the collider, so the tile gets no touches until it is set
			// to true again.
			collider.enabled = value;
		}
	}

	/// <summary>
	/// This is true from OnDragDropStart until release. OnPress uses it to end a drag when the
	/// touch lifts.
	/// </summary>
	private bool 		_draggingSelf;

	private bool		_draggable = true;
	public bool 		draggable
	{
		get { return _draggable; }
		set { _draggable = value; }
	}

	// ###########################################################
	// MonoBehaviour Methods
	// ###########################################################

	new void
	Awake()
	{
		_sprite 	= GetComponentInChildren<UISprite>();
		_label 		= GetComponentInChildren<UILabel>();

		_colorTween = _sprite.GetComponent<TweenColor>();
		_textColorTween = _label.GetComponent<TweenColor>();

		_fallOffTween = GetComponent<TweenPosition>();
	}

	new void
	Start()
	{
		base.Start();

		// Copies skip the fall-off setup. Start is also called directly on new copies, just after
		// cloneSource is set.
		if(cloneSource != null)
		{
			_fallOffTween = null;
		}

		if(_fallOffTween != null)
		{
			_defaultFallOff = _fallOffTween.from;
			// For example, an authored from of (0,200,0) and a resting position of (50,0,0) place
			// the tile at (50,200,0), with the tween aiming back at (50,0,0).
			_fallOffTween.from = transform.localPosition + _defaultFallOff;
			_fallOffTween.to = transform.localPosition;
			transform.localPosition = _fallOffTween.from;
			_fallOffTween.value = _fallOffTween.from;

			_fallOffStart = _fallOffTween.to;
		}
	}

	protected override
	void StartDragging()
	{
		// A tile that is empty, disabled or locked by another drag cannot start a drag.
		if(!draggable) return;
		if(currentLetter == string.Empty) return;
		if(!enabled) return;

		if (restriction != Restriction.None)
		{
			// With Horizontal, a totalDelta of (3,10) is mostly vertical, so no drag starts.
			if (restriction == Restriction.Horizontal)
			{
				Vector2 totalDelta = UICamera.currentTouch.totalDelta;
				if (Mathf.Abs(totalDelta.x) < Mathf.Abs(totalDelta.y))
				{
					return;
				}
			}
			else if (restriction == Restriction.Vertical)
			{
				Vector2 totalDelta2 = UICamera.currentTouch.totalDelta;
				if (Mathf.Abs(totalDelta2.x) > Mathf.Abs(totalDelta2.y))
				{
					return;
				}
			}
		}

		// This locks all active tiles so that only one drag runs at a time.
		var allLetters = GameObject.FindObjectsOfType<LetterGetterDraggableLetter>();
		foreach(var letter in allLetters)
		{
			letter.draggable = false;
		}

		GameObject.FindObjectOfType<LetterGetter>().onLetterDragged();

		if (cloneOnDrag)
		{
			// The copy goes under the tile's grandparent at the same world position.
			GameObject clone = NGUITools.AddChild(transform.parent.parent.gameObject, gameObject);
			clone.transform.position = transform.position;

			UISprite sprite = clone.GetComponentInChildren<UISprite>();
			sprite.UpdateAnchors();

			// The copy takes over the current touch so that later drag events reach it instead of
			// the original.
			if (mTouch != null && mTouch.pressed == gameObject)
			{
				mTouch.current	= clone;
				mTouch.pressed	= clone;
				mTouch.dragged	= clone;
				mTouch.last		= clone;
			}

			LetterGetterDraggableLetter draggableLetter = clone.GetComponent<LetterGetterDraggableLetter>();
			draggableLetter.cloneSource = this;
			draggableLetter.mTouch = mTouch;
			// The copy is marked pressed and dragging. Its Start runs now so that its fall-off
			// tween is dropped before its drag begins.
			draggableLetter.mPressed = true;
			draggableLetter.mDragging = true;
			draggableLetter.Start();
			draggableLetter.OnDragDropStart();

			draggableLetter.onLetterDropped = onLetterDropped;

			// The original is emptied and outlined. onSpringBack refills it if the copy returns.
			currentLetter = string.Empty;
			filled = false;

			if(UICamera.currentTouch == null) UICamera.currentTouch = mTouch;

			UICamera.Notify(gameObject, "OnPress", false);
			UICamera.Notify(gameObject, "OnHover", false);
		}
		else
		{
			mDragging = true;
			OnDragDropStart();
		}
	}

	protected override
	void OnDragDropStart()
	{
		if(currentLetter == string.Empty) return;

		// The size is captured once, while both stored values are still at most 2, which includes
		// their starting value of 0.
		if(_defaultWidth <= 2 && _defaultHeight <= 2)
		{
			_defaultWidth = _sprite.width;
			_defaultHeight = _sprite.height;
		}

		// Dragging out of a container restores the sprite size and empties that container.
		if(_container != null)
		{
			_sprite.width = _defaultWidth;
			_sprite.height = _defaultHeight;

			_container.currentLetter = string.Empty;
		}

		_draggingSelf = true;
		base.OnDragDropStart();

		// A copy freshly taken from a tile is raised by 100 depth so it draws above the other
		// widgets.
		if(_container == null && cloneOnDrag)
		{
			_sprite.depth += 100;
			_label.depth += 100;
		}
	}

	protected override
	void OnDragDropRelease(GameObject surface)
	{
		_draggingSelf = false;

		if(mCollider != null) mCollider.enabled = true;

		allowInput = false;

		var dropContainer = surface ? surface.GetComponent<LetterGetterDropContainer>() : null;

		// A container that already holds a letter is treated like no container.
		if(dropContainer != null && dropContainer.currentLetter == string.Empty)
		{
			_container = dropContainer;
			_container.currentLetter = currentLetter;
			// The container's label stays hidden while the tile springs in, and
			// onSpringToContainer shows it.
			_container.hiddenLetter = true;
			this.transform.parent = dropContainer.transform;
			// With cloneOnDrag off, later drags move this tile out of the container instead of
			// copying it.
			cloneOnDrag = false;

			_sprite.width = dropContainer.GetComponent<UIWidget>().width;
			_sprite.height = dropContainer.GetComponent<UIWidget>().height;

			var spring = SpringPosition.Begin(gameObject, dropContainer.transform.position, 20);
			spring.onFinished += onSpringToContainer;
			spring.worldSpace = true;
		}
		else if(cloneSource == null)
		{
			// An original released on no empty container is destroyed.
			NGUITools.Destroy(gameObject);
		}
		else
		{
			var spring = SpringPosition.Begin(gameObject, cloneSource.transform.position, 20);
			spring.worldSpace = true;
			spring.onFinished += onSpringBack;
		}
	}

	// ###########################################################
	// Event Handling
	// ###########################################################

	void
	OnClick()
	{
		if(!_draggable) return;
		if(currentLetter == string.Empty) return;

		if(cloneSource != null)
		{
			// Clicking a copy empties its container and releases it onto its source tile. Unless
			// that object holds an empty container, the copy springs back.
			_container.currentLetter = string.Empty;

			OnDragDropRelease(cloneSource.gameObject);
		}
		else
		{
			LetterGetterDropContainer target = null;

			// The handler picks the target through the out parameter. A null target leaves the
			// click with no effect.
			if(onLetterClicked != null)
			{
				onLetterClicked(this, out target);
			}

			if(target != null)
			{
				var clone = NGUITools.AddChild(transform.parent.parent.gameObject, gameObject);
				clone.transform.position = transform.position;

				var sprite = clone.GetComponentInChildren<UISprite>();
				sprite.UpdateAnchors();

				var colors = clone.GetComponent<UIButtonColor>();
				if(colors != null)
				{
					colors.defaultColor = GetComponent<UIButtonColor>().defaultColor;
				}

				// The press is moved from the original to the new copy, which is then released
				// straight onto the target.
				UICamera.Notify(UICamera.currentTouch.pressed, "OnPress", false);
				UICamera.currentTouch.pressed = clone;
				UICamera.currentTouch.dragged = clone;

				var draggableLetter = clone.GetComponent<LetterGetterDraggableLetter>();
				draggableLetter.cloneSource = this;
				draggableLetter.Start();
				draggableLetter.OnDragDropStart();
				draggableLetter.onLetterDropped = onLetterDropped;

				filled = false;
				currentLetter = string.Empty;

				draggableLetter.OnDragDropRelease(target.gameObject);
			}
		}
	}

	public void
	reset()
	{
		// Only remove clones, if its the original
		// we just move it back home
		if(cloneSource != null)
		{
			if(_container != null)
			{
				_container.currentLetter = string.Empty;
			}
			OnDragDropRelease(null);
		}
		// Originals are only made draggable again and keep their place.
		draggable = true;
	}

	public new void
	OnPress(bool down)
	{
		base.OnPress(down);

		// When the touch lifts during a drag, the tile is released with no surface, so it springs
		// back or is destroyed.
		if(!down && _draggingSelf)
		{
			OnDragDropRelease(null);
		}
	}

	void
	onSpringToContainer()
	{
		var allLetters = GameObject.FindObjectsOfType<LetterGetterDraggableLetter>();
		foreach(var letter in allLetters)
		{
			letter.draggable = true;
		}

		// This shows the container label that was hidden when the drop began.
		_container.hiddenLetter = false;

		if(onLetterDropped != null) onLetterDropped(this);
	}

	void
	onSpringBack()
	{
		var allLetters = GameObject.FindObjectsOfType<LetterGetterDraggableLetter>();
		foreach(var letter in allLetters)
		{
			letter.draggable = true;
		}

		if(cloneSource != null)
		{
			if(onLetterDropped != null) onLetterDropped(this);

			// The source gets back the letter the copy carried, and then the copy is removed.
			cloneSource.filled = true;
			cloneSource.currentLetter = currentLetter;
			NGUITools.Destroy(gameObject);
		}
	}

	/// <summary>
	/// This needs the fall-off tween, which copies drop in Start. For example, a delay of 0.5 and a
	/// duration of 0.3 return 0.8, when the move ends.
	/// </summary>
	public float fallOff(float delay)
	{
		allowInput = false;

		_fallOffStart = transform.localPosition;

		_fallOffTween.delay = delay;
		_fallOffTween.from = transform.localPosition;
		_fallOffTween.to = _fallOffTween.from - _defaultFallOff;
		_fallOffTween.ResetToBeginning();
		_fallOffTween.PlayForward();

		return delay + _fallOffTween.duration;
	}

	public void show(float delay)
	{
		_fallOffTween.delay = delay;
		_fallOffTween.from = _fallOffStart + _defaultFallOff;
		_fallOffTween.to = _fallOffStart;
		_fallOffTween.ResetToBeginning();
		_fallOffTween.PlayForward();

		// Input comes back as soon as the tween starts, not when it finishes.
		allowInput = true;
	}
}
