/*
 * Drives one pressable number tile: FireLine feeds it values through OnStart, and OnPress asks
 * FireLine's OnPressNumber whether a press counts before turning the label green and playing a
 * bump. A tile can be flagged burning, explosive or frozen, and OnCorrectChoice scales and fades
 * it out, with OnEnd attached to the scale tween's finish. ThrowFlyer copies the tile and springs
 * the copy toward the transform tween's target or, in reverse, back to the tile; OnReset uses the
 * reverse flight and bumps the tile back to normal. Start caches all components and may be called
 * directly, so it guards itself with _started.
 */
using UnityEngine;

public class FireLineNumber : MonoBehaviour
{
	const float kFadeTime = 0.25f;
	const float kFlyerForce = 6.0f;
	const float kFlyerScaleTime = 1.0f;
	const float kFadeInTime = 0.75f;
	const float kTimeToScaleOut = 0.4f;
	const float kScaleToHover = 1.15f;
	const float kTimeToHover = 0.15f;
	const float kTimeToRevertBadState = 0.5f;
	const float kPulseTime = 0.25f;
	const float kFadeCorrectTime = 0.5f;
	const float kScaleUpRevert = 1.25f;
	
	FireLine _app;
	UISprite _sprite;
	UILabel _label;
	FireLineNumber _flyer;
	TweenColor _spriteColorTweener;
	TweenTransform _transformTweener;
	bool _collidable;
	Color _spriteColor;
	Color _labelColor;
	BoxCollider _collider;
	bool _active;
	bool _isPressed;
    int _number;
	TweenScale _tweenScaleBump;
	TweenScale _tweenScaleUp;
	TweenColor _tweenColor;
	EventDelegate _onEnd;
	EventDelegate _onRevertToNormal;
	bool _isClone = false;
	bool _isBurning = false;
	bool _isExplosive = false;
	bool _isFrozen = false;
	bool _started = false;
	public FireLineNumber _parent = null;
	
	// bump, not bubble, for the joke you won't understand :)
	static AnimationCurve _bumpCurve;
	/// <summary>
	/// The curve rises from 0 to 1 at the midpoint and falls back to 0, so a scale tween using it
	/// swells to its target and returns; at time 0.33 it is 70% of the way.
	/// </summary>
	static FireLineNumber()
	{
		AnimationCurve curve = new AnimationCurve();
		curve.AddKey(new Keyframe(0f, 0.0f));
		curve.AddKey(new Keyframe(0.16f, 0.35f));
		curve.AddKey(new Keyframe(0.33f, 0.7f));
		curve.AddKey(new Keyframe(0.50f, 1f));
		curve.AddKey(new Keyframe(0.66f, 0.7f));
		curve.AddKey(new Keyframe(0.83f, 0.35f));
		curve.AddKey(new Keyframe(1f, 0.0f));
		_bumpCurve = curve;
	}
	
	/// <summary>
	/// Only a copy made by ThrowFlyer has _parent set, so only a flyer destroys itself when its
	/// spring finishes.
	/// </summary>
	public void OnFlyerFinished()
	{
		if (_parent != null)
		{
			NGUITools.Destroy(this.gameObject);
		}
	}
	
	public void StartFlying(bool reverse)
	{
		active = true;
		
		_sprite.alpha = 1.0f;
		// Raising depth by 5 draws the flyer above the tiles it crosses.
		_sprite.depth += 5;
		_label.alpha = 1.0f;
		_label.depth += 5;
		
		// Reverse: start at half size at the tween target and grow to full size while springing to
		// the parent tile. Forward: shrink to half size while springing to the target.
		if (reverse)
		{
			gameObject.transform.localScale = new Vector3(0.5f, 0.5f, 1.0f);
			TweenScale.Begin (gameObject, kFlyerScaleTime, new Vector3(1.0f, 1.0f, 1.0f));
			transform.position = _transformTweener.to.position;
		}
		else
		{
			TweenScale.Begin (gameObject, kFlyerScaleTime, new Vector3(0.5f, 0.5f, 1.0f));
		}
		
		Vector3 target = reverse ? _parent.transform.position : _transformTweener.to.position;
		SpringPosition pos = SpringPosition.Begin (gameObject, target, kFlyerForce);
		pos.onFinished += OnFlyerFinished;
		// Both possible targets are world positions, so the spring must work in world space.
		pos.worldSpace = true;
	}
	
