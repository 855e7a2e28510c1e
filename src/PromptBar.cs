/*
 * Animates a prompt bar with NGUI tweens. A main bar enters, extends and exits, and a second
 * "slow" bar carries new text onto it during transitions. Awake picks the main bar's tweens by
 * tweenGroup according to size and hides the bar off screen. A BarState field gates enter, extend,
 * normalize and exit, so calls made in the wrong state do nothing. slowTransition runs a coroutine
 * that also sets BarState.
 */
using UnityEngine;
using System.Collections;
using System.Linq;

public class PromptBar : MonoBehaviour {
	/// <summary>
	/// Pixel height of both bars, and the label font size used by extend.
	/// </summary>
	private const int PROMPT_BAR_HEIGHT = 46;
	
	/// <summary>
	/// 0 means a two-line label with tween groups 0 and 1; 1 means a single line with groups 2 to
	/// 6. Other values assign no tweens.
	/// </summary>
	public int size = 1;
	
	private TweenPosition _enterTween;
	private TweenPosition _exitTween;
	private TweenPosition _extendedEnterTween;
	private TweenPosition _extendedExitTween;
	private UILabel _promptLabel;
	private TweenHeight _labelHeight;
	private TweenPosition _labelPosition;
	private TweenAlpha _labelAlpha;
	private UISprite _background;

    public UIWidget _promptBar;
    public UIWidget _slowPromptBar;
    private UISprite _slowBackground;
    private UILabel _slowPromptLabel;
    private TweenScale _slowEnter1;
    private TweenPosition _slowEnter2;
    private TweenAlpha _slowFade;

    enum BarState {
        OffScreen,
        Extended,
        Normal,
        SlowTransition
    }

    private BarState _state = BarState.OffScreen;

    /// <summary>
    /// Writes both labels so the slow bar always carries the same text as the main bar.
    /// </summary>
    public string text {
        get{
            return _promptLabel.text;
        } set {
            _promptLabel.text = value;
            _slowPromptLabel.text = value;
        }
    }
	
	void Awake() {
		_promptLabel = _promptBar.GetComponentInChildren<UILabel>();
		_background = _promptBar.GetComponentInChildren<UISprite>();
		_labelHeight = _promptBar.GetComponentInChildren<TweenHeight>();
		_labelAlpha = _promptBar.GetComponentInChildren<TweenAlpha>();

        _slowPromptLabel = _slowPromptBar.GetComponentInChildren<UILabel>();
        _slowBackground = _slowPromptBar.GetComponentInChildren<UISprite>();
        _slowFade = _slowPromptBar.GetComponentInChildren<TweenAlpha>();
        _slowEnter1 = _slowPromptBar.GetComponent<TweenScale>();
        // Single requires exactly one TweenPosition in group 1 on the slow bar and throws
        // otherwise.
        _slowEnter2 = _slowPromptBar.GetComponents<TweenPosition>().Single(tween => tween.tweenGroup == 1);

        _promptBar.height = PROMPT_BAR_HEIGHT;
        _slowPromptBar.height = PROMPT_BAR_HEIGHT;

		if (size == 0) {
		    _promptLabel.maxLineCount = 2;
            _slowPromptLabel.maxLineCount = 2;
		} else if (size == 1) {
		    _promptLabel.maxLineCount = 1;
            _slowPromptLabel.maxLineCount = 1;
		}
		
		foreach(var tween in _promptBar.GetComponents<TweenPosition>()) {
			if (size == 0) {
				if (tween.tweenGroup == 0) {
					_enterTween = tween;
				} else if (tween.tweenGroup == 1) {
					_exitTween = tween;
				}
			} else if(size == 1) {
				if (tween.tweenGroup == 2) {
					_enterTween = tween;
				} else if (tween.tweenGroup == 3) {
					_exitTween = tween;
				} else if (tween.tweenGroup == 4) {
					_extendedEnterTween = tween;
				} else if (tween.tweenGroup == 5) {
					_extendedExitTween = tween;
				} else if(tween.tweenGroup == 6) {
					_labelPosition = tween;
				}
			}
		}
		
        // The bar starts at the enter tween's starting pose and fully transparent, so the first
        // enter slides in from off screen.
        _enterTween.ResetToBeginning();
        _state = BarState.OffScreen;
        _promptBar.alpha = 0f;
	}
	
	public float fadeOutText() {
		_labelAlpha.ResetToBeginning();
		_labelAlpha.PlayForward();
		// The duration is returned so callers can wait for the fade before changing text.
		return _labelAlpha.duration;
	}
	
	public void enter() {
        if (_state != BarState.OffScreen) {
            return;
        }
        _promptBar.alpha = 1f;
		_enterTween.ResetToBeginning();
		_enterTween.PlayForward();
        _state = BarState.Normal;
	}

