/*
 * Fills a label and a sprite on this object from the current level's primary domain, using the
 * domain's name as the localization key and as the sprite name.
 */
using UnityEngine;

using System;
using System.Linq;

public class DomainLocalizer : MonoBehaviour {
	public string _keyLiteral;
	public string _keyLocalizer;
	public bool _useLevelName = false;

	void Start () {

        if (!UserDataManager.instance.gameData.Keys.Contains(Application.loadedLevelName))
        {
            return;
        }

		DomainCategory category = UserDataManager.instance.gameData[Application.loadedLevelName].primaryDomain;

		UILabel label1 = GetComponent<UILabel>();
		if (label1 != null && Localization.Exists(category.ToString()))
		{
			string key = category.ToString();
			
			string descriptor;
			if (!string.IsNullOrEmpty(_keyLiteral)){
				// _keyLiteral is a format string wrapped around the localized name. _keyLocalizer
				// instead builds a new key, so "{0}_desc" with category X looks up "X_desc".
				descriptor = string.Format(_keyLiteral, Localization.Get(key));
			} else if (!string.IsNullOrEmpty(_keyLocalizer)) {
				descriptor = Localization.Get(string.Format(_keyLocalizer, key));
			} else {
				descriptor = Localization.Get(key);
			}
			
			label1.text = descriptor;
		}
		
		UISprite sprite = GetComponent<UISprite>();
		if (sprite != null)
		{
            // When enabled and present in the atlas, the level's own sprite takes precedence over
            // the domain sprite.
            if (_useLevelName && sprite.atlas.GetListOfSprites().Contains(Application.loadedLevelName))
            {
                sprite.spriteName = Application.loadedLevelName;
            }
            else if (sprite.atlas.GetListOfSprites().Contains(category.ToString()))
			{
				sprite.spriteName = category.ToString();
			}
		}
	}

}