	public GameObject ThrowFlyer(bool reverse)
	{
		GameObject flyerObject = NGUITools.AddChild(transform.parent.parent.gameObject, this.gameObject);
		if (reverse)
		{
			// A reverse flyer starts where a forward one would end, so the two flights mirror each
			// other.
			flyerObject.transform.position = _transformTweener.to.position;
		}
		else
		{
			flyerObject.transform.position = transform.position;
		}
		FireLineNumber flyer = flyerObject.GetComponentInChildren<FireLineNumber>();
		flyer._parent = this;
		// The copy may carry the source's _started; clearing it lets this first Start run in full.
		flyer._started = false;
		// Start is called here so the copy's components are cached before StartFlying uses them.
		flyer.Start();
		flyer.StartFlying(reverse);
		return flyerObject;
	}
	
	public bool active {
		get { return _active; } 
		// Turning on fades in over kFadeTime and re-enables presses; turning off also sets sprite
		// and label alpha to 0 at once, and the null checks let this run before Start has cached
		// them.
		set {
			_active = value;
			if (_active)
			{
				collidable = true;
				TweenAlpha tween = TweenAlpha.Begin(this.gameObject, kFadeTime, 1.0f);
				tween.ignoreTimeScale = false;
			}
			else
			{
				collidable = false;
				TweenAlpha tween = TweenAlpha.Begin(this.gameObject, kFadeTime, 0.0f);
				tween.ignoreTimeScale = false;
                if (_sprite != null)
                {
                    _sprite.alpha = 0.0f;
                }
				if (_label != null)
				{
					_label.alpha = 0.0f;
				}
			}
		}
	}
	
	/// <summary>
	/// Only a flag read by OnPress and OnRevertToNormal; the BoxCollider is switched separately by
	/// OnStart, OnEnd and OnBurn.
	/// </summary>
	public bool collidable {
		get { return _collidable; }
		set { _collidable = value; }
	}
	
	public int number {
		get { return _number; }
	}
	
	public bool isPressed {
		get { return _isPressed; }
	}
	
	public bool isBurning {
		get { return _isBurning; }
	}
	
	public bool isExplosive {
		get { return _isExplosive; }
	}
	
	public void makeExplosive(Color col) {
		_sprite.color = col;
		_isExplosive = true;
	}
	
	public bool isFrozen {
		get { return _isFrozen; }
	}
	
	public void makeFrozen(Color col) {
		_sprite.color = col;
		_isFrozen = true;
	}
	
	/// <summary>
	/// Rewinds every tween and clears every flag so a reused tile shows the new value with the
	/// colors cached in Start, unit scale and an enabled collider.
	/// </summary>
	public void OnStart(int value)
	{
		active = true;
		_spriteColorTweener.ResetToBeginning();
		_spriteColorTweener.enabled = false;
		_tweenScaleBump.ResetToBeginning();
		_tweenScaleBump.enabled = false;
		_tweenScaleUp.ResetToBeginning();
		_tweenScaleUp.enabled = false;
		_number = value;
		_label.text = _number.ToString();
		_label.color = _labelColor;
		_sprite.color = _spriteColor;
		transform.localScale = Vector3.one;
		_collider.enabled = true;
		collidable = true;
		_isPressed = false;
		_isBurning = false;
		_isExplosive = false;
		_isFrozen = false;
	}
	
	public void OnEnd()
	{
		active = false;
		_collider.enabled = false;
		if (_tweenScaleUp != null)
		{
			_tweenScaleUp.RemoveOnFinished(_onEnd);
		}
	}
	
	public void OnBurn()
	{
		active = false;
		_collider.enabled = false;
	}
	
	public void OnWarning()
	{
		_spriteColorTweener.PlayForward();
		_isBurning = true;
	}
	
