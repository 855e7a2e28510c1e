/*
 * Turns an Escape press into an OnClick message on this object, but only while _panel and any
 * _widget are fully opaque, the collider is enabled and none of the higher widgets or panels is
 * visible.
 */
using UnityEngine;

public class LoginBackButton : MonoBehaviour {
	
	public UIWidget[] higherWidgets;
	public UIPanel[] higherPanels;
	public UIWidget _panel;
	public UIWidget _widget;
	
	private UIEventTrigger _trigger;
	private UIButton _button;
	
	void Start() {
		_trigger = GetComponent<UIEventTrigger>();
		_button = GetComponent<UIButton>();
	}
	
	// Returns true if any higher panels or widgets are active.
	bool OtherPanelsActive() {
		foreach(UIWidget panel in higherWidgets) {
			if(panel.alpha > 0) {
				return true;
			}
		}
		
		foreach(UIPanel panel in higherPanels) {
			if(panel.alpha > 0) {
				return true;
			}
		}
		
		return false;
	}
	
	void Update() {	
		if(_panel != null && _panel.alpha == 1) {
			if(_widget == null || _widget.alpha == 1) {
				if(Input.GetKeyDown(KeyCode.Escape)) {
					if(collider.enabled && !OtherPanelsActive()) {
						// OnClick is sent only if Start found a UIButton or UIEventTrigger on this
						// object.
						if(_button != null || _trigger != null) {
							SendMessage("OnClick");
						}
					}
				}
			}
		}
	}
}
