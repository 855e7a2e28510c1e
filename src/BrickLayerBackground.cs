/*
 * Tints the background sprite along a color ramp driven by a clamped 0..1 factor.
 */
using UnityEngine;

public class BrickLayerBackground : MonoBehaviour
{
	public Color[] _colors;
	public float[] _factors;

	UISprite _texture;
	TweenColor _tween;
	float _lerpFactor;

	public float factor { get { return _lerpFactor; } }

	// Use this for initialization
	void Start()
	{
		_texture = GetComponent<UISprite>();
		_tween = GetComponent<TweenColor>();
		_lerpFactor = 0.0f;
	}

	/// <summary>
	/// _factors must ascend and be at least as long as _colors. With thresholds 0, 0.5 and 1 and a
	/// factor of 0.25, i is 1 and t is 0.5, halfway between the first two colors. Below _factors[0]
	/// the color is left unchanged.
	/// </summary>
	public void shift(float duration, float factor)
	{
		_lerpFactor += factor;
		if (_lerpFactor > 1.0f)
			_lerpFactor = 1.0f;
		else if (_lerpFactor < 0.0f)
			_lerpFactor = 0.0f;

		if (_lerpFactor < _factors[0])
			return;

		for (int i = 0; i < _colors.Length; ++i)
		{
			if (_lerpFactor < _factors[i])
			{
				float t = (_lerpFactor - _factors[i - 1]) / (_factors[i] - _factors[i - 1]);
				_tween.from = _texture.color;
				_tween.to = Color.Lerp(_colors[i - 1], _colors[i], t);
				_tween.duration = duration;
				_tween.ResetToBeginning();
				_tween.PlayForward();
				i = _colors.Length;
			}
		}
	}

	public void reset(float duration)
	{
		_lerpFactor = 0.0f;
		_tween.from = _texture.color;
		_tween.to = _colors[0];
		_tween.duration = duration;
		_tween.ResetToBeginning();
		_tween.PlayForward();
	}
}
