/*
 * One square of the calendar. Setting its color fades the sprite toward the new color through an
 * attached color tween, and setting its date fills two child labels with the weekday and a short
 * date without the year. Start must run before either setter is used, because both rely on the
 * references it looks up.
 */
using UnityEngine;
using System.Linq;
using System;
using System.Globalization;

public class DailyTrainingCalendarDay : MonoBehaviour 
{
	private TweenColor _colorTween;
	private UILabel _dayOfTheWeekText;
	private UILabel _dateText;
	private string _shortMonthDayFormat;
	private DateTime _currentDate;

	// Properties
	// this one changes the color to whatever you want
	public Color color 
	{
		get
		{
			return _colorTween.to;
		}
		set
		{
			_colorTween.from = gameObject.GetComponent<UISprite>().color;
			_colorTween.to = value;
			_colorTween.ResetToBeginning();
			_colorTween.PlayForward();
		}
	}

	// this is the date of the day/training
	public DateTime date
	{
		get
		{
			return _currentDate;
		}
		set
		{
			_currentDate = value;
			// The "[b]" tags make the label render the weekday abbreviation in bold.
			_dayOfTheWeekText.text = "[b]" + value.ToLocalTime().ToString("ddd") + "[/b]";
			_dateText.text = value.ToLocalTime().ToString(_shortMonthDayFormat);
		}
	}

	void Start()
	{
		_colorTween = gameObject.GetComponent<TweenColor>();
		_colorTween.ResetToBeginning();
		UILabel[] dateUILabels = gameObject.GetComponentsInChildren<UILabel>();
		_dayOfTheWeekText = dateUILabels.Single(label => label.name == "Label");
		_dateText = dateUILabels.Single(label => label.name == "date");
		// Removes "yyyy" from the culture's short date pattern and trims leftover separators from
		// both ends, so "M/d/yyyy" becomes "M/d" and "dd.MM.yyyy" becomes "dd.MM".
		_shortMonthDayFormat = CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern.Replace("yyyy", string.Empty).Trim(new char[] {'/', ',', '.', '-', ' '});
	}
}
