/*
 * Fades a brace in or out with its alpha tween, and locked reads true while its alpha is above
 * zero.
 */
using UnityEngine;

public class ArbitraryBrace : MonoBehaviour {
	private TweenAlpha _fadeTween = null;
	
	public bool locked {
		get {
			return _fadeTween.value > 0;
		}
		set {
			_fadeTween.Play(value);
		}
	}
	
	void Start () {
		_fadeTween = GetComponent<TweenAlpha>();
		_fadeTween.ResetToBeginning();
	}
}
