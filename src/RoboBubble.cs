/*
 * Exposes the text of a child UILabel, looked up in Start, as this bubble's text property.
 */
using UnityEngine;

public class RoboBubble : MonoBehaviour {
	UILabel _text;
	UISprite _bubble;

	public string text {
		get {
			return _text.text;
		}
		set {
			_text.text = value;
		}
	}

	void Start() {
		_text = GetComponentInChildren<UILabel>();
		_bubble = GetComponentInChildren<UISprite>();
	}
}
