/*
 * Scrolls one parallax layer down from its start by up to its own height as a 0..1 factor
 * accumulates, tweening each change and tweening back to the start on reset.
 */
using UnityEngine;

public class BrickLayerLayer : MonoBehaviour
{
	Vector3 _initialPosition;
	Vector3 _finalPosition;

	UIWidget _widget;

	TweenPosition _tween;

	float _lerpFactor;

	public float factor { get { return _lerpFactor; } }

	// Use this for initialization
	void Start () {
		_widget = GetComponent<UIWidget>();

		_tween = GetComponent<TweenPosition>();
        
		// Child tweens other than group 10 start at a random phase, so repeated elements don't
		// move in step.
		foreach(var child in GetComponentsInChildren<TweenPosition>())
		{
			if(child != _tween && child.tweenGroup != 10)
				child.tweenFactor = Random.Range(0.0f, 1.0f);
		}

		_initialPosition = transform.localPosition;
		_finalPosition = _initialPosition - new Vector3(0, _widget.height);

		_lerpFactor = 0.0f;
	}

	public void shift(float duration, float factor)
	{
		_lerpFactor += factor;
		if (_lerpFactor > 1.0f)
			_lerpFactor = 1.0f;
		else if (_lerpFactor < 0.0f)
			_lerpFactor = 0.0f;

		_tween.duration = duration;
		_tween.from = transform.localPosition;
		// A factor of 0.5 on an 800-high widget targets a point 400 units below the start.
		_tween.to = Vector3.Lerp(_initialPosition, _finalPosition, _lerpFactor);
		_tween.ResetToBeginning();
		_tween.PlayForward();

	}

	public void reset(float duration)
	{
		_lerpFactor = 0.0f;
		_tween.duration = duration;
		_tween.from = transform.localPosition;
		_tween.to = _initialPosition;
		_tween.ResetToBeginning();
		_tween.PlayForward();

	}

}
