/*
 * Collects a birthdate for account creation and flags users under 13. On Android a native
 * DatePickerDialog reports the date from the Java side into pending fields, which Update applies
 * on the main thread. Elsewhere three NGUI scroll wheels for month, day and year report their
 * centred labels through onCenter callbacks to onDragFinished, which keeps the day valid and
 * recentres the wheels. Both routes end in setBirthdayField, which stores birthdate, writes the
 * formatted text at the end of the frame and plays the age warning.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Timers;
using System.Globalization;
using Object = UnityEngine.Object;

public class CreateAccountManager : MonoBehaviour {

	public UIWidget _monthField;
	public UIWidget _dayField;
	public UIWidget _yearField;
	private UIScrollView _monthScroll;
	private UIScrollView _dayScroll;
	private UIScrollView _yearScroll;
	private UICenterOnChild _monthCenterer;
	private UICenterOnChild _dayCenterer;
	private UICenterOnChild _yearCenterer;

	private UIGrid _monthGrid;
	private UILabel[] _monthLabels;

	private UIGrid _dayGrid;
	private UILabel[] _dayLabels;

	private UIGrid _yearGrid;
	private UILabel[] _yearLabels;

	public UILabel _yearLabel;

	public UILabel _birthdateField;
	public TweenColor _birthdateErrorTween;
	private TweenAlpha _birthdateErrorLabelTween;

	public DateTime birthdate { get; private set; }

	private int _startYear;
	private bool _birthdateFieldUpdated;

	private AndroidJavaObject _androidAppDatePickerDialog;

	void Start () {

		_monthScroll = _monthField.GetComponentInChildren<UIScrollView>();
		_dayScroll = _dayField.GetComponentInChildren<UIScrollView>();
		_yearScroll = _yearField.GetComponentInChildren<UIScrollView>();

		_monthCenterer = _monthScroll.GetComponentInChildren<UICenterOnChild>();
		_dayCenterer = _dayScroll.GetComponentInChildren<UICenterOnChild>();
		_yearCenterer = _yearScroll.GetComponentInChildren<UICenterOnChild>();

		_monthGrid = _monthScroll.GetComponentInChildren<UIGrid>();
		_dayGrid = _dayScroll.GetComponentInChildren<UIGrid>();
		_yearGrid = _yearScroll.GetComponentInChildren<UIGrid>();

		_monthLabels = _monthGrid.GetComponentsInChildren<UILabel>();
		_dayLabels = _dayGrid.GetComponentsInChildren<UILabel>();

		// The year wheel gets 160 labels, from 149 years before the current year to 10 after it,
		// so a year's label index is the year minus _startYear.
		_startYear = DateTime.Now.Year - 149;
		for(var i = _startYear; i <= DateTime.Now.Year + 10; i++){
			var tempObject = NGUITools.AddChild(_yearGrid.gameObject, _yearLabel.gameObject);
			tempObject.GetComponent<UILabel>().text = i.ToString( );
			tempObject.name = i.ToString( );
		}
		// The template is hidden before the labels are gathered, so if it sits under the grid the
		// inactive copy is left out of _yearLabels.
		_yearLabel.gameObject.SetActive(false);
		_yearGrid.Reposition();
		_yearLabels = _yearGrid.GetComponentsInChildren<UILabel>();

		// Labels are named by their number and sorted numerically, so the array order follows the
		// numbers; SetInitialDate and onDragFinished index the month and day arrays as value minus
		// one.
		Array.Sort(_monthLabels, delegate(UILabel left, UILabel right) {
			return int.Parse(left.name).CompareTo(int.Parse(right.name));
		});
		Array.Sort(_dayLabels, delegate(UILabel left, UILabel right) {
			return int.Parse(left.name).CompareTo(int.Parse(right.name));
		});
		Array.Sort(_yearLabels, delegate(UILabel left, UILabel right) {
			return int.Parse(left.name).CompareTo(int.Parse(right.name));
		});

		_birthdateErrorLabelTween = _birthdateErrorTween.GetComponentInChildren<UILabel>().GetComponent<TweenAlpha>();

		for (var i = 0; i < _monthLabels.Length; i ++) {
			// Builds an English-style month name as a localization key; the invariant culture keeps
			// the output of "MMMM" in English.
			string monthString = new DateTime(DateTime.Now.Year, i + 1, 1).ToString("MMMM", CultureInfo.InvariantCulture);
			_monthLabels[i].text = Localization.Get("Login_CreateAccount_Birthdate_" + monthString);
		}
		birthdate = DateTime.Today;
		_callbacksSet = false;
		_birthdayPopupShown = false;
	}

	public void SetInitialDate () {
		_yearObject = _yearLabels[birthdate.Year - _startYear].gameObject;
		_monthObject = _monthLabels[birthdate.Month - 1].gameObject;
		_dayObject = _dayLabels[birthdate.Day - 1].gameObject;
		_yearCenterer.CenterOn(_yearObject.transform);
		_monthCenterer.CenterOn(_monthObject.transform);
		_dayCenterer.CenterOn(_dayObject.transform);
	}

	private bool _callbacksSet;

	public void SetupCallbacks () {
		// The guard keeps repeated popups from reassigning the handlers.
		if (_callbacksSet) {
			return;
		}
		_callbacksSet = true;
		_monthCenterer.onCenter = delegate(GameObject centered) { _monthObject = centered; onDragFinished(); };
		_dayCenterer.onCenter = delegate(GameObject centered) { _dayObject = centered; onDragFinished(); };
		_yearCenterer.onCenter = delegate(GameObject centered) { _yearObject = centered; onDragFinished(); };
	}

	public void onDragFinished () {
		var month = int.Parse(_monthObject.name);
		var day = int.Parse(_dayObject.name);
		var year = int.Parse(_yearObject.name);
		// An unchanged selection writes nothing, except that the field is filled while it still
		// shows the "birthdate" placeholder after the popup has opened.
		if (month == _month && day == _day && year == _year) {
			if (_birthdateField.text == "birthdate" && _birthdayPopupShown) {
				setBirthdayField(month, day, year);
			}
			return;
		}
		_day = day;

		// Example: moving from January 31 to February of a non-leap year gives 28 days, hides
		// labels 29 to 31, clamps the day to 28 and recentres the day wheel.
		if (month != _month || year != _year) {
			_month = month;
			_year = year;
			int days = DateTime.DaysInMonth(_year, _month);
			for (var i = 0; i < _dayLabels.Length; i ++) {
				_dayLabels[i].gameObject.SetActive(i < days);
			}
			if (_day > days) {
				_day = days;
				_dayCenterer.CenterOn(_dayLabels[days - 1].transform);
			}
		}

		_monthCenterer.CenterOn(_monthLabels[_month - 1].transform);
		_yearCenterer.CenterOn(_yearLabels[_year - _startYear].transform);



		setBirthdayField(_month, _day, _year);
	}

	class DateCallback : AndroidJavaProxy {
		private CreateAccountManager _manager;
		
		/// <summary>
		/// A proxy that implements the Java OnDateSetListener interface; Android calls onDateSet on
		/// its own thread, not on Unity's.
		/// </summary>
		public DateCallback(CreateAccountManager manager) : base("android.app.DatePickerDialog$OnDateSetListener") {
			_manager = manager;
		}
		
		void onDateSet (AndroidJavaObject view, int year, int month, int day) {
			// Android months run 0 to 11, so one is added to match DateTime. The date is applied
			// from Update on the Unity main thread.
			_manager._pendingMonth = month+1;
			_manager._pendingDay = day;
			_manager._pendingYear = year;
			_manager._pendingDateSet = true;
		}
	}

	private int _day;
	private int _month;
	private int _year;

	private int _pendingMonth;
	private int _pendingDay;
	private int _pendingYear;
	/// <summary>
	/// Volatile because the Java callback sets it while Update reads it on a different thread.
	/// </summary>
	private volatile bool _pendingDateSet;

	void Update () {
		if (_pendingDateSet) {
			_pendingDateSet = false;
			setBirthdayField(_pendingMonth, _pendingDay, _pendingYear);
		}
	}

	public void showBirthdayPopup (GameObject fallback) {
		_birthdayPopupShown = true;
		if (Application.platform == RuntimePlatform.Android) {
			AndroidJavaClass playerClass = new AndroidJavaClass ("com.unity3d.player.UnityPlayer");
			AndroidJavaObject activity = 
					playerClass.GetStatic<AndroidJavaObject> ("currentActivity"); 
			activity.Call ("runOnUiThread", new AndroidJavaRunnable(delegate() {
				if (_androidAppDatePickerDialog == null) {
					// Built once from the current birthdate; Android months count from 0, hence
					// Month-1.
					_androidAppDatePickerDialog = new AndroidJavaObject("android.app.DatePickerDialog", new object[]{activity, new DateCallback(this),birthdate.Year,birthdate.Month-1,birthdate.Day});
				}
				// A dialog that is already on screen is not shown again.
				if (_androidAppDatePickerDialog.Call<bool>("isShowing")) {
					return;
				}
				_androidAppDatePickerDialog.Call("show");
			})); 
		} else {
			SetupCallbacks();
			SetInitialDate();
			fallback.GetComponent<TweenAlpha>().PlayForward();
		}
	}

	public void setBirthdayField (int month, int day, int year) {
		// Off Android, the first call only sets the flag and returns, so the field changes from
		// the second call on.
		if (!_birthdateFieldUpdated && Application.platform != RuntimePlatform.Android) {
			_birthdateFieldUpdated = true;
			return;
		}

		_birthdateField.color = _birthdateField.gradientBottom;
		birthdate = new DateTime(year, month, day);
		StartCoroutine(delayedBirthdayFieldSetter());

		// Age in whole years: a birthday not yet reached this year takes one off, so a year
		// difference of 13 counts as 12 until that birthday.
		int age = DateTime.Today.Year - birthdate.Year;
		if (DateTime.Today < birthdate.AddYears(age)) age--;

		// The warning animates only once its tween has started; Play(true) runs it forward for
		// ages under 13 and Play(false) runs it back.
		if (_birthdateErrorTween.tweenFactor > 0) {
			_birthdateErrorTween.Play(age < 13);
			_birthdateErrorLabelTween.Play(age < 13);
		}
		_birthdateFieldUpdated = true;
	}

	IEnumerator delayedBirthdayFieldSetter() {
		// The text is written at the end of the frame, using the current culture's month names.
		yield return new WaitForEndOfFrame();
		_birthdateField.text = birthdate.ToString("MMMM d, yyyy");
	}

	bool _birthdayPopupShown;

	private GameObject _dayObject;
	private GameObject _monthObject;
	private GameObject _yearObject;
}
