/*
 * An equation slot that scrolls along a tween path. It shows one Answer's equation, the number
 * dropped on it and a sprite marking the result.
 */
using UnityEngine;

public class RapidSolverSlot : MonoBehaviour
{
    private TweenPosition _scrollTween;
    private UISprite _slotSprite;
    public UILabel _equationText;
    public UILabel _answerText;
    public UILabel _equalsText;
    public UISprite _answerSprite;
    private bool _visible;
    public bool filled;

    #region Members
    /// <summary>
    /// Assigning an Answer reopens the slot for drops and blanks the shown number.
    /// </summary>
    public RapidSolver.Answer realAnswer
    {
        get
        {
            return _realAnswer;
        }
        set
        {
            filled = false;
            _realAnswer = value;
            _equationText.text = value.text;
            number = 0;
        }
    }
    private RapidSolver.Answer _realAnswer;

    public bool visible
    {
        get
        {
            return _visible;
        }
        set
        {
            _equationText.enabled = value;
            _answerText.enabled = value;
            _equalsText.enabled = value;
            _slotSprite.enabled = value;
            _answerSprite.enabled = value;
            _visible = value;
        }
    }

    public int number
    {
        get
        {
            return _currentNumber;
        }
        set
        {
            _currentNumber = value;
            // 0 means no number yet and shows as blank; the Answer constructions give results of
            // at least 1.
            _answerText.text = value > 0 ? value.ToString() : string.Empty;
        }
    }
    private int _currentNumber;

    /// <summary>
    /// Duration of the scroll tween; RapidSolver sets it from curtaskDuraction.
    /// </summary>
    public float speed
    {
        get
        {
            return _scrollTween.duration;
        }
        set
        {
            _scrollTween.duration = value;
        }
    }

    public string spriteName
    {
        set
        {
            _answerSprite.spriteName = value;
        }
    }
    #endregion

    private float timer;

    /// <summary>
    /// Caches the tween and sprite used by visible, speed, reset and place, so Start has to run
    /// before those are used.
    /// </summary>
    void Start()
    {
        _scrollTween = GetComponent<TweenPosition>();
        _slotSprite = GetComponent<UISprite>();
    }

    public void reset()
    {
        visible = true;
        _scrollTween.ResetToBeginning();
        _scrollTween.PlayForward();
    }

    /// <summary>
    /// Hides the slot and starts its scroll at factor pos; reset shows it again.
    /// </summary>
    public void place(float pos)
    {
        visible = false;
        _scrollTween.delay = 0;
        _scrollTween.tweenFactor = pos;
        _scrollTween.PlayForward();
    }
}
