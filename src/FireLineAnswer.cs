/*
 * Shows one answer value on a label and animates it: OnStart stores the value, shows the object
 * and replays the bounce tween, OnCorrectChoice plays the scale-up and color tweens, and OnEnd
 * zeroes the value and hides the object. Start must run before OnStart or the active setter, since
 * it caches the label and color tween they use.
 */
using UnityEngine;

public class FireLineAnswer : MonoBehaviour
{
	UILabel _label;
	int _value;
	public TweenScale _tweenScaleUp;
	public TweenScale _tweenScaleBounce;
	TweenColor _tweenColor;
		
	public bool active {
		get {
			return gameObject.activeSelf;
		} 
		// Setting active either way rewinds and stops the scale-up and color tweens, so a finished
		// correct-choice animation does not carry into the next showing.
		set {
			gameObject.SetActive(value);
			_tweenScaleUp.ResetToBeginning();
			_tweenScaleUp.enabled = false;
			_tweenColor.ResetToBeginning();
			_tweenColor.enabled = false;
		}
	}
	
	public int value {
		get { return _value; }
	}
	
	public void SetTargetScale(float target, float time)
	{
		TweenScale.Begin(gameObject , time, new Vector3(target, target, 1.0f));
	}
	
	public void OnStart(int value)
	{
		_value = value;
		_label.text = _value.ToString();
		active = true;
		
		_tweenScaleBounce.ResetToBeginning();
		_tweenScaleBounce.PlayForward();
	}
	
	public void OnEnd()
	{
		_value = 0;
		active = false;
	}
	
	public void OnCorrectChoice()
	{
		_tweenScaleUp.PlayForward ();
		_tweenColor.PlayForward ();
	}
	
	public void OnIncorrectChoice()
	{
	}
	
	public void OnEndGame()
	{
		TweenAlpha.Begin (gameObject, 0.3f, 0.0f);
	}
	
		
	void Start()
	{
		_label = GetComponentInChildren<UILabel>();
		_tweenColor = gameObject.GetComponentInChildren<TweenColor>();
		_tweenColor.ResetToBeginning();
	}
}
