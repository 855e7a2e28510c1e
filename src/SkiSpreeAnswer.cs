/*
 * Shows an answer as either a sprite shape or a text label, found among the child components when
 * Start runs. Setting a non-empty shape clears the text, and setting non-empty text clears the
 * sprite name, so color goes to whichever of the two is showing.
 */
using UnityEngine;

public class SkiSpreeAnswer : MonoBehaviour
{
    private UISprite _sprite;

    private UILabel _text;

    private TweenAlpha _fadeTween;

    private void Start() {
        _sprite = GetComponentInChildren<UISprite>();
        _text = GetComponentInChildren<UILabel>();
        _fadeTween = GetComponentInChildren<TweenAlpha>();
    }

    public int size {
        get {
            return _sprite.width;
        }

        // Width and height both get the value, which keeps the sprite square; the getter reads the
        // width only.
        set {
            _sprite.width = value;
            _sprite.height = value;
        }
    }

    public string shape {
        get {
            return _sprite.spriteName;
        }

        set {
            _sprite.spriteName = value;
            if (value != string.Empty) {
                _text.text = string.Empty;
            }
        }
    }

    public string text {
        get {
            return _text.text;
        }

        set {
            _text.text = value;
            if (value != string.Empty) {
                _sprite.spriteName = string.Empty;
            }
        }
    }

    public Color color {
        get {
            // The sprite name decides which part gets the color: non-empty means the shape is
            // showing.
            if (_sprite.spriteName != string.Empty) {
                return _sprite.color;
            }
            else {
                return _text.color;
            }
        }
        
        set {
            if (_sprite.spriteName != string.Empty) {
                _sprite.color = value;
            }
            else {
                _text.color = value;
            }
        }
    }

    public bool faded {
        get {
            return _fadeTween.value == 0;
        }
        
        // Play runs the tween forward for true and backward for false; the getter reports faded
        // only when the tween value is exactly 0.
        set {
            _fadeTween.Play(value);
        }
    }
}
