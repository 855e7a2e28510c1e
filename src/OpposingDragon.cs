/*
 * Animates an opposing dragon made of NGUI sprites and tweens through landing, idling, breathing
 * fire, flying away and dying. Start sorts the object's TweenPosition components by tweenGroup
 * into fly, death and hurt tweens. Playing the fly tween forward lands the dragon, and playing it
 * in reverse sends it away. Other code calls land, breathFire, stopFire, flyAway, hurt and die,
 * and learns through onDragonEvent when onLanded completes a landing. The state starts as
 * FlyingAway.
 */
using UnityEngine;
using System.Collections;

public class OpposingDragon : MonoBehaviour 
{
	public enum State
	{
		Idle,
		Landing,
		BreathingFire,
		FlyingAway,
		Dying,
	}
	
	public delegate void DragonEvent(State state);
	public DragonEvent onDragonEvent;
	
	private TweenColor[] _colorTweens;
	
	private TweenPosition _flyTween;
	private TweenPosition _hurtTween;
	private TweenPosition _deathTween1;
	public TweenRotation _deathTween2;
	
	public UISprite _ground;
	
	private UISprite _sprite;
	
	public OpposingDragonTarget _leftWing;
	private UISprite _leftWingSprite;
	
	public OpposingDragonTarget _rightWing;
	private UISprite _rightWingSprite;
	
	public UISprite _fireHeadSprite;
	public UISprite _fireSprite;
	private TweenAlpha _fireTween;
	
	public string _wingOpenFrame;
	public string _wingClosedFrame;
	public string _torsoSittingFrame;
	public string _torsoFlyingFrame;
	public string _torsoFireFrame;
	
	private State _state;
	
	public State state
	{
		get
		{
			return _state;
		}
	}
	
	/// <summary>
	/// Open or closed lives only in the wing sprite's name, so the getter is true only while the
	/// open frame shows.
	/// </summary>
	public bool leftWingOpen
	{
		get
		{
			return _leftWingSprite.spriteName == _wingOpenFrame;
		}
		set
		{
			_leftWingSprite.spriteName = value ? _wingOpenFrame : _wingClosedFrame;
		}
	}
	
	public bool rightWingOpen
	{
		get
		{
			return _rightWingSprite.spriteName == _wingOpenFrame;
		}
		set
		{
			_rightWingSprite.spriteName = value ? _wingOpenFrame : _wingClosedFrame;
		}
	}
	
	void Start () 
	{
		_sprite = GetComponent<UISprite>();
		
		_leftWingSprite = _leftWing.GetComponent<UISprite>();
		
		_rightWingSprite = _rightWing.GetComponent<UISprite>();
		
		//find the right tweens from its special group flag
		var tweens = GetComponents<TweenPosition>();
		// Each tween is matched by its tweenGroup; a group the object lacks leaves its field null.
		foreach(var tween in tweens)
		{
			if(tween.tweenGroup == 0 /*fly*/) 
			{
				_flyTween = tween;
			} 
			else if(tween.tweenGroup == 1 /*death*/) 
			{
				_deathTween1 = tween;	
			}
			else if(tween.tweenGroup == 2 /*hurt*/) 
			{
				_hurtTween = tween;	
			}
		}
		
		// Rewinds the fly tween so the first land() plays from its start.
		_flyTween.ResetToBeginning();
		
		_fireTween = _fireSprite.GetComponent<TweenAlpha>();
			
		_colorTweens = GetComponentsInChildren<TweenColor>();
		
		//assume that the story starts with the dragon flying away
		_state = State.FlyingAway;
	}
	
	public void hurt()
	{
		_hurtTween.ResetToBeginning();
		_hurtTween.PlayForward();
		
		foreach(var colorTween in _colorTweens)
		{
			colorTween.ResetToBeginning();
			colorTween.PlayForward();
		}
	}
	
