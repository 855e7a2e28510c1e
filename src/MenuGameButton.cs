/*
 * Drives one game tile in the menu. Assigning levelToLoad stores the scene name on an OpenScene
 * component, then derives the tile's icon, domain category, colours, and localized title and
 * description from it. The setter uses _scene and _titleTag, which Start creates, so levelToLoad
 * should be assigned only after Start has run. locked and excluded have no fields of their own;
 * they are the active state of their icon objects.
 */
using UnityEngine;

public class MenuGameButton : MonoBehaviour {
	public DomainCategory _category;
	public UISprite _gameIcon;
	public UISprite _lockedIcon;
	public UISprite _excludedIcon;
	public UISprite _background;
	public UISprite _progressRing;
	public UILabel _gameTitle;
	public UILabel _gameDescription;
	public string _gameIconFormat;

	UILocalize _titleTag;
	UILocalize _descriptionTag;
	OpenScene _scene;

	public bool locked {
		get {
			return _lockedIcon.gameObject.activeSelf;
		}
		set {
			_lockedIcon.gameObject.SetActive(value);
		}
	}

	public bool excluded {
		get {
			return _excludedIcon.gameObject.activeSelf;
		}
		set {
			_excludedIcon.gameObject.SetActive(value);
		}
	}

	public string gameName {
		get {
			return _gameTitle.text;
		}
		set {
			_gameTitle.text = value;
		} 
	}

	public string levelToLoad {
		get {
			return _scene._levelToLoad;
		}
		set {
			_scene._levelToLoad = value;
			// perform the dependent values
			_gameIcon.spriteName = string.Format(_gameIconFormat, value);
			GameData game = UserDataManager.instance.gameData[value];
			_category = game.primaryDomain;
			_background.color = DomainColorizer.domainColorsDark[_category];
			if(_progressRing != null) {
				_progressRing.color = DomainColorizer.domainColorsLight[_category];
			}
			
			_titleTag.key = value;
			_titleTag.value = Localization.Get(value);
			if(_descriptionTag != null) {
				// The description is keyed by the domain category name, so every game with the
				// same primary domain shows the same description.
				_descriptionTag.key = _category.ToString();
				_descriptionTag.value = Localization.Get(_descriptionTag.key);
			}
		}
	}
	
	// Use this for initialization
	void Start () {
		// AddMissingComponent reuses an existing OpenScene or adds one, so levelToLoad has a
		// target once Start has run.
		_scene = gameObject.AddMissingComponent<OpenScene>();
		locked = false;
		
		if(_progressRing != null) {
			_progressRing.fillAmount = 0;
		}

		_titleTag = _gameTitle.gameObject.AddMissingComponent<UILocalize>();
		if(_gameDescription != null) {
			_descriptionTag = _gameDescription.gameObject.AddMissingComponent<UILocalize>();
		}
	}

	void OnDisable() {
		if(_titleTag != null) {
			_titleTag.enabled = false;
		}
		if(_descriptionTag != null) {
			_descriptionTag.enabled = false;
		}
	}
}
