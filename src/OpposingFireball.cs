/*
 * Shows the round timer as a fireball whose size runs from the sprite's starting width up to 80.
 * FlareUp animates a scale tween toward the target size for a ratio. When the tween finishes,
 * Resize writes that size into the sprite and resets the scale. For example, with a 40-pixel
 * minimum, ratio 0.5 gives 60 and a scale of 1.5.
 */
using UnityEngine;

public class OpposingFireball : MonoBehaviour
{
	UISprite	_sprite;
	public TweenScale		_scaleTween;
	float		_minSize;
	float		_maxSize = 80;
	float		_lastRatio = 1;

	public bool visible
	{
		set
		{
			_sprite.alpha = value ? 1 : 0;
		}
	}

	public void onScaleFinished()
	{
		Resize (_lastRatio);
	}

	public void Resize(float ratio)
	{
		// Skipped while a flare is still playing, so the per-frame timer updates do not fight the
		// tween.
		if (_scaleTween.tweenFactor == 1.0f)
		{
			// Actually resize
			float newSize = (_maxSize - _minSize) * ratio + _minSize;
			if (newSize > _maxSize)
				newSize = _maxSize;
			_sprite.width = (int)newSize;
			_sprite.height = (int)newSize;
			_scaleTween.value = _scaleTween.from;
		}
	}

	public void FlareUp(float ratio)
	{
		_lastRatio = ratio;
		float newSize = (_maxSize - _minSize) * ratio + _minSize;
		if (newSize < _minSize)
			newSize = _minSize;
		else if (newSize > _maxSize)
			newSize = _maxSize;
		float scale = newSize / _sprite.width;
		_scaleTween.to = new Vector3 (scale, scale, scale);
		_scaleTween.ResetToBeginning ();
		_scaleTween.PlayForward ();
	}


	void Start ()
	{
		_scaleTween.ResetToBeginning ();
		_sprite = GetComponentInChildren<UISprite> ();
		_minSize = _sprite.width;
	}
}
