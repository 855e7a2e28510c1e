using UnityEngine;

public class MenuBackButton : MonoBehaviour {
	public bool _sameFrame;
	public UIWidget _panel;		// panel on which the back button is present
	public UIWidget _widget;	// widget that must also be visible on top of the panel for the back button to be active
	public UIWidget _notPanel;	// panel that must not be present for the back button to be active

	// Use this for initialization
	void Start () {
		_trigger = GetComponent<UIEventTrigger>();
		_button = GetComponent<UIButton>();
		_playTween = GetComponent<UIPlayTween>();
		_sameFrame = false;
		_backButtons = FindObjectsOfType<MenuBackButton>();
	}
	
	// Update is called once per frame
	void Update () {
		// Acts only when its panel is fully shown and no other back button has already fired this
		// frame.
		if(_panel != null && _panel.alpha == 1 && !_sameFrame) {
			if(_widget == null || _widget.alpha == 1) {
				if(_notPanel == null || _notPanel.alpha == 0) {
					if(Input.GetKeyDown(KeyCode.Escape) && collider.enabled) {
						if(_button != null || _trigger != null || _playTween != null) {
							SendMessage("OnClick");
							// Flagging every back button stops a second button from reacting to
							// the same Escape press after this click opens its panel.
							foreach(var backButton in _backButtons) {
								backButton._sameFrame = true;
							}
						}
					}
				}
			}
		}
		// Cleared at the end of Update, so the flag only blocks buttons whose Update runs later in
		// this same frame.
		_sameFrame = false;
	}

	public void ClickButton() {
		SendMessage("OnClick");
	}

	UIPlayTween _playTween;
	UIEventTrigger _trigger;
	UIButton _button;
	UISprite _sprite;
	MenuBackButton[] _backButtons;
}