	public void land() 
	{
		//hide the fire
		_fireHeadSprite.alpha = 0;
		
		//our body sprite becomes the sitting version
		_sprite.spriteName = _torsoSittingFrame;
		
		//open the wings
		leftWingOpen = true;
		rightWingOpen = true;
		
		_state = State.Landing;
		
		//launch the landing tween from the flying position
		_flyTween.PlayForward();
	}
	
	/// <summary>
	/// The event fires and the state becomes Idle only while Landing and with a listener attached;
	/// with no listener the state stays Landing.
	/// </summary>
	public void onLanded()
	{
		_sprite.spriteName = _torsoSittingFrame;
		
		leftWingOpen = false;
		rightWingOpen = false;
		
		if(onDragonEvent != null && _state == State.Landing)
		{
			onDragonEvent(State.Landing);
			_state = State.Idle;
		}
	}
	
	public void flyAway()
	{
		_fireHeadSprite.alpha = 0;
		
		//hide the target text
		foreach(var target in GetComponentsInChildren<OpposingDragonTarget>())
		{
			target.visible = false;
		}
		_sprite.spriteName = _torsoFlyingFrame;
		_state = State.FlyingAway;
		
		//open the wings
		leftWingOpen = true;
		rightWingOpen = true;
		
		//launch the flying tween
		_flyTween.PlayReverse();
	}
	
	/// <summary>
	/// Plays both death tweens from their start. deathCleanUp then restores the ground and rewinds
	/// the fly and rotation tweens.
	/// </summary>
	public void die()
	{
		//hide the target text
		foreach(var target in GetComponentsInChildren<OpposingDragonTarget>())
		{
			target.visible = false;
		}
		
		//close the wings
		leftWingOpen = false;
		rightWingOpen = false;
		
		//launch the death tweens, moving the ground in a bit
		_deathTween1.ResetToBeginning();
		_deathTween1.PlayForward();
		
		_deathTween2.ResetToBeginning();
		_deathTween2.PlayForward();
		
		//reset the other tween back to beginning after their done
		StartCoroutine(deathCleanUp());
	}
	
	/// <summary>
	/// Halfway through the death movement the ground's draw depth becomes 7, and at the end it
	/// returns to -1. Rewinding the fly tween then leaves the dragon ready for a later land().
	/// </summary>
	IEnumerator deathCleanUp()
	{
		yield return new WaitForSeconds(_deathTween1.duration / 2.0f);
		
		_ground.depth = 7;
		
		yield return new WaitForSeconds(_deathTween1.duration / 2.0f);
		
		_ground.depth = -1;
		
		_flyTween.ResetToBeginning();
		_deathTween2.ResetToBeginning();
	}
	
	/// <summary>
	/// Shows DragonsFire0 to DragonsFire5 once, 0.05 s apart, for about 0.3 s in all.
	/// </summary>
	IEnumerator dragonFire()
	{
		var frame = 0;
		while(true)
		{
			_fireSprite.spriteName = "DragonsFire" + ((frame % 6).ToString("D1")); 
			yield return new WaitForSeconds(0.05f);
			if(++frame >= 6) break;
		}
	}
	
	/// <summary>
	/// The fire sprite fades in after 0.2 s while the flame frames cycle; stopFire fades it back
	/// out after a 0.5 s delay.
	/// </summary>
	public void breathFire()
	{
		_state = State.BreathingFire;
		_sprite.spriteName = _torsoFireFrame;
		_fireHeadSprite.alpha = 1;
		
		leftWingOpen = true;
		rightWingOpen = true;
		
		foreach(var target in GetComponentsInChildren<OpposingDragonTarget>())
		{
			target.visible = false;
		}
		
		_fireTween.delay = 0.2f;
		_fireTween.ResetToBeginning();
		_fireTween.PlayForward();
		
		StartCoroutine(dragonFire());
	}
	
	public void stopFire()
	{
		_fireTween.delay = 0.5f;
		_fireTween.PlayReverse();
	}
}
