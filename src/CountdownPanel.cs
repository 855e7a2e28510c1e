/*
 * Runs a visual countdown: after an intro tween, a spinner drains and a number ticks down once per
 * _timeMod seconds for _timeDuration steps, with a tick sound per change, then a fade plays and
 * onCountdownFinished fires. startCountdown launches the coroutine, and ScreenPressed can end it
 * early.
 */
using UnityEngine;
using System.Collections;

public class CountdownPanel : MonoBehaviour 
{
	//Delegates
	public delegate void CountdownFinished();
	public CountdownFinished onCountdownFinished;

	//Variables
	public float _timeMod, _timeDuration;
	public UISprite _spinner;
	public UILabel _number;
	public AudioClip _countingSound, _finishedSound;

	public bool _tapToCancel;
	private bool _cancelled;
	private AudioSource _audioSource;
	private TweenAlpha _alphaTween;
	public TweenAlpha _countdownTween;

	//Built-in Functions
	void Start () 
	{
		_audioSource = GetComponent<AudioSource>();
		_alphaTween = GetComponent<TweenAlpha>();
		_countdownTween.ResetToBeginning();
	}

	//Custom Functions
	public void startCountdown()
	{
		StartCoroutine(CountdownRunner());
	}

	IEnumerator CountdownRunner()
	{
		_countdownTween.PlayForward();
		_number.text = "3";
		_spinner.fillAmount = 1.0f;
		_alphaTween.PlayReverse();
		yield return new WaitForSeconds(_countdownTween.duration + _countdownTween.delay);
		_audioSource.PlayOneShot(_countingSound);
		float startTime = Time.time;
		// The total length is _timeDuration steps of _timeMod seconds each. A cancel takes effect
		// at the next frame's check, and _cancelled is never reset.
		while (Time.time - startTime < _timeDuration * _timeMod && !_cancelled)
		{
			_spinner.fillAmount = 1.0f - ((Time.time - startTime) % _timeMod) / _timeMod;
			// With _timeDuration 3 and _timeMod 1, an elapsed 1.2 gives ceil(1.8) = 2, so the
			// label changes and one tick plays; an elapsed 0.4 still gives 3.
			if (_number.text != string.Empty + Mathf.CeilToInt(_timeDuration - ((Time.time - startTime)/_timeMod)))
			{
				_number.text = string.Empty + Mathf.CeilToInt(_timeDuration - ((Time.time - startTime)/_timeMod));
				_audioSource.PlayOneShot(_countingSound);
			}
			if (!_alphaTween.enabled)
			{
				// The fade starts once the remaining time fits within the alpha tween's duration.
				if (_timeDuration*_timeMod - (Time.time-startTime) <= _alphaTween.duration)
				{
					_alphaTween.PlayForward();
				}
			}
			yield return 0;
		}
		GetComponentInChildren<BoxCollider>().enabled = false;
		if (onCountdownFinished != null)
		{
			onCountdownFinished();
		}
	}
	
	public void ScreenPressed()
	{
		if (_tapToCancel)
		{
			_cancelled = true;
		}
	}
}
