/*
 * Shares per-category colors between objects through static dictionaries. An object carrying a
 * GamesListFilter registers its filter's category with base, darker and lighter colors at Start.
 * Other objects, in a level listed in the user game data, look up that level's primary domain and
 * tint their UISprite with the chosen variant. Because the tables are static, a registering object
 * must have started earlier, possibly in another scene, for a lookup to find anything.
 */
using UnityEngine;

using System;
using System.Collections.Generic;
using System.Linq;

public class DomainColorizer : MonoBehaviour {

    /// <summary>
    /// Keyed by category. SaveColors writes all three tables together, so any key in _domainColors
    /// is also present in the dark and light tables.
    /// </summary>
    private static Dictionary<DomainCategory, Color> _domainColors = new Dictionary<DomainCategory, Color>();
    private static Dictionary<DomainCategory, Color> _domainColorsDark = new Dictionary<DomainCategory, Color>();
    private static Dictionary<DomainCategory, Color> _domainColorsLight = new Dictionary<DomainCategory, Color>();

	public Color _darkerColor;
    public bool _useDarkerColor;
    public Color _lighterColor;
    public bool _useLighterColor;

    public static Dictionary<DomainCategory, Color> domainColors { get { return _domainColors; } }
    public static Dictionary<DomainCategory, Color> domainColorsDark { get { return _domainColorsDark; } }
    public static Dictionary<DomainCategory, Color> domainColorsLight { get { return _domainColorsLight; } }

    private Color _baseColor;


    void Start()
    {
        GamesListFilter gameListFilter = GetComponent<GamesListFilter>();

        if (gameListFilter != null)
        {
            // Registration is skipped for an unknown category or when any of the three colors is
            // fully transparent.
            if (gameListFilter._category != DomainCategory.Unknown && gameListFilter._domainColor.a > 0 && _darkerColor.a > 0 && _lighterColor.a > 0)
            {
                SaveColors(gameListFilter._domainColor, _darkerColor, _lighterColor);
            }
        }
        else if (UserDataManager.instance.gameData.Keys.Contains(Application.loadedLevelName))
        {
            DomainCategory category = UserDataManager.instance.gameData[Application.loadedLevelName].primaryDomain;
            if (_domainColors.ContainsKey(category))
            {
                UISprite sprite = GetComponent<UISprite>();
                if (sprite != null)
                {
                    // A variant with alpha 0 is treated as unset and falls through to the next
                    // choice.
                    if (_useDarkerColor && _domainColorsDark[category].a != 0)
                    {
                        sprite.color = _domainColorsDark[category];
                    }
                    else if (_useLighterColor && _domainColorsLight[category].a != 0)
                    {
                        sprite.color = _domainColorsLight[category];
                    }
                    else
                    {
                        sprite.color = _domainColors[category];
                    }
                }
                _baseColor = sprite.color;
            }
            
            
        }
    }

    public void Reset()
    {
        UISprite sprite = GetComponent<UISprite>();
        if (sprite != null)
        {
            sprite.color = _baseColor;
        }
    }

    public void AdjustPercentage(int percent)
    {
        // A percent of 50 gives 0.5, halving red, green and blue while alpha stays as it is. Calls
        // compound on the current color until Reset restores _baseColor.
        float multiplier = percent / 100.0f;

        UISprite sprite = GetComponent<UISprite>();

        if (sprite != null)
        {
            Color temp = sprite.color;
            temp.r *= multiplier;
            temp.g *= multiplier;
            temp.b *= multiplier;
            sprite.color = temp;
        }
    }

    public void SaveColors(Color primaryColor, Color darkerColor, Color lighterColor)
    {
        GamesListFilter gameListFilter = GetComponent<GamesListFilter>();
        
        _domainColors[gameListFilter._category] = primaryColor;
        _domainColorsDark[gameListFilter._category] = darkerColor;
        _domainColorsLight[gameListFilter._category] = lighterColor;
    }
}
