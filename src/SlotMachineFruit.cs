/*
 * One grid cell in the slot machine: it keeps a numeric value and a sprite name, drops in and
 * falls away along a single position tween, and plays a frame-numbered spin animation. While the
 * spin runs, new sprite names are stored but not shown, and the stored name is put back when the
 * spin ends.
 */
using UnityEngine;

public class SlotMachineFruit : MonoBehaviour
{
    private UISprite _sprite;
    public string _prefix;
    /// <summary>
    /// Format string for frame numbers, so frame 3 with prefix "x" becomes "x03".
    /// </summary>
    public string _frameFormat = "D2"; //.ToString("D2")
    public int _startFrame;
    public int _numFrames;
    public float _framesPerSecond;
    private TweenPosition _fallOffTween;
    private Vector3 _defaultFallOff;
    /// <summary>
    /// The running spin coroutine, or null when the fruit is not spinning; the spriteName setter
    /// and spin both check it.
    /// </summary>
    private System.Collections.IEnumerator _anim;
    private string _spriteName;

    public int value
    {
        get; set;
    }

    /// <summary>
    /// While spinning, the new name is only stored, so the animation frames are not overwritten.
    /// </summary>
    public string spriteName
    {
        get
        {
            return _spriteName;
        }
        set
        {
            _spriteName = value;
            if (_anim == null)
            {
                _sprite.spriteName = value;
            }
        }
    }

    // Use this for initialization
    void Start()
    {
        _sprite = GetComponent<UISprite>();
        _fallOffTween = GetComponent<TweenPosition>();

        // Reset is skipped when the object has no tween; the tween's starting from value is kept
        // as the default drop offset.
        if (_fallOffTween != null)
        {
            _defaultFallOff = _fallOffTween.from;
            reset();
        }
    }

    /// <summary>
    /// Stops any spin and blanks the sprite, so setupTest can assign a new symbol without it
    /// showing early.
    /// </summary>
    public void hide()
    {
        if (_anim != null)
        {
            StopCoroutine(_anim);
        }
        _anim = null;
        _sprite.spriteName = string.Empty;
    }

    /// <summary>
    /// Ignored while a spin is already running.
    /// </summary>
    public void spin(float delay, float duration)
    {
        if (_anim == null)
        {
            _anim = animRunner(delay, duration);
            StartCoroutine(_anim);
        }
    }

    /// <summary>
    /// Waits delay, then changes frame every 1 / _framesPerSecond seconds until duration has
    /// passed, looping through _numFrames frames from _startFrame.
    /// </summary>
    private System.Collections.IEnumerator animRunner(float delay, float duration)
    {
        var frame = 0;

        yield return new WaitForSeconds(delay);

        var startTime = Time.time;
        while (Time.time - duration < startTime)
        {
            _sprite.spriteName = _prefix + ((_startFrame + frame) % _numFrames).ToString(_frameFormat);
            yield return new WaitForSeconds(1 / _framesPerSecond);

            if (++frame >= _numFrames)
            {
                frame = 0;
            }
        }

        // Clearing the handle first lets the setter below show the stored symbol instead of only
        // storing it.
        _anim = null;

        spriteName = _spriteName;
    }

    /// <summary>
    /// Treats the fruit's current spot as the resting place: the tween runs from the default
    /// position to here, and the fruit is moved to the start.
    /// </summary>
    public void reset()
    {
        _fallOffTween.from = _defaultFallOff;
        _fallOffTween.to = transform.localPosition;
        transform.localPosition = _fallOffTween.from;
        _fallOffTween.ResetToBeginning();
        _fallOffTween.tweenFactor = 0;
    }

    /// <summary>
    /// Returns when the drop finishes, which callers use to time the spin.
    /// </summary>
    public float show(float delay)
    {
        _fallOffTween.delay = delay;
        _fallOffTween.PlayForward();
        return delay + _fallOffTween.duration;
    }

    /// <summary>
    /// Moves the fruit onward from where it is by the default offset subtracted, and returns when
    /// it finishes.
    /// </summary>
    public float fallOff(float delay)
    {
        _fallOffTween.delay = delay;
        _fallOffTween.from = transform.localPosition;
        _fallOffTween.to = _fallOffTween.from - _defaultFallOff;
        _fallOffTween.ResetToBeginning();
        _fallOffTween.tweenFactor = 0;
        _fallOffTween.PlayForward();
        return delay + _fallOffTween.duration;
    }
}
