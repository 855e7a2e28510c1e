using UnityEngine;
using System.Linq;

// note: for buttons to be pressed with this functionality, they must be placed in the SAME ORDER (yikes!) as the corresponding on-screen buttons
[RequireComponent(typeof(UIEventTrigger))]
public class SoftBackButtonInput : MonoBehaviour {
	public UIWidget _widget;
	private TweenAlpha _alphaTween;
	private GameObject[] _buttons;

	// Use this for initialization
	void Start () {
		// The buttons are gathered in the order of the hierarchy, which is why their order
		// matters.
		_buttons = GetComponentsInChildren<Transform>()
			.Where(child => child.GetComponent<UIPlayTween>() != null || child.GetComponent<UIEventTrigger>() != null)
				.Select(child => child.gameObject).ToArray();
		_alphaTween = _widget.GetComponent<TweenAlpha>();
	}
	
	public void TurnOffPanelInput() {
		foreach(var button in _buttons) {
			var collider = button.GetComponent<BoxCollider>();
			if(collider != null) {
				collider.enabled = false;
			}
		}
	}

	// Update is called once per frame
	void Update () {
		// Back acts only while the widget is fully faded in, meaning its alpha is nonzero and
		// equals the tween's end value, so it never acts during a fade.
		if(_widget != null && _alphaTween != null && Input.GetKeyDown(KeyCode.Escape) && _widget.alpha != 0 && _widget.alpha == _alphaTween.to) {
			SendMessage("OnClick");
		}
	}
}
