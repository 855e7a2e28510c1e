/*
 * Drives one answer button. It holds the color and shape the button stands for, mirrors them onto
 * its child sprite and label, and switches input and visibility through its collider and an alpha
 * tween. Its label shows either the color name or the localized shape name, depending on
 * matchColor.
 */
using UnityEngine;

public class ShapesAndShadesAnswer : MonoBehaviour
{
	protected UILabel _label;
	protected UISprite _sprite;
	protected TweenAlpha _alphaTween;

	public bool allowInput { set { collider.enabled = value; } }

	private bool _matchColor;
	public bool matchColor
	{
		get
		{
			return _matchColor;
		}
		set
		{
			_matchColor = value;
			
			// Before Start has found the label, only the flag is stored; the text appears on the
			// next matchColor assignment.
			if (_label == null)
			{
				return;
			}
			
			if (value)
			{
				_label.text = _colorName.ToUpper();
			}
			else
			{
				// Shape names stay sprite names; the label shows the localized name.
				_label.text = Localization.Get(_shapeName).ToUpper();
			}
		}
	}

	private string _colorName;
	public string colorName
	{
		get { return _colorName; }
		set
		{
			_colorName = value;
		}
	}

	public Color color
	{
		get { return _sprite.color; }
		set
		{
			_sprite.color = value;
		}
	}

	private string _shapeName;
	public string shapeName
	{
		get { return _shapeName; }
		set
		{
			_shapeName = value;
			_sprite.spriteName = value;
		}
	}

	public bool visible
	{
		get { return _alphaTween.value > 0; }
		set {  _alphaTween.Play(value); }
	}

	protected void Start()
	{
		_label = GetComponentInChildren<UILabel>();
		_sprite = GetComponentInChildren<UISprite>();
		_alphaTween = GetComponent<TweenAlpha>();
		_alphaTween.ResetToBeginning();
		_label.text = string.Empty;
	}
}
