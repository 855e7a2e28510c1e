/*
 * Adds feedback animations to the answer button. Start runs the base setup, takes the scale tween,
 * and sorts the child position tweens by group: group 0 becomes the bounce tween and any other
 * group becomes the shake tween.
 */
using UnityEngine;

public class ShapesAndShadesSlot : ShapesAndShadesAnswer
{
	private TweenScale _scaleTween;
	private TweenPosition _bounceTween;
	private TweenPosition _shakeTween;
	public UISprite _backgroundSprite;

	private void Start()
	{
		base.Start();
		_scaleTween = GetComponent<TweenScale>();
		
		foreach(TweenPosition tween in GetComponentsInChildren<TweenPosition>())
		{
			if (tween.tweenGroup == 0)	{ _bounceTween = tween;	}
			else						{ _shakeTween = tween; }
		}
	}

	public void bounce()
	{
		_bounceTween.ResetToBeginning();
		_bounceTween.PlayForward();
		
		_scaleTween.ResetToBeginning();
		_scaleTween.PlayForward();
	}

	public void shake()
	{
		_shakeTween.ResetToBeginning();
		_shakeTween.PlayForward();
	}
}