    /// <summary>
    /// Fades out the old text, then wipes in the new text using 0.75s tweens.
    /// </summary>
    /// <returns>The length of the entire transition, including the timer</returns>
    public float slowTransition(string newText, float waitDuration = 0f) {
        StartCoroutine(slowTransitionRunner(newText, waitDuration, 0.75f));
        if (_state == BarState.OffScreen) {
            return _enterTween.duration + _labelAlpha.duration + waitDuration + 2 * 0.75f;
        } else {
            return _labelAlpha.duration + waitDuration + 2 * 0.75f;
        }
    }

    public float slowTransition(string newText, float waitDuration, float tweenDuration) {
        // Tween durations under 0.1 s are raised to 0.1 s.
        if (tweenDuration < 0.1f) {
            tweenDuration = 0.1f; 
        }
        StartCoroutine(slowTransitionRunner(newText, waitDuration, tweenDuration));
        if (_state == BarState.OffScreen) {
            return _enterTween.duration + _labelAlpha.duration + waitDuration + 2 * tweenDuration;
        } else {
            return _labelAlpha.duration + waitDuration + 2 * tweenDuration;
        }
    }

    private IEnumerator slowTransitionRunner(string newText, float waitDuration, float tweenDuration) {
        // Off screen, the label is put at the end of its fade and the bar enters empty. If the
        // label is visible, it fades out first. If it is already faded, the new text follows at
        // once. In every case the state becomes SlowTransition.
        if (_state == BarState.OffScreen) {
            _labelAlpha.tweenFactor = 1f;
            _labelAlpha.PlayForward();
            enter();
            _state = BarState.SlowTransition;
            yield return new WaitForSeconds(tweenDuration);            
        } else if (_labelAlpha.value > 0) {
            _labelAlpha.ResetToBeginning();
            _labelAlpha.PlayForward();
            _state = BarState.SlowTransition;
            yield return new WaitForSeconds(_labelAlpha.duration);
        } else {
            _state = BarState.SlowTransition;
        }
        text = newText;

        _slowPromptBar.alpha = 1f;
        // The slow bar appears at the world origin, scales in, holds for tweenDuration plus
        // waitDuration, then slides onto the main bar while fading out.
        _slowPromptBar.transform.position = new Vector3(0f, 0f, 0f);

        _slowEnter1.duration = tweenDuration;
        _slowEnter1.ResetToBeginning();
        _slowEnter1.PlayForward();

        _slowFade.ResetToBeginning();

        yield return new WaitForSeconds(tweenDuration + waitDuration);

        _slowEnter2.duration = tweenDuration;
        _slowEnter2.to = _promptBar.transform.localPosition;
        _slowEnter2.ResetToBeginning();       
        _slowEnter2.PlayForward();
    
        _slowFade.duration = tweenDuration;
        _slowFade.PlayForward();

        yield return new WaitForSeconds(tweenDuration);

        // Hides the slow bar and returns the main label's fade to its start value, so the new text
        // shows on the main bar.
        _slowPromptBar.alpha = 0f;
        _labelAlpha.ResetToBeginning();
        _state = BarState.Normal;
    }
	
	/// <summary>
	/// Works only from OffScreen. It uses the label position and extended tweens, which Awake
	/// assigns only when size is 1. The label grows to bar height and starts one font size below,
	/// and lifetime delays its return to the normal layout.
	/// </summary>
	public void extend(float lifetime) {
        if (_state != BarState.OffScreen) {
            return;
        }
        _promptBar.alpha = 1f;
		_promptLabel.fontSize = PROMPT_BAR_HEIGHT;
		_promptLabel.height = PROMPT_BAR_HEIGHT;
        _labelPosition.from = new Vector3(0f, -_promptLabel.fontSize, 0f);
        _labelPosition.ResetToBeginning();
        _labelPosition.delay = lifetime;
		_extendedExitTween.delay = lifetime;
		_labelHeight.delay = lifetime;
		_extendedEnterTween.ResetToBeginning();
		_extendedEnterTween.PlayForward();
        _state = BarState.Extended;
	}

	/// <summary>
	/// Acts only in Extended state; it plays the tweens that extend delayed and returns to Normal.
	/// </summary>
	private void normalize() {
        if (_state != BarState.Extended) {
            return;
        }
        _labelPosition.PlayForward();
		_labelHeight.ResetToBeginning();
		_labelHeight.PlayForward();
		_extendedExitTween.ResetToBeginning();
		_extendedExitTween.PlayForward();
        _state = BarState.Normal;
	}

    /// <summary>
    /// Makes the bar visible and resets the exit tween to its start pose without animating,
    /// whatever the current state.
    /// </summary>
    public void show() {
        _promptBar.alpha = 1f;
        _exitTween.ResetToBeginning();
        _state = BarState.Normal;
    }
	
	public void exit() {
        if (_state != BarState.Normal) {
            return;
        }
		_promptLabel.updateAnchors = UIRect.AnchorUpdate.OnEnable;
		_exitTween.ResetToBeginning();
		_exitTween.PlayForward();
        _state = BarState.OffScreen;
	}
	
	/// <summary>
	/// Public hook that returns an extended bar to the normal layout.
	/// </summary>
	public void OnExtended() {
		normalize();
	}
}
