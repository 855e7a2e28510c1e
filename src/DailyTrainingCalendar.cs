using UnityEngine;
using System.Collections;
using System.Linq;

/// <summary>
/// Drives the strip of day squares. Index 0 of _days is the last day shown, and higher indices go
/// back one day each.
/// </summary>
public class DailyTrainingCalendar : MonoBehaviour
{
	public delegate void OnCompletedDayAnimationComplete();
	public OnCompletedDayAnimationComplete onAnimationCompelte;

	private UIGrid _daysGrid;
	private DailyTrainingCalendarDay[] _days;

	private bool _animating = false;

	private UIPanel _panel;

	// the series of 7 squares of the bottom calendar
	[Tooltip("training was completed on this day")]
	public Color _completedColor;
	[Tooltip("training was started (but not completed) on this day")]
	public Color _startedColor;
	[Tooltip("training was neither started nor completed on this day")]
	public Color _skippedColor;
	[Tooltip("training was not completed yet today")]
	public Color _todayColor;

	public int _daysToShow;
	public bool _weekly;

	public bool hidden 
	{
		get
		{
			// Visibility is only the panel alpha, so a hidden calendar stays active and its
			// coroutines keep running.
			return _panel.alpha == 0.0f;
		}
		set
		{
			_panel.alpha = value ? 0.0f : 1.0f;
		}
	}

	void Start()
	{
		// grab some inital references
		_daysGrid = GetComponentInChildren<UIGrid>();
		_days = _daysGrid.GetComponentsInChildren<DailyTrainingCalendarDay>();
		// Clones the first day until there are _daysToShow of them, so the prefab must hold at
		// least one day.
		for(int a = _days.Length; a < _daysToShow; a++)
		{
			// spawn more daily calendar objects if we don't have enough to display
			NGUITools.AddChild(_days[0].transform.parent.gameObject, _days[0].gameObject);
		}

		// grab updated references
		_days = _daysGrid.GetComponentsInChildren<DailyTrainingCalendarDay>();

		// name the days so they're sorted nicely
		for(int i = 0; i < _days.Length; i++)
		{
			// Two-digit names keep string order equal to numeric order: "day 02" sorts before "day
			// 10".
			_days[i].name = "day " + i.ToString("D2");
			if (i < _days.Length - _daysToShow)
			{
				_days[i].gameObject.SetActive(false);
			}
		}

		// sort the names
		System.Array.Sort(_days, (left, right) => {
			// Sorts by name in descending order, so the highest-numbered day lands at index 0.
			return right.name.CompareTo(left.name);
		});

		// reposition the names so they're in the correct order
		_daysGrid.Reposition();

		// grab the panel
		_panel = GetComponent<UIPanel>();
		// hide the panel by default
		hidden = true;
	}

	// call this to update all the players to the current state of today's training
	// it should be called whenever the calendar is opened or after a training has been completed
	public void UpdateCalendar()
	{
		// Assuming the last day is Sunday, we want to end the calendar at that day so it's the last day of the week
		var today_sunday = System.DateTime.Today.Date;
		var today = today_sunday;
		int offset = 0;
		if (_weekly)
		{
			// DayOfWeek runs from Sunday = 0 to Saturday = 6. On a Wednesday (3) the offset is 3,
			// so the strip ends three days later.
			offset = 6 - (int)(today.DayOfWeek);
			today = today.AddDays(offset);
		}

		// the completed trainings and the started trainings
		System.DateTime[] completedTrainings = UserDataManager.instance.trainingScheduleCompletedHistory.Select(time => time.Date).ToArray();
		System.DateTime[] startedTrainings = UserDataManager.instance.trainingScheduleStartedHistory.Select(time => time.Date).ToArray();

		int completedTrainingsIndex = completedTrainings.Length - 1;
		int startedTrainingsIndex = startedTrainings.Length - 1;
		int lastStartedTrainingsIndex = startedTrainingsIndex;

		// go through each day to set its color to the proper thing
		for(int day = 0; day < _daysToShow; day++)
		{
			DailyTrainingCalendarDay calendarDay = _days[day];
			// In weekly mode, days after the real today are included in the strip. Nothing in the
			// history matches them, so they take the skipped colour.
			System.DateTime currentDay = today.AddDays(-day).Date;
			calendarDay.date = currentDay;

			// this is the checkmark on the object
			UISprite check = calendarDay.GetComponentsInChildren<UISprite>().Single(sprite => sprite.name == "check");
			// hide checkmark by default
			check.alpha = 0.0f;

			// today
			if (calendarDay.date == today_sunday)
			{
				calendarDay.color = _todayColor;
				if (completedTrainings.Contains(calendarDay.date))
				{
					check.alpha = 1.0f;
				}
			}
			// happy day
			else if (completedTrainings.Contains(calendarDay.date))
			{
				calendarDay.color = _completedColor;
				check.alpha = 1.0f;
			}
			// neutral day
			else if (startedTrainings.Contains(calendarDay.date))
			{
				calendarDay.color = _startedColor;
			}
			// skipped days
			else
			{
				calendarDay.color = _skippedColor;
			}
		}	
	}

	// all of this is for the animation of the completed day
	public void CompletedDayAnimation()
	{
		// Keeps a second call from starting an overlapping run while one is playing.
		if (_animating) return;
		if (hidden)
		{
			hidden = false;
		}
		StartCoroutine(StartCompletedDayAnimation());
	}

