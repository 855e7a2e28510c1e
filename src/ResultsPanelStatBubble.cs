/*
 * Bounces a stat bubble in: show plays its scale tween forward and reset rewinds it, finding the
 * tween itself if Start has not yet run.
 */
using UnityEngine;

public class ResultsPanelStatBubble : MonoBehaviour {
	
	public UILabel _heading;
	public UILabel _text;
	public UILabel _suffix;
	
	TweenScale _bounceTween;
	// Use this for initialization
	void Start () {
		_bounceTween = GetComponent<TweenScale>();
	}
	
	public void show() {
		_bounceTween.PlayForward();
	}
	
	public void reset() {
		if(_bounceTween == null) {
			_bounceTween = GetComponent<TweenScale>();
		}
		_bounceTween.ResetToBeginning();
	}
}
