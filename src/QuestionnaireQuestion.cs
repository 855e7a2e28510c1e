/*
 * One agree/disagree question whose response tints its label through a colour tween and is
 * reported to the parent page by the question's object name.
 */
using UnityEngine;

public class QuestionnaireQuestion : MonoBehaviour {
	
	private Response _response;
	public UILabel _label;
	public UILocalize _localizer;
	public QuestionnairePage _parentPage;
	private TweenColor _colorTween;
	private bool _onAgreeStart;
	private bool _onDisagreeStart;

	/// <summary>
	/// These values double as the stored answer codes 5, 3 and 1.
	/// </summary>
	public enum Response {
		Agree = 5,
		Neutral = 3,
		Disagree = 1
		
	}

	public string question {set { _localizer.tag = value; }}

	public Response response {
		get { return _response; }
		set { _response = value;
			// Agree plays the colour tween forward; any other value plays it back.
			_colorTween.Play(value == Response.Agree); }
	}

	public void OnAgree() {
		// The first OnAgree call only sets the flag and is otherwise ignored; OnDisagree does the
		// same with its own flag.
		if(!_onAgreeStart) {
			_onAgreeStart = true;
			return;
		}

		switch(_response) {
			case Response.Disagree:
			case Response.Neutral:
				response = Response.Agree; break;
		}

		if(_parentPage != null) {
			_parentPage.OnQuestionAnswered(name, true);
		}
	}

	public void OnDisagree() {
		if(!_onDisagreeStart) {
			_onDisagreeStart = true;
			return;
		}
		
		switch(_response) {
			case Response.Neutral:
			case Response.Agree:
				response = Response.Disagree; break;
		}

		if(_parentPage != null) {
			_parentPage.OnQuestionAnswered(name, false);
		}
	}

	public void OnActivate() {
		
	}

	public void OnDeactivate() {
		
	}

	void Start () {
		_colorTween = _label.GetComponent<TweenColor>();
		_colorTween.ResetToBeginning();
		_response = Response.Neutral;
	}
}
