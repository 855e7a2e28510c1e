/*
 * An axis tick label; the setter finds the child UILabel itself if Awake has not run yet.
 */
using UnityEngine;

public class ChartTick : MonoBehaviour {

	private UILabel _text;

	public string text {
		set {
			if (_text == null) {
				_text = GetComponentInChildren<UILabel>();
			}
			_text.text = value;
		}
	}

	void Awake() {
		_text = GetComponentInChildren<UILabel>();

	}

}
