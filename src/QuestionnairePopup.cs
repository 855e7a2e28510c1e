/*
 * Shows the test-game prompt for a domain. It sets the heading and info text from localisation
 * keys built from the domain, then restarts and plays the background fade, popup alpha and bounce
 * scale tweens together.
 */
using UnityEngine;

public class QuestionnairePopup : MonoBehaviour {
	public TweenAlpha _fadeTween;
	private TweenAlpha _popupTween;
	private TweenScale _bounceTween;
	public UILabel _heading;
	public UILabel _text;

	// Use this for initialization
	void Start () {
		_fadeTween.ResetToBeginning();
		_popupTween = GetComponent<TweenAlpha>();
		_bounceTween = GetComponent<TweenScale>();
		_popupTween.ResetToBeginning();
		_bounceTween.ResetToBeginning();
	}
	
	public void show(DomainCategory domain) {
		_heading.text = Localization.Get("Questionnaire_" + domain + "Test_Heading");

		_text.text = Localization.Get("Questionnaire_Info_" + domain);
		

		_popupTween.ResetToBeginning();
		_fadeTween.ResetToBeginning();
		_bounceTween.ResetToBeginning();
		_fadeTween.PlayForward();
		_popupTween.PlayForward();
		_popupTween.onFinished.Clear();
		_bounceTween.PlayForward();
	}
}
