/*
 * Shows a checkmark or cross icon over the object that scored, then plays every tween on the
 * sprite. Start records the sprite's offset from its parent, and that offset is added to the
 * source object's position on each score event.
 */
using UnityEngine;

public class ScorePopup : MonoBehaviour {
	
	UISprite 		_sprite;
	UITweener[]		_spriteTweens;
	TweenScale 		_scaleTweener;
	
	
	private Vector3			_defaultPos;
	public 	Vector3			offset	{ get { return _defaultPos; } set { _defaultPos = value; } }
	
	public Color 		_scoreIncrease;

	public Color 		_scoreDecrease;
	
	/// <summary>
	/// Counts as in use while any of the sprite's tweens is still enabled.
	/// </summary>
	public bool inUse { 
		get {
			foreach( UITweener tween in _spriteTweens ) {
				if ( tween.enabled ) {
					return true;
				}
			}
			return false;
		}
	}


	// Use this for initialization
	void Start () {
		_sprite 		= GetComponent<UISprite>();
		_spriteTweens	= _sprite.GetComponents<UITweener>();

		foreach(UITweener tween in _spriteTweens) {
			tween.ResetToBeginning();
		}
		_defaultPos = _sprite.transform.position - _sprite.transform.parent.position;
		_scaleTweener = GetComponentInChildren<TweenScale>();
	}
	
	public void onScoreEvent( Object source, int score, string zeroText = "" ) {
		// Zero and negative scores both show the cross.
		if ( score > 0 ) {
			_sprite.spriteName = "checkmark_circle";
		} else if ( score <= 0 ) {
			_sprite.spriteName = "x_circle";
		} 
			
		if ( source != null && ( source as GameObject ) != null ) {
			_sprite.transform.position = ( source as GameObject ).transform.position + _defaultPos;
		}
		
		foreach(UITweener tween in _spriteTweens) {
			tween.enabled = true;
			// Enabling each tween and toggling it reverses the tween's direction, so back-to-back
			// events alternate between playing forward and playing backward.
			tween.Toggle();
		}
	}
}
