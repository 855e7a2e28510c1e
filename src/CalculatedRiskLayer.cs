/*
 * One scrolling scenery layer driven by three position tweens picked by tween group: a long
 * looping scroll (0), a deceleration step (1) and an acceleration step (2). Each step starts from
 * the current position, so steps add up.
 */
using UnityEngine;

public class CalculatedRiskLayer : MonoBehaviour
{
	private TweenPosition _decelerateTween;
	private TweenPosition _accelerateTween;
	private TweenPosition _longTween;
	
	public Vector3 _distance;

	void Start()
	{
		foreach(var tween in GetComponentsInChildren<TweenPosition>()) {
			if(tween.tweenGroup == 0)
				_longTween = tween;
			else if(tween.tweenGroup == 2)
				_accelerateTween = tween;
			else if(tween.tweenGroup == 1)
				_decelerateTween = tween;
		}
		
		_initialPosition = this.transform.localPosition;
	}
	
	/// <summary>
	/// Moves back by _distance times factor; for example, factor 3 gives three times the usual
	/// step.
	/// </summary>
	public void accelerate(float factor)
	{
		_accelerateTween.from = this.transform.localPosition;
		_accelerateTween.to = _accelerateTween.from - (_distance * factor);
		_accelerateTween.ResetToBeginning();
		_accelerateTween.PlayForward();
	}
	
	public void decelerate()
	{
		_decelerateTween.from = this.transform.localPosition;
		_decelerateTween.to = _decelerateTween.from + _distance;
		_decelerateTween.ResetToBeginning();
		_decelerateTween.PlayForward();
	}
	
	// Stop scrolling forward
	public void stop()
	{
		_longTween.enabled = false;
		accelerate(1f);
	}
	
	public void playLong()
	{
		_longTween.enabled = true;
		_longTween.ResetToBeginning();
		_longTween.PlayForward();
	}
	
	private Vector3 _initialPosition;

	/// <summary>
	/// Returns the layer to the position recorded in Start.
	/// </summary>
	public void reset()
	{
		_longTween.ResetToBeginning();
		this.transform.localPosition = _initialPosition;
	}
}
