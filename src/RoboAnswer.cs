/*
 * Wraps an answer button's label and color tween, caching its starting color and opaque copies of
 * a RoboRobot's happy and sad colors in Start.
 */
using UnityEngine;

public class RoboAnswer : MonoBehaviour
{
	private UILabel _text;
	private UISprite _buttonSprite;

	private Color _defaultColor;
	private Color _rightColor;
	private Color _wrongColor;
	private TweenColor _colorTween;

	public int timesChosenWrong;

	public string text
	{
		get
		{
			return _text.text;
		}
		set
		{
			_text.text = value;
		}
	}

	public Color defaultColor
	{
		get
		{
			return _defaultColor;
		}
	}

	public Color rightColor
	{
		get
		{
			return _rightColor;
		}
	}

	public Color wrongColor
	{
		get
		{
			return _wrongColor;
		}
	}

	public Color buttonColor
	{
		get
		{
			return _buttonSprite.color;
		}
		set
		{
			// Setting the default color plays the tween back to its from value, the color cached
			// in Start; any other color becomes the tween's end and plays forward.
			if (value == defaultColor)
			{
				_colorTween.PlayReverse();
			}
			else
			{
				_colorTween.to = value;
				_colorTween.PlayForward();
			}
		}
	}

	void Start()
	{
		_text = GetComponentInChildren<UILabel>();
		_buttonSprite = this.GetComponent<UISprite>();
		_colorTween = this.GetComponent<TweenColor>();

		_defaultColor = _buttonSprite.color;
		_colorTween.from = defaultColor;

		_rightColor = FindObjectOfType<RoboRobot>()._happyColor;
		_rightColor = new Color(_rightColor.r, _rightColor.g, _rightColor.b, 1.0f);

		_wrongColor = FindObjectOfType<RoboRobot>()._sadColor;
		_wrongColor = new Color(_wrongColor.r, _wrongColor.g, _wrongColor.b, 1.0f);
	}
}
