/*
 * Shows one stimulus slot. setShape picks the icon_ sprite and the tint, and fadeIn and fadeOut
 * run every UITweener on the object forward or in reverse with no delay. The finish callback moves
 * the state from FadeIn to Up and from FadeOut to Idle.
 */
using UnityEngine;

public class BrickLayerShape : MonoBehaviour
{
	UISprite _sprite;
	float _fadeInTime;
	float _fadeOutTime;

    UITweener[] _tweens;

	State _state;

	void Awake()
	{
		_sprite = GetComponent<UISprite>();
        _tweens = GetComponents<UITweener>();

        foreach (var tween in _tweens)
            tween.AddOnFinished(onTweenFinished);

		_state = State.Idle;
	}

	enum State
	{
		Idle,
		FadeIn,
		FadeOut,
		Up
	}

	void onTweenFinished()
	{
		if (_state == State.FadeIn)
			_state = State.Up;
		else if (_state == State.FadeOut)
			_state = State.Idle;
	}

	public void setShape(string name, Color color)
	{
        _sprite.spriteName = "icon_" + name;
		_sprite.color = color;
	}

	public void fadeOut(float fadeOutTime)
	{
		_fadeOutTime = fadeOutTime;
		_state = State.FadeOut;
		foreach (var tween in _tweens)
		{
			tween.delay = 0.0f;
			tween.duration = fadeOutTime;
			tween.PlayReverse();
		}
	}

	public void fadeIn(float fadeInTime)
	{
		_fadeInTime = fadeInTime;
		_state = State.FadeIn;
		foreach (var tween in _tweens)
		{
			tween.delay = 0.0f;
			tween.duration = fadeInTime;
			tween.PlayForward();
		}
	}
}
