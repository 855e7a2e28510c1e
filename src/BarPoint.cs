/*
 * Wraps one bar's sprite and optional child label; Start caches both once, and every setter calls
 * it first so values can be set before Unity runs Start.
 */
using UnityEngine;

public class BarPoint : MonoBehaviour {

	private UISprite _dot;
	private UILabel _label;
	public bool _showLabel;

	public string text{
		get{
			return _label == null? null : _label.text;
		}
		set{
			if(_dot == null){
				Start();
			}
			if(_label != null){
				_label.text = value;
			}
		}
	}
	public Color dotColor{
		get{
			return _dot.color;
		}
		set{
			if(_dot == null){
				Start();
			}
			_dot.color = value;
		}
	}
	public float dotWidth{
		get{
			return _dot.width;
		}
		set{
			if(_dot == null){
				Start();
			}
			_dot.width = (int)value;
		}
	}
	public float dotHeight{
		get{
			return _dot.height;
		}
		set{
			if(_dot == null){
				Start();
			}
			_dot.height = (int)value;
		}
	}


	void Start () {
		if(_dot != null){
			return;
		}
		_label = GetComponentInChildren<UILabel>();
		// _showLabel stays true only when a child label exists, and the label draws one depth
		// above the bar.
		_showLabel &= _label != null;
		_dot = GetComponent<UISprite>();
		if(_label != null){
			_label.depth = _dot.depth + 1;
			_label.text = string.Empty;
		}
	}

}
