/*
 * Runs one kid's balloon cycle as a coroutine steered by the shared state field: the kid idles for
 * a while, then holds up a balloon and waits. Outside code ends the wait by changing the state,
 * with Popping for a tap; a wait that runs out raises onExiting and leaves the kid Exiting. show
 * starts a cycle and reset returns sprites, tweens and state to Sitting, each stopping any cycle
 * already running. Start must have run first, since it finds every tween and sprite used.
 */
using UnityEngine;
using System.Collections;

public class FerrisWheelKid : MonoBehaviour
{
	public enum State
	{
		Sitting,
		Idle,
		Waving,
		Exiting,
		Popping,
		Reseting
	}
	
	public delegate void KidEvent( FerrisWheelKid kid );	
	public KidEvent onExiting;
	
	public State state
	{
		get
		{
			return _state;
		}
		set
		{
			_state = value;
		}
	}
	
	public float waitTimeStart
	{
		get
		{
			return _waitStart;
		}
	}
	
	public float idleStart
	{
		get
		{
			return _idleStart;
		}
	}
	
	public string kidName
	{
		set
		{
			// Sprite names are built from the kid name plus a suffix, here "_idle" and later
			// "_balloon".
			_sprite.spriteName = value+"_idle";
			_kidName = value;
		}
	}
	
	private IEnumerator InflateBalloon(float idleTime, float waitTime)
	{
		state = State.Idle;
		_idleStart = Time.time;
		// Leaves early if anything moves the state off Idle, so a switch to Waving skips the rest
		// of the idle time.
		while(Time.time - _idleStart < idleTime && _state == State.Idle)
		{
			yield return 0;
		}
		
		// Only Idle or Waving go on to the balloon; any other state set meanwhile ends the cycle
		// without one.
		if(_state == State.Idle || _state == State.Waving)
		{
			_balloonAlpha.collider.enabled = true;
			_balloonSprite.enabled = true;
			_popSprite.enabled = true;
			_balloonAlpha.ResetToBeginning();
			_popScale.ResetToBeginning();
			
			_balloonSprite.spriteName = _balloonName;
			_sprite.spriteName = _kidName+"_balloon";
			_balloonExit.ResetToBeginning();
			_balloonAlpha.PlayForward();
			
			_balloonScale.duration = waitTime;
			_balloonScale.ResetToBeginning();
			_balloonScale.PlayForward();
			_kidPosition.PlayForward();
			
			state = State.Waving;
			// Start of the balloon wait, read through waitTimeStart to measure the player's
			// response time.
			_waitStart = Time.time;
			while(Time.time - _waitStart < waitTime && _state == State.Waving)
			{
				yield return 0;
			}
			
			_sprite.spriteName = _kidName+"_idle";
			_kidPosition.PlayReverse();
			// -1 marks that no idle phase is in progress.
			_idleStart = -1;
			// Still Waving here means nobody tapped before waitTime ran out.
			if(_state == State.Waving)
			{
				if(onExiting != null)
				{
					onExiting(this);
				}
				_balloonAlpha.collider.enabled = false;
				_balloonExit.PlayForward();
				// Exiting is not cleared here; outside code must set the state back to Sitting
				// once the exit finishes.
				state = State.Exiting;
			}
			else if(_state == State.Popping)
			{
				_popScale.PlayForward();
				_balloonAlpha.PlayReverse();
				_balloonSprite.spriteName = _balloonName+"_burst";
				// Waits for the longer of the pop and fade tweens (0.3 s and 0.5 s give 0.5 s)
				// before the kid may sit again.
				yield return new WaitForSeconds( Mathf.Max(_popScale.duration, _balloonAlpha.duration));
				state = State.Sitting;
			}
		}
		_balloonCoroutine = null;
	}
	
	public void show(float idleTime, float waitTime)
	{
		// Stopping the old cycle first keeps two cycles from changing the state and tweens at
		// once.
		if(_balloonCoroutine != null)
			StopCoroutine(_balloonCoroutine);
		_balloonCoroutine = InflateBalloon(idleTime, waitTime);
		StartCoroutine(_balloonCoroutine);
	}
	
	public void reset()
	{
		_kidPosition.PlayReverse();
		_balloonAlpha.ResetToBeginning();
		_balloonAlpha.PlayReverse();
		_popSprite.enabled = false;
		_balloonSprite.enabled = false;
		_balloonScale.ResetToBeginning();
		_sprite.spriteName = _kidName+"_idle";
		_state = State.Sitting;
		if(_balloonCoroutine != null)
			StopCoroutine(_balloonCoroutine);
		_balloonCoroutine = null;
		_idleStart = -1f;
	}
	
	void Start()
	{
		_sprite = GetComponent<UISprite>();
		// TweenScale children are told apart by tweenGroup: 0 is the balloon and 1 is the pop
		// effect. Other groups are ignored.
		foreach(TweenScale scale in GetComponentsInChildren<TweenScale>())
		{
			if(scale.tweenGroup == 0)
			{
				_balloonScale = scale;
				_balloonSprite = scale.GetComponent<UISprite>();
			}
			else if(scale.tweenGroup == 1)
			{
				_popScale = scale;
				_popSprite = scale.GetComponent<UISprite>();
			}
		}
		_balloonAlpha = _balloonSprite.GetComponent<TweenAlpha>();
		_balloonAlpha.ResetToBeginning();
		_balloonScale.ResetToBeginning();
		_balloonExit = _balloonSprite.GetComponent<TweenPosition>();
		_balloonExit.ResetToBeginning();
		_popScale.ResetToBeginning();
		_kidPosition = GetComponent<TweenPosition>();
		_kidPosition.ResetToBeginning();
		// The balloon's starting sprite name is kept as the base for the "_burst" sprite name.
		_balloonName = _balloonSprite.spriteName;
		_idleStart = -1f;
	}
	
	// Private Data Members
	
	private UISprite _sprite;
	
	private UISprite _balloonSprite;
	private TweenAlpha _balloonAlpha;
	private TweenScale _balloonScale;
	private TweenPosition _balloonExit;
	
	private UISprite _popSprite;
	private TweenScale _popScale;
	private TweenPosition _kidPosition;
	
	private string _kidName;
	private string _balloonName;
	private float _waitStart;
	private float _idleStart;
	private IEnumerator _balloonCoroutine;
	private State _state;
}
