/*
 * Presents one clickable shape. The main sprite carries the color and the filled or empty look. A
 * second child sprite shows a check or a cross. A generated overlay sprite fades in the stored
 * CorrectColor on demand. Start finds these pieces and builds the overlay, so the properties must
 * not be used before it runs. The width tween grows or shrinks the shape for visible, and
 * allowInput switches its collider.
 */
using UnityEngine;

public class RedHerringShape : MonoBehaviour {
	private UISprite _sprite;

	private TweenPosition _fallOffTween;

	private TweenWidth _widthTween;

	private UISprite _checkSprite;
	private TweenAlpha _checkTween;

	private UISprite _fadeSprite;
	private TweenAlpha _fadeTween;
	/// <summary>
	/// Kept apart from color, so the true color survives when color is later set to white.
	/// </summary>
	private Color _correctColor;

	public string _correctSprite;
	public string _incorrectSprite;
	public string _filledSprite;
	public string _emptySprite;

	public Color CorrectColor {
		get {
			return _correctColor;
		}
		set {
			_correctColor = value;
		}
	}

	public Color color {
		get {
			return _sprite.color;
		}
		set {
			_sprite.color = value;
		}
	}

	public bool filled {
		get {
			return _sprite.spriteName == _filledSprite;
		}
		set {
			_sprite.spriteName = value ? _filledSprite : _emptySprite;
		}
	}

	public RedHerringCluster parentCluster { get; set; }

	public bool correct {
		set {
			if(value) {
				_checkSprite.spriteName = _correctSprite;
			}
			else
				_checkSprite.spriteName = string.Empty;

			// Plays the check tween forward to show the mark and backward to hide it.
			_checkTween.Play(value);
		}
	}

	public bool incorrect {
		set {
			if(value) {
				_checkSprite.spriteName = _incorrectSprite;
			}
			else
				_checkSprite.spriteName = string.Empty;
			
			_checkTween.Play(value);
		}
	}

	public bool visible {
		set {
			// If the tween last ran forward to its end, it is reset so that showing again replays
			// the growth.
			if(_widthTween.direction == AnimationOrTween.Direction.Forward && _widthTween.value >= _widthTween.to) {
				_widthTween.ResetToBeginning();
			}

			_widthTween.Play(value);

			if(!value) {
				// Hiding clears the overlay alpha so an earlier color fade does not stay visible.
				_fadeSprite.alpha = 0;
			}
		}
	}

	public bool allowInput {
		set {
			collider.enabled = value;
		}
	}
	
	// Use this for initialization
	void Start () {
		_sprite = GetComponent<UISprite>();

		_widthTween = GetComponent<TweenWidth>();
		_widthTween.ResetToBeginning();

		foreach(UISprite sprite in GetComponentsInChildren<UISprite>()) {
			// Every child sprite other than the main one is taken, so with several the last one
			// found wins.
			if(_sprite != sprite) {
				_checkSprite = sprite;
			}
		}

		_checkTween = _checkSprite.GetComponent<TweenAlpha>();

		//make the check and announce sprites smaller
		_checkSprite.width = (int)(_checkSprite.width * 0.65f);
		// Scaled to 65%, so for example a width of 100 becomes 65.
		_checkSprite.height = (int)(_checkSprite.height * 0.65f);

		//insert a color fader sprite in to the front of the stack and show/hide it to trigger the color onSelect
		GameObject colorFadeGO = new GameObject("colorFade");
		colorFadeGO.transform.parent = _checkTween.transform.parent;
		colorFadeGO.transform.localScale = Vector3.one;
		colorFadeGO.transform.localPosition = Vector3.zero;

		_fadeSprite = colorFadeGO.AddComponent<UISprite>();
		_fadeSprite.atlas = _sprite.atlas;
		_fadeSprite.spriteName = _filledSprite;
		// Sized to the width tween's end value so it covers the fully grown shape.
		_fadeSprite.width = _widthTween.to;
		_fadeSprite.height = _widthTween.to;
		_fadeSprite.depth = 1;
		_fadeSprite.enabled = false;

		_fadeTween = colorFadeGO.AddComponent<TweenAlpha>();
		_fadeTween.from = 0;
		_fadeTween.to = 1;
		_fadeTween.duration = 0.5f;
		_fadeTween.ignoreTimeScale = true;
		_fadeTween.animationCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);
		// The overlay and its tween start disabled, and FadeInColor turns them on.
		_fadeTween.enabled = false;
	}

	public void FadeInColor() {
		_fadeSprite.enabled = true;
		// Fades CorrectColor in over the shape from 0 to 1 across 0.5 seconds, regardless of time
		// scale.
		_fadeSprite.color = CorrectColor;
		_fadeTween.ResetToBeginning();
		_fadeTween.PlayForward();
	}
}
