/*
 * A clickable grid cell showing an integer. Its state setter swaps button sprites and depths and
 * drives its tweens. Normal restores defaults and rebuilds the fall tween, Appearing plays the
 * fall-in, Disappearing continues the fall off screen, and Correct highlights the cell and plays
 * its answer tween. Start captures the defaults and places the cell at its offscreen start.
 */
using UnityEngine;

public class CosmicCountNumber : MonoBehaviour 
{
	UIButton _button;
	UILabel _text;

	int _value;

	string _defaultNormalSprite;
	string _defaultHoverSprite;
	string _defaultPressSprite;
	public string _correctSprite;
	public string _incorrectSprite;
	TweenPosition _fallOffTween;
	TweenTransform _correctAnswerTween;
	TweenAlpha _alphaTween;
	TweenScale _bounceTween;

	/// <summary>
	/// The TweenPosition's authored from value, used as an offset relative to the cell's resting
	/// position.
	/// </summary>
	Vector3 _defaultFallOff;
	int _defaultDepth;

	public int _correctBounceDepth;

	public int value 
	{
		get{ return _value; }
		set{
			_value = value;
			_text.text = value.ToString("N0");
		}
	}

	public enum State
	{
		Normal,
		Appearing,
		Disappearing,
		Correct,
		Incorrect
	}
	State _state;

	public State state 
	{
		get
		{
			return _state;
		}
		set
		{
			_state = value;
			if( _state == State.Normal )
			{
				// Before Start has run the state is stored but nothing visual changes.
				if( _button == null ) return;
				_button.normalSprite = _defaultNormalSprite;
				_button.hoverSprite = _defaultHoverSprite;
				_button.pressedSprite = _defaultPressSprite;
				_button.GetComponent<UISprite>().depth = _defaultDepth;
				_text.depth = _defaultDepth + 1;

				// The cell rests at its current position, with Appearing sliding it in from
				// position + offset; an offset of (0, 400) enters from 400 above.
				_fallOffTween.from = transform.localPosition + _defaultFallOff;
				_fallOffTween.to = transform.localPosition;
				_fallOffTween.value = _fallOffTween.from;

				_correctAnswerTween.ResetToBeginning();
				_bounceTween.ResetToBeginning();
				_alphaTween.ResetToBeginning();
				_fallOffTween.ResetToBeginning();
			}
			else if( _state == State.Appearing )
			{
				_fallOffTween.ResetToBeginning();
				_fallOffTween.PlayForward();
			}
			else if( _state == State.Disappearing )
			{
				// It falls on by the same offset from where it stands, so (0, 400) ends 400 below.
				_fallOffTween.from = transform.localPosition;
				_fallOffTween.to = _fallOffTween.from - _defaultFallOff;
				_fallOffTween.ResetToBeginning();
				_fallOffTween.PlayForward();
			}
			else if( _state == State.Correct )
			{
				_button.normalSprite = _correctSprite;
				_button.hoverSprite = _correctSprite;
				_button.pressedSprite = _correctSprite;
				// Raising the depth draws the correct cell above its neighbours during its
				// animation, with the label one level above its sprite.
				_button.GetComponent<UISprite>().depth = _defaultDepth + _correctBounceDepth;
				_text.depth = _defaultDepth + _correctBounceDepth + 1;
				_correctAnswerTween.PlayForward();
			}
			else if( _state == State.Incorrect )
			{
				_button.normalSprite = _incorrectSprite;
				_button.hoverSprite = _incorrectSprite;
				_button.pressedSprite = _incorrectSprite;
			}
		}
	}

	// Use this for initialization
	void Start () 
	{
		_text = GetComponentInChildren<UILabel>();
		_button = GetComponent<UIButton>();
		_defaultDepth = _button.GetComponent<UISprite>().depth;
		_defaultNormalSprite = _button.normalSprite;
		_defaultHoverSprite = _button.hoverSprite;
		_defaultPressSprite = _button.pressedSprite;
		foreach( TweenTransform tween in GetComponents<TweenTransform>() )
		{
			// The TweenTransform in group 0 is the correct-answer tween; if several match, the
			// last one wins.
			if( tween.tweenGroup == 0 ) { 
				_correctAnswerTween = tween;
			}
		}
		
		_bounceTween = GetComponent<TweenScale>();
		_alphaTween = GetComponent<TweenAlpha>();
		_fallOffTween = GetComponent<TweenPosition>();

		if( _fallOffTween != null )
		{
			// Capturing the offset before overwriting from keeps the later rebuilds in Normal
			// relative to the resting position.
			_defaultFallOff = _fallOffTween.from;
			_fallOffTween.from = transform.localPosition + _defaultFallOff;
			_fallOffTween.to = transform.localPosition;
			transform.localPosition = _fallOffTween.from; //The grid would set it by himself, but it's hard to tell, if the grid was already positioned
			_fallOffTween.value = _fallOffTween.from;
		}
	}
}
