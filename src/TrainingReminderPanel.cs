/*
 * Edits weekly training reminders: day children carry upcoming dates, and a three-wheel picker
 * sets one shared hour, minute and AM/PM. Start restores the checked days and time from
 * UserDataManager, assigns dates and wires the wheels. Each day toggle or confirmed time calls
 * Save. Save rebuilds trainingNotifications from the checked days at the shown time and stores
 * them per user in PlayerPrefs. It also asks the NotificationScheduler to reschedule once the
 * training day is complete.
 */
using System;
using System.Linq;
using UnityEngine;

public class TrainingReminderPanel : MonoBehaviour
{
    public GameObject dayContainer;
    public GameObject timePicker;
    public TweenAlpha topBarFader;
    public UILabel timeLabel;

    private TrainingReminderDay[] _days;

    private bool _timePickerOn;
    private TweenAlpha _timePickerTween;

    private UIScrollView _hourScroll;
    private UICenterOnChild _hourCenter;
    private UILabel[] _hourLabels;

    private UIScrollView _minuteScroll;
    private UICenterOnChild _minuteCenter;
    private UILabel[] _minuteLabels;

    private UIScrollView _timeOfDayScroll;
    private UICenterOnChild _timeOfDayCenter;
    private UILabel[] _timeOfDayLabels;

    private string _displayHour = "12";
    private string _displayMinute = "00";
    private string _displayTOD = "AM";

    private NotificationScheduler _scheduler;



	void Start ()
    {
        _days = dayContainer.GetComponentsInChildren<TrainingReminderDay>().ToArray();
        foreach (var day in _days)
            day.onDayToggled += Save;

        DayOfWeek[] result = UserDataManager.instance.trainingNotifications.Select(notification => notification.DayOfWeek).ToArray();
        if (result.Length > 0)
        {
            DateTime time = UserDataManager.instance.trainingNotifications[0];
            // Only the first stored notification supplies the time, since Save gives all entries
            // the same time: hour 0 shows "12", 13 shows "1", 12 stays "12", and minute 5 becomes
            // "05".
            _displayHour = time.Hour > 12 ? (time.Hour - 12).ToString() : time.Hour == 0 ? "12" : time.Hour.ToString();
            _displayMinute = time.Minute < 10 ? "0" + time.Minute : time.Minute.ToString();
            _displayTOD = time.Hour >= 12 ? "PM" : "AM";
        }
        timeLabel.text = _displayHour + ":" + _displayMinute + " " + _displayTOD;

        DateTime today = DateTime.Today.Date;
        // Subtracting the weekday number gives this week's Sunday, and day child i gets Sunday
        // plus i days.
        DateTime sunday = today.AddDays(-(int)today.DayOfWeek);
        for (int i = 0; i < _days.Length; i++)
        {
            TrainingReminderDay day = _days[i];
            DateTime date = sunday.AddDays(i);
            // Dates already past move a week ahead, so on a Wednesday the first three children get
            // next week's dates and every date is today or later.
            if(date.Date < today.Date)
                date = date.AddDays(7);
            day.Date = date;
            day.dayLabel.text = date.ToString("ddd");
            if (result.Contains(date.DayOfWeek))
                day.StartEnabled();
        }

        _timePickerTween = timePicker.GetComponent<TweenAlpha>();
        _timePickerOn = false;
        var scrolls = GetComponentsInChildren<UIScrollView>();
        // Single throws unless exactly one child scroll view has this name.
        _hourScroll = (scrolls.Single((scroll) => { return scroll.name == "hour selector"; }));
        _hourCenter=_hourScroll.GetComponent<UICenterOnChild>();
        _hourLabels = _hourScroll.GetComponentsInChildren<UILabel>();
        _minuteScroll = (scrolls.Single((scroll) => { return scroll.name == "minute selector"; }));
        _minuteCenter = _minuteScroll.GetComponent<UICenterOnChild>();
        _minuteLabels = _minuteScroll.GetComponentsInChildren<UILabel>();
        _timeOfDayScroll = (scrolls.Single((scroll) => { return scroll.name == "time of day selector"; }));
        _timeOfDayCenter = _timeOfDayScroll.GetComponent<UICenterOnChild>();
        _timeOfDayLabels = _timeOfDayScroll.GetComponentsInChildren<UILabel>();

        // Once a wheel finishes centering, a gentle spring is restored after the strong snap used
        // when the picker opens.
        _hourCenter.onFinished += (() => { _hourCenter.springStrength = 8f; });
        _minuteCenter.onFinished += (() => { _minuteCenter.springStrength = 8f; });
        _timeOfDayCenter.onFinished += (() => { _timeOfDayCenter.springStrength = 8f; });

        _scheduler = FindObjectOfType<NotificationScheduler>();
	}

