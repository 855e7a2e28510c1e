/*
 * Drives one quilt tile: a card sprite and a fractal image moved by one position tween, with
 * image, alpha, sliding and a 0 or 90 degree rotation exposed to the game. CrazyQuilt keeps two
 * tiles: it slides both with SlideUp, copies the image across, then resets both with SnapDown.
 */
using UnityEngine;

public class FractalTile : MonoBehaviour {

	UISprite _sprite;
	UITexture _image;

	TweenPosition _posTweener;
	TweenAlpha _fadeTweener;
	TweenAlpha _cardFade;

	float _targetAlpha;
	int _alphaMode;

	float _rotation;

	public bool isRotated {
		get {
			// The angle is rounded to the nearest whole degree, so only a z rotation of about 90
			// degrees counts as rotated.
			return Mathf.RoundToInt(transform.localRotation.eulerAngles.z) % 360 == 90;
		}
	}
	
	public Texture2D texture {
		get {
			return _image.mainTexture as Texture2D;
		}
		set {
			_image.mainTexture = value;
		}
	}
	
	public float alpha {
		get {
			return _image.alpha;
		}
		set {
			_image.alpha = value;
		}
	}
	
	public float cardAlpha {
		get {
			return _sprite.alpha;
		}
		set {
			_sprite.alpha = value;
		}
	}
	
	public float targetAlpha {
		set {
			_targetAlpha = value;
		}
	}

	public int alphaMode {
		set {
			_alphaMode = value;
		}
	}
	
	// Use this for initialization
	void Start () {
		// Finds the child sprite and texture, hides the card sprite and sets the image fade tween
		// to its end.
		_sprite = gameObject.GetComponentInChildren<UISprite>();
		_image = gameObject.GetComponentInChildren<UITexture>();
		
		_posTweener = GetComponent<TweenPosition>();
		_fadeTweener = _image.GetComponent<TweenAlpha>();
		
		_cardFade = GetComponent<TweenAlpha>();
		
		_sprite.alpha = 0;
		_fadeTweener.tweenFactor = 1;
	}
	
	/// <summary>
	/// Restarts the position tween from its start and plays it over the given seconds.
	/// </summary>
	public void SlideUp(float duration) {
		_posTweener.duration = duration;
		_posTweener.ResetToBeginning();
		_posTweener.PlayForward();
	}
	
	public void SnapDown() {
		_posTweener.ResetToBeginning();
	}
	
	/// <summary>
	/// Toggles only between 0 and 90 degrees: at 0 with away true it turns to 90, and at 90 with
	/// away false it turns back; any other combination leaves the tile as it is.
	/// </summary>
	public void rotate(bool away) {
		if(Mathf.RoundToInt(transform.localRotation.eulerAngles.z) % 360 == 0 && away) {
			transform.Rotate(0,0,90);
		} else if(Mathf.RoundToInt(transform.localRotation.eulerAngles.z) % 360 == 90 && !away) {
			transform.Rotate(0,0,-90);
		}
	}
}
