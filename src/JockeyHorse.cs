/*
 * Drives a horse sprite along the track and decides what happens at each hurdle. Hurdles are
 * announced through onHurdleAppeared and queued. Player input calls jump() or avoid(), which only
 * arm a response. OnTriggerEnter then carries out the armed jump or avoid on reaching the hurdle,
 * or a crash if nothing was armed, each only when the matching delegate returns true. Jumps play
 * the jump tween and then the land tween; avoids play a forward and then a return set of move,
 * rotate and width tweens. The finish callbacks move AnimState on and report through
 * onJumpAvoidFinished. reset() must follow Start, because it clears the list Start creates, and
 * trackSpeed needs reset() first.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;


public class JockeyHorse : MonoBehaviour
{
	/// <summary>
	/// OnTriggerEnter only jumps, avoids or crashes when the matching handler returns true;
	/// otherwise it falls through to the next option.
	/// </summary>
	public delegate bool HorseEvent(JockeyHurdle hurdle);
	
	/// <summary>
	/// Finished ends the walk-frame coroutine. A crash stops with Finished rather than Crashing, so
	/// isCrashed also checks for the crash sprite.
	/// </summary>
	private enum AnimState
	{
		Idle,
		Walking,
		Jumping,
		Landing,
		AvoidingStart,
		AvoidingEnd,
		Crashing,
		Finished
	}

	public HorseEvent onJump,
					  onAvoid,
					  onCrash,
					  onJumpAvoidFinished,
					  onReachedFinishLine;
	private UISprite _sprite;
	public string _walkPrefix;
	public string _walkFrameFormat;
	public int _numWalkFrames;
	public float _walkSpeed;
	public string _idleFrame,
				  _jumpFrame,
				  _landFrame,
				  _crashedFrame,
				  _finishFrame;
	public float _avoidHoldTime;
	/// <summary>
	/// Added to the sprite depth for the whole avoid and subtracted when it ends, so the two must
	/// stay paired.
	/// </summary>
	public int _avoidDepthOffset;
	
	/// <summary>
	/// _jumpWhenReady and _avoidWhenReady are armed by jump()/avoid() and used up at the next
	/// hurdle; each setter refuses while the other flag is set. _avoidRemaining forces an avoid at
	/// every hurdle.
	/// </summary>
	private bool _jumpWhenReady,
				 _avoidWhenReady,
				 _avoidRemaining;
	/// <summary>
	/// Last hurdle reached; handed to onJumpAvoidFinished when the jump or avoid completes, then
	/// cleared.
	/// </summary>
	private JockeyHurdle _lastHurdle;
	/// <summary>
	/// Announced but not yet reached hurdles, in order of announcement; jump() and avoid() can only
	/// arm while this list is non-empty.
	/// </summary>
	private List<JockeyHurdle> _nextHurdles;
	
	public TweenPosition _jumpTween,
						 _landTween,
						 _avoidMoveTween;
	public TweenRotation _avoidRotateTween;
	public TweenScale _avoidWidthTween;
	/// <summary>
	/// Inspector target scale, kept because the avoid's return leg overwrites the tween's from/to.
	/// </summary>
	private Vector3 _avoidWidthTo;
	public TweenPosition _trackTween;
	public GameObject scoreTarget;
	
	private AnimState _animState;
	private bool _isSlow;
	
	/// <summary>
	/// Durations are captured on the first reset() so trackSpeed always scales from the originals
	/// and never compounds: a 0.5s tween at trackSpeed 0.8 becomes 0.4s however often it is set.
	/// </summary>
	private Dictionary<UITweener, float> _defaultTweenSpeeds;
	private float _defaultAvoidHoldTime,
				  _defaultWalkSpeed;

	public bool isIdle		{ get { return _animState == AnimState.Idle; } }
	public bool isWalking	{ get { return _animState == AnimState.Walking; } }
	public bool isJumping	{ get { return _animState == AnimState.Jumping; } }
	public bool isLanding	{ get { return _animState == AnimState.Landing; } }
	public bool isAvoiding	{ get { return _animState == AnimState.AvoidingStart || _animState == AnimState.AvoidingEnd; } }
	public bool isCrashed	{ get { return _animState == AnimState.Crashing || _sprite.spriteName == _crashedFrame; } }
	
	public bool canJump		{ get { return !isJumping && !isLanding && !isAvoiding; } }
	
	/// <summary>
	/// With nothing armed, reaching a hurdle while walking leads to a crash check.
	/// </summary>
	public bool willCrash	{ get { return !(_jumpWhenReady || _avoidWhenReady); } }
	
	public bool avoidRemainingHurdles { set { _avoidRemaining = value; } }
	
	public bool isSlow
	{
		get { return _isSlow; }
		set { _isSlow = value; }
	}
	
	/// <summary>
	/// A higher value gives longer durations and so slower tweens; throws if reset() has not yet
	/// filled the defaults.
	/// </summary>
	public float trackSpeed
 	{
	 	set
	 	{
	 		foreach (KeyValuePair<UITweener, float> c in _defaultTweenSpeeds)
	 			c.Key.duration = c.Value * value;
 		}
 	}
	
	void Start()
	{
		_sprite = GetComponent<UISprite>();
		_nextHurdles = new List<JockeyHurdle>();
		_avoidWidthTo = _avoidWidthTween.to;
		_sprite.spriteName = _idleFrame;
	}
	
	/// <summary>
	/// While walking or avoiding it shows the next walk frame every 1/_walkSpeed seconds, wrapping
	/// at _numWalkFrames. For example, frame 2 with format "00" gives the prefix plus "02".
	/// Otherwise it re-checks every frame, and it exits once the state is Finished.
	/// </summary>
	IEnumerator animRunner()
	{
		int frame = 0;
		while (_animState != AnimState.Finished)
		{
			if (!isWalking && !isAvoiding)
				yield return 0;
			else
			{
				_sprite.spriteName = _walkPrefix + (frame % _numWalkFrames).ToString(_walkFrameFormat);
				if (++frame >= _numWalkFrames)
					frame = 0;
				yield return new WaitForSeconds(1.0f / _walkSpeed);
			}
		}
	}
	
	public void reset()
	{
		// Only the first call takes the snapshot, so later resets keep the originals.
		if (_defaultTweenSpeeds == null)
		{
			_defaultWalkSpeed = _walkSpeed;
			_defaultAvoidHoldTime = _avoidHoldTime;
			_defaultTweenSpeeds = new Dictionary<UITweener, float>();
			foreach (UITweener c in GetComponents<UITweener>())
				_defaultTweenSpeeds[c] = c.duration;
		}
		
		_avoidRemaining = false;
		_lastHurdle = null;
		_nextHurdles.Clear();
		// Returns the jump tween to its start so a run doesn't begin mid-jump.
		_jumpTween.ResetToBeginning();
		if (_sprite != null)
			_sprite.spriteName = _idleFrame;
	}
	
	public void walk()
	{
		// Only starting from Idle or Finished keeps an already walking horse from starting a
		// second frame coroutine; it also clears stale armed actions.
		if (_animState == AnimState.Finished || _animState == AnimState.Idle)
		{
			_jumpWhenReady = false;
			_avoidWhenReady = false;
			_animState = AnimState.Walking;
			StartCoroutine(animRunner());
		}
	}
	
	public void stop()
	{
		_animState = AnimState.Finished;
	}
	
	private void OnTriggerEnter(Collider other)
	{
		JockeyHurdle hurdle = other.GetComponent<JockeyHurdle>();
		JockeyHurdle nextHurdle = _nextHurdles.Count > 0 ? _nextHurdles[0] : null;
		
		if (other.GetComponent<JockeyFinishLine>() != null)
		{
			onReachedFinishLine(null);
			_sprite.spriteName = _finishFrame;
			stop();
			return;
		}
		
		// The reached hurdle leaves the pending list, so the next jump()/avoid() needs another
		// announced hurdle.
		_nextHurdles.Remove(hurdle);
		
		if (hurdle == null)
			return;
		
		// Overrides any armed jump so every remaining hurdle is avoided.
		if (_avoidRemaining)
		{
			_jumpWhenReady = false;
			_avoidWhenReady = true;
		}
		
		// The checks run in priority order: jump, then avoid, then crash. A crash only happens
		// while walking, so contact during a jump or avoid just records the hurdle. If onJump
		// returns false while the horse is walking, onAvoid or onCrash is consulted next.
		if (_jumpWhenReady && onJump(hurdle))
		{
			hurdle.hide();
			jumpNow();
		}
		else if (_avoidWhenReady && onAvoid(hurdle))
			avoidNow();
		else if (_animState == AnimState.Walking && onCrash(hurdle))
		{
			_sprite.spriteName = _crashedFrame;
			stop();
		}
		
		_lastHurdle = hurdle;
	}
	
	public void jump()
	{
		// Allowed while walking, landing or returning from an avoid, so input can be queued before
		// the previous move ends.
		if (_animState == AnimState.Walking || _animState == AnimState.Landing || _animState == AnimState.AvoidingEnd)
			if (_nextHurdles.Count > 0 && !_avoidWhenReady)
				_jumpWhenReady = true;
	}
	
	public void avoid()
	{
		if (_animState == AnimState.Walking || _animState == AnimState.Landing || _animState == AnimState.AvoidingEnd)
			if (_nextHurdles.Count > 0 && !_jumpWhenReady)
				_avoidWhenReady = true;
	}
	
	/// <summary>
	/// Plays the outward leg of the avoid: move, rotate and width tweens from their starts with no
	/// delay.
	/// </summary>
	private void avoidNow()
	{
		if (isIdle || isWalking)
		{
			_avoidWhenReady = false;
			
			_animState = AnimState.AvoidingStart;
			
			_avoidMoveTween.delay = 0.0f;
			_avoidMoveTween.PlayForward();
			
			_avoidRotateTween.delay = 0.0f;
			_avoidRotateTween.ResetToBeginning();
			_avoidRotateTween.PlayForward();
			
			_avoidWidthTween.to = _avoidWidthTo;
			_avoidWidthTween.from = Vector3.one;
			_avoidWidthTween.delay = 0.0f;
			_avoidWidthTween.ResetToBeginning();
			_avoidWidthTween.PlayForward();
			
			_sprite.depth += _avoidDepthOffset;
		}
	}
	
	/// <summary>
	/// Advances the two-leg avoid. From AvoidingStart it plays the return leg after _avoidHoldTime,
	/// reversing the move, negating the rotation target and scaling the width back to one. From
	/// AvoidingEnd it restores the rotation sign, depth and walking state, then reports the hurdle.
	/// </summary>
	public void onAvoidTweenFinished()
	{
		if (_animState == AnimState.AvoidingEnd)
		{
			_avoidRotateTween.to = -_avoidRotateTween.to;
			_animState = AnimState.Walking;
			_sprite.depth -= _avoidDepthOffset;
			onJumpAvoidFinished(_lastHurdle);
			_lastHurdle = null;
		}
		else if (_animState == AnimState.AvoidingStart)
		{
			_animState = AnimState.AvoidingEnd;
			_avoidMoveTween.delay = _avoidHoldTime;
			_avoidMoveTween.enabled = false;
			_avoidMoveTween.PlayReverse();
			
			_avoidRotateTween.delay = _avoidHoldTime;
			_avoidRotateTween.ResetToBeginning();
			_avoidRotateTween.to = -_avoidRotateTween.to;
			_avoidRotateTween.PlayForward();
			
			_avoidWidthTween.delay = _avoidHoldTime;
			_avoidWidthTween.to = Vector3.one;
			_avoidWidthTween.from = _avoidWidthTo;
			_avoidWidthTween.ResetToBeginning();
			_avoidWidthTween.PlayForward();
		}
	}
	
	public void onHurdleAppeared(JockeyHurdle hurdle)
	{
		_nextHurdles.Add(hurdle);
	}
	
	private void jumpNow()
	{
		if (isIdle || isWalking)
		{
			_jumpWhenReady = false;
			
			_sprite.spriteName = _jumpFrame;
			_animState = AnimState.Jumping;
			_jumpTween.ResetToBeginning();
			_jumpTween.PlayForward();
		}
	}
	
	/// <summary>
	/// Swaps to the landing sprite and plays the land tween from its start.
	/// </summary>
	public void onJumpFinshed()
	{
		_sprite.spriteName = _landFrame;
		_animState = AnimState.Landing;
		_landTween.ResetToBeginning();
		_landTween.PlayForward();
	}
	
	/// <summary>
	/// If something moved the state away from Landing in the meantime, the horse goes Idle instead
	/// of resuming the walk; either way the hurdle is reported.
	/// </summary>
	public void onLandFinished()
	{
		if (_animState != AnimState.Landing)
			_animState = AnimState.Idle;
		else
			_animState = AnimState.Walking;
		
		onJumpAvoidFinished(_lastHurdle);
		_lastHurdle = null;
	}
}
