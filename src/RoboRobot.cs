/*
 * Drives a robot head made of a text label, a face sprite and antenna colour tweens, all found
 * under _head in Start. Setting state switches between them: the answer states tint and fade in
 * the text while fading out the face, and the face states fade the text back out, show the face in
 * the matching colour and play a frame animation. Idle clears the text and restores the idle face
 * and antenna colours.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class RoboRobot : MonoBehaviour
{
	public enum State
	{
		Idle,
		HappyAnswer,
		HappyFace,
		SadAnswer,
		SadFace
	}

	UILabel _text;
	TweenAlpha _textTween;

	UISprite _face;
	TweenAlpha _faceTween;

	List<TweenColor> _antennaTweens;

	UISprite _body;


	public UISprite _head;

	public string _idleFrame;
	public int _idleNumFrames;
	public float _idleFrameRate;
	Color _idleAntennaColor;
	public Color _idleColor;

	public string _happyFrame;
	public int _happyNumFrames;
	public float _happyFrameRate;
	public Color _happyColor;

	public string _sadFrame;
	public int _sadNumFrames;
	public float _sadFrameRate;
	public Color _sadColor;

	public string _frameFormat;
	State _state;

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

	public State state
	{
		get
		{
			return _state;
		}
		// Callers set an answer state before the matching face state, because the face state plays
		// the text and face fades in reverse of the answer state.
		set
		{
			_state = value;
			if (value == State.Idle)
			{
				_text.text = string.Empty;
				_face.spriteName = _idleFrame;
				_face.color = _idleColor;
				_textTween.ResetToBeginning();
				foreach (TweenColor t in _antennaTweens)
				{
					t.from = _idleColor;
					t.from.a = 1f;
					t.ResetToBeginning();
				}
				_faceTween.value = 1f;
			}
			else if (value == State.HappyAnswer)
			{
				_text.color = _happyColor;

				foreach (TweenColor t in _antennaTweens)
				{
					// Starting each antenna tween from its current value makes the colour change
					// continue from wherever the previous tween stopped.
					t.from = t.value;
					t.to = _happyColor;
					t.to.a = 1f;
					t.ResetToBeginning();
					t.PlayForward();
				}

				_textTween.PlayForward();
				_faceTween.PlayReverse();
			}
			else if (value == State.HappyFace)
			{
				_textTween.PlayReverse();
				_faceTween.PlayForward();
				_face.color = _happyColor;
				StartCoroutine(animRunner(_happyFrame, _happyNumFrames, _happyFrameRate));
			}
			else if (value == State.SadAnswer)
			{
				_text.color = _sadColor;

				foreach (TweenColor t in _antennaTweens)
				{
					t.from = t.value;
					t.to = _sadColor;
					t.to.a = 1f;
					t.ResetToBeginning();
					t.PlayForward();
				}

				_textTween.PlayForward();
				_faceTween.PlayReverse();
			}
			else if (value == State.SadFace)
			{
				_textTween.PlayReverse();
				_faceTween.PlayForward();
				_face.color = _sadColor;
				StartCoroutine(animRunner(_sadFrame, _sadNumFrames, _sadFrameRate));
			}
		}
	}

	/// <summary>
	/// frameDelay acts as a frame rate: a value of 10 waits 0.1 s per frame. The last frame stays
	/// visible after the loop ends.
	/// </summary>
	IEnumerator animRunner(string prefix, int frames, float frameDelay)
	{
		int frame = 0;
		while (frame < frames)
		{
			_face.spriteName = prefix + frame.ToString(_frameFormat);
			yield return new WaitForSeconds(1f / frameDelay);
			frame++;
		}
	}

	void Start ()
	{
		_body = GetComponent<UISprite>();
		
		// The face is the last child sprite, other than _head itself, that carries a TweenAlpha.
		foreach (UISprite head in _head.GetComponentsInChildren<UISprite>())
		{
			if (_head != head && head.GetComponent<TweenAlpha>() != null)
			{
				_face = head;
			}
		}

		_antennaTweens = new List<TweenColor>();
		foreach (TweenColor c in _head.GetComponentsInChildren<TweenColor>())
		{
			_antennaTweens.Add(c);
		}

		_text = _head.GetComponentInChildren<UILabel>();
		_textTween = _text.GetComponent<TweenAlpha>();

		_faceTween = _face.GetComponent<TweenAlpha>();

		// Runs last because the Idle setter uses every reference found above.
		state = State.Idle;
	}
}
