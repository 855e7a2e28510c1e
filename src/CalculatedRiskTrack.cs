/*
 * Moves a track using three child TweenPosition components, chosen by tweenGroup: 0 loops, 1
 * decelerates and 2 accelerates. Start must run before the other methods, because it finds those
 * tweens. accelerate scales the base (-600, 0) offset, so factor 2 tweens to (-1200, 0). stop
 * turns off the loop and accelerates with factor 1.
 */
using UnityEngine;

public class CalculatedRiskTrack : MonoBehaviour {

	TweenPosition _decelerateTween;
	TweenPosition _accelerateTween;
	TweenPosition _loopTween;
	Vector3 _distance;

	// Use this for initialization
	void Start () {
		Component[] comps = GetComponentsInChildren<TweenPosition>();
		foreach (TweenPosition comp in comps) {
			if (comp.tweenGroup == 0) {
				_loopTween = comp;
			}
			else if (comp.tweenGroup == 2) {
				_accelerateTween = comp;
			}
			else if (comp.tweenGroup == 1) {
				_decelerateTween = comp;
			}
		}

		_distance = new Vector3(-600, 0);
	}

	public void reset() {
		_loopTween.ResetToBeginning ();
	}

	public void playLoop() {
		_loopTween.enabled = true;
		_loopTween.PlayForward ();
	}

	public void stop() {
		_loopTween.enabled = false;
		accelerate (1);
	}

	public void accelerate(float factor) {
		_accelerateTween.to = _distance * factor;
		_accelerateTween.ResetToBeginning ();
		_accelerateTween.PlayForward ();
	}

	public void decelerate() {
		_decelerateTween.ResetToBeginning ();
		_decelerateTween.PlayForward ();
	}
}
