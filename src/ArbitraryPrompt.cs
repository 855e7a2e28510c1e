/*
 * Animated hint that shows a lowest or highest arrow with localized text, driven by a small tween
 * state machine. Setting state while hidden scales, fades and slides the prompt in. Setting it at
 * any other time plays the exit, and when the exit's scale-out finishes the stored state is
 * applied again, so a switch from Lowest to Highest hides the prompt and then shows it again.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq;
using UnityEngine;

public class ArbitraryPrompt : MonoBehaviour {
	public string _lowestArrow = null;
	public string _lowestText = null;
	public string _highestArrow = null;
	public string _highestText = null;
	
	public enum PromptState {
		Hidden,
		Lowest,
		Highest,
	}
	
	private enum TweenState {
		Hidden,
		ScaleIn,
		Hold,
		ScaleOut,
	}
	
	private UILabel _text = null;
	private TweenPosition _textSlideTween = null;
	private Vector3 _textSlideDelta;
	private Vector3 _textSlideDefault;
	
	private UISprite _sprite = null;
	private TweenAlpha _fadeTween = null;
	private TweenScale _bounceInTween = null;
	
	private TweenScale _scaleOutTween = null;
	
	private TweenState _tweenState = TweenState.Hidden;
	private PromptState _promptState = PromptState.Hidden;
	public PromptState state {
		get {
			return _promptState;
		}
		set {
			// Requests that match the held state, or that hide an already hidden prompt, are
			// ignored so the animation does not restart.
			if (_promptState == value && _tweenState == TweenState.Hold) return;
			if (value == PromptState.Hidden && _tweenState == TweenState.Hidden) return;
			
			if (_tweenState == TweenState.Hidden) {
				//fade in
				_tweenState = TweenState.ScaleIn;
				
				if (_bounceInTween != null) {
					_bounceInTween.ResetToBeginning();
					_bounceInTween.PlayForward();
				}
				
				if (_fadeTween != null) {
					_fadeTween.ResetToBeginning();
					_fadeTween.PlayForward();
				}
				
				// The text slides in from its rest position minus the authored offset.
				_textSlideTween.from = _textSlideDefault - _textSlideDelta;
				_textSlideTween.to = _textSlideDefault;
				_textSlideTween.ResetToBeginning();
				_textSlideTween.PlayForward();
				
				
				if (value == PromptState.Highest) {
					_text.text = Localization.Get(_highestText);
				} else if (value == PromptState.Lowest) {
					_text.text = Localization.Get(_lowestText);
				}
				
				if (_sprite != null) {
					// Any state other than Highest uses the lowest arrow.
					_sprite.spriteName = value == PromptState.Highest ? _highestArrow : _lowestArrow;
				}
			} else {
				//slide out
				_tweenState = TweenState.ScaleOut;
				if (_bounceInTween != null) {
					_bounceInTween.enabled = false;
				}
				
				if (_scaleOutTween != null) {
					_scaleOutTween.from = transform.localScale;
					_scaleOutTween.ResetToBeginning();
					_scaleOutTween.PlayForward();
				}
				
				// Starting from the current value keeps an interrupted slide-in from jumping.
				_textSlideTween.SetStartToCurrentValue();
				_textSlideTween.to = _textSlideDefault - _textSlideDelta;
				_textSlideTween.ResetToBeginning();
				_textSlideTween.PlayForward();

				if (_fadeTween != null) {
					_fadeTween.PlayReverse();
				}
			}
			
			_promptState = value;
		}
	}
	
	void Start () {
		_text = GetComponentInChildren<UILabel>();
		_textSlideTween = GetComponent<TweenPosition>();
		// The authored to-from offset and end point are kept so each show and hide can rebuild the
		// slide around the same rest position.
		_textSlideDelta = _textSlideTween.to - _textSlideTween.from;
		_textSlideDefault = _textSlideTween.to;
		
		_textSlideTween.ResetToBeginning();
		
		foreach (UISprite sprite in GetComponentsInChildren<UISprite>()) {
			// The last child sprite that is not on this object becomes the arrow.
			if (sprite != GetComponent<UISprite>()) {
				_sprite = sprite;
			}
		}
		
		if (_sprite != null) {
			_fadeTween = _sprite.GetComponent<TweenAlpha>();
			
			foreach (TweenScale t in _sprite.GetComponents<TweenScale>()) {
				// Scale tweens in group 0 are the bounce-in, and a tween in any other group is the
				// scale-out.
				if (t.tweenGroup == 0) {
					_bounceInTween = t;
				} else {
					_scaleOutTween = t;
				}
			}
		}
		
		if (_bounceInTween != null) {
			_bounceInTween.AddOnFinished(onScaleInFinished);
		}
		
		if (_scaleOutTween != null) {
			_scaleOutTween.AddOnFinished(onScaleOutFinished);
		}
		
		if (_fadeTween != null) {
			_fadeTween.AddOnFinished(onFadeFinished);
			_fadeTween.ResetToBeginning();
		} else {
			// Without a fade tween, the end of the text slide stands in for the scale-out
			// callback, which also ends a scale-in through its ScaleIn branch.
			_textSlideTween.AddOnFinished(onScaleOutFinished);
		}
	}
	
	void onFadeFinished() {

	}
	void onScaleInFinished() {
		if (_tweenState == TweenState.ScaleIn) {
			_tweenState = TweenState.Hold;
		}
	}
	void onScaleOutFinished() {
		if (_promptState != PromptState.Hidden) {
			if (_tweenState == TweenState.ScaleOut) {
				_tweenState = TweenState.Hidden;
				
				// Re-entering the setter from Hidden shows the state that was requested during the
				// exit.
				state = _promptState;
			} else if (_tweenState == TweenState.ScaleIn) {
				_tweenState = TweenState.Hold;
			}
		} else if (_tweenState == TweenState.ScaleOut) {
			_tweenState = TweenState.Hidden;
		}
	}
}
