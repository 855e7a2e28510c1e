// Replacement for the NGUI interface library (Localization, UILocalize), written from the scripts'
// calls. String tables are CSV: a header row "KEY,Language1,Language2,..." then one row per key,
// fields optionally quoted ("" inside quotes is a quote, quoted fields may span lines).
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public static class Localization
{
    public delegate void OnLocalizeNotification();

    public static bool localizationHasBeenSet;
    public static OnLocalizeNotification onLocalize;

    static Dictionary<string, string[]> mDictionary = new Dictionary<string, string[]>();
    static string[] mLanguages;
    static int mLanguageIndex = -1;
    static string mLanguage;
    static bool mMerging;

    // Loads the default table (Resources/Localization) the first time strings are needed.
    static void EnsureLoaded()
    {
        if (localizationHasBeenSet) return;
        localizationHasBeenSet = true;
        TextAsset txt = Resources.Load<TextAsset>("Localization");
        if (txt != null) LoadCSV(txt);
    }

    public static Dictionary<string, string[]> dictionary { get { EnsureLoaded(); return mDictionary; } }

    public static string[] knownLanguages { get { EnsureLoaded(); return mLanguages; } }

    public static string language
    {
        get
        {
            if (string.IsNullOrEmpty(mLanguage))
            {
                mLanguage = PlayerPrefs.GetString("Language", "English");
                SelectLanguage(mLanguage);
            }
            return mLanguage;
        }
        set
        {
            if (mLanguage == value) return;
            mLanguage = value;
            SelectLanguage(value);
        }
    }

    // Makes a known language current, remembers it and tells the localized widgets.
    static bool SelectLanguage(string lang)
    {
        EnsureLoaded();
        if (mLanguages == null || string.IsNullOrEmpty(lang)) return false;
        int index = System.Array.IndexOf(mLanguages, lang);
        if (index < 0) return false;
        mLanguageIndex = index;
        mLanguage = lang;
        PlayerPrefs.SetString("Language", lang);
        Notify();
        return true;
    }

    static void Notify()
    {
        if (onLocalize != null) onLocalize();
        // Only UILocalize components and onLocalize hear of the change here; NGUI broadcasts
        // OnLocalize to every script under its UI roots.
        foreach (UILocalize loc in Object.FindObjectsOfType<UILocalize>()) loc.OnLocalize();
    }

    public static bool LoadCSV(TextAsset asset, bool merge = false) { return asset != null && LoadCSV(asset.bytes, merge); }

    // Reads a table. Without merge (or before any table was set) it replaces what was loaded; with
    // merge its rows are added over the loaded ones and new languages are appended.
    public static bool LoadCSV(byte[] bytes, bool merge = false)
    {
        if (bytes == null) return false;
        List<List<string>> rows = ParseCSV(Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF'));
        if (rows.Count == 0 || rows[0].Count < 2) return false;
        List<string> header = rows[0].GetRange(1, rows[0].Count - 1);

        if (string.IsNullOrEmpty(mLanguage)) localizationHasBeenSet = false;
        if (!localizationHasBeenSet || !merge || mLanguages == null || mLanguages.Length == 0)
        {
            mDictionary.Clear();
            mLanguages = header.ToArray();
            if (!localizationHasBeenSet)
            {
                mLanguage = PlayerPrefs.GetString("Language", mLanguages[0]);
                localizationHasBeenSet = true;
            }
        }
        else
        {
            foreach (string lang in header)
            {
                if (System.Array.IndexOf(mLanguages, lang) >= 0) continue;
                int n = mLanguages.Length + 1;
                System.Array.Resize(ref mLanguages, n);
                mLanguages[n - 1] = lang;
                var grown = new Dictionary<string, string[]>();
                foreach (KeyValuePair<string, string[]> pair in mDictionary)
                {
                    string[] arr = pair.Value;
                    System.Array.Resize(ref arr, n);
                    arr[n - 1] = arr[0];
                    grown.Add(pair.Key, arr);
                }
                mDictionary = grown;
            }
        }
        mLanguageIndex = System.Array.IndexOf(mLanguages, mLanguage);

        for (int r = 1; r < rows.Count; r++)
        {
            List<string> row = rows[r];
            if (row.Count == 0 || string.IsNullOrEmpty(row[0])) continue;
            string[] values;
            bool isNew = !mDictionary.TryGetValue(row[0], out values);
            if (isNew) values = new string[mLanguages.Length];
            for (int c = 0; c < header.Count; c++)
            {
                int li = System.Array.IndexOf(mLanguages, header[c]);
                if (li >= 0) values[li] = c + 1 < row.Count ? row[c + 1] : "";
            }
            if (isNew)
            {
                string fallback = row.Count > 1 ? row[1] : "";
                for (int i = 0; i < values.Length; i++) if (values[i] == null) values[i] = fallback;
                mDictionary[row[0]] = values;
            }
        }

        if (!mMerging && onLocalize != null)
        {
            mMerging = true;
            try { onLocalize(); }
            finally { mMerging = false; }
        }
        return true;
    }

    static List<List<string>> ParseCSV(string text)
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var field = new StringBuilder();
        bool quoted = false, any = false;
        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            if (quoted)
            {
                if (ch == '"')
                {
                    if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                    else quoted = false;
                }
                else field.Append(ch);
            }
            else if (ch == '"') { quoted = true; any = true; }
            else if (ch == ',') { row.Add(field.ToString()); field.Clear(); any = true; }
            else if (ch == '\r') { }
            else if (ch == '\n')
            {
                if (any || field.Length > 0) { row.Add(field.ToString()); rows.Add(row); }
                row = new List<string>();
                field.Clear();
                any = false;
            }
            else { field.Append(ch); any = true; }
        }
        if (any || field.Length > 0) { row.Add(field.ToString()); rows.Add(row); }
        foreach (List<string> r in rows)
            for (int i = 0; i < r.Count; i++) r[i] = r[i].Replace("\\n", "\n");
        return rows;
    }

    // The string for key in the current language, or the key itself when no table has it.
    public static string Get(string key)
    {
        EnsureLoaded();
        if (string.IsNullOrEmpty(key)) return key;
        if (mLanguages == null) return key;
        if (mLanguageIndex < 0 && !string.IsNullOrEmpty(language)) mLanguageIndex = System.Array.IndexOf(mLanguages, mLanguage);
        string[] vals;
        if (mDictionary.TryGetValue(key, out vals))
        {
            int i = mLanguageIndex >= 0 && mLanguageIndex < vals.Length ? mLanguageIndex : 0;
            if (i < vals.Length && !string.IsNullOrEmpty(vals[i])) return vals[i];
            if (vals.Length > 0 && !string.IsNullOrEmpty(vals[0])) return vals[0];
        }
        return key;
    }

    // Get(key) with each {NAME} replaced by its value.
    public static string Localize(string key, Dictionary<string, string> replacements)
    {
        string text = Get(key);
        if (replacements != null)
            foreach (KeyValuePair<string, string> pair in replacements) text = text.Replace("{" + pair.Key + "}", pair.Value);
        return text;
    }

    public static bool Exists(string key)
    {
        EnsureLoaded();
        return key != null && mDictionary.ContainsKey(key);
    }
}

// Puts the localized string for key on this object's label (or sprite name) when it starts, is
// enabled again, or the language changes.
public class UILocalize : MonoBehaviour
{
    public string key;
    bool mStarted;

    public string value
    {
        set
        {
            if (string.IsNullOrEmpty(value)) return;
            UIWidget w = GetComponent<UIWidget>();
            if (w is UILabel lbl)
            {
                UIInput input = NGUITools.FindInParents<UIInput>(lbl.gameObject);
                if (input != null && input.label == lbl) input.defaultText = value;
                else lbl.text = value;
            }
            else if (w is UISprite sp)
            {
                UIButton btn = NGUITools.FindInParents<UIButton>(sp.gameObject);
                if (btn != null && btn.tweenTarget == sp.gameObject) btn.normalSprite = value;
                sp.spriteName = value;
            }
        }
    }

    protected void OnEnable() { if (mStarted) OnLocalize(); }
    protected void Start() { mStarted = true; OnLocalize(); }

    public void OnLocalize()
    {
        if (string.IsNullOrEmpty(key))
        {
            UILabel lbl = GetComponent<UILabel>();
            if (lbl != null) key = lbl.text;
        }
        if (!string.IsNullOrEmpty(key)) value = Localization.Get(key);
    }
}
