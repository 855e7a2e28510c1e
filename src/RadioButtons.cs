/*
 * Tracks one selected sprite from _sprites. The selection shows either by activating the matching
 * highlight sprite or, when there are no highlights, by appending "h" to the sprite name. A press
 * selects a sprite and advances WelcomePage.
 */
using UnityEngine;

public class RadioButtons : MonoBehaviour {
	private int _choice;
	public TweenAlpha _alphaTweener;
	public TweenPosition _positionTweener;
	public UISprite[] _sprites;
	public UISprite[] _highlightSprites;
	
	public int choice {
		get { return _choice; }
		set {
			if (choice == value) {
				return;
			}

			// A choice of -1 (set in Start) means nothing is selected. Otherwise the old choice
			// loses its highlight, for example "btnh" goes back to "btn" by dropping the last
			// character.
			if(choice >= 0) {
				if(_highlightSprites.GetLength(0) > 0) {
					_highlightSprites[choice].gameObject.SetActive(false);
				} else {
					var sprite = _sprites[choice];
					sprite.spriteName = sprite.spriteName.Substring(0, sprite.spriteName.Length - 1);
				}
			}

			_choice = value; 
			if(_highlightSprites.GetLength(0) > 0) {
				_highlightSprites[choice].gameObject.SetActive(true);
			} else {
				_sprites[choice].spriteName += "h";
			}
		}
	}
	
	public void OnPress(GameObject obj) {
		var sprite = obj.GetComponent<UISprite>();
		if(sprite == null) {
			return;
		}

		// A press on an object that is not in _sprites leaves choice unchanged but still advances.
		int index = 0;
		foreach(var other in _sprites) {
			if(other == sprite) {
				choice = index;
			}
			++index;
		}
		FindObjectOfType<WelcomePage>().nextQuestion();
	}

	public void OnActivate() {
		_alphaTweener.PlayForward();
		_positionTweener.PlayForward();
	}

	public void OnDeactivate() {
		_alphaTweener.PlayReverse();
		_positionTweener.PlayReverse();
	}

	// Use this for initialization
	void Start () {
		_choice = -1;
	}
}
