/*
 * Fades a title widget and its button objects in and out using TweenAlpha components in tween
 * group 5, set to 0.25 s ease-in-out from 0 to 1. Initialize runs lazily from whichever of Start,
 * Display or Hide comes first, and starts everything at alpha 0. Display activates and fades in
 * the buttons, optionally waiting for welcome data. Hide fades out the title and buttons, skipping
 * any button the current panel's title also uses, and deactivates them when the title fade ends.
 */
using UnityEngine;
using System.Linq;

public class MenuTitle : MonoBehaviour {
	public GameObject[] buttons;
	TweenAlpha _alphaTween;
	private bool _initialized;
	private PanelManager _panelManager;

	// Use this for initialization
	void Start () {
		if(!_initialized) {
			Initialize();
		}
	}

	void Initialize() {
		_panelManager = FindObjectOfType<PanelManager>();

		// attach the alpha tween to each of the buttons
		foreach(var button in buttons) {
			if(button.GetComponents<TweenAlpha>().SingleOrDefault(tween => tween.tweenGroup == 5) == null) {
				// AddMissingComponent returns any existing TweenAlpha, so a button whose only
				// alpha tween is in another group has that tween moved to group 5 instead of
				// gaining a second one.
				var twn = button.AddMissingComponent<TweenAlpha>();
				twn.tweenGroup = 5;
				twn.duration = 0.25f;
				twn.from = 0;
				twn.to = 1;
				twn.animationCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);
				twn.enabled = false;
				button.GetComponent<UIWidget>().alpha = 0;
			}
		}
		_alphaTween = gameObject.AddMissingComponent<TweenAlpha>();
		_alphaTween.tweenGroup = 5;
		_alphaTween.duration = 0.25f;
		_alphaTween.from = 0;
		_alphaTween.to = 1;
		_alphaTween.animationCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);
		_alphaTween.enabled = false;
		GetComponent<UIWidget>().alpha = 0;
		_initialized = true;
	}

	public void ChangeTitle(string text) {
		GetComponent<UILabel>().text = text;
	}

	public void Display(bool delayButtons = false) {
		if(!_initialized) {
			Initialize();
		}

		if(delayButtons) {
			// With delayButtons the buttons appear only after welcome data arrives, and never when
			// the locked upsell is shown; the title still fades in at once.
			FindObjectOfType<MenuUserDataTracker>().onWelcomeDataReceieved += () => {
				if(UserDataManager.instance.showLockedUpsell) {
					return;
				}

				foreach(var button in buttons) {
					button.SetActive(true);
				}
				ShowButtons();
			};
		} else {
			foreach(var button in buttons) {
				button.SetActive(true);
			}
			ShowButtons();
		}
		// from and to are reset because Hide reverses them on this same tween.
		_alphaTween.from = 0;
		_alphaTween.to = 1;
		_alphaTween.ResetToBeginning();
		_alphaTween.PlayForward();
	}

	public void Hide() {
		if(!_initialized) {
			Initialize();
		}

		// One-shot, so the deactivation runs after this fade-out only and not after a later
		// Display.
		var callback = new EventDelegate(() => {
			gameObject.SetActive(false);
			// deactivate all the buttons
			var currentButtons = _panelManager.CurrentPanel != null ? _panelManager.CurrentPanel.CurrentTitle.buttons : new GameObject[0];

			foreach(var button in buttons.Except(currentButtons)) {
				button.SetActive(false);
			}
		});
		callback.oneShot = true;
		_alphaTween.AddOnFinished(callback);
		_alphaTween.from = 1;
		_alphaTween.to = 0;
		_alphaTween.ResetToBeginning();
		_alphaTween.PlayForward();
		HideButtons();
	}

	void ShowButtons() {
		foreach(var button in buttons) {
			button.GetComponents<TweenAlpha>().ToList().ForEach(tween => tween.enabled = false);
			// All alpha tweens are disabled first, so skipped buttons, those already fully visible
			// or flagged below, keep their current alpha.
			if(button.GetComponent<UIWidget>().alpha == 1) {
				continue;
			}
			var togglebutton = button.GetComponent<ToggleButton>();
			var panelButton = button.GetComponent<PanelButton>();
			// && binds tighter than ||, so this reads as (toggle button with NoDisplay) or (panel
			// button with ignoreDisplay).
			if(togglebutton && togglebutton.NoDisplay || panelButton && panelButton.ignoreDisplay) {
				continue;
			}
			var twn = button.GetComponents<TweenAlpha>().First(tween => tween.tweenGroup == 5);
			twn.enabled = true;
			twn.ResetToBeginning();
			twn.PlayForward();
		}
	}

	void HideButtons() {
		// Buttons shared with the current panel's title are not faded out; with no current panel,
		// every button is.
		var currentButtons = _panelManager.CurrentPanel != null ? _panelManager.CurrentPanel.CurrentTitle.buttons : new GameObject[0];
		
		foreach(var button in buttons.Except(currentButtons)) {
			var twn = button.GetComponents<TweenAlpha>().First(tween => tween.tweenGroup == 5);
			twn.PlayReverse();
		}
	}
}
