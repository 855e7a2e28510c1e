/*
 * Animates one race car with tweens picked by tween group. accelerate and decelerate play the
 * correct or wrong answer motion, and the move methods slide the car by a horizontal distance. The
 * enemy car has two move tweens holding separate offsets, one for its own moves and one for shifts
 * caused by the player's answers, and getPosition adds their x values. The player car reports 0,
 * so the enemy's value is its lead over the player.
 */
using UnityEngine;

public class CalculatedRiskCar : MonoBehaviour
{
	private TweenAlpha _correctAlpha;
	private TweenAlpha _incorrectAlpha;
	
	private TweenRotation _correctRotate;
	private TweenRotation _incorrectRotate;
	
	private TweenPosition _correctPosition;
	private TweenPosition _incorrectPosition;
	
	private TweenPosition _correctShadow;
	private TweenPosition _incorrectShadow;
	
	private TweenScale _shadowScale;
	
	private TweenPosition _enemyMoveTween;
	private TweenPosition _playerMoveTween;
	
	public bool _isEnemy;

	void Start()
	{
		foreach(var tween in GetComponentsInChildren<TweenAlpha>()) {
			if(tween.tweenGroup == 1)
				_correctAlpha = tween;
			else if(tween.tweenGroup == 2)
				_incorrectAlpha = tween;
		}
		
		foreach(var tween in GetComponentsInChildren<TweenRotation>()) {
			if(tween.tweenGroup == 1)
				_correctRotate = tween;
			else if(tween.tweenGroup == 2)
				_incorrectRotate = tween;
		}
		
		// Group 5 is the car's own move tween; group 6 exists only on the enemy and carries the
		// shifts from movePlayer.
		foreach(var tween in GetComponentsInChildren<TweenPosition>()) {
			if(tween.tweenGroup == 1)
				_correctPosition = tween;
			else if(tween.tweenGroup == 2)
				_incorrectPosition = tween;
			else if(tween.tweenGroup == 3)
				_correctShadow = tween;
			else if(tween.tweenGroup == 4)
				_incorrectShadow = tween;
			else if(tween.tweenGroup == 5) {
				if(_isEnemy)
					_enemyMoveTween = tween;
				else
					_playerMoveTween = tween;
			} else if((tween.tweenGroup == 6) && _isEnemy) {
				_playerMoveTween = tween;
			}
		}
		
		_shadowScale = GetComponentInChildren<TweenScale>();
		
		initialPosition = this.transform.localPosition;
	}
	
	public void accelerate()
	{
		_correctAlpha.ResetToBeginning();
		_correctAlpha.PlayForward();
		_correctRotate.ResetToBeginning();
		_correctRotate.PlayForward();
		_correctPosition.ResetToBeginning();
		_correctPosition.PlayForward();
		_correctShadow.ResetToBeginning();
		_correctShadow.PlayForward();
		_shadowScale.ResetToBeginning();
		_shadowScale.PlayForward();
	}
	
	public void decelerate()
	{
		_incorrectAlpha.ResetToBeginning();
		_incorrectAlpha.PlayForward();
		_incorrectRotate.ResetToBeginning();
		_incorrectRotate.PlayForward();
		_incorrectPosition.ResetToBeginning();
		_incorrectPosition.PlayForward();
		_incorrectShadow.ResetToBeginning();
		_incorrectShadow.PlayForward();
		_shadowScale.ResetToBeginning();
		_shadowScale.PlayForward();
	}
	
	/// <summary>
	/// Does nothing on the player car. The tween starts from this object's current position so that
	/// moves add up, and the car plays its acceleration or deceleration motion according to the
	/// sign of distance.
	/// </summary>
	public void moveEnemy(float distance)
	{
		if(!_isEnemy)
			return;
		
		_enemyMoveTween.from = this.transform.localPosition;
		_enemyMoveTween.to = _enemyMoveTween.from + new Vector3(distance, 0f);
		_enemyMoveTween.ResetToBeginning();
		_enemyMoveTween.PlayForward();
		
		if(distance > 0f)
			accelerate();
		else
			decelerate();
	}
	
	public void movePlayer(float distance)
	{
		_playerMoveTween.from = _playerMoveTween.transform.localPosition;
		_playerMoveTween.to = _playerMoveTween.from + new Vector3(distance, 0f);
		_playerMoveTween.ResetToBeginning();
		_playerMoveTween.PlayForward();
	}
	
	public float getPosition()
	{
		if(!_isEnemy)
			return 0f;
		
		// Positive means the enemy is ahead of the player.
		return _playerMoveTween.transform.localPosition.x + _enemyMoveTween.transform.localPosition.x;
	}
	
	private Vector3 initialPosition;
	
	/// <summary>
	/// The enemy's answer-driven offset goes back to zero, and its own offset returns to where it
	/// started.
	/// </summary>
	public void reset()
	{
		if(_isEnemy) {
			_playerMoveTween.transform.localPosition = Vector3.zero;
			_enemyMoveTween.transform.localPosition = initialPosition;
		} else {
			_playerMoveTween.transform.localPosition = initialPosition;
		}
	}
}
