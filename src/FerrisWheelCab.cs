/*
 * Wraps one cab. Its overlay sprite being shown stands for the cab being closed, and wobble swings
 * the cab with its own TweenRotation between the from and to angles captured in Start.
 */
using UnityEngine;

public class FerrisWheelCab : MonoBehaviour
{
	public FerrisWheelKid kid
	{
		get
		{
			return _kid;
		}
	}
	
	public bool closed
	{
		get
		{
			return _overlaySprite.enabled;
		}
		set
		{
			_overlaySprite.enabled = value;
		}
	}
	
	public bool wobble
	{
		get
		{
			return _wobbleTween.enabled;
		}
		set
		{
			// Switching off lets the tween play out once toward zero rather than stopping
			// mid-swing. Switching on restores the captured range and ping-pongs. Setting false
			// while already off does nothing.
			if(_wobbleTween.enabled && !value)
			{
				_wobbleTween.to = Vector3.zero;
				_wobbleTween.style = UITweener.Style.Once;
			}
			else if(value)
			{
				_wobbleTween.from = _wobbleFrom;
				_wobbleTween.to = _wobbleTo;
				_wobbleTween.style = UITweener.Style.PingPong;
				_wobbleTween.PlayForward();
			}
		}
	}
	
	public UISprite _overlaySprite;
	
	private UISprite _sprite;
	private FerrisWheelKid _kid;
	private TweenRotation	_wobbleTween;
	private Vector3			_wobbleFrom;
	private Vector3			_wobbleTo;
	
	// Unity Method Overrides
	
	void Start()
	{
		_kid = GetComponentInChildren<FerrisWheelKid>();
		_sprite = GetComponent<UISprite>();
		
		_wobbleTween = GetComponent<TweenRotation>();
		_wobbleFrom = _wobbleTween.from;
		_wobbleTo = _wobbleTween.to;
	}
}
