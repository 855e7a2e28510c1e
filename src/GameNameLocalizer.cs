using UnityEngine;

/// <summary>
/// Localizes a label with the name of the currently loaded game level.
/// </summary>
public class GameNameLocalizer : MonoBehaviour
{
    /// <summary>
    /// Format used to build the localization key from the level name.
    /// </summary>
    public string _keyFormat = "{0}";

    private void Start()
    {
        UILabel label = GetComponent<UILabel>();
        if (label == null)
        {
            return;
        }
        string gameName = Application.loadedLevelName;
        string key = string.Format(_keyFormat, gameName);
        UILocalize localize = NGUITools.AddMissingComponent<UILocalize>(gameObject);
        if (!Localization.Exists(key))
        {
            // try again with a capitalized name
            gameName = char.ToUpper(gameName[0]) + gameName.Substring(1);
            key = string.Format(_keyFormat, gameName);
        }
        if (Localization.Exists(key))
        {
            localize.key = key;
            localize.enabled = true;
        }
        else
        {
            // With no localized entry, the key itself is shown as the label text.
            label.text = key;
        }
    }
}
