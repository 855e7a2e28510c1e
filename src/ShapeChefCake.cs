using UnityEngine;

public class ShapeChefCake : MonoBehaviour {
	public UISprite		_glaze;
	public UISprite		_topping;

	private UISprite	_cake;
	private TweenAlpha	_alphaTween;

	public string				//The cakes glaze type
	glaze {
		get { return _glaze.spriteName; }
		set {
			_glaze.spriteName = value;
		}
	}

	public string				//The cakes topping type
	topping {
		get { return _topping.spriteName; }
		set {
			_topping.spriteName = value;
		}
	}
	
	public string				//The cakes shape type
	shape {
		get { return _cake.spriteName; }
		set {
			_cake.spriteName = value;
		}
	}
	
	public int	
	size {
		// Size is the sprite width; width and height are set together so cakes stay square.
		get { return _cake.width; }
		set {
			_cake.width = value;
			_cake.height = value;
		}
	}

	public bool					//Shortcut property to show and hide the cake
	hidden {
		// Counts as hidden as soon as the fade starts, not only once fully faded.
		get { return _cake.alpha < 1f; }
		set {
			_alphaTween.Play(value);
		}
	}

	public bool					//Gets the visibility of the cake
	visible {
		get {
			// Unlike hidden, this stays true until the alpha reaches exactly zero, so a fading
			// tray cake still takes its slot.
			return _cake.alpha != 0f;
		}
	}

	void		//Called once when instantiated
	Awake ()
	{
		_cake = GetComponent<UISprite>();
		_alphaTween = GetComponent<TweenAlpha>();
	}
}
