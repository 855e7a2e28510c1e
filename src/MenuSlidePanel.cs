/*
 * Slides a main panel with the TweenPosition of group _slideTweenGroup and fades an overlay with
 * _fadeTween. showMenu plays the slide forward and fades the overlay in. showPanel plays the slide
 * in reverse and fades the chosen panel in when it ends. Both ignore calls while the slide is
 * mid-way, with a factor strictly between 0 and 1. Each slide installs a one-shot finish callback
 * that clears itself.
 */
using UnityEngine;
using System.Collections;

public class MenuSlidePanel : MonoBehaviour {
	public TweenAlpha _fadeTween;
	public MenuToggleButton _toggleButton;
	public UIWidget _mainPanel;
	public int _slideTweenGroup;

	bool _disableOnHide;
	TweenPosition _slideTween;
	MenuSaveData _menuSaveData;

	// Use this for initialization
	void Start () {
		// If several tweens share the group, the last one found is used.
		foreach(var twn in _mainPanel.GetComponents<TweenPosition>()) {
			if(twn.tweenGroup == _slideTweenGroup) {
				_slideTween = twn;
			}
		}
		_menuSaveData = FindObjectOfType<MenuSaveData>();
	}

	public void showPanel(GameObject panelObj, GameObject titleObj) {
		if(_slideTween.tweenFactor > 0 && _slideTween.tweenFactor < 1) {
			return;
		}

		// Choosing the title object itself proceeds only when the menu is fully open, at factor 1.
		if(panelObj == titleObj && _slideTween.tweenFactor != 1) {
			return;
		}

		if(UserDataManager.instance.upsellDismissedBefore || !UserDataManager.instance.firstTrainingDay) {
			// MenuSaveData disables itself after its first Update, so the toggle button is only
			// reactivated after that point.
			if(!_menuSaveData.enabled) {
				_toggleButton.gameObject.SetActive(true);
			}
		}

		StartCoroutine(DisplayPanel(panelObj, titleObj));
	}

	IEnumerator DisplayPanel(GameObject panelObj, GameObject titleObj) {
		_toggleButton.hidden = false;
		_toggleButton.rotated = false;
		_slideTween.SetOnFinished(() => {
			var tween = panelObj.GetComponent<TweenAlpha>();
			// Only a fully transparent panel is faded in. With _disableOnHide set, an inactive
			// panel first has its alpha tween's finish handlers cleared and is reactivated.
			if(tween != null && tween.value == 0) {
				if(_disableOnHide) {
					if(!panelObj.activeSelf) {
						tween.onFinished.Clear();
						// activate the objects
						panelObj.gameObject.SetActive(true);
					}
				}
				tween.ResetToBeginning();
				tween.PlayForward();
			}
			_toggleButton.hidden = false;
			_toggleButton.rotated = false;
			onTweenFinished();
			_slideTween.onFinished.Clear();
		});
		_slideTween.onFinished[0].oneShot = true;
		_slideTween.PlayReverse();
		yield return 0;
	}

	public void showMenu() {
		if(_slideTween.tweenFactor > 0 && _slideTween.tweenFactor < 1) {
			return;
		}

		_fadeTween.PlayForward();
		_toggleButton.rotated = true;
		_slideTween.SetOnFinished(() => {
			_toggleButton.hidden = false;
			onTweenFinished();
			_slideTween.onFinished.Clear();
		});
		_slideTween.onFinished[0].oneShot = true;
		_slideTween.PlayForward();
	}

	public void onTweenFinished() {
		// The overlay fades out only when the slide has returned to its start, which is the end of
		// a showPanel slide.
		if(_slideTween.tweenFactor == 0) {
			_fadeTween.PlayReverse();
		}
	}
}
