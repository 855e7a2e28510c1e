/*
 * Drives one two-sided card: a flip shrinks the card's width to zero, swaps the sprite and colour
 * at that midpoint, then grows it back, with a bounce tween running alongside. Before a player
 * flip starts, onCardFlippedStart can veto it, and onCardFlipped fires once the card has fully
 * turned. A position tween makes the card fall in from an offset and fall away again, and enabling
 * or disabling the collider switches input on and off.
 */
using UnityEngine;

public class MatchMakerCard : MonoBehaviour
{
    public delegate void OnCardFlipped(MatchMakerCard card);
    public delegate bool OnCardFlippedStart(MatchMakerCard card);
    public OnCardFlipped onCardFlipped;
    public OnCardFlippedStart onCardFlippedStart;

    private UISprite _cardSprite;
    private UISprite _cardBorderSprite;
    private Color _cardFrontFaceColor;
    private string _cardFrontFaceName;
    private Color _cardBackFaceColor;
    private string _cardBackFaceName;
    /// <summary>
    /// Only FrontFace and BackFace are resting states; the two To states last from a flip's start
    /// to its midpoint.
    /// </summary>
    private State _state = State.FrontFace;
    private TweenWidth _flipTween;
    private TweenScale _bounceScaleTween;
    private TweenPosition _bounceTween;
    private Vector3 _defaultBounceOffset;
    
    private TweenPosition _fallOffTween;
    /// <summary>
    /// Offset the card falls in from, read from the fall tween as set in the editor.
    /// </summary>
    private Vector3 _defaultFallOff;

    private BoxCollider _collider;
    
    public string frontFace
    {
        get { return _cardFrontFaceName; }
        set {
            _cardFrontFaceName = value; 
            // The sprite changes only when the front is showing or about to show; otherwise the
            // name is kept for the next flip.
            if (_state == State.FrontFace || _state == State.BackFaceToFrontFace) _cardSprite.spriteName = value; 
        }
    }

    public string backFace
    {
        get { return _cardBackFaceName; }
        set {
            _cardBackFaceName = value; 
            if (_state == State.BackFace || _state == State.FrontFaceToBackFace) _cardSprite.spriteName = value;
        }
    }

    public Color frontFaceColor
    {
        set { 
            //If we're on the front face, change the color!
            if (state == State.FrontFace) _cardBorderSprite.color = value; 
            _cardFrontFaceColor = value; 
        }
    }

    public Color backFaceColor
    {
        set { 
            //If we're on the back face, change the color!
            if (state == State.BackFace) _cardBorderSprite.color = value; 
            _cardBackFaceColor = value; 
        }
    }

    public State state 
    {
        get { return _state; }
    }

    /// <summary>
    /// Input is just the collider: a disabled collider receives no clicks.
    /// </summary>
    public bool allowInput
    {
        set
        {
            _collider.enabled = value;
        }
    }

    /// <summary>
    /// Size is the border sprite's width; setting it keeps the card square.
    /// </summary>
    public int size
    {
        get
        {
            return _cardBorderSprite.width;
        }
        set
        {
            _cardBorderSprite.width = value;
            _cardBorderSprite.height = value;
        }
    }
    
    void Awake()
    {
        // The card's own sprite is the border; another child sprite draws the face.
        _cardBorderSprite = GetComponent<UISprite>();
        foreach (UISprite sprite in GetComponentsInChildren<UISprite>())
        {
            if (_cardBorderSprite != sprite)
            {
                _cardSprite = sprite;
            }
        }

        _cardFrontFaceName = _cardSprite.spriteName;
        _flipTween = GetComponent<TweenWidth>();
        _bounceScaleTween = GetComponent<TweenScale>();
        foreach (TweenPosition tween in GetComponents<TweenPosition>())
        {
            // Tween group 0 marks the fall tween; any other group is taken as the bounce.
            if (tween.tweenGroup == 0)
            {
                _fallOffTween = tween;
            }
            else
            {
                _bounceTween = tween;
            }
        }
        _collider = GetComponent<BoxCollider>();

        // The authored bounce distance is reused from the card's current position on every flip.
        _defaultBounceOffset = _bounceTween.to - _bounceTween.from;
    }

