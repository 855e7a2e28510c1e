/*
 * Slot that shows the letter dropped into it. Draggable tiles write currentLetter and hide the
 * label through hiddenLetter while they animate in.
 */
using UnityEngine;

public class LetterGetterDropContainer : MonoBehaviour
{
	UISprite	_sprite;
	UILabel		_label;

	public string
	currentLetter
	{
		get
		{
			return _label.text;
		}
		set
		{
			_label.text = value;
		}
	}

	public bool
	filled
	{
		get
		{
			return _sprite.spriteName == "letter filled";
		}
		set
		{
			_sprite.spriteName = value ? "letter filled" : "letter outline";
		}
	}

	// ###########################################################
	// MonoBehaviour Methods
	// ###########################################################

	void
	Awake()
	{
		_sprite 	= GetComponentInChildren<UISprite>();
		_label 		= GetComponentInChildren<UILabel>();
	}

	public bool
	hiddenLetter
	{
		set
		{
			// A font size of 0 hides the text, and 46 shows it.
			_label.fontSize = value ? 0 : 46;
		}
	}
}
