/*
 * Animates the mother bird between her perch, the nests and a fly-away target, and reports each
 * stage through four MotherBirdEvent callbacks whose bool results steer what she does next. One
 * TweenTransform carries every nest and fly-away flight by swapping its from and to, while a
 * TweenPosition handles the approach to the perch. Wing sprite changes run as short coroutines
 * timed by _wingsOpenTime. flyToNest and flyBack start flights, and onFlyFinished and
 * onPerchFinished handle their ends, choosing from the callback results whether she stays, flies
 * away or returns.
 */
using System.Collections;
using UnityEngine;

public class NestingMotherBird : MonoBehaviour
{
	public MotherBirdEvent onFlyToNest;
	public MotherBirdEvent onReachedNest;
	public MotherBirdEvent onFlyBack;
	public MotherBirdEvent onReachedPerch;

	private UISprite _bird;
	private UILabel _text;

	public UIWidget _flyAwayTarget;

	private Transform _perchTarget;

	private TweenAlpha _textTween;
	public TweenAlpha TextTween { get { return _textTween; } }

	private TweenPosition _flyToPerchTween;

	private TweenTransform _flyToNestTween;

	private NestingNest _targetNest;

	public string _idleFrame;
	public string _perchFrame;
	public string _wingsOpenFrame;
	public float _wingsOpenTime;
	public string _wingsSpreadFrame;
	public float _incorrectHoldTime;

	public string text { get { return _text.text; } set { _text.text = value; } }

	private void Start()
	{
		_bird = GetComponent<UISprite>();
		_text = GetComponentInChildren<UILabel>();
		_flyToPerchTween = GetComponent<TweenPosition>();
		_flyToNestTween = GetComponent<TweenTransform>();
		// The nest tween's starting transform is kept as the perch so it can be restored after a
		// fly-away replaces from.
		_perchTarget = _flyToNestTween.from;
		_flyToPerchTween.ResetToBeginning();
		_textTween = _text.GetComponent<TweenAlpha>();
		_textTween.ResetToBeginning();
	}

	/// <summary>
	/// Returns the seconds until she lands, tween duration plus delay, which gameRunner waits on.
	/// </summary>
	public float flyToPerch(float delay = 0)
	{
		_textTween.PlayReverse();
		StartCoroutine(wingsOpening(delay));
		_flyToPerchTween.delay = delay;
		_flyToPerchTween.ResetToBeginning();
		_flyToPerchTween.PlayForward();
		return _flyToPerchTween.duration + _flyToPerchTween.delay;
	}

	/// <summary>
	/// If she is sitting at her target nest, the flight starts from that nest; a finished tween is
	/// reset so it plays again.
	/// </summary>
	public void flyAway()
	{
		StartCoroutine(wingsOpening());
		_flyToPerchTween.enabled = false;
		_flyToNestTween.delay = _wingsOpenTime;
		if(_targetNest != null && _flyToNestTween.to == _targetNest.landTarget)
		{
			_flyToNestTween.from = _targetNest.landTarget;
		}
		_flyToNestTween.to = _flyAwayTarget.transform;
		if(_flyToNestTween.tweenFactor == 1)
		{
			_flyToNestTween.ResetToBeginning();
		}
		_flyToNestTween.PlayForward();
	}

	public delegate bool MotherBirdEvent(NestingNest nest);
	private IEnumerator wingsOpening(float delay = 0)
	{
		_textTween.PlayReverse();
		yield return new WaitForSeconds(delay);
		_bird.spriteName = _wingsOpenFrame;
		yield return new WaitForSeconds(_wingsOpenTime);
		_bird.spriteName = _wingsSpreadFrame;
	}

	private IEnumerator wingsClosing(bool perched = false)
	{
		_bird.spriteName = _wingsOpenFrame;
		yield return new WaitForSeconds(_wingsOpenTime);
		_bird.spriteName = perched ? _perchFrame : _idleFrame;
		if(perched)
		{
			_textTween.PlayForward ();
		}
	}
	
	public void onPerchFinished()
	{
		StartCoroutine(wingsClosing(true));
		if(onReachedPerch != null)
		{
			onReachedPerch(null);
		}
	}

	/// <summary>
	/// Three outcomes. At the end of a fly-away, she heads back to the perch if onReachedPerch
	/// returns true. At a nest, a false result from onReachedNest makes her wait _incorrectHoldTime
	/// and leave for the fly-away target. Back at the start after a reverse flight, she perches and
	/// the nest is enabled again.
	/// </summary>
	public void onFlyFinished()
	{
		if(_flyToNestTween.tweenFactor == 1)
		{
			if(_flyToNestTween.to == _flyAwayTarget.transform)
			{
				_flyToNestTween.from = _perchTarget;
				_flyToNestTween.to = null;
				if(onReachedPerch != null && onReachedPerch(null))
				{
					flyToPerch ();
				}
			}
			else if(onReachedNest != null)
			{
				StartCoroutine(wingsClosing());

				bool result = onReachedNest(_targetNest);
				_targetNest.onMotherReachedNest(this, result);
				if(!result)
				{
					StartCoroutine(wingsOpening(_incorrectHoldTime));
					_flyToNestTween.delay = _incorrectHoldTime;
					_flyToNestTween.from = _targetNest.landTarget;
					_flyToNestTween.to = _flyAwayTarget.transform;
					_flyToNestTween.tweenFactor = 0;
					_flyToNestTween.PlayForward();
				}
			}
		}
		else if(_targetNest != null)
		{
			StartCoroutine(wingsClosing(true));
			if(onFlyBack != null)
			{
				onFlyBack(_targetNest);
			}
			_targetNest.collider.enabled = true;
		}
	}

	/// <summary>
	/// Only acts when the tween is at its end, i.e. she is at a nest; playing it in reverse brings
	/// her back to the perch.
	/// </summary>
	public void flyBack()
	{
		if(_flyToNestTween.tweenFactor != 1)
		{
			return;
		}
		StartCoroutine(wingsOpening());
		_flyToNestTween.PlayReverse();
	}

	/// <summary>
	/// onFlyToNest may refuse the flight. Otherwise the chosen nest is made unclickable, and the
	/// tween leaves once the wings have opened.
	/// </summary>
	public void flyToNest(GameObject target)
	{
		if(onFlyToNest != null && !onFlyToNest(target.GetComponent<NestingNest>()))
		{ 
			return;
		}

		_targetNest = target.GetComponent<NestingNest>();
		_targetNest.collider.enabled = false;
		_flyToNestTween.delay = _wingsOpenTime;
		_flyToNestTween.to = _targetNest.landTarget;
		_flyToNestTween.tweenFactor = 0;
		_flyToNestTween.PlayForward();
		StartCoroutine(wingsOpening());
	}
}
