/*
 * Tracks an operator tile whose symbol is read from its UILabel text in Start, which also saves
 * the sprite's starting color. makeExplosive and makeFrozen tint the sprite, set their flag and
 * replay the scale tween from the beginning; makeNormal restores the saved color and clears both
 * flags.
 */
using UnityEngine;

public class FireLineOperator : MonoBehaviour
{
	UISprite _sprite;
	Color _defaultColor;
	string _operatorType;
	bool _isExplosive = false;
	bool _isFrozen = false;
	
	public string operatorType {
		get { return _operatorType; }
	}
	
	public bool isExplosive {
		get { return _isExplosive; }
	}
	
	public void makeExplosive(Color col) {
		_sprite.color = col;
		_isExplosive = true;
		// Rewinding first lets the pulse replay each time the tile is marked.
		GetComponent<TweenScale>().ResetToBeginning();
		GetComponent<TweenScale>().PlayForward();
	}
	
	public bool isFrozen {
		get { return _isFrozen; }
	}
	
	public void makeFrozen(Color col) {
		_sprite.color = col;
		_isFrozen = true;
		GetComponent<TweenScale>().ResetToBeginning();
		GetComponent<TweenScale>().PlayForward();
	}
	
	public void makeNormal() {
		_sprite.color = _defaultColor;
		_isFrozen = false;
		_isExplosive = false;
	}
	
	void Start ()
	{
		_sprite = gameObject.GetComponentInChildren<UISprite>();
		_defaultColor = _sprite.color;
		_operatorType = gameObject.GetComponent<UILabel>().text;
	}
}
