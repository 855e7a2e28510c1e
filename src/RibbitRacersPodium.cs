/*
 * Shows the three finishers by sprite names built from each name plus a suffix, puts confetti over
 * the place named GreenFrog and, once onSlideFinished is called, runs one blink loop per sprite
 * until hidePodium clears _showing.
 */
using UnityEngine;

public class RibbitRacersPodium : MonoBehaviour
{
	public UISprite _firstPlaceSprite;
	public UISprite _secondPlaceSprite;
	public UISprite _thirdPlaceSprite;
	public UIWidget _confetti;

	public string _idleFrameSuffix;
	public string _blinkFrameSuffix;
	public float _blinkFrequencyMin;
	public float _blinkFrequencyMax;
	public float _blinkClosedTime;

	private string _firstPlace;
	private string _secondPlace;
	private string _thirdPlace;

	private bool _showing;

	public void showPodium(string firstPlace, string secondPlace, string thirdPlace)
	{
		_showing = true;
		// If neither first nor second is GreenFrog, the confetti goes to third place.
		if (firstPlace == "GreenFrog")
		{
			_confetti.transform.localPosition = _firstPlaceSprite.transform.localPosition;
		}
		else if (secondPlace == "GreenFrog")
		{
			_confetti.transform.localPosition = _secondPlaceSprite.transform.localPosition;
		}
		else
		{
			_confetti.transform.localPosition = _thirdPlaceSprite.transform.localPosition;
		}
		foreach(RibbitRacersConfetti o in _confetti.GetComponentsInChildren<RibbitRacersConfetti>())
		{
			o.OnStart();
		}

		_firstPlace = firstPlace;
		_secondPlace = secondPlace;
		_thirdPlace = thirdPlace;
		_firstPlaceSprite.spriteName = firstPlace + _idleFrameSuffix;
		_secondPlaceSprite.spriteName = secondPlace + _idleFrameSuffix;
		_thirdPlaceSprite.spriteName = thirdPlace + _idleFrameSuffix;

		foreach(UITweener tween in GetComponents<UITweener>())
		{
			tween.PlayForward();
		}
	}

	public void hidePodium()
	{
		_showing = false;
		foreach(UITweener tween in GetComponents<UITweener>())
		{
			tween.PlayReverse();
		}
	}

	/// <summary>
	/// With a range of 2–5 and a closed time of 0.15, the eyes stay open for a random 2–5 s, then
	/// close for 0.15 s.
	/// </summary>
	private System.Collections.IEnumerator frogBlinker(UISprite sprite, string prefix)
	{
		string blinkFrame = prefix + _blinkFrameSuffix;
		string idleFrame = prefix + _idleFrameSuffix;

		// _showing is checked only between blinks, so a loop ends after its current wait, and each
		// extra call to onSlideFinished starts three more loops.
		while(_showing)
		{
			sprite.spriteName = idleFrame;
			yield return new WaitForSeconds(UnityEngine.Random.Range(_blinkFrequencyMin, _blinkFrequencyMax));
			sprite.spriteName = blinkFrame;
			yield return new WaitForSeconds(_blinkClosedTime);
		}
	}

	public void onSlideFinished()
	{
		StartCoroutine(frogBlinker(_firstPlaceSprite, _firstPlace));
		StartCoroutine(frogBlinker(_secondPlaceSprite, _secondPlace));
		StartCoroutine(frogBlinker(_thirdPlaceSprite, _thirdPlace));
	}
}
