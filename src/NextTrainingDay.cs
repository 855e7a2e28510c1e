/*
 * Fills each next-training-day tab with the game that tomorrowsGames lists at the same index. Each
 * tab gets the game's localized title, the localized name of its primary domain, its icon sprite
 * and a background colored by that domain.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Linq;
using System;

public class NextTrainingDay : MonoBehaviour {

    public GameObject[] gameTabs;

    /// <summary>
    /// tomorrowsGames must have at least as many entries as gameTabs. Each tab needs exactly one
    /// child label named title, one named description, one sprite named game icon and one named
    /// gametilebackground, because Single throws otherwise.
    /// </summary>
    public void SetNextTrainingGames()
    {
        for (int i = 0; i < gameTabs.Length; i++)
        {
            GameObject gameTab;
            gameTab = gameTabs[i];
            string internalName = UserDataManager.instance.tomorrowsGames[i];
            string sceneName = internalName;
            string localizationKey = string.Format("{0}", sceneName);
            DomainCategory domain = UserDataManager.instance.gameData[internalName].primaryDomain;

            // Falls back to the name with its first letter in upper case, so memory becomes
            // Memory. The fallback key is used even if it is missing too.
            if (!Localization.Exists(localizationKey))
            {
                sceneName = char.ToUpper(sceneName[0]) + sceneName.Substring(1);
                localizationKey = string.Format("{0}", sceneName);
            }

            UILabel[] labels = gameTab.GetComponentsInChildren<UILabel>();
            UISprite[] sprites = gameTab.GetComponentsInChildren<UISprite>();

            UILabel title = labels.Single(label => label.name == "title");
            title.text = Localization.Get(localizationKey);

            UILabel description = labels.Single(label => label.name == "description");
            description.text = Localization.Get(domain.ToString());

            UISprite image = sprites.Single(sprite => sprite.name == "game icon");
            image.spriteName = internalName;

            UISprite gametilebackground = sprites.Single(sprite => sprite.name == "gametilebackground");
            gametilebackground.color = DomainColorizer.domainColors[domain];
        }
    }
}
