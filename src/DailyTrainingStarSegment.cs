/*
 * One star segment. It swaps its sprite between the empty and filled names, shows a lock child
 * through its alpha, and drives the slot and bounce tweens found in Awake. Awake must run before
 * any property is used, because filled and color read the sprite it caches.
 */
using UnityEngine;

public class DailyTrainingStarSegment : MonoBehaviour
{
	public string _emptySprite;
	public string _filledSprite;

	private UISprite _sprite;
	private UISprite _lockSprite;
	private UISprite _fillSprite;

	private UITweener _slotTween;
	private TweenScale _bounceTween;
	private TweenScale _expandTween;

	public bool locked
	{
		get
		{
			// Locked state is kept only in the lock sprite's alpha. Without a lock child it reads
			// false, and setting it does nothing.
			return _lockSprite != null && _lockSprite.alpha > 0.0f;
		}
		set
		{
			if (_lockSprite != null)
			{
				_lockSprite.alpha = (value ? 1 : 0);
			}
		}
	}

	public bool filled
	{
		get
		{
			return _sprite.spriteName == _filledSprite;
		}
		set
		{
			_sprite.spriteName = value ? _filledSprite : _emptySprite;
		}
	}

	public Color color
	{
		get
		{
			return _sprite.color;
		}
		set
		{
			_sprite.color = value;
		}
	}

	public bool bouncing
	{
		get
		{
			return _bounceTween != null ? _bounceTween.enabled : false;
		}
		set
		{
			if (_bounceTween != null)
			{
				_bounceTween.enabled = value;
			}
		}
	}

	public bool slotted
	{
		get
		{
			return _slotTween != null && _slotTween.tweenFactor > 0.0f;
		}
		set
		{
			if (_slotTween == null) return;
			if (value)
			{
				// The tween restarts from the beginning only when it has no progress yet, so
				// setting true again does not replay it from scratch.
				if (!slotted)
				{
					_slotTween.ResetToBeginning();
				}
				_slotTween.PlayForward();
			}
			else
			{
				_slotTween.PlayReverse();
			}
		}
	}

	public float slotDuration
	{
		get
		{
			return _slotTween != null ? (_slotTween.duration + _slotTween.delay) : 0.0f;
		}
	}

	void Awake()
	{
		// set up references to the items
		_sprite = GetComponent<UISprite>();
		foreach (UISprite child in GetComponentsInChildren<UISprite>())
		{
			// Any other child sprite whose name is neither the empty nor the filled name is taken
			// as the lock. If several qualify, the last one wins.
			if (_sprite != child && child.spriteName != _filledSprite && child.spriteName != _emptySprite)
			{
				_lockSprite = child;
			}
			else if (_sprite != child && child.spriteName == _filledSprite)
			{
				_fillSprite = child;
			}
		}

		// common fallback cases
		_slotTween = _sprite.GetComponent<TweenPosition>();
		_bounceTween = _sprite.GetComponent<TweenScale>();

		// go through the scale tweens and find out which ones match the group we want
		foreach (TweenScale tween in GetComponents<TweenScale>())
		{
			// Tween groups assign roles, overriding the fallbacks above: 0 is slot, 1 is bounce, 2
			// is expand. When several tweens share a group, the last one found wins.
			if (tween.tweenGroup == 0)
			{
				_slotTween = tween;	
			}
			else if (tween.tweenGroup == 1)
			{
				_bounceTween = tween;
			}
			else if (tween.tweenGroup == 2)
			{
				_expandTween = tween;
			}
		}

		locked = false;
	}
}
