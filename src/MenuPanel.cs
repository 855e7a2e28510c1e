/*
 * Sizes a widget to its parent UIPanel's width and anchors it next to one of two anchor widgets.
 * anchorLeft places it just right of _leftAnchor's right edge, and anchorRight places it just left
 * of _rightAnchor's left edge.
 */
using UnityEngine;

public class MenuPanel : MonoBehaviour {
	public UIWidget _leftAnchor;
	public UIWidget _rightAnchor;

	// Use this for initialization
	void Start () {
		_widget = GetComponent<UIWidget>();
		UIPanel panel = GetComponentInParent<UIPanel>();
		// The width is captured once here, and both anchoring methods reuse it, so a later resize
		// of the panel is not picked up.
		_width = (int)panel.width;
		_widget.width = _width;
		anchorLeft();
	}

	public void anchorLeft() {
		_widget.leftAnchor.target = _leftAnchor.transform;
		_widget.rightAnchor.target = _leftAnchor.transform;
		_widget.leftAnchor.absolute = 0;
		_widget.rightAnchor.absolute = _width;
		_widget.leftAnchor.relative = 1;
		_widget.rightAnchor.relative = 1;
		// ResetAnchors then UpdateAnchors apply the new targets and offsets immediately.
		_widget.ResetAnchors();
		_widget.UpdateAnchors();
	}

	public void anchorRight() {
		_widget.leftAnchor.target = _rightAnchor.transform;
		_widget.rightAnchor.target = _rightAnchor.transform;
		_widget.leftAnchor.absolute = -_width;
		_widget.rightAnchor.absolute = 0;
		_widget.leftAnchor.relative = 0;
		_widget.rightAnchor.relative = 0;
		_widget.ResetAnchors();
		_widget.UpdateAnchors();
	}

	UIWidget _widget;
	int _width;
}
