/*
 * Drives one face tile's sprite and tweens: dropping onto and off the board, plus the pop,
 * celebrate and fail reactions. Start and reset record the tile's resting spot. show and fallOff
 * move the tile by the editor fall-off offset relative to where it is or rests. Input follows the
 * collider, and setting a face always re-enables the sprite.
 */
using UnityEngine;

public class FaceAceTile : MonoBehaviour {

    private UISprite _sprite;
    private TweenPosition _fallOffTween;
    private Vector3 _defaultFallOff;
    private Vector3 _fallOffStart;
    private TweenScale _bounceTween;
    private TweenTransform _answerTween;
    private TweenScale _celebrateScale;
    private TweenPosition _celebratePosition;
    private TweenScale _failScale;
    private TweenPosition _failPosition;

    void Awake() {
        _sprite = GetComponentInChildren<UISprite>();
        _fallOffTween = GetComponent<TweenPosition>();
        _bounceTween = GetComponent<TweenScale>();
        _answerTween = GetComponent<TweenTransform>();

        // Tiles with several TweenScale components take the second and third TweenScale and
        // TweenPosition, in component order, as the celebrate and fail tweens. Plain tiles leave
        // these null, and celebrate, pop and fail need them.
        if (GetComponents<TweenScale>().Length > 1) {
            _celebrateScale = GetComponents<TweenScale>()[1];
            _celebratePosition = GetComponents<TweenPosition>()[1];

            _failScale = GetComponents<TweenScale>()[2];
            _failPosition = GetComponents<TweenPosition>()[2];
        }
    }

    /// <summary>
    /// Turns the editor from value into an offset and rebases the tween to run from rest + offset
    /// to the placed position, snapping the tile to that start.
    /// </summary>
    void Start() {
        if (_fallOffTween != null) {
            _defaultFallOff = _fallOffTween.from;
            _fallOffTween.from = transform.localPosition + _defaultFallOff;
            _fallOffTween.to = transform.localPosition;
            transform.localPosition = _fallOffTween.from;
            _fallOffTween.value = _fallOffTween.from;

            _fallOffStart = _fallOffTween.to;
        }
    }

    #region Animations

    public void reset() {
        if (_celebrateScale != null) {
            _failScale.ResetToBeginning();
            _celebratePosition.enabled = false;
            _celebrateScale.enabled = false;
        }
        // The current spot becomes the target of the next show.
        _fallOffStart = transform.localPosition;

        if (_bounceTween != null) {
            _bounceTween.ResetToBeginning();
            _bounceTween.enabled = false;
        }
        if (_answerTween != null) {
            _answerTween.ResetToBeginning();
            _answerTween.enabled = false;
        }
    }

    /// <summary>
    /// Moves by the negated offset from wherever the tile stands, after the given delay.
    /// </summary>
    public void fallOff(float delay) {
        allowInput = false;
        _fallOffTween.delay = delay;
        _fallOffTween.from = transform.localPosition;
        _fallOffTween.to = _fallOffTween.from - _defaultFallOff;
        _fallOffTween.ResetToBeginning();
        _fallOffTween.PlayForward();
    }

    public void show() {
        _fallOffTween.from = _fallOffStart + _defaultFallOff;
        _fallOffTween.to = _fallOffStart;        
        transform.localPosition = _fallOffTween.from;
        _fallOffTween.ResetToBeginning();
        _fallOffTween.PlayForward();
        allowInput = true;
    }

    /// <summary>
    /// A random start of up to 0.25 s staggers the tiles; each rises 10 units while scaling.
    /// </summary>
    public void celebrate() {
        float delay = Random.value * 0.25f;

        _celebrateScale.ResetToBeginning();
        _celebrateScale.delay = delay;
        _celebrateScale.PlayForward();
        _celebratePosition.from = transform.localPosition;
        _celebratePosition.to = transform.localPosition + new Vector3(0, 10, 0);
        _celebratePosition.ResetToBeginning();
        _celebratePosition.delay = delay;
        _celebratePosition.PlayForward();
    }

    /// <summary>
    /// Same motion as celebrate but with no delay.
    /// </summary>
    public void pop() {        
        _celebrateScale.ResetToBeginning();        
        _celebrateScale.PlayForward();        
        _celebratePosition.from = transform.localPosition;
        _celebratePosition.to = transform.localPosition + new Vector3(0, 10, 0);
        _celebratePosition.ResetToBeginning();
        _celebratePosition.PlayForward();        
    }

    public void fail() {
        // A random start of up to 0.5 s staggers the tiles; each sinks 5 units while scaling.
        float delay = Random.value * 0.5f;
        _failScale.ResetToBeginning();
        _failScale.delay = delay;        
        _failScale.PlayForward();
        _failPosition.delay = delay;
        _failPosition.from = transform.localPosition;
        _failPosition.to = transform.localPosition + new Vector3(0, -5, 0);
        _failPosition.ResetToBeginning();
        _failPosition.PlayForward();
    }
    #endregion

    #region Accessors
    /// <summary>
    /// Uses the legacy collider property; taps reach the tile only while the collider is enabled.
    /// </summary>
    public bool allowInput { set { collider.enabled = value; } }

    public string face {
        get { return _sprite.spriteName; }
        set { 
            _sprite.enabled = true;
            _sprite.spriteName = value; 
        }
    }
    public int size {
        get { return _sprite.width; }
        set {
            _sprite.width = value;
            _sprite.height = value;
        }
    }

    #endregion
}