    public void ToggleTimePicker()
    {
        _timePickerOn = !_timePickerOn;
        if (_timePickerOn)
        {
            DateTime now = DateTime.Now.ToLocalTime();
            // A very strong spring makes the wheels jump almost at once to the current time.
            _hourCenter.springStrength = 1000f;
            _minuteCenter.springStrength = 1000f;
            _timeOfDayCenter.springStrength = 1000f;
            if (!timePicker.activeSelf)
                timePicker.SetActive(true);
            // The hour is mapped to a wheel index: hours 0 and 12 give 11, 13 gives 0, and 9 gives
            // 8.
            _hourCenter.CenterOn(_hourLabels[(now.Hour > 12 ? now.Hour - 13 : now.Hour == 0 ? 11 : now.Hour - 1)].transform);
            // The minute is used directly as the index, so the minute wheel needs at least 60
            // labels.
            _minuteCenter.CenterOn(_minuteLabels[now.Minute].transform);
            _timeOfDayCenter.CenterOn((now.Hour < 12 ? _timeOfDayLabels[0] : _timeOfDayLabels[1]).transform);
            topBarFader.PlayForward();
        }
        else
            topBarFader.PlayReverse();
    }

    public void SetNewDisplayTime()
    {
        // Each wheel's chosen value is the text of the label it is centered on.
        _displayHour = _hourCenter.centeredObject.GetComponent<UILabel>().text;
        _displayMinute = _minuteCenter.centeredObject.GetComponent<UILabel>().text;
        _displayTOD = _timeOfDayCenter.centeredObject.GetComponent<UILabel>().text;
        timeLabel.text = _displayHour + ":" + _displayMinute + " " + _displayTOD;
        Save();
    }

    private void Save()
    {
        // The list is rebuilt from scratch, so unchecked days drop out.
        UserDataManager.instance.trainingNotifications.Clear();

        foreach (TrainingReminderDay day in _days)
        {
            if (day.Checked)
            {
                int hour = int.Parse(_displayHour);
                int minute = int.Parse(_displayMinute);
                // Converts 12-hour to 24-hour time: "12 AM" gives 0, "12 PM" stays 12, and "3 PM"
                // gives 15.
                hour = _displayTOD == "PM" ? (hour != 12 ? hour + 12 : hour) : (hour == 12 ? 0 : hour);
                DateTime date = new DateTime(day.Date.Year, day.Date.Month, day.Date.Day, hour, minute, 0);
                UserDataManager.instance.trainingNotifications.Add(date);
            }
        }

        SimpleJSON.JSONArray array = new SimpleJSON.JSONArray();
        foreach (DateTime time in UserDataManager.instance.trainingNotifications)
            array.Add(new SimpleJSON.JSONData((time - GameData.unixEpoch).TotalSeconds));
        // The key is prefixed with userName, so each user keeps a separate list.
        PlayerPrefs.SetString(UserDataManager.instance.userName + ".trainingNotifications", array.ToString());

        if (UserDataManager.instance.trainingDayComplete)
            _scheduler.scheduleNotification();
    }
}
