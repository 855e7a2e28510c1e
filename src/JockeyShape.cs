/*
 * Wraps a UISprite so a hurdle can set its sprite name and tint; Start caches the sprite.
 */
using UnityEngine;


public class JockeyShape : MonoBehaviour
{
	private UISprite _sprite;
	
	public string shape
	{
		set { _sprite.spriteName = value; }
		get { return _sprite.spriteName; }
	}
	
	public Color color
	{
		set { _sprite.color = value; }
		get { return _sprite.color; }
	}
	
	void Start()
	{
		_sprite = GetComponent<UISprite>();
	}
}
