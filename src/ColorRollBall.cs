/*
 * Draws a ball as stacked radial-fill wedge sprites under an outline sprite, records its pattern
 * in colorData, and tracks its age from a birth time that can be reset. Callers build a pattern
 * with clearWedges followed by addWedge. OnPress swaps sprite names for the pressed look.
 */
using UnityEngine;
using System.Collections.Generic;

public class ColorRollBall : MonoBehaviour {
	UISprite _outlineSprite;
	List<UISprite> _wedges;
	
	int _numWedgesActive;
	string _colorData;
	float _birthTime;

	public string colorData {
		get {
			return _colorData;
		}
		set {
			_colorData = value;
		}
	}

	public float age {
		get {
			return Time.time - _birthTime;
		}
		set {
			// Stores the birth time so age reads back the given value now and grows with
			// Time.time; setting 0 restarts the timer.
			_birthTime = (Time.time - value);
		}
	}

	// Use this for initialization
	void Awake () {
		_outlineSprite = GetComponent<UISprite>();
		_wedges = new List<UISprite>(GetComponentsInChildren<UISprite>());
		_wedges.Remove(_outlineSprite);
		for (int i = 0; i < _wedges.Count; ++i) {
			_wedges[i].name = "wedge " + (i+1);
			// Earlier wedges get a higher depth, so each one draws over the wedges after it.
			_wedges[i].depth = _outlineSprite.depth + (_wedges.Count-i);
		}
		_birthTime = Time.time;
	}

	public void clearWedges() {
		foreach (UISprite sprite in _wedges) {
			sprite.fillAmount = 0;
		}
		_numWedgesActive = 0;
		_colorData = string.Empty;
		_outlineSprite.enabled = false;
	}

	public void addWedge(Color color) {
		// Colors beyond the number of child wedge sprites are dropped.
		if (_numWedgesActive == _wedges.Count) {
			return;
		}

		_outlineSprite.enabled = true;
		_wedges[_numWedgesActive].color = color;
		_numWedgesActive++;

		//recalc filled amounts
		float fillAmt = 1 / (float)_numWedgesActive;
		float curFillAmt = 0;
		for (int i = 0; i < _numWedgesActive; i++) {
			curFillAmt+=fillAmt;
			_wedges[i].fillAmount = curFillAmt;
		}
	}

	public void OnPress(bool pressed) {
		if (pressed) {
			_outlineSprite.spriteName = "circle_button_down";
			for (int i = 0; i < _numWedgesActive; i++) {
				_wedges[i].spriteName = "circle_button_down";
			}
		}
		else {
			_outlineSprite.spriteName = "circle_button";
			for (int i = 0; i < _numWedgesActive; i++) {
				_wedges[i].spriteName = "circle_button";
			}
		}
	}
}
