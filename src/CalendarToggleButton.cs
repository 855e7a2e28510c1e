/*
 * Opens and closes a calendar panel with a slide tween and two fades, fadeTween and topBarFader.
 * Start caches colliders and hooks clicks on fadeTween to ToggleCalendar. ToggleCalendar and
 * AutomatedCalendarToggle follow one pattern: unhide the calendar, disable the colliders, play the
 * slide, flip both fades through ToggleFader, and on finish swap the slide's ends and restore the
 * colliders. _showingCalendar and the swapped tween ends must stay in step.
 */
using UnityEngine;

public class CalendarToggleButton : ToggleButton
{
	public DailyTrainingCalendar calendar { get; set; }

	public TweenAlpha topBarFader;

	/// <summary>
	/// Start this instance.
	/// 
	/// Uses panel button to stop other inputs when a calendar is open.
	/// Needed a different fader because the calendar buttons need to draw above it and the top lobby bar
	/// needs to draw below it.
	/// </summary>
	private PanelButton _panelButton;
	private void Start ()
	{
		_panelButton = GetComponent<PanelButton>();

		_boxCollider = GetComponent<BoxCollider>();
		_fadeTweenBoxCollider = fadeTween.GetComponent<BoxCollider>();

        _topBarFadeTweenBoxCollider = topBarFader.GetComponent<BoxCollider>();

		_showingCalendar = false;

		// Clicking the fade toggles the calendar; the trigger is added when the object lacks one.
		UIEventTrigger fadeTrigger = fadeTween.GetComponent<UIEventTrigger>();
		if(fadeTrigger == null){
			fadeTrigger = fadeTween.gameObject.AddComponent<UIEventTrigger>();
		}
		
		fadeTrigger.onClick.Add(new EventDelegate(ToggleCalendar));

        _topBarTrigger = topBarFader.GetComponent<UIEventTrigger>();
        if (_topBarTrigger == null)
        {
            _topBarTrigger = topBarFader.gameObject.AddComponent<UIEventTrigger>();
        }
    }

	private BoxCollider _boxCollider;
	private BoxCollider _fadeTweenBoxCollider;
    private BoxCollider _topBarFadeTweenBoxCollider;

	private bool _showingCalendar;

    private UIEventTrigger _topBarTrigger;

    void ToggleFader()
	{
		_showingCalendar = !_showingCalendar;
		fadeTween.enabled = true;

        if (_showingCalendar){
			fadeTween.PlayForward();
            topBarFader.PlayForward();
            //only adds and does not clear...
            EventDelegate d = new EventDelegate(ToggleCalendar);
            d.oneShot = true;
            // One-shot, so a click on the top bar closes the calendar once; closing clears the
            // list in case it was never clicked.
            _topBarTrigger.onClick.Add(d);
        }else{
            _topBarTrigger.onClick.Clear();
			fadeTween.PlayReverse();
            topBarFader.PlayReverse();
		}
	}

    public void AutomatedCalendarToggle(bool enableWhenDone){
        if (calendar.hidden){
            calendar.hidden = false;
        }

        TweenPosition calendarTween = calendar.GetComponent<TweenPosition>();
        _boxCollider.enabled = false;
        _fadeTweenBoxCollider.enabled = false;
        _topBarFadeTweenBoxCollider.enabled = false;

        // The fade at its end value means the calendar is open, so this run closes it and hides
        // the calendar when the slide ends.
        bool toggleOff = fadeTween.value == fadeTween.to;

        EventDelegate endTweenEvent = new EventDelegate(() =>
        {
            // Swapping from and to makes the next ResetToBeginning and PlayForward slide the
            // opposite way, so each call alternates open and close.
            Vector3 temp = calendarTween.to;
            calendarTween.to = calendarTween.from;
            calendarTween.from = temp;
            // The colliders come back only if enableWhenDone is set.
            _boxCollider.enabled = enableWhenDone;
            _fadeTweenBoxCollider.enabled = enableWhenDone;
            _topBarFadeTweenBoxCollider.enabled = enableWhenDone;

            if (toggleOff){
                calendar.hidden = true;
            }
        });
        endTweenEvent.oneShot = true;
        calendarTween.AddOnFinished(endTweenEvent);

        calendarTween.ResetToBeginning();
        calendarTween.PlayForward();
        ToggleFader();
    }

	/// <summary>
	/// Toggles whether the calendar is open or not.
	/// </summary>
	public void ToggleCalendar()
	{

		if (calendar.hidden){
			calendar.hidden = false;
		}

		TweenPosition calendarTween = calendar.GetComponent<TweenPosition>();
		_boxCollider.enabled = false;
		_fadeTweenBoxCollider.enabled = false;
        _topBarFadeTweenBoxCollider.enabled = false;

        bool toggleOff = fadeTween.value == fadeTween.to;
        
        if (toggleOff)
        {
            // When closing, panel input resumes once the fade has finished.
            EventDelegate endFaderEvent = new EventDelegate(_panelButton.ResumePanelInput);
            endFaderEvent.oneShot = true;
            fadeTween.AddOnFinished(endFaderEvent);
        }
		EventDelegate endTweenEvent = new EventDelegate(() =>
			{
				Vector3 temp = calendarTween.to;
				calendarTween.to = calendarTween.from;
				calendarTween.from = temp;
				_boxCollider.enabled = true;
				_fadeTweenBoxCollider.enabled = true;
                _topBarFadeTweenBoxCollider.enabled = true;

                if (toggleOff){
					calendar.hidden = true;
				}
			});
		endTweenEvent.oneShot = true;
        calendarTween.AddOnFinished(endTweenEvent);
		

		calendarTween.ResetToBeginning();
		calendarTween.PlayForward();
		ToggleFader();
	}
}