	public void OnDeactivate()
	{
		collidable = false;
		active = false;
		_sprite.alpha = 0.0f;
		_label.alpha = 0.0f;
	}
	
	public void OnCorrectChoice()
	{
		_tweenScaleUp.ResetToBeginning();
		// _onEnd hides the tile once the scale-up finishes; OnEnd removes it again so it does not
		// fire on later plays of this tween.
		_tweenScaleUp.AddOnFinished(_onEnd);
		_tweenScaleUp.PlayForward();
		
		TweenAlpha.Begin(this.gameObject, kFadeCorrectTime, 0.0f);
	}
	
	public void OnRevertToNormal()
	{
		if (!_isPressed)
		{
			collidable = true;
			
			// scenario: correct letter being pressed, revert to normal was fired, this revert to normal event had queued up
			// result: change back to normal when correct letter is pressed, ruins 'pressed' state
			_label.color = _labelColor;
		}
		// Removing the callback keeps later bumps, such as the one played on a press, from
		// reverting the tile.
		if (_tweenScaleBump != null)
		{
			_tweenScaleBump.RemoveOnFinished(_onRevertToNormal);
		}
	}
	
	public void OnPress(bool down)
	{
		// press down, not up
		if (collidable && down && _parent == null && _app.OnPressNumber(this))
		{
			collidable = false;
			_label.color = Color.green;
			_tweenScaleBump.ResetToBeginning();
			_tweenScaleBump.PlayForward();
			
			_isPressed = true;
		}
	}
	
	/// <summary>
	/// The reverse flyer springs from the tween target back to this tile while it bumps; when the
	/// bump ends, OnRevertToNormal makes it pressable again unless it was pressed meanwhile.
	/// </summary>
	public void OnReset()
	{
		bool reverse = true;
		GameObject flyerObject = ThrowFlyer(reverse);
		
		_tweenScaleBump.ResetToBeginning();
		_tweenScaleBump.AddOnFinished(_onRevertToNormal);
		_tweenScaleBump.PlayForward();
		_isPressed = false;
	}
	
	// Use this for initialization
	void Start ()
	{
		// ThrowFlyer calls Start directly on copies, so Unity's own later call must not repeat the
		// setup.
		if (_started)
		{
			return;
		}
		_started = true;
		_app = UnityEngine.Object.FindObjectOfType<FireLine>() as FireLine;		
		_sprite = gameObject.GetComponentInChildren<UISprite>();
		_spriteColorTweener = gameObject.GetComponentInChildren<TweenColor>();
		_spriteColorTweener.ResetToBeginning();
		_spriteColorTweener.enabled = false;
		_spriteColor = _spriteColorTweener.from;
		_transformTweener = gameObject.GetComponentInChildren<TweenTransform>();
		_transformTweener.ResetToBeginning ();
		_transformTweener.enabled = false;
		_label = gameObject.GetComponentInChildren<UILabel>();
		_labelColor = _label.color;
		_collider = gameObject.GetComponentInChildren<BoxCollider>();
		_collider.enabled = false;
		collidable = false;
		_label.alpha = 0.0f;
		
		TweenScale[] scaleTweeners = gameObject.GetComponentsInChildren<TweenScale>();
		foreach (TweenScale tweenScale in scaleTweeners)
		{
			tweenScale.ResetToBeginning();
			tweenScale.enabled = false;
			// A tween in group 0 becomes the bump and takes the bump curve; any other group
			// becomes the scale-up. If several match, the last one found is kept.
			if (tweenScale.tweenGroup == 0)
			{
				_tweenScaleBump = tweenScale;
				_tweenScaleBump.animationCurve = _bumpCurve;
			}
			else
			{
				_tweenScaleUp = tweenScale;
			}
		}
		
		// Instantiated copies carry "Clone" in their name, so flyers start visible while the
		// original tiles start hidden.
		active = name.Contains("Clone") ? true : false;
		
		// Each delegate is created once so the same instance can be added to and later removed
		// from the tweens.
		_onEnd = new EventDelegate(OnEnd);
		_onRevertToNormal = new EventDelegate(OnRevertToNormal);
	}
}
