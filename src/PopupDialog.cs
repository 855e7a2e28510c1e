/*
 * Shows a modal dialog that fades in through a TweenAlpha and offers either a single continue
 * button or a yes/no pair. Start caches the button labels, hides the object after a frame, and
 * hooks the tween's finish so the current panel's input is disabled when the dialog is fully shown
 * and re-enabled otherwise. showDialog fills the texts, picks the buttons, rebinds their
 * callbacks, activates the object and plays the fade forward.
 */
using UnityEngine;
using System.Collections;

public class PopupDialog : MonoBehaviour {
	private TweenAlpha _tween;
	public UILabel _heading;
	public UILabel _message;
	public UIPlayTween _continueButton;
	private UILabel _continueText;
	public UIPlayTween _yesButton;
	private UILabel _yesText;
	public UIPlayTween _noButton;
	private UILabel _noText;
	private PanelManager _panelManager;

	void Start() {
		_panelManager = FindObjectOfType<PanelManager>();

		_tween = GetComponent<TweenAlpha>();
		
		_tween.ResetToBeginning();
		_continueText = _continueButton.GetComponentInChildren<UILabel>();
		_yesText = _yesButton.GetComponentInChildren<UILabel>();
		_noText = _noButton.GetComponentInChildren<UILabel>();
		
		// The hide waits one frame, so the dialog begins inactive until showDialog activates it.
		StartCoroutine(delayedDeactivation());
		_tween.AddOnFinished(new EventDelegate(() => {
			// The value is exactly 1 only after a forward play ends; a reverse play ends at 0 and
			// gives input back to the panel.
			if(_tween.value == 1.0f) {
				_panelManager.CurrentPanel.DisableInput();
			} else {
				_panelManager.CurrentPanel.EnableInput();
			}
		}));
	}

	private IEnumerator delayedDeactivation() {
		yield return 0;
		gameObject.SetActive(false);
	}

	public void showDialog(
			string heading = "",
			string message = "",
			string yesText = null,
			string noText = null, 
			string continueText = null,
			EventDelegate.Callback onYesClicked = null,
			EventDelegate.Callback onNoClicked = null,
			EventDelegate.Callback onContinueClicked = null
	) {
		_heading.text = heading;
		_message.text = message;
		_continueText.text = continueText ?? Localization.Get("Button_Dialog_Continue");
		_yesText.text = yesText ?? Localization.Get("Button_Dialog_Yes");
		_noText.text = noText ?? Localization.Get("Button_Dialog_No");
		// Continue appears only when no yes/no text or callback is passed. For example,
		// showDialog("Hi", "Msg") shows Continue alone, while passing just onNoClicked shows both
		// Yes and No.
		_continueButton.gameObject.SetActive(
			onYesClicked == null &&
			yesText == null &&
			onNoClicked == null &&
			noText == null
		);
		_yesButton.gameObject.SetActive(
			onYesClicked != null ||
			yesText != null ||
			onNoClicked != null ||
			noText != null
		);
		_noButton.gameObject.SetActive(
			onYesClicked != null ||
			yesText != null ||
			onNoClicked != null ||
			noText != null
		);

		// The same buttons are reused on every call, so handlers from an earlier dialog are
		// cleared here; otherwise they would fire again.
		_continueButton.onFinished.Clear();
		_yesButton.onFinished.Clear();
		_noButton.onFinished.Clear();
		if(onContinueClicked != null) {
			_continueButton.onFinished.Add(new EventDelegate(onContinueClicked));
		}
		if(onYesClicked != null) {
			_yesButton.onFinished.Add(new EventDelegate(onYesClicked));
		}
		if(onNoClicked != null) {
			_noButton.onFinished.Add(new EventDelegate(onNoClicked));
		}

		gameObject.SetActive(true);
		_tween.PlayForward();
	}

}