	IEnumerator StartCompletedDayAnimation()
	{
		_animating = true;

		// wait for the timeline to be ready
		yield return new WaitForSeconds(2.0f);

		CalendarToggleButton button = FindObjectOfType<CalendarToggleButton>();
		DailyTrainingStar star = FindObjectOfType<DailyTrainingStar>();

		// A copy of the star flies to the calendar, so the original star stays where it is.
		GameObject starCopy = Instantiate(star.gameObject) as GameObject;
		Transform newParent = GetComponentInChildren<UIGrid>().transform;
		foreach(UIWidget piece in starCopy.GetComponentsInChildren<UIWidget>())
		{
			if (piece.name == "lock" && !UserDataManager.instance.isSubscriber)
			{
				// One depth above the other pieces, so the lock shows on top for non-subscribers.
				piece.depth = 651;
				piece.alpha = 1.0f;
			}
			else
			{
				piece.depth = 650;
			}
		}
		starCopy.transform.parent = newParent;
		starCopy.transform.localScale = Vector3.one;
		starCopy.transform.localPosition = new Vector3(starCopy.transform.localPosition.x, -342.0f, 0.0f);

		// Turns off taps on the fader and the toggle while the calendar opens and closes
		// automatically.
		button.topBarFader.GetComponent<BoxCollider>().enabled = false;
		button.fadeTween.GetComponent<BoxCollider>().enabled = false;

		// Single throws unless exactly one shown day is today. The checkmark is hidden here and
		// faded back in when the star arrives.
		DailyTrainingCalendarDay dayCompleted = _days.Single(day => day.date == System.DateTime.Today.Date);
		UISprite checkmark = dayCompleted.GetComponentsInChildren<UISprite>().Single(sprite => sprite.name == "check");
		checkmark.alpha = 0.0f;

		// announce that we're opening the time line
		button.AutomatedCalendarToggle(false);

		yield return new WaitForSeconds(0.45f);
		TweenScale scaleTween = starCopy.AddComponent<TweenScale>();
		scaleTween.from = Vector3.one;
		scaleTween.to = new Vector3(0.1f, 0.1f, 0.1f);
		scaleTween.duration = 0.8f;
		scaleTween.ignoreTimeScale = true;
		scaleTween.animationCurve = AnimationCurve.EaseInOut(0.0f, 0.0f, 1.0f, 1.0f);
		scaleTween.PlayForward();

		// Offset by 0.2s so the shrink is under way before the move. The fade starts 0.5s later
		// and ends at 1.0s, with the move.
		yield return new WaitForSeconds(0.2f);
		TweenPosition posTween = starCopy.AddComponent<TweenPosition>();
		posTween.from = starCopy.transform.localPosition;
		posTween.to = dayCompleted.transform.localPosition;
		posTween.duration = 1.0f;
		posTween.ignoreTimeScale = true;
		posTween.animationCurve = AnimationCurve.EaseInOut(0.0f, 0.0f, 1.0f, 1.0f);
		posTween.PlayForward();

		yield return new WaitForSeconds(0.5f);
		TweenAlpha alphaTween = starCopy.AddComponent<TweenAlpha>();
		alphaTween.from = 1.0f;
		alphaTween.to = 0.0f;
		alphaTween.duration = 0.3f;
		alphaTween.ignoreTimeScale = true;
		alphaTween.animationCurve = AnimationCurve.EaseInOut(0.0f, 0.0f, 1.0f, 1.0f);
		alphaTween.PlayForward();

		// The checkmark only reappears once the star reaches today's square. It then pulses in
		// PingPong until the scale tween is removed below.
		posTween.AddOnFinished(delegate() {
			TweenAlpha checkTween = checkmark.GetComponent<TweenAlpha>();
			checkTween.from = 0.0f;
			checkTween.to = 1.0f;
			checkTween.duration = 0.25f;
			checkTween.ignoreTimeScale = true;
			checkTween.animationCurve = AnimationCurve.EaseInOut(0.0f, 0.0f, 1.0f, 1.0f);
			checkTween.enabled = true;
			checkTween.ResetToBeginning();
			checkTween.PlayForward();

			EventDelegate.Add(checkTween.onFinished, delegate() {
				TweenScale scaleTween2 = checkmark.gameObject.AddComponent<TweenScale>();
				scaleTween2.from = Vector3.one;
				scaleTween2.to = new Vector3(1.2f, 1.2f, 0.0f);
				scaleTween2.duration = 0.4f;
				scaleTween2.ignoreTimeScale = true;
				scaleTween2.animationCurve = AnimationCurve.EaseInOut(0.0f, 0.0f, 1.0f, 1.0f);
				scaleTween2.enabled = true;
				scaleTween2.style = UITweener.Style.PingPong;
				scaleTween2.PlayForward();
			}, true);
		});

		// wait for everything to finish 
		yield return new WaitForSeconds(2.25f);

		// cut loose all the loose ends
		GameObject.Destroy(starCopy);
		button.AutomatedCalendarToggle(true);

		yield return new WaitForSeconds(0.5f);
		// Removes the pulse and restores the normal scale so the next run starts from scale one.
		GameObject.Destroy(checkmark.GetComponent<TweenScale>());
		checkmark.transform.localScale = Vector3.one;

		if (onAnimationCompelte != null)
		{
			onAnimationCompelte();
		}

		// Cleared last, so the callback runs while a new animation is still blocked.
		_animating = false;
	}
}
