/*
 * Randomizes one confetti piece's fall from a spread start point, with a drift and a random phase,
 * then plays its position, fade and spin tweens.
 */
using UnityEngine;

public class RibbitRacersConfetti : MonoBehaviour
{
	private TweenPosition _posTween;

	public void OnStart()
	{
		float tweenFactor = UnityEngine.Random.value;

		_posTween = GetComponent<TweenPosition>();
		_posTween.tweenFactor = tweenFactor;
		_posTween.from = new Vector3(Random.Range(-60.0f, 60.0f), 80.0f);
		_posTween.to = _posTween.from + new Vector3(Random.Range(-40.0f, 40.0f), -140.0f);

		GetComponent<TweenAlpha>().tweenFactor = tweenFactor;
		GetComponent<TweenRotation>().tweenFactor = UnityEngine.Random.value;
		_posTween.PlayForward();
		GetComponent<TweenAlpha>().PlayForward();
		GetComponent<TweenRotation>().PlayForward();
	}
}
