/*
 * A floating hamster with a bubble, a label and a rigidbody. Start caches the child components,
 * gives the TweenRotation a random direction and phase, records the start position and shrinks the
 * hamster to zero scale. OnStart resets it: it returns to the start position, scales up from zero,
 * drifts in a random direction and becomes collidable. A correct choice scales it out, stops it,
 * turns collision off and pops the bubble. A wrong choice shows the sad sprite until Update
 * reverts it.
 */
using System.Linq;
using UnityEngine;
using System.Collections;

public class Hamster : MonoBehaviour
{
  const float kTimeToScaleOut = 0.4f;
  const float kScaleToHover = 1.15f;
  const float kTimeToHover = 0.15f;
  const float kTimeToRevertBadState = 0.5f;

  int _order;
  float _value;
  HamsterBubble _bubble;
  UISprite _sprite;
	UILabel _text;
  /// <summary>
  /// Zero means no revert is pending; otherwise this is the Time.time at which Update restores the
  /// normal sprite and bubble.
  /// </summary>
  float _timeToRevertAnim;
  float _rotateSpeed;
  bool _collidable;
  Vector3 _initialPosition;
  SphereCollider _collider;

  public string text
  {
    get {
      return _text.text;
    }
    set {
      if(_text != null) {
        _text.text = value;
      }
    }
  }

  public float value {
    get {
      return _value;
    }
    set {
      _value = value;
    }
  }

  public int order {
    get {
      return _order;
    }
    set {
      _order = value;
    }
  }

  public bool active
  {
    get {
      return gameObject.activeSelf;
    }
    set {
      gameObject.SetActive(value);
    }
  }

  bool collidable {
    get {
      return _collidable;
    }
    set {
      _collidable = value;
    }
  }

  public float rotateSpeed {
    get {
      return _rotateSpeed;
    }
    set {
      _rotateSpeed = value;
    }
  } 

  public void SetTargetScale(float target, float time)
  {
    var scale = TweenScale.Begin(gameObject, time, new Vector3(target, target, 1.0f));
    // The tween follows Time.timeScale.
    scale.ignoreTimeScale = false;
  }

  public void OnStart()
  {
    gameObject.transform.position = _initialPosition;
    gameObject.transform.localScale = new Vector3(0, 0, 1.0f);

    var dirVector = new Vector3(Random.Range(-1f, 1f), Random.Range(-1f, 1f));
    dirVector.Normalize();
    // The direction is a unit vector, so the drift speed is this random value, between 0.25 and
    // 0.4.
    var time = Random.Range(0.25f, kTimeToScaleOut);
    _collider.enabled = true;
    var rb = gameObject.GetComponentInChildren<Rigidbody>();
    rb.velocity =  dirVector * time;
    collidable = true;
    _sprite.alpha = 1;
    SetTargetScale(1f, kTimeToScaleOut);
    _sprite.spriteName = "hamster";
    _bubble.Reset();
    _timeToRevertAnim = 0;
  }

  public void OnCorrectChoice(HamsterBubblePop popper)
  {
    SetTargetScale(0, kTimeToScaleOut);
    collidable = false;
    _sprite.spriteName = "hamster_happy";
    _bubble.Pop(popper);
    _timeToRevertAnim = 0;
    _collider.enabled = false;
    
    var rb = gameObject.GetComponentInChildren<Rigidbody>();
    rb.velocity = Vector3.zero;
  }

  public void OnIncorrectChoice()
  {
    _sprite.spriteName = "hamster_sad";
    _timeToRevertAnim = Time.time + kTimeToRevertBadState;
    _bubble.Error();
  }

  public void OnWave(float duration)
  {
    StartCoroutine(WaveAnimation(duration));
  }

  IEnumerator WaveAnimation(float duration)
  {
    var time = 0f;
    var frame = 0;
    // The loop ends when the nominal waits add up to duration or when a correct choice clears
    // collidable. While the sad state is pending, it waits in 0.5 second steps and leaves the
    // sprite alone.
    while(time < duration && collidable) {
      if(_timeToRevertAnim == 0) {
        // Cycles through the frames hamster_wave0 to hamster_wave3.
        _sprite.spriteName = "hamster_wave" + (frame % 4).ToString("D1");
        frame++;
        yield return new WaitForSeconds(0.08f);
        time += 0.08f;
      } else {
        yield return new WaitForSeconds(0.5f);
        time += 0.5f;
        continue;
      }
    }
  }

  public void OnHoverStart()
  {
    // Hover scaling applies only while the hamster can still be chosen.
    if(collidable) {
      SetTargetScale(kScaleToHover, kTimeToHover);
    }
  }

  public void OnHoverEnd()
  {
    if(collidable) {
      SetTargetScale(1f, kTimeToHover);
    }
  }

  void Start()
	{
    _bubble = GetComponentInChildren<HamsterBubble>();
		_text = GetComponentInChildren<UILabel>();
    _sprite = GetComponentInChildren<UISprite>();
    _collider = gameObject.GetComponentInChildren<SphereCollider>() as SphereCollider;

    var tween = GetComponent<TweenRotation>();
    // Flipping the angles reverses the swing half the time, and a random tweenFactor starts each
    // hamster at a different phase.
    if(Random.value < 0.5f) {
      tween.from *= -1;
      tween.to *= -1;
    }
    tween.tweenFactor = Random.value;
    tween.PlayForward();

    _initialPosition = gameObject.transform.position;
    gameObject.transform.localScale = new Vector3(0f, 0f, 1.0f);
	}

  void Update()
  {
    if(_timeToRevertAnim > 0 && Time.time >= _timeToRevertAnim) {
      _timeToRevertAnim = 0;
      _sprite.spriteName = "hamster";
      _bubble.Reset();
    }
  }
}
