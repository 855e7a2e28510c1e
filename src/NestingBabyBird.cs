/*
 * Animates a baby bird sprite: it switches between idle, feeding and sad frames on timers, bounces
 * with a position tween while feeding, and shows or hides itself with a rotation tween. bounce
 * starts the feeding loop, which makes the given mother bird fly away when it ends.
 */
using UnityEngine;
using System.Collections;

public class NestingBabyBird : MonoBehaviour
{
	UISprite _sprite;
	TweenPosition _bounceTween;
	TweenRotation _rotateTween;
	public string _idleFrame;
	public string _feedFrame;
	public string _sadFrame;
	public float _feedNumFrames;
	public float _feedTime;


	void Start()
	{
		_sprite = GetComponent<UISprite>();
		_bounceTween = GetComponent<TweenPosition>();
		_rotateTween = GetComponent<TweenRotation>();
		_rotateTween.ResetToBeginning();
	}
	public void sad()
	{
		StartCoroutine(sadTimer());
	}
	
	IEnumerator sadTimer()
	{
		_sprite.spriteName = _sadFrame;
		yield return new WaitForSeconds(_feedTime);
		_sprite.spriteName = _idleFrame;
		
	}
	
	public void bounce(NestingMotherBird mother)
	{
		StartCoroutine(feedTimer(mother));
		_bounceTween.style = UITweener.Style.PingPong;
		_bounceTween.ResetToBeginning();
		_bounceTween.PlayForward();
	}
	
	/// <summary>
	/// Odd steps show the feed frame and even steps the idle frame, each lasting _feedTime /
	/// _feedNumFrames; for example, 6 frames over 1.2 s last 0.2 s each. Setting the style to Once
	/// stops the ping-pong bounce.
	/// </summary>
	IEnumerator feedTimer(NestingMotherBird mother)
	{
		for (int i=0; i<_feedNumFrames; i++)
		{
            _sprite.spriteName = (i % 2 == 1) ? _feedFrame : _idleFrame;
			yield return new WaitForSeconds(_feedTime/_feedNumFrames);
		}
		_sprite.spriteName = _idleFrame;
		_bounceTween.style = UITweener.Style.Once;
		mother.flyAway();
	}

	public void hide()
	{
		_rotateTween.PlayReverse();
	}	
	
	public void show()
	{
		_rotateTween.ResetToBeginning();
		_rotateTween.PlayForward();
	}
}
