/*
 * Shows a category label with baby birds, animating each label change and reacting to the mother's
 * landing.
 */
using UnityEngine;

public class NestingNest : MonoBehaviour
{
	private NestingBabyBird[] _birds;

	private UILabel _text;
	/// <summary>
	/// Setting text hides the babies, fades the old label and bounces the nest after the babies'
	/// rotation time; only then are the new label and babies shown. Until then the getter returns
	/// the pending value, so gameRunner can match nests by their new labels at once.
	/// </summary>
	public string text { get { return string.IsNullOrEmpty(_nextText) ? _text.text : _nextText; } set
		{
			foreach(NestingBabyBird bird in _birds)
			{
				bird.GetComponent<TweenRotation>().delay = 0;
				bird.hide();
			}
			_nextText = value;
			_textTween.PlayReverse();
			_bounceTween.delay = _birds[0].GetComponent<TweenRotation>().duration;
			_bounceTween.ResetToBeginning();
			_bounceTween.PlayForward();
			_bounceTween.AddOnFinished(delegate() {
				_nextText = null;
				_text.text = value;
				_textTween.PlayForward();
				foreach(NestingBabyBird bird in _birds)
				{
					bird.GetComponent<TweenRotation>().delay = _bounceTween.duration;
					bird.show();
				}
			});
		}
	}

	private UIWidget _landingSpot;
	public Transform landTarget { get { return _landingSpot.transform; } }

	private TweenScale _bounceTween;

	private TweenAlpha _textTween;

	private string _nextText;

	private void Start()
	{
		_birds = GetComponentsInChildren<NestingBabyBird>();
		_text = GetComponentInChildren<UILabel>();
		_textTween = _text.GetComponent<TweenAlpha>();
		_bounceTween = GetComponent<TweenScale>();
		_bounceTween.ResetToBeginning();
		// The landing spot is the last child widget that is neither a label nor a sprite.
		foreach (UIWidget widget in GetComponentsInChildren<UIWidget>()) {
			if(widget is UILabel || widget is UISprite)
			{
				continue;
			}
			_landingSpot = widget;
		}
	}

	public void onMotherReachedNest(NestingMotherBird mother, bool correct)
	{
		foreach(NestingBabyBird bird in _birds)
		{
			if(correct)
			{
				bird.bounce(mother);
			}
			else
			{
				bird.sad();
			}
		}
	}
}
