/*
 * One answer-carrying knight. Reset hides it and makes it selectable. Move slides it in using its
 * tween's original delay, and Retreat slides it back with no delay. Fire locks it, hides its
 * banner and launches the child projectile that reports the hit.
 */
using UnityEngine;

public class OpposingKnight : MonoBehaviour
{
	UILabel		_text;
	UISprite	_sprite;
	public UISprite		_banner;
	TweenPosition		_positionTween;
	TweenAlpha			_alphaTween;
	OpposingProjectile	_projectile;
	bool				_selectable;

	public string				_idleFrame;
	public string				_fireFrame;
	public string				_retreatFrame;

	float				_moveDelay;

	public string text
	{
		get
		{
			return _text.text;
		}
		set
		{
			_text.text = value;
		}
	}

	public bool selectable
	{
		get
		{
			return _selectable;
		}
		set
		{
			_selectable = value;
		}
	}

	public bool visible
	{
		set
		{
			_sprite.alpha = value ? 1 : 0;
		}
	}

	public bool bannerVisible
	{
		set
		{
			if (value)
				_banner.GetComponent<TweenAlpha>().PlayForward ();
			else
				_banner.GetComponent<TweenAlpha>().PlayReverse ();
		}
	}

	public float delay
	{
		set
		{
			_positionTween.delay = value;
		}
	}

	public void Idle()
	{
		_sprite.spriteName = _idleFrame;
	}

	public void Reset()
	{
		selectable = true;
		_sprite.spriteName = _fireFrame;
		this.visible = false;
	}

	public void Retreat()
	{
		_sprite.spriteName = _retreatFrame;
		_banner.GetComponent<TweenAlpha>().PlayReverse ();
		_positionTween.delay = 0;
		_positionTween.PlayReverse ();
	}

	public void Move()
	{
		_positionTween.delay = _moveDelay;
		_sprite.spriteName = _fireFrame;
		_positionTween.PlayForward ();
	}

	public void Fire(OpposingDragonTarget dragon, bool correct, bool last)
	{
		_selectable = false;
		_sprite.spriteName = _idleFrame;
		_banner.GetComponent<TweenAlpha>().PlayReverse ();
		_projectile.Fire (dragon, correct, last);
	}

	void Start ()
	{
		_text = GetComponentInChildren<UILabel>();
		_sprite = GetComponent<UISprite>();
		_projectile = GetComponentInChildren<OpposingProjectile>();

		_banner.GetComponent<TweenAlpha> ().ResetToBeginning ();
		_positionTween = GetComponent<TweenPosition>();
		// Stored because Retreat sets the delay to 0, and Move must restore it.
		_moveDelay = _positionTween.delay;
		
		_alphaTween = GetComponent<TweenAlpha>();
		_positionTween.ResetToBeginning ();
	}
}
