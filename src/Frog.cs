/*
 * Drives a sprite through an idle, jump and land cycle while moving its parent along a track by
 * one fixed step per jump. Start reads the step from the parent's position tween. jump plays that
 * tween and the jump tween from the current spot. onJumpFinshed and then onLandFinished must be
 * called in that order to get back to Idle, because jump only starts from Idle.
 */
using UnityEngine;

public class Frog : MonoBehaviour {
	public UISprite _sprite;

	//animation frames
	public string _idleFrame;
	public string _jumpFrame;
	public string _landFrame;
	public string _blinkFrame;

	public TweenPosition _jumpTween;
	public TweenPosition _landTween;

	//movement along the track, taken from the parent
	private TweenPosition _trackTween;
	private Vector3 _trackAdvance;
	private Vector3 _trackStart;

	private Frog.AnimState _animState;

	public bool isIdle {
		get {
			return _animState == Frog.AnimState.Idle;
		}
	}

	public bool isJumping {
		get {
			return _animState == Frog.AnimState.Jumping;
		}
	}

	public bool isLanding {
		get {
			return _animState == Frog.AnimState.Landing;
		}
	}

	public bool canJump {
		get {
			// True for every state other than Jumping and Landing.
			return !isJumping && !isLanding;
		}
	}

	void Start () {
		_sprite = GetComponent<UISprite>();

		_trackTween = transform.parent.GetComponent<TweenPosition>();
		if(_trackTween != null) {
			// One track step. For example, from (0,0) to (100,0) gives a step of (100,0) for each
			// jump.
			_trackAdvance = _trackTween.to - _trackTween.from;
			_trackStart = _trackTween.transform.localPosition;
		}
	}

	//return to the start of the track
	public void reset() {
		_jumpTween.ResetToBeginning();
		// Puts the tween endpoints back on the first step, so the next jump starts from the track
		// start.
		_trackTween.from = _trackStart;
		_trackTween.to = _trackStart + _trackAdvance;
		_trackTween.transform.localPosition = _trackStart;
	}

	public void jump() {
		// Presses while jumping or landing are ignored, so moves never stack.
		if(isIdle) {
			_sprite.spriteName = _jumpFrame;
			_animState = Frog.AnimState.Jumping;

			//advance one step from the current position
			_trackTween.from = _trackTween.gameObject.transform.localPosition;
			_trackTween.to = _trackTween.from + _trackAdvance;
			_trackTween.ResetToBeginning();
			_trackTween.PlayForward();

			_jumpTween.ResetToBeginning();
			_jumpTween.PlayForward();
		}
	}

	public void onJumpFinshed() {
		_sprite.spriteName = _landFrame;
		_animState = Frog.AnimState.Landing;

		_landTween.ResetToBeginning();
		_landTween.PlayForward();
	}

	public void onLandFinished() {
		_sprite.spriteName = _idleFrame;
		_animState = Frog.AnimState.Idle;
	}

	private enum AnimState {
		Idle,
		Jumping,
		Landing,
		Blinking
	}
}