    // Use this for initialization
    void Start()
    {
        if(_fallOffTween != null)
        {
            // The authored from value is treated as an offset, and the card starts displaced by it
            // so show can play it back into place.
            _defaultFallOff = _fallOffTween.from;
            _fallOffTween.from = this.transform.localPosition + _defaultFallOff;
            _fallOffTween.to = this.transform.localPosition;
            this.transform.localPosition = _fallOffTween.from;
            _fallOffTween.value = _fallOffTween.from;
        }
    }

    public void onFlipTweenFinished()
    {
        // At the midpoint the sprite and colour are swapped and both tweens run back; after the
        // grow phase the state is resting, so the callback fires.
        if (_state == State.FrontFaceToBackFace)
        {
            _cardBorderSprite.color = _cardBackFaceColor;
            _cardSprite.spriteName = _cardBackFaceName;
            _state = State.BackFace;
            
            _flipTween.Toggle();
            _bounceTween.Toggle();
        }
        else if (_state == State.BackFaceToFrontFace)
        {
            _cardBorderSprite.color = _cardFrontFaceColor;
            _cardSprite.spriteName = _cardFrontFaceName;
            _state = State.FrontFace;
            _flipTween.Toggle();
            _bounceTween.Toggle();
        }
        else if(onCardFlipped != null)
        {
            onCardFlipped(this);
        }
    }

    public void flip()
    {
        forceFlip();
    }

    public void forceFlip(bool force = false)
    {
        // Flips are refused while the tween runs or the card is mid-turn.
        if (_flipTween.enabled || (_state != State.FrontFace && _state != State.BackFace)) return;
        
        // force skips the veto, letting the game turn cards outside the player's turn.
        if (!force && onCardFlippedStart != null && onCardFlippedStart(this) == false)
        {
            return;
        }
        

        if (_state == State.BackFace) _state = State.BackFaceToFrontFace;
        else _state = State.FrontFaceToBackFace;

        _bounceTween.from = this.transform.localPosition;
        _bounceTween.to = _bounceTween.from + _defaultBounceOffset;
        _bounceTween.Toggle();

        _flipTween.from = _cardBorderSprite.width;
        _flipTween.to = 0;
        _flipTween.Toggle();

        allowInput = false;
    }

    /// <summary>
    /// Moves the card away by its fall offset after delay and returns when it will finish.
    /// </summary>
    public float fallOff(float delay)
    {
        allowInput = false;
        _fallOffTween.delay = delay;
        _fallOffTween.from = this.transform.localPosition;
        _fallOffTween.to = _fallOffTween.from - _defaultFallOff;
        _fallOffTween.ResetToBeginning();
        _fallOffTween.PlayForward();

        return _fallOffTween.duration + delay;
    }

    public void show()
    {
        _state = State.FrontFace;
        allowInput = false;
        _fallOffTween.ResetToBeginning();
        _fallOffTween.PlayForward();
    }

    /// <summary>
    /// Clears both face names while the state is FrontFace, so the face sprite is blanked, and
    /// re-arms the fall tween from the card's current position.
    /// </summary>
    public void reset()
    {
        _state = State.FrontFace;
        frontFace = string.Empty;
        backFace = string.Empty;
        _cardBorderSprite.color = _cardFrontFaceColor;
        _fallOffTween.from = this.transform.localPosition + _defaultFallOff;
        _fallOffTween.to = this.transform.localPosition;
        this.transform.localPosition = _fallOffTween.from;
    }

    public override string ToString()
    {
        // A '#' marks whichever side is showing.
        return base.ToString() + " [ " + (_state == State.FrontFace ? "#" : string.Empty) + frontFace + " | " + (_state == State.BackFace ? "#" : string.Empty) + backFace + " ]";
    }
    
    public enum State
    {
        Appearing,
        FrontFace,
        FrontFaceToBackFace,
        BackFace,
        BackFaceToFrontFace,
    }
}
