/*
 * Answer button that shows a number, remembers whether it holds the correct answer, and plays fade
 * and colour tweens found by tween group on its children. showColor marks it pressed, so the next
 * turnOff uses the answer fade instead of the normal one.
 */
using UnityEngine;

public class CalculatedRiskButton : MonoBehaviour
{
	private UILabel _text;
	
	private int _number;
	private bool _correct;
	
	public bool correct {
		get {return _correct;}
		set {_correct = value;}
	}
	
	/// <summary>
	/// The label is rewritten on every set; _text is found in Start, so the number must not be set
	/// before Start runs.
	/// </summary>
	public int number {
		get {return _number;}
		set {
			_number = value;
			_text.text = string.Empty + _number;
		}
	}
	
	private TweenAlpha _alphaOnTween;
	private TweenAlpha _alphaOffTween;
	private TweenAlpha _alphaAnswerTween;
	
	private TweenColor _colorTween;
	
	private bool _pressed;
	
	void Start()
	{
		_pressed = false;
		_correct = false;
		_text = GetComponentInChildren<UILabel>();
		
		_colorTween = GetComponentInChildren<TweenColor>();
		
		// Groups 0, 1 and 2 are the fade-in, the plain fade-out and the after-answer fade-out.
		foreach(var tween in GetComponentsInChildren<TweenAlpha>()) {
			if(tween.tweenGroup == 0)
				_alphaOnTween = tween;
			else if(tween.tweenGroup == 1)
				_alphaOffTween = tween;
			else if(tween.tweenGroup == 2)
				_alphaAnswerTween = tween;
		}
	}
	
	public void turnOn()
	{
		_alphaOnTween.ResetToBeginning();
		_alphaOnTween.PlayForward();
	}
	
	public void turnOff()
	{
		if(_pressed) {
			_alphaAnswerTween.ResetToBeginning();
			_alphaAnswerTween.PlayForward();
			_pressed = false;
		} else {
			_alphaOffTween.ResetToBeginning();
			_alphaOffTween.PlayForward();
		}
	}
	
	public void showColor(Color col)
	{
		_colorTween.from = col;
		_colorTween.ResetToBeginning();
		_colorTween.PlayForward();
		_pressed = true;
	}
}
