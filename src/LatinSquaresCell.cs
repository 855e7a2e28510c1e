using UnityEngine;

/// <summary>
/// Latin Squares cell control.
/// </summary>
public class LatinSquaresCell : MonoBehaviour {

	/// <summary>
	/// Row Index of this cell in the current level.
	/// </summary>
	public int rowIndex;

	/// <summary>
	/// Column Index of this cell in the current level.
	/// </summary>
	public int columnIndex;

	/// <summary>
	/// Color index for setting cell color.
	/// </summary>
	public int colorIndex;

	private UILabel _text;
	private UISprite _sprite;
	private TweenColor _highlightTween;
	private TweenColor _brightTween;
	private TweenPosition _fallOffTween;
	private TweenPosition _shakeTween;

	private bool _shaking = false;
	private Vector3 _defaultFallOff;
	private Vector3 _fallOffStart;
	private Color _oldColor;
	private int _currentNumber;
	public Color _highlightColor;
	private bool _baked;

	/// <summary>
	/// Gets or sets the current number of this cell.
	/// </summary>
	/// <value>The cell number.</value>
	public int number {
		get {
			return _currentNumber;
		}
		set {
			_currentNumber = value;
			// Zero or less shows an empty label, so 0 marks an empty cell.
			_text.text = value > 0 ? value.ToString() : string.Empty;
		}
	}

	/// <summary>
	/// Gets or sets the background color.
	/// </summary>
	/// <value>The background color.</value>
	public Color color {
		get {
			return _sprite.color;
		}
		set {
			_sprite.color = value;
			// The last colour set through this property is what bright(false) and dim() return to.
			_oldColor = _sprite.color;
		}
	}

	/// <summary>
	/// Gets or sets the color set to text lable.
	/// </summary>
	/// <value>The color of the number.</value>
	public Color numberColor {
		set {
			_text.color = value;
		}
	}

	/// <summary>
	/// Set bright or darkness flag
	/// </summary>
	/// <value>If is bright.</value>
	public bool bright {
		set {
			// After bake() the colour no longer follows drag hovering.
			if ( !_baked ) {
				_sprite.color = value ? _highlightColor : _oldColor;
			}
		}
	}

	/// <summary>
	/// Gets or sets the size of the sprite.
	/// </summary>
	/// <value>The square size.</value>
	public int size {
		get {
			return _sprite.width;
		}
		set {
			_sprite.width = value;
			_sprite.height = value;
		}
	}

	/// <summary>
	/// Gets or sets a value indicating whether this instance is shaking.
	/// </summary>
	/// <value><c>true</c> if shaking; otherwise, <c>false</c>.</value>
	public bool shaking {
		get {
			return _shaking;
		}
		set {
			_shaking = value;
		}
	}

	// Use this for initialization
	void Start () {
		// Cache
		_text = GetComponentInChildren<UILabel>();
		_sprite = GetComponentInChildren<UISprite>();
		_fallOffTween = GetComponent<TweenPosition>();
		_highlightTween = GetComponent<TweenColor>();
		// A cell carries two TweenColor components; the second is taken as the one-shot bright
		// tween, so their order on the object matters.
		_brightTween = GetComponents<TweenColor>()[ 1 ];
		_shakeTween = _text.GetComponent<TweenPosition>();

		// Reset stuff
		_defaultFallOff = _fallOffTween.from;
		// The Inspector's from value is read as an offset; the cell starts offset by it and tweens
		// back to its laid-out position, e.g. offset (0,500,0) at (40,80,0) starts at (40,580,0).
		_fallOffTween.from = transform.localPosition + _defaultFallOff;
		_fallOffTween.to = transform.localPosition;
		transform.localPosition = _fallOffTween.from;
		_fallOffTween.value = _fallOffTween.from;
		// _fallOffStart keeps the laid-out position.
		_fallOffStart = _fallOffTween.to;
		_baked = false;
	}

	/// <summary>
	/// Cell fall off with delay.
	/// </summary>
	/// <param name="delay">Delay.</param>
	public void fallOff( float delay ) {
		_fallOffTween.delay = delay;
		_fallOffTween.from = transform.localPosition;
		// Falls from the current position by the same offset in the other direction, so the cell
		// leaves opposite to where show() brings it in from.
		_fallOffTween.to = _fallOffTween.from - _defaultFallOff;
		_fallOffTween.ResetToBeginning();
		_fallOffTween.PlayForward();
	}

	/// <summary>
	/// Show this cell by play the fall off backwards.
	/// </summary>
	public void show() {
		_fallOffTween.from = transform.localPosition + _defaultFallOff;
		_fallOffTween.to = transform.localPosition;
		// Jumps to the offset start first so the tween does not begin with a visible skip.
		transform.localPosition = _fallOffTween.from;
		_fallOffTween.ResetToBeginning();
		_fallOffTween.PlayForward();
	}

	/// <summary>
	/// Shakes current cell.
	/// </summary>
	public void shake() {
		_shakeTween.ResetToBeginning();
		_shakeTween.PlayForward();
	}

	/// <summary>
	/// Highlight this cell.
	/// </summary>
	/// <param name="loop">If set to <c>true</c> loop.</param>
	public void highlight( bool loop ) {
		if ( loop ) 
		{
			_highlightTween.from = _sprite.color;
			_highlightTween.to = _highlightColor;
			_highlightTween.ResetToBeginning();
			// Enabled instead of played, so the tween's own loop style in the Inspector decides
			// how it repeats; dim() stops it.
			_highlightTween.enabled = true;
		}
		else
		{
			_brightTween.from = _sprite.color;
			_brightTween.to = _highlightColor;
			_brightTween.ResetToBeginning();
			_brightTween.PlayForward();
		}
	}

	/// <summary>
	/// Stop highlight and reset to old color.
	/// </summary>
	public void dim() {
		_highlightTween.ResetToBeginning();
		_highlightTween.enabled = false;
		// The looping tween may have stopped mid-colour, so the stored colour is set back
		// directly.
		_sprite.color = _oldColor;
	}

	/// <summary>
	/// Bake this cell.
	/// Call this function when all the cell in current level have completed.
	/// </summary>
	public void bake() {
		_baked = true;
		_text.color = _highlightColor;
		_text.effectDistance = new Vector2( 1.0f, 1.0f );
		_text.effectStyle = UILabel.Effect.Outline;
	}

	/// <summary>
	/// Reset this cell.
	/// </summary>
	public void reset() {
		_baked = false;
		_text.effectStyle = UILabel.Effect.None;
	}
}
