/*
 * Controls one tappable letter bubble using NGUI tweens on the same object. Start caches the
 * label, sprite, tweens and start position, then hides the bubble. A tap or strike() marks the
 * letter used and plays the move and fade tweens. floatOff, resetToOrigin, fallOff and fallIn each
 * hand movement to one of three TweenPosition components. Other code reads `used` and toggles
 * input through the collider.
 */
using UnityEngine;

public class PufferLetter : MonoBehaviour {
	UILabel _label;
	UISprite _sprite;
	Vector3 _origin;
	TweenAlpha _alphaTween;
	TweenTransform _moveTween;
	TweenPosition _fallOffTween;
	TweenPosition _floatOffTween;
	TweenPosition _springBackTween;

	Vector3 _defaultFallOff;
	Vector3 _fallOffStart;
	
	PufferAnswer _answerFish;
	bool _used;
	
	public bool used {
		get {
			return _used;
		}
		set {
			_used = value;
		}
	}
	
	public string letter {
		set {
			_label.text = value;
		}
		get {
			return _label.text;
		}
	}

	public bool allowInput {
		set {
			collider.enabled = value;
		}
	}

	public bool visible {
		get {
			// True only when the sprite alpha is exactly 1, so a bubble that is partway through a
			// fade reports as not visible.
			return _sprite.alpha == 1.0f;
		}
		set {
			_sprite.alpha = value ? 1.0f : 0.0f;
			_label.alpha = value ? 1.0f : 0.0f;
			allowInput = value;
		}
	}

	void Start() {
		_label = GetComponentInChildren<UILabel>();
		_sprite = GetComponentInChildren<UISprite>();
		_origin = transform.localPosition;
		_answerFish = FindObjectOfType<PufferAnswer>();
		_moveTween = GetComponent<TweenTransform>();
		_alphaTween = GetComponent<TweenAlpha>();
		_alphaTween.ResetToBeginning();
		
		// Each TweenPosition is picked by its tweenGroup: 0 for falling, 1 for floating away, 2
		// for springing back; other groups are ignored.
		foreach (TweenPosition p in GetComponents<TweenPosition>()) {
			if (p.tweenGroup == 0)
				_fallOffTween = p;
			else if (p.tweenGroup == 1)
				_floatOffTween = p;
			else if (p.tweenGroup == 2)
				_springBackTween = p;				
		}
		_defaultFallOff = new Vector3(0,800);
		_fallOffStart = transform.localPosition;
		visible = false;
	}

	void OnPress(bool down) {
		if (down) {
			// Only the press-down half of a tap acts, and it also sets the answer fish to Waiting.
			_answerFish.state = PufferAnswer.FishState.Waiting;
			moveAndFade();
		}
	}


	public void strike() {
		moveAndFade();
	}

	public void moveAndFade() {
		// Marking used and disabling the collider stops the same letter being picked twice while
		// it moves.
		used = true;
		allowInput = false;
		_moveTween.ResetToBeginning();
		_moveTween.PlayForward();

		_alphaTween.tweenFactor = 0;
		_alphaTween.PlayForward();
	}

	public void floatOff() {
		_alphaTween.PlayReverse();
		// Every position tween is disabled before one is re-enabled, so only that one moves the
		// transform.
		foreach (TweenPosition p in gameObject.GetComponents<TweenPosition>()) {
			p.enabled = false;
		}
		_floatOffTween.enabled = true;
		
		_floatOffTween.from = transform.localPosition;
		// The target is 400 units up, with a random sideways drift between -200 and 200.
		_floatOffTween.to = transform.localPosition + new Vector3(Random.Range(-200.0f, 200.0f), 400f, 0f);
		_floatOffTween.ResetToBeginning();
		_floatOffTween.PlayForward();
	}

	public void resetToOrigin(bool incorrect = false) {
		used = false;
		
		_alphaTween.PlayReverse();
		foreach (TweenPosition p in gameObject.GetComponents<TweenPosition>()) {
			p.enabled = false;
		}
		_springBackTween.enabled = true;
		
		_springBackTween.from = transform.localPosition;
		_springBackTween.to = _origin;
		_springBackTween.ResetToBeginning();
		_springBackTween.PlayForward();

		// A wrong answer shows a red bubble and blocks input until the spring-back finishes;
		// oneShot drops the callback after it runs once.
		if (incorrect) {
			allowInput = false;
			_sprite.spriteName = "bubble_red";
			EventDelegate d = new EventDelegate(delegate {
				_sprite.spriteName = "bubble_white";
				allowInput = true;
			});
			d.oneShot = true;
			_springBackTween.AddOnFinished(d);
		}
	}
	
	public void fallOff(float delay) {
		allowInput = false;
		foreach (TweenPosition p in gameObject.GetComponents<TweenPosition>()) {
			p.enabled = false;
		}
		_fallOffTween.enabled = true;
		
		
		_fallOffTween.delay = delay;
		_fallOffTween.from = _fallOffStart;
		// Moves by (0, 800) from the position captured in Start.
		_fallOffTween.to = _fallOffStart + _defaultFallOff;
		_fallOffTween.ResetToBeginning();
		_fallOffTween.PlayForward();
	}
	
	public void fallIn(float delay) {
		foreach (TweenPosition p in gameObject.GetComponents<TweenPosition>()) {
			p.enabled = false;
		}
		_fallOffTween.enabled = true;
		
		_fallOffTween.delay = delay;
		// Reverse of fallOff: from the start position minus (0, 800) back to the start position.
		_fallOffTween.from = _fallOffStart - _defaultFallOff;
		_fallOffTween.to = _fallOffStart;
		_fallOffTween.ResetToBeginning();
		_fallOffTween.PlayForward();
	}
}
