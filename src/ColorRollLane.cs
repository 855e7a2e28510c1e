using UnityEngine;

/// <summary>
/// A lane transitions the ball from its arched position in the color arm's arch to its 
/// linear position in the lane. It is also the class that controls how the lane squashes
/// vertically and stretches horizontally after the ball has completed its transition.
/// The UISprite representing the lane needs to be on its own level in its hierarchy, and
/// there needs to be a child UISprite, containing a sprite with a straight edge, which
/// remains the size of the "squashed" lane's width while the game is repositioning lanes.
/// </summary>
public class ColorRollLane : MonoBehaviour
{
	/// <summary>
	/// Raised from onTweenFinished with the lane's ball, once the lane tween has ended and the lane
	/// is no longer moving.
	/// </summary>
	public delegate void OnRollFinished(ColorRollBall ball);
	public OnRollFinished onRollFinished;

	public ColorRollBall _ball;

	public TweenTransform _laneTween;

	UISprite _separatorSprite;
	UISprite _laneSprite;
	TweenHeight _laneHeightTween;
	TweenWidth _laneWidthTween;
	TweenPosition _positionTween;

	bool _moving = false;
	public bool moving { get { return _moving; } }

	// The scoreTarget is the point in the lane the ball will be after it has
	// transitioned and the height set.  This is where the score label will go.
	public GameObject scoreTarget;

	/// <summary>
	/// Gets the width of the lane.
	/// </summary>
	/// <value>The width of the lane.</value>
	public int width { get { return _laneSprite.width; } set { _laneWidthTween.from = value; } }
	/// <summary>
	/// Gets the height of the lane.
	/// </summary>
	/// <value>The height of the lane.</value>
	public int height { 
		get { 
			return _laneSprite.height; 
		}
		set { 
			// The score target sits at half the new height, so a height of 200 puts it at y 100,
			// midway up the lane.
			scoreTarget.transform.localPosition = new Vector3( scoreTarget.transform.localPosition.x, (float)value/2 );
			// The tween starts from the current sprite height, so a resize that interrupts an
			// earlier one continues from wherever the sprite stands.
			_laneHeightTween.from = _laneSprite.height;
			_laneHeightTween.to = value;
			_laneHeightTween.ResetToBeginning();
			_laneHeightTween.PlayForward();
		} 
	}
	/// <summary>
	/// Gets or sets the color of the lane.
	/// </summary>
	/// <value>The color.</value>
	public Color color { get { return _laneSprite.color;} set { _laneSprite.color = value; } }
	/// <summary>
	/// Sets the visible state of the lane. When setting to true, the lane will appear to expand from 0 width.
	/// When setting it to false, the lane appears to disappear into the center of the color
	/// arms.
	/// </summary>
	/// <value><c>true</c> if visible; otherwise, <c>false</c>.</value>
	public bool visible {
		set {
			// Only the x of the position tween moves; y is pinned to the current y so showing or
			// hiding never shifts the lane vertically.
			_positionTween.from.y = transform.localPosition.y;
			_positionTween.to.y = transform.localPosition.y;
			if( value )
			{
				// Reverse play runs the width and position tweens back toward their start values,
				// which Awake put at factor 1, so the lane grows out from zero width.
				_positionTween.PlayReverse();
				_laneWidthTween.PlayReverse();
				_separatorSprite.width = _laneSprite.width;
			}
			else
			{
				_positionTween.PlayForward();
				_laneWidthTween.PlayForward();
				_separatorSprite.width = _laneSprite.width;
			}
		}
	}
	
	void Awake () 
	{
		_laneSprite = GetComponent<UISprite>();
		_laneHeightTween = GetComponent<TweenHeight>();
		_laneWidthTween = GetComponent<TweenWidth>();
		_positionTween = GetComponent<TweenPosition>();

		// Factor 1 puts the width and position tweens at their end values, the hidden state, so
		// the first visible = true plays them in reverse.
		_laneWidthTween.tweenFactor = 1.0f;
		_positionTween.tweenFactor = 1.0f;
		// Any child sprite other than the lane's own becomes the separator; with several children
		// the last one found wins.
		foreach( UISprite child in GetComponentsInChildren<UISprite>() )
		{
			if( child != _laneSprite )
			{
				_separatorSprite = child;
			}
		}
		_laneTween.tweenFactor = 0;
		_laneTween.enabled = false;

		_laneWidthTween.tweenFactor = 1.0f;
		_positionTween.tweenFactor = 1.0f;
		// From and to are equal, so the height tween holds the current height until the height
		// setter gives it a target.
		_laneHeightTween.from = _laneSprite.height;
		_laneHeightTween.to = _laneSprite.height;
		_separatorSprite.width = _laneSprite.width;
	}

	public void onTweenFinished()
	{
		_moving = false;
		if (onRollFinished != null) {
			onRollFinished(_ball);
		}
	}

	public void startRoll()
	{
		_laneTween.ResetToBeginning();
		_laneTween.PlayForward();
		// The ball is placed at the lane tween's position at the moment the tween is reset, before
		// any frame has advanced it.
		_ball.transform.localPosition = _laneTween.transform.localPosition;
		_moving = true;
	}

	public void reset()
	{
		_ball.clearWedges();
		// Factor 0 with the tween disabled leaves the lane tween at its start until startRoll
		// plays it again.
		_laneTween.tweenFactor = 0;
		_laneTween.enabled = false;
	}
}
