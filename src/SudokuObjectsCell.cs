/*
 * Draws one board cell: its outline colour, the number shown as a "fruit" sprite, and several
 * tweens for highlight, brightness, glow and sliding in or out. Start caches the sprites and
 * tweens and then offsets the cell by the slide tween's authored start position so it can slide
 * into place. show and fallOff reuse that offset to move in and out. bake makes the bright setter
 * do nothing, and reset turns it back on.
 */
using UnityEngine;

public class SudokuObjectsCell : MonoBehaviour
{
	//outline the cell
	private UISprite _sprite;
	private UISprite _fruitSprite;
	
	//flash color
	private TweenColor _highlightTween;
	private TweenScale _scaleTween;
	private TweenColor _brightTween;
	private TweenPosition _fallOffTween;
	/// <summary>
	/// Offset taken from the slide tween's authored from value in Start; show adds it and fallOff
	/// subtracts it.
	/// </summary>
	private Vector3 _defaultFallOff;
	private Vector3 _fallOffStart;

	private Color _oldColor;
	public Color _highlightColor;
	public Color _falseHighlightColor;

	private bool _baked;

	// indexed location: 0-8
	public int rowIndex;
	public int columnIndex;
	public int colorIndex;

	// currently displayed number: 0-9
	// 0 = no number
	private int _currentNumber;

	public int number
	{
		get
		{
			return _currentNumber;
		}
		set
		{
			_currentNumber = value;

			// A value of 3 selects sprite "fruit3"; zero or a negative value clears the sprite.
			if (_currentNumber > 0)
			{
				_fruitSprite.spriteName = "fruit" + _currentNumber;
			}
			else
			{
				_fruitSprite.spriteName = string.Empty;
			}
		}
	}

	public Color color
	{
		get { return _sprite.color; }
		set 
		{ 
			_sprite.color = value;
			// Keeps the base colour so that bright = false can restore it.
			_oldColor = _sprite.color;
		}
	}
	
	public Color highlightColor
	{
		get { return _highlightColor; }
		set
		{
			_highlightColor = value;
			_highlightTween.to = _highlightColor;
		}
	}

	public Color numberColor
	{
		set
		{
			_fruitSprite.color = value;
		}
	}
	
	public bool bright
	{
		set
		{
			// Once baked, brightness changes are ignored until reset is called.
			if(_baked)
				return;
			if(value)
				_sprite.color = _highlightColor;
			else
				_sprite.color = _oldColor;
		}
	}

	public int size
	{
		get { return _sprite.width; }
		set {
			_sprite.width = value;
			_sprite.height = value;
		}
	}

	public void Glow()
	{
		var ts = _fruitSprite.GetComponent<TweenScale>();
		ts.ResetToBeginning();
		ts.enabled = true;
		ts.Toggle();
		// The glow is reset after four tween durations; a duration of 0.5 gives 2 seconds.
		Invoke("ResetGlow", ts.duration*4f);
	}

	private void ResetGlow()
	{
		var ts = _fruitSprite.GetComponent<TweenScale>();
		// The target is set to 2.9 while the tween is reset and disabled, then left at 4 for the
		// next Glow.
		ts.to = new Vector3(2.9f, 2.9f, 1.0f);
		ts.ResetToBeginning();
		ts.enabled = false;
		ts.to = new Vector3(4f, 4f, 1f);
	}

    void Start()
    {
        _sprite = GetComponentInChildren<UISprite>();
        // The first child must carry the fruit sprite; _sprite is whichever UISprite
        // GetComponentInChildren finds first, and that can be this object's own sprite.
        _fruitSprite = transform.GetChild(0).GetComponent<UISprite>();

	    _fallOffTween = GetComponent<TweenPosition>();
        _highlightTween = GetComponent<TweenColor>();
		_brightTween = GetComponent<TweenColor>();
	    // Both fields start as the first TweenColor found; tweenGroup 1 is then used for highlight
	    // and group 0 for bright, and if neither group is present both stay on that first tween.
	    foreach (var tc in GetComponents<TweenColor>())
	    {
		    if(tc.tweenGroup == 1)
			    _highlightTween = tc;
			if(tc.tweenGroup == 0)
			    _brightTween = tc;
	    }
        _highlightTween.ResetToBeginning();
		_brightTween.ResetToBeginning();
	    // With an authored from of (0,-500,0) and the cell at (100,100,0), the tween runs from
	    // (100,-400,0) to (100,100,0) and the cell starts at (100,-400,0).
	    _defaultFallOff = _fallOffTween.from;
	    _fallOffTween.from = transform.localPosition + _defaultFallOff;
	    _fallOffTween.to = transform.localPosition;
	    transform.localPosition = _fallOffTween.from;
	    _fallOffTween.value = _fallOffTween.from;
	    _fallOffStart = _fallOffTween.to;
		 _baked = false;
    }

	public void fallOff(float delay)
	{
		_fallOffTween.delay = delay;
		_fallOffTween.from = transform.localPosition;
		// Moves by the same offset in the opposite direction: an offset of (0,-500,0) sends the
		// cell 500 units up.
		_fallOffTween.to = _fallOffTween.from - _defaultFallOff;
		_fallOffTween.ResetToBeginning();
		_fallOffTween.PlayForward();
	}

	/// <summary>
	/// The current local position is taken as the resting place, so this should be called while the
	/// cell sits where it belongs.
	/// </summary>
	public void show()
	{
		_fallOffTween.from = transform.localPosition + _defaultFallOff;
		_fallOffTween.to = transform.localPosition;
		transform.localPosition = _fallOffTween.from;
		_fallOffTween.ResetToBeginning();
		_fallOffTween.PlayForward();
	}

    public void highlight(bool loop)
    {
	    
		// True drives the highlight tween and false drives the bright tween; whether either one
		// repeats depends on how its tween is set up.
		if(loop)
		{
		    _highlightTween.from = _sprite.color;
		    _highlightTween.to = _highlightColor;
		    _highlightTween.ResetToBeginning();
		    _highlightTween.PlayForward();
			return;
	    }
	    _brightTween.from = _sprite.color;
	    _brightTween.to = _highlightColor;
	    _brightTween.ResetToBeginning();
	    _brightTween.PlayForward();
    }

	public void falseHighlight()
	{
		// Skips restarting the tween when the outline already shows the false-highlight colour.
		if(_sprite.color != _falseHighlightColor)
		{
			_highlightTween.from = _sprite.color;
			_highlightTween.to = _falseHighlightColor;
			_highlightTween.ResetToBeginning();
			_highlightTween.PlayForward();
		}

	}

    // stops the cell from glowing
    public void dim()
    {
        // Only the highlight tween is stopped; the bright tween and the current sprite colour are
        // left as they are.
        _highlightTween.ResetToBeginning();
		_highlightTween.enabled = false;
    }
	//after dim no longer dims and flashing
	public void bake()
	{
		_baked = true;
	}

	//after dim can dim again
	public void reset()
	{
		// Also rewinds and disables the bright tween, which dim does not touch.
		_baked = false;
		_brightTween.ResetToBeginning();
		_brightTween.enabled = false;
	}
}
