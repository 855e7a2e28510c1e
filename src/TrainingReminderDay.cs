/*
 * Represents one selectable weekday: it holds its calendar date and a checked flag, plays a child
 * alpha tween to show the check mark, and calls onDayToggled on every Toggle.
 */
using System;
using UnityEngine;

public class TrainingReminderDay : MonoBehaviour
{
    public delegate void OnDayToggled();
    public OnDayToggled onDayToggled;

    private TweenAlpha _checkTween;
    private bool _toggledOn;
    private bool _initialized;

    public UILabel dayLabel;

    public bool Checked
    {
        get { return _toggledOn; }
    }

    public DateTime Date { get; set; }

    void Start()
    {
        if (!_initialized)
            Init();
    }

    void Init()
    {
        _checkTween = GetComponentInChildren<TweenAlpha>();
        _toggledOn = false;
        _initialized = true;
    }

    public void Toggle()
    {
        _toggledOn = !_toggledOn;
        if (_toggledOn)
            _checkTween.PlayForward();
        else
            _checkTween.PlayReverse();
        if (onDayToggled != null)
            onDayToggled();
    }

    public void StartEnabled()
    {
        if (!_initialized)
            Init();
        // This may run before Start, hence the on-demand Init. The check mark is set straight to
        // full alpha, and onDayToggled is not raised, so restoring saved days triggers no save.
        _checkTween.value = 1f;
        _toggledOn = true;
    }


}
