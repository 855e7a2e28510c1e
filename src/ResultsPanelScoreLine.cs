/*
 * Animates one labelled score row: it fades and optionally slides in, bounces, and can be
 * highlighted with a color and scale tween. Start caches the tweens and their inspector delays.
 * show replays them and reports how long they take, reset restores the stored delays and rewinds,
 * and ShowInPlace jumps straight to the final visible state.
 */
using UnityEngine;

public class ResultsPanelScoreLine : MonoBehaviour {

	public UILabel _heading;
	public UILabel _text;
	public UISprite _banner;
	public Color bannerColor {
		get { return _banner.color; }
		set {
			// GetComponentsInChildren also returns the banner's own sprite, so the banner and
			// every sprite under it get the same color.
			foreach(UISprite player in _banner.GetComponentsInChildren<UISprite>()) {
				player.color = value;
			}
		}
	}
	public	Color bannerColorDefault	{ get; private set; }
	
	private TweenColor _highlight;
	private TweenScale _highlightBounce;
	private TweenScale _bounceTween;
	private TweenAlpha _fadeTween;
	private TweenPosition _slideTween;
	
	/// <summary>
	/// Reads as highlighted once the color tween has moved off its start; false when no color tween
	/// exists.
	/// </summary>
	public  bool highlighted {
		get {
			bool value = (_highlight != null);
			if (value) {
				value = _highlight.tweenFactor > 0;
			}
			return value;
		}
		set {
			if (_highlight != null) {
				_highlight.Play(value);
			}
			
			if (_highlightBounce != null) {
				_highlightBounce.Play(value);
			}
		}
	}
	
	float _defaultSlideDelay	= 0f;
	float _defaultFadeDelay		= 0f;

	/// <summary>
	/// Snaps the row to its end state without animating: each tween is rewound and disabled, alpha
	/// is forced to 1, and the position is set to the slide's end point.
	/// </summary>
	public void ShowInPlace()
	{
		// justify the position (in use by the victory panel)
		if (_bounceTween) {
			_bounceTween.ResetToBeginning();
			_bounceTween.enabled = false;
		}

		if (_fadeTween) {
			_fadeTween.ResetToBeginning();
			_fadeTween.enabled = false;
			GetComponent<UIWidget>().alpha = 1f;
		}

		if (_slideTween) {
			_slideTween.ResetToBeginning();
			_slideTween.enabled = false;
			transform.localPosition	= _slideTween.to;
			GetComponent<UIWidget>().alpha = 1f;
		}
	}

	// Use this for initialization
	void Start () {
		_bounceTween	= GetComponent<TweenScale>();
		_bounceTween.delay = 0f;
		
		_fadeTween		= GetComponent<TweenAlpha>();
		// The inspector delays are stored here so that show(true) can zero them and a later
		// show(false) or reset can restore them.
		_defaultFadeDelay = _fadeTween.delay;
		_fadeTween.ResetToBeginning();
		
		_highlight		= GetComponentInChildren<TweenColor>();
		_highlightBounce= _heading.GetComponent<TweenScale>();
				
		_slideTween		= GetComponent<TweenPosition>();
		if (_slideTween != null) {
			_defaultSlideDelay = _slideTween.delay;
			_slideTween.ResetToBeginning();
		}
		if (_highlight != null) {
			_highlight.ResetToBeginning();
		}
		if (_highlightBounce) {
			_highlightBounce.ResetToBeginning();
		}
		bannerColorDefault = _banner.color;
	}
	
	//Returns the total duration of the show, in case the total duration of the animation is important for starting the next one.
	public float show(bool immediate = false) {
		
		if (!_bounceTween)
			_bounceTween = GetComponent<TweenScale>();
		
		_bounceTween.ResetToBeginning();
		
		if (!_fadeTween)
			_fadeTween = GetComponent<TweenAlpha>();
		_fadeTween.delay = immediate ? 0f : _defaultFadeDelay;
		_fadeTween.PlayForward();
		
		if (!_slideTween)
			_slideTween = GetComponent<TweenPosition>();
		if (_slideTween != null) {
			_slideTween.delay = immediate ? 0f : _defaultSlideDelay;
			_slideTween.PlayForward();
			return _slideTween.delay + _slideTween.duration;
		}
		return _fadeTween.delay + _fadeTween.duration;
	}
	
	public void reset() {
		// Assumes the fade tween exists; the slide tween is optional, as in show.
		_fadeTween.delay = _defaultFadeDelay;
		if (_slideTween != null) {
			_slideTween.delay = _defaultSlideDelay;
		}
		_fadeTween.ResetToBeginning();
		if (_slideTween != null) {
			_slideTween.ResetToBeginning();
		}
	}
	
	/// <summary>
	/// Rewinding first makes every call replay the bounce from the start, even if one is still
	/// running.
	/// </summary>
	public void bounce() {
		_bounceTween.ResetToBeginning();
		_bounceTween.PlayForward();
	}
	
}
