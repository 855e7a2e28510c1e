/*
 * Flies from its parent knight to a dragon target and then reports the hit. Fire records whether
 * the shot is correct and whether it is the last one needed, then plays the position, scale and
 * alpha tweens. When the tween finishes, onTweenFinished passes those stored flags to
 * onProjectileHit subscribers.
 */
using UnityEngine;

public class OpposingProjectile : MonoBehaviour
{
	// Signal when timer or projectile has ended
	public delegate void ProjectileEvent(OpposingProjectile projectile, bool correct, bool last);
	public ProjectileEvent		onProjectileHit;
	
	TweenPosition				_posTween;
	TweenScale					_scaleTween;
	TweenAlpha					_alphaTween;

	OpposingKnight				_knight;

	bool _wasCorrect;
	bool _wasLast;
	Vector3 _startingPosition;

	void Start()
	{
		_posTween = GetComponent<TweenPosition>();
		_scaleTween = GetComponent<TweenScale>();
		_alphaTween = GetComponent<TweenAlpha>();

		_knight = transform.parent.GetComponent<OpposingKnight>();
	}

	// Public handlers
	public void Fire(OpposingDragonTarget dragon, bool correct, bool last)
	{
		_wasCorrect = correct;
		_wasLast = last;

		// Reset tween
		_posTween.from = transform.parent.position;
		_posTween.to = dragon.transform.position;
		_posTween.worldSpace = true;

		_posTween.ResetToBeginning ();

		_alphaTween.ResetToBeginning ();

		_scaleTween.ResetToBeginning ();

		// Orient fireball
		transform.LookAt (dragon.transform.position);
		// Turns the sprite after LookAt so it points along its flight path.
		transform.Rotate (Vector3.forward, 90);
		transform.Rotate (Vector3.right, 90);

		_alphaTween.PlayForward ();

		// Play tweens
		_posTween.PlayForward ();
		_scaleTween.PlayForward ();
	}

	// Public listeners
	public void onTweenFinished()
	{
		onProjectileHit (this, _wasCorrect, _wasLast);
	}
}
