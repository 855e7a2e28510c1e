/*
 * Shows a Facebook user's name in the first child label and an avatar texture. The placeholder
 * sprite is visible only while there is no avatar, and the avatar only while there is one.
 */
using UnityEngine;
using Facebook.MiniJSON;

public class FacebookName : MonoBehaviour
{
	private UILabel 			_name;
	public UISprite				_sprite;
	public UITexture 			_avatar;

	public Texture2D avatar
	{
		get
		{
			return _avatar != null ? _avatar.mainTexture as Texture2D : null;
		}
		set
		{
			if (_avatar != null)
			{
				_avatar.material.mainTexture = value;
				if (_sprite != null)
				{
					_sprite.gameObject.SetActive (value == null);
				}
				_avatar.gameObject.SetActive (value != null);
			}
		}
	}
	
	public string fullName
	{
		get
		{
			return _name != null ? _name.text : null;
		}
		set
		{
			if (_name != null)
			{
				_name.text = value;
			}
		}
	}
	
	// Use this for initialization
	void Start () 
	{
		_name = GetComponentInChildren<UILabel>();
		// Each instance gets its own copy of the material, so setting one avatar's texture does
		// not change others that share the asset.
		_avatar.material = Instantiate(_avatar.material) as Material;
		_avatar.gameObject.SetActive (false);
	}
}
