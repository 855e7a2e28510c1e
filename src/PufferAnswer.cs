/*
 * Drives one answer fish, made of a label it carries, a mouth sprite that follows its state, a
 * blinking eye loop, and position, width and anger tweens. Start turns the fall-off tween's from
 * value into absolute positions and parks the fish away from its rest spot. After that, show
 * slides it in and fallOff slides it out by the same offset. grow widens the fish to fit its
 * label, and happy and angry set a mouth and mark it Animating until OnGrowEnd returns it to Idle.
 * FloatCorrectWord spawns a copy of the correct label that rises, pops and fades, then destroys
 * itself.
 */
using UnityEngine;
using System.Collections;
using System.Linq;

public class PufferAnswer : MonoBehaviour
{
    private UILabel _label;
    private UILabel _correctLabel;
    public UISprite _fishSprite;
    public UISprite _fishEyes;
    public UISprite _fishMouth;
    private TweenWidth _fishWidthTween;
    private TweenPosition _fallOffTween;
    private TweenPosition _angerTween;
    private Vector3 _defaultFallOff;
    private Vector3 _fallOffStart;
    public enum FishState
    {
        Idle,
        Waiting,
        Animating
    }

    /// <summary>
    /// The setter shows the open mouth while Waiting or Animating and the idle mouth otherwise.
    /// happy and angry write _state directly so their own mouth sprite is kept.
    /// </summary>
    public FishState state
    {
        get { return _state; }
        set
        {
            _state = value;
            if (value == FishState.Waiting || value == FishState.Animating)
            {
                _fishMouth.spriteName = "open";
            }
            else
            {
                _fishMouth.spriteName = "idle";
            }
        }
    }
    private FishState _state;
    private Coroutine _blinker;

    public string text
    {
        get
        {
            return _label.text;
        }
        set
        {
            _label.text = value;
        }
    }

    void Start()
    {
        var labels = GetComponentsInChildren<UILabel>();
        // Single throws unless exactly one child label has each name.
        _label = labels.Single(label => label.name == "answer label");
        _correctLabel = labels.Single(label => label.name == "correct label");

        var myTweenPosition = GetComponentsInChildren<TweenPosition>();
        foreach (TweenPosition tween in myTweenPosition)
        {
            if (tween.tweenGroup == 0)
                _fallOffTween = tween;
            else if (tween.tweenGroup == 1)
                _angerTween = tween;
        }
        _fallOffTween = GetComponent<TweenPosition>();
        _fishWidthTween = GetComponentInChildren<TweenWidth>();

        // The tween's from value is read as an offset from the rest spot. Example: rest (0, 0) and
        // offset (0, -300) give from (0, -300) and to (0, 0). The fish starts at (0, -300), and
        // _fallOffStart keeps (0, 0) for show.
        _defaultFallOff = _fallOffTween.from;
        _fallOffTween.from = transform.localPosition + _defaultFallOff;
        _fallOffTween.to = transform.localPosition;
        transform.localPosition = _fallOffTween.from;
        _fallOffTween.value = _fallOffTween.from;
        _fallOffStart = _fallOffTween.to;
        StartCoroutine(blinker());
    }

    /// <summary>
    /// Runs for the life of the object, blanking the eyes for 0.05 s every 2 to 5 s.
    /// </summary>
    IEnumerator blinker()
    {
        while (true)
        {
            yield return new WaitForSeconds(Random.Range(2.0f, 5.0f));

            _fishEyes.alpha = 0.0f;
            yield return new WaitForSeconds(0.05f);
            _fishEyes.alpha = 1.0f;
        }
    }

    public void FloatCorrectWord()
    {
        var correctLabel = (GameObject)Instantiate(_correctLabel.gameObject);
        correctLabel.transform.parent = _correctLabel.transform.parent;
        correctLabel.transform.localScale = Vector3.one;
        var label = correctLabel.GetComponent<UILabel>();
        label.text = _label.text;

        var positionTween = correctLabel.GetComponent<TweenPosition>();
        var alphaTween = correctLabel.GetComponent<TweenAlpha>();
        var scaleTween = correctLabel.GetComponent<TweenScale>();

        positionTween.duration = 0.25f;
        scaleTween.duration = 0.25f;
        alphaTween.duration  = scaleTween.duration;

        positionTween.from = _label.transform.localPosition;
        positionTween.to = new Vector3(_label.transform.localPosition.x, _label.transform.localPosition.y + 85, 0);

        // The copy rises 85 units in 0.25 s, scales up when it arrives, then scales back while
        // fading, and is destroyed when the fade ends. oneShot matters because scaleTween finishes
        // again after PlayReverse, and contract must not run a second time.
        EventDelegate expand = new EventDelegate(() =>
        {
            scaleTween.enabled = true;
            scaleTween.PlayForward();
        });
        expand.oneShot = true;
        positionTween.AddOnFinished(expand);
        EventDelegate contract = new EventDelegate(() =>
        {
            scaleTween.PlayReverse();
            alphaTween.enabled = true;
            alphaTween.PlayForward();
        });
        contract.oneShot = true;
        scaleTween.AddOnFinished(contract);
        EventDelegate destroy = new EventDelegate(() =>
        {
            Destroy(correctLabel);
        });
        
        alphaTween.AddOnFinished(destroy);

        positionTween.PlayForward();
    }

    public void happy()
    {
        _fishMouth.spriteName = "happy";
        _state = FishState.Animating;
    }

    public void angry()
    {
        _fishMouth.spriteName = "sad";
        _state = FishState.Animating;
        _angerTween.ResetToBeginning();
        _angerTween.PlayForward();
    }

    /// <summary>
    /// Only clears a mood set by happy or angry; Waiting is left as it is.
    /// </summary>
    public void OnGrowEnd()
    {
        if (_state == FishState.Animating)
        {
            _state = FishState.Idle;
            _fishMouth.spriteName = "idle";
        }
    }

    public void grow(float delay = 0f)
    {
        _fishWidthTween.delay = delay;
        _fishWidthTween.from = _fishSprite.width;
        // Grows from the current width to 85 units wider than the label text.
        _fishWidthTween.to = _label.width + 85;
        _fishWidthTween.ResetToBeginning();
        _fishWidthTween.PlayForward();
    }

    public void fallOff(float delay = 0f)
    {
        _fallOffTween.delay = delay;
        _fallOffTween.from = transform.localPosition;
        // Moves away from wherever the fish is now, by the same offset Start recorded.
        _fallOffTween.to = _fallOffTween.from + _defaultFallOff;
        _fallOffTween.ResetToBeginning();
        _fallOffTween.PlayForward();
    }

    public void show()
    {
        _fallOffTween.from = _fallOffStart + _defaultFallOff;
        _fallOffTween.to = _fallOffStart;
        transform.localPosition = _fallOffTween.from;
        _fallOffTween.ResetToBeginning();
        _fallOffTween.PlayForward();
    }
}
