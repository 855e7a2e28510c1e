/*
 * Represents one domain's questionnaire page. Setting domain relabels the questions and heading
 * from localisation keys. Answers live in UserDataManager's domainData list for that domain, one
 * entry per question in name order. Start collects and sorts the child questions and wires the
 * heading toggle to fade the heading. onFreshStart or onLoadAnswers prepares the questions and
 * answers before a run. OnContinueButton hands control to Questionnaire and offers the test popup
 * when the first answer is agree.
 */
using UnityEngine;
using System;
using System.Linq;

public class QuestionnairePage : MonoBehaviour {
	public UILabel _heading;
	public UISprite _headingBackground;
	/// <summary>
	/// This is static, so it is shared by all pages: only the first activation with the heading
	/// off, on any page, skips the analytics event.
	/// </summary>
	private static bool _firstTime = true;
	public QuestionnaireQuestion[] _questions;
	private QuestionnairePopup _popup;

	private BoxCollider[] _colliders;
	private UIToggle _headingToggle;

	public TweenAlpha _headingAlpha;

	private DomainCategory _category;

	/// <summary>
	/// Write-only. It toggles every child BoxCollider, so it needs _colliders to be collected in
	/// Start first.
	/// </summary>
	public bool allowInput {set {
		foreach(BoxCollider collider in _colliders) {
			collider.enabled = value;
		}
	}}
	
	public DomainCategory domain {
		get { return _category; }
		set {
			_category = value;
			for (int i = 0; i < _questions.Length; i++) {
				// Keys are numbered from 1, for example Questionnaire_X_Q1 for the first question.
				_questions[i]._label.text = Localization.Get(string.Format("Questionnaire_{0}_Q{1}", value.ToString(), (i + 1)));
			}
			_heading.text = Localization.Get(value.ToString());
		}
	}

	public bool ofInterest {
		get {
			// Only an explicit disagree on the first question marks the page as not of interest;
			// neutral still counts.
			return _questions[0].response != QuestionnaireQuestion.Response.Disagree;
		}
	}

	public bool complete {
		get {
			foreach(QuestionnaireQuestion question in _questions) {
				if(question.response == QuestionnaireQuestion.Response.Neutral) {
					return false;
				}
			}
			return true;
		}
	}
	
	void Start() {
		_headingAlpha.ResetToBeginning();
		_headingToggle = _headingAlpha.GetComponent<UIToggle>();
		_headingToggle.onChange.Add(new EventDelegate(this, "onHeadingChanged"));
		_headingToggle.value = false;
		_colliders = GetComponentsInChildren<BoxCollider>();
		_questions = GetComponentsInChildren<QuestionnaireQuestion>();
		Array.Sort(_questions, (left, right) => left.name.CompareTo(right.name));
		_popup = FindObjectOfType<QuestionnairePopup>();
	}

	public void OnQuestionAnswered(string questionName, bool agree) {
		for(int i = 0; i < _questions.Length; i++) {
			if(_questions[i].name == questionName) {
				// Agree stores 5 and disagree stores 1, matching the Response values. Writing by
				// index assumes answers already has an entry for each question.
				UserDataManager.instance.domainData[_category].answers[i] = agree ? 5 : 1;
			}
		}
	}

	public void onHeadingChanged() {
		_headingAlpha.Play(_headingToggle.value);
	}

	public void onLoadAnswers() {
		if(_questions != null) {
			for(int i = 0; i < _questions.Length; i++) {
				var question = _questions[i];
				var toggles = question.GetComponentsInChildren<UIToggle>();
				// Single throws unless the question has exactly one child toggle named Yes and one
				// named No.
				var posToggle = toggles.Single(button => button.name == "Yes");
				var negToggle = toggles.Single(button => button.name == "No");
				// Missing entries are padded with 3 (neutral), so the list grows to match the
				// question count.
				if(UserDataManager.instance.domainData[_category].answers.Count > i) {
					question.response = (QuestionnaireQuestion.Response) UserDataManager.instance.domainData[_category].answers[i];
					// Only an agree answer changes the toggles' start state and sprite alphas;
					// other responses leave them as they are.
					if(question.response == QuestionnaireQuestion.Response.Agree) {
						posToggle.startsActive = false;
						posToggle.GetComponent<UISprite>().alpha = 1.0f;
						negToggle.startsActive = true;
						negToggle.GetComponent<UISprite>().alpha = 0.0f;
					}
				} else {
					UserDataManager.instance.domainData[_category].answers.Add(3);
					_questions[i].response = QuestionnaireQuestion.Response.Neutral;
				}
				posToggle.enabled = true;
				negToggle.enabled = true;
			}
		}
	}

	public void onFreshStart() {
		if(_questions != null) {
			// The list is cleared and refilled with one 3 per question, so answers[i] lines up
			// with _questions[i].
			UserDataManager.instance.domainData[_category].answers.Clear();
			for(int i = 0; i < _questions.Length; i++) {
				var question = _questions[i];
				var toggles = question.GetComponentsInChildren<UIToggle>();
				var posToggle = toggles.Single(button => button.name == "Yes");
				var negToggle = toggles.Single(button => button.name == "No");	
				UserDataManager.instance.domainData[_category].answers.Add(3);
				_questions[i].response = QuestionnaireQuestion.Response.Neutral;
				posToggle.enabled = true;
				negToggle.enabled = true;
			}
		}
	}
	
	public void OnActivate(int index) {
		// The entry is logged only when the heading toggle goes from off to on. Once it is on,
		// repeated calls just set it again.
		if(!_headingToggle.value) {
			if(_firstTime) {
				_firstTime = false;
				return;
			} else {
				var titleText = _heading.text.Replace(' ', '_');
				Analytics.LogEvent("Questionnaire Enter Page_" + titleText);
			}
		}
		_headingToggle.value = true;
	}

	public void OnBackButton() {
		string titleText = _heading.text.Replace(' ', '_');
		Analytics.LogEvent("Questionnaire Back_Up_From Page_" + titleText);
	}

	public void OnContinueButton() {
		// 5 means the first question was answered agree.
		if(UserDataManager.instance.domainData[_category].answers[0] == 5) {
			FindObjectOfType<Questionnaire>().OnTestPopup();
			Analytics.LogEvent("Questionnaire Completed Page_" + (UserDataManager.instance.nextQuestionnaire + 1).ToString());
		} else {
			FindObjectOfType<Questionnaire>().OnPageForward();
			Analytics.LogEvent("Questionnaire Skipped_Page Page_" + (UserDataManager.instance.nextQuestionnaire + 1).ToString());
		}
    }
}
