/*
 * Displays one answer bubble: its label text, a correct flag read back by the game, and a collider
 * switched on and off to allow clicks. Tweens bring it in from its grid position and send it out
 * after a round, and two sprites cycle through six frames. Start gathers the child tweens and
 * label, so OnStart and OnDismiss rely on it having run.
 */
using UnityEngine;

public class SoapBubble : MonoBehaviour {
	private const float kTimeToFade = 0.25f;
	private const float kTimeToRevertBadState = 0.5f;

    public UISprite _sprite;
	public UISprite _otherSprite;

	UILabel _text;
	BoxCollider _collider;
	TweenPosition _tweenOnPos;
	TweenPosition _tweenOffPos;
	Vector3 _onPos;
	Vector3 _offPos;
	TweenScale _tweenScale;
	TweenAlpha _tweenAlpha;

	public string text {
		get { return _text.text; }
		set { _text.text = value; }
	}

	bool _correct;
	public bool correct {
		get { return _correct; }
		set { _correct = value; }
	}

	public void Enable() {
        _collider.enabled = true;
    }

	public void Disable() {
		_collider.enabled = false;
     }

    /// <summary>
    /// Captures the current local position, set by the grid, as the target of the entry tween. It
    /// then fades, moves and scales the bubble in after answerDelay, with the collider kept off
    /// until the game enables it.
    /// </summary>
    public void OnStart(float answerDelay) {
        Disable();

        _onPos = transform.localPosition;
        _tweenOnPos.to = _onPos;

        _sprite.alpha = 0f;
        _tweenAlpha.delay = 0.0f;

        _tweenAlpha.delay = answerDelay;
        _tweenAlpha.from = 0f;
        _tweenAlpha.to = 1f;
        _tweenAlpha.ResetToBeginning ();
		_tweenAlpha.PlayForward ();
      
        _sprite.transform.localScale = Vector3.one;

        _tweenOnPos.duration = 0.5f;
        _tweenOnPos.delay = answerDelay;
		_tweenOnPos.ResetToBeginning ();
		_tweenOnPos.PlayForward ();

        _tweenScale.from = new Vector3(0.5f, 0.5f, 1f);
        _tweenScale.to = new Vector3(1f, 1f, 1f);
        _tweenScale.delay = answerDelay;
		_tweenScale.ResetToBeginning ();
		_tweenScale.PlayForward();
    }

    public void Hide(float hideTime) {
        _sprite.alpha = 0;
    }

    Color _spriteColor;
    /// <summary>
    /// Flashes green, then tweens back to the colour captured in Start.
    /// </summary>
    public void OnCorrectChoice() {
        _sprite.color = Color.green;
        TweenColor.Begin(_sprite.gameObject, 0.5f, _spriteColor);
    }

    public void OnIncorrectChoice() {
        _sprite.color = Color.red;
		TweenColor.Begin (_sprite.gameObject, 0.5f, _spriteColor);
	}

    float _timeToRevertColor = 0.0f;

    public void OnDismiss() {
        // Bubbles that are already invisible, such as hidden unused ones, are not animated.
        if (_sprite.alpha == 0.0f)
            return;

        // The right answer waits, grows to twice its size and moves to the local origin while
        // fading. Wrong ones shrink to half size, fade and move outward to twice their on-screen
        // position.
        if (correct) {
            _tweenAlpha.delay = 1.5f;
            _tweenAlpha.from = 1f;
            _tweenAlpha.to = 0f;
            _tweenAlpha.ResetToBeginning ();
			_tweenAlpha.PlayForward ();
            
			_tweenScale.from = Vector3.one;
            _tweenScale.to = new Vector3(2f, 2f, 1.5f);
            _tweenScale.delay = 0.5f;
			_tweenScale.duration = 1.5f;
			_tweenScale.ResetToBeginning ();
			_tweenScale.PlayForward ();

            _tweenOffPos.from = transform.localPosition;
			_tweenOffPos.to = new Vector3 (0f, 0f, 1f);
			_tweenOffPos.duration = 0.75f;
			_tweenOffPos.ResetToBeginning ();
			_tweenOffPos.PlayForward ();
        } else {
            _tweenAlpha.from = 1f;
            _tweenAlpha.to = 0f;
			_tweenAlpha.ResetToBeginning ();
			_tweenAlpha.PlayForward ();
                   	        
			_tweenScale.from = Vector3.one;
            _tweenScale.to = new Vector3(0.5f, 0.5f, 1f);
			_tweenScale.ResetToBeginning ();
			_tweenScale.PlayForward ();

			_tweenOffPos.from = _onPos;

			_tweenOffPos.to = _onPos;
			_tweenOffPos.to.x *= 2;
			_tweenOffPos.to.y *= 2;
			_tweenOffPos.duration = 1.0f;
			_tweenOffPos.ResetToBeginning ();
			_tweenOffPos.PlayForward ();
        }
    }

    void Awake () {
        _collider = GetComponentInChildren<BoxCollider>();
    }

    void Start () {
		_spriteColor = _sprite.color;

        _text = GetComponentInChildren<UILabel>();
		// The first TweenPosition found is used as the exit tween and the second as the entry
		// tween.
		TweenPosition[] positions = GetComponentsInChildren<TweenPosition> ();
		_tweenOffPos = positions[0];
		_tweenOnPos = positions[1];
		_tweenScale = GetComponentInChildren<TweenScale>();
		_tweenAlpha = GetComponentInChildren<TweenAlpha>();

    	
        _sprite.alpha = 0.0f;

        _onPos = _tweenOffPos.to;
        _offPos = _tweenOffPos.from;

		_timeToRevertColor = 0.0f;

		// Picks two different starting frames, out of six, for the two sprites.
		_bubFrame = Random.Range (0, 6);
		_bubOther = Random.Range (0, 6);
		while (_bubFrame == _bubOther)
			_bubOther = Random.Range(0, 6);
    }

	int _frame = 0;
	int _bubFrame;
	int _bubOther;
	string _prefix = "bubble_large_";
	/// <summary>
	/// Every 12 frames both sprites advance one frame, wrapping at 6, so they keep the different
	/// frames they started with.
	/// </summary>
	void Update()
	{
		_frame++;

		if(_frame >= 12)
		{
			_bubFrame++;
			_bubOther++;
			if (_bubFrame >= 6)
				_bubFrame = 0;
			if (_bubOther >= 6)
				_bubOther = 0;

			_sprite.spriteName = _prefix + _bubFrame.ToString("D1");
			_otherSprite.spriteName = _prefix + _bubOther.ToString("D1");
			_frame=0;

		}
			
	}
}
