/*
 * Base for the performance items. Start hides the item by disabling its collider, resetting its
 * fade tweens and turning off UILocalize, until a subclass sets gameData and calls show. Setting
 * gameData fills in the icon, name, domain colours and the level its OpenScene loads.
 */
using UnityEngine;

public class PerformancePanelItem : MonoBehaviour {

    public PerformanceBlock block { get; set; }

    public UISprite _gameIcon;
    public UISprite _gameBackground;

    public UILabel _gameNameLabel;
    public UILabel _gameDomainLabel;

    public UISprite _statBackground;

    public int _index;

    protected TweenAlpha[]      _tweens;
    protected OpenScene         _sceneLoader;

    private GameData            _gameData;
    protected GameData gameData {
        get {
            return _gameData;
        }
        set {
            _gameData = value;
            _gameIcon.spriteName = value.name;
            // Without a key for the name, the name with its first letter capitalised is tried, so
            // "puzzle" becomes "Puzzle"; the name must not be empty.
            _gameNameLabel.text = Localization.Exists(value.name) ? Localization.Get(value.name) : Localization.Get(char.ToUpper(value.name[0]) + value.name.Substring(1));

            if( value.primaryDomain != DomainCategory.NONE ) {
               _gameDomainLabel.text = Localization.Get( value.primaryDomain.ToString() );
               _gameBackground.color = DomainColorizer.domainColors[value.primaryDomain];
               _statBackground.color = DomainColorizer.domainColorsDark[value.primaryDomain];
            }

            // Start creates the loader, so gameData set before Start doesn't set the level.
            if( _sceneLoader != null ) {
               _sceneLoader._levelToLoad = value.name;
            }
        }
    }

    /// <summary>
    /// Returns the localized format string for the label's UILocalize key.
    /// </summary>
    protected string getLocalizationTag( UILabel label ) {
       return Localization.Get( label.GetComponent<UILocalize>().key );
    }

    /// <summary>
    /// Subclasses declare their own Start, which Unity calls in place of this one, so each of them
    /// must call base.Start.
    /// </summary>
    protected void Start() {

        collider.enabled = false;
        _sceneLoader = NGUITools.AddMissingComponent<OpenScene>(gameObject);

        _tweens = GetComponentsInChildren<TweenAlpha>();
        foreach (var tween in _tweens) {
            tween.ResetToBeginning();
        }

        // Disabled so they don't overwrite the text the subclasses format into these labels.
        foreach( var loc in GetComponentsInChildren<UILocalize>() ) {
           loc.enabled = false;
        }
    }

    /// <summary>
    /// Makes the item clickable, shows its block, fades in its tweens and hides the block's
    /// spinner.
    /// </summary>
    protected void show() {
        collider.enabled = true;
        block.visible = true;
        foreach (var tween in _tweens) {
            tween.PlayForward();
        }
        block._spinner.gameObject.SetActive( false );
    }
}
