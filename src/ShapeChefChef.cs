using UnityEngine;

public class ShapeChefChef : MonoBehaviour {

	public float		_expressionTime = 1f;

	private float		_revertTime;
	private UISprite	_sprite;

	private TweenPosition	_happyTween;
	private TweenPosition	_sadTween;
	private TweenPosition	_speakTween;

	public void			//Called once to initialize values
	Start () {
		_sprite = GetComponent<UISprite>();

		// Relies on the component order on this object: sad, happy, then speak.
		var tweens = GetComponents<TweenPosition>();
		_sadTween	= tweens[0];
		_happyTween = tweens[1];
		_speakTween = tweens[2];
	}
	
	public void			//Called once per frame
	Update () {
		// The expression sprite returns to the plain one _expressionTime seconds after the last
		// change.
		if(_sprite.spriteName != "Chef" &&
			Time.time > _revertTime) {
			// Revert expressions
			_sprite.spriteName = "Chef";
		}
	}

	public void			//Tells the chef to display an emotion
	ChangeExpression(string emotion) {
		// Can be "sad", "happy" or "angry"
		_sprite.spriteName = "Chef_" + emotion;
		_revertTime = Time.time + _expressionTime;

		if(emotion == "sad") {
			_sadTween.ResetToBeginning();
			_sadTween.PlayForward();
		} else if(emotion == "happy") {
		}
	}

	public void			// Shakes his head to speak
	Speak() {
		_speakTween.ResetToBeginning();
		_speakTween.Play();
	}
}
