/*
 * Adds a selectable flag and a count to a tray cake. The count label shows only when the value is
 * above one.
 */
using UnityEngine;

public class ShapeChefAnswerCake : ShapeChefCake {

	private bool			_selectable;

	public UILabel	_countText;

	private int		_currentCount;

	public bool selectable {
		get {
			return _selectable;
		}
		set {
			_selectable = value;
		}
	}
	
	public int count {
		get {
			return _currentCount;
		}
		set {
			_currentCount = value;
			_countText.text = value.ToString();

			_countText.alpha = value <= 1 ? 0 : 1;
		}
	}
}
