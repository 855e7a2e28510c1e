/*
 * One chart marker whose own sprite is the dot, with a child line sprite and an optional label;
 * every frame, in edit mode too, Update stretches and rotates the line toward _next, or hides it
 * when there is none.
 */
using UnityEngine;

[ExecuteInEditMode]
public class ChartPoint : MonoBehaviour {

	private UISprite _line;
	private UISprite _dot;
	private UILabel _label;

	public ChartPoint _next;

	public bool _showLabel;

	public string text {
		get{ return _label == null ? null : _label.text; }
		set { 
			if (_label != null) { 
				_label.text = value;
				// Empty text hides the label.
				_label.gameObject.SetActive(value != string.Empty);
			}
		}
	}

	public Color dotColor {
		get { return _dot.color; }
		set { _dot.color = value; }
	}

	public Color lineColor {
		get { return _line.color; }
		set { _line.color = value; }
	}
	
	void OnEnable () {
		_label = GetComponentInChildren<UILabel>();
		_showLabel &= _label != null;
		_dot = GetComponent<UISprite>();
		// Any child sprite other than the dot becomes the line, and the last one found wins; the
		// depths stack the line under the dot and the label over it.
		var subSprites = GetComponentsInChildren<UISprite>(true);
		foreach (var subSprite in subSprites) {
			if (_dot != subSprite) {
				_line = subSprite;
				_line.depth = _dot.depth - 1;
			}
		}
		if (_label != null) {
			_label.depth = _dot.depth + 1;
		}
	}

	void Update() {
		if (_next != null) {
			_line.gameObject.SetActive(true);
			Vector3 p1 = this.transform.position;
			Vector3 p2 = _next.transform.position;
			float distance = Vector3.Distance(this.transform.localPosition,_next.transform.localPosition);
			float angle = Mathf.Atan2(p2.y - p1.y, p2.x - p1.x) * Mathf.Rad2Deg;
			_line.width = (int)distance;
			_line.transform.localRotation = Quaternion.Euler(0,0,angle);
		} else if (_line != null) {
			_line.gameObject.SetActive(false);
		}
	}
}
