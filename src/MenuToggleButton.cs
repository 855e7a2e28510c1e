/*
 * Opens and closes a sliding menu. ShowMenuPanel and HideMenuPanel rotate the button, fade the
 * inherited fadeTween, and move _mainPanel with its single TweenPosition in group _tweenGroup:
 * forward to open, in reverse to close. Start makes a click on the fade overlay close the menu and
 * then resume panel input.
 */
using UnityEngine;
using System.Linq;

[RequireComponent(typeof(PanelButton))]
public class MenuToggleButton : ToggleButton {
	public GameObject _mainPanel;
	public int _tweenGroup;

	TweenPosition _positionTween;
	TweenRotation _rotationTween;
	PanelButton _panelButton;

	public bool rotated {
		get {
			// The getter reports tween factor 0 as rotated, while the setter plays forward for
			// true and in reverse for false.
			return _rotationTween.tweenFactor == 0;
		}
		set {
			_rotationTween.Play(value);
		}
	}

	// Use this for initialization
	void Start () {
		_panelButton = GetComponent<PanelButton>();
		_rotationTween = GetComponent<TweenRotation>();
		// Single throws unless exactly one tween on _mainPanel has this group.
		_positionTween = _mainPanel.GetComponents<TweenPosition>().Single(tween => tween.tweenGroup == _tweenGroup);

		UIEventTrigger trigger = fadeTween.GetComponent<UIEventTrigger>();
		if (trigger == null) {
			trigger = fadeTween.gameObject.AddComponent<UIEventTrigger>();
		}
		trigger.onClick.Add(new EventDelegate(HideMenuPanel));
		trigger.onClick.Add(new EventDelegate(_panelButton.ResumePanelInput));
	}

	public void ShowMenuPanel() {
		rotated = true;
		fadeTween.PlayForward();
		_positionTween.PlayForward();
	}

	public void HideMenuPanel() {
		rotated = false;
		fadeTween.PlayReverse();
		_positionTween.PlayReverse();
	}
}
