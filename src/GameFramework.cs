using UnityEngine;
using System;
using System.IO;
using System.Collections;
using System.Reflection;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Text;

// Javascript semantics
using N = GameFramework;

/// <summary>
/// Game framework is a base class to design game rules for Unity.
/// </summary>
public abstract class GameFramework : MonoBehaviour
{
    /// <summary>
    /// Folder under Resources that Load and Save combine with each config path.
    /// </summary>
    public static string wwwConfigPath = "configs/";
    public static string localConfigPath = "configs/";
    public static string configSuffixDefault = "Config.xml";
    /// <summary>
    /// Extension of the spreadsheet override file; Load recognises an override by content, not by
    /// this value.
    /// </summary>
    public static string configOverrideSuffix = "csv";
    public static string configSuffixQuestionnaire = "Config_Q.xml";
    /// <summary>
    /// Chosen per call, so a game entering or leaving the questionnaire picks up the other config
    /// file on its next load.
    /// </summary>
    public static string configSuffix { get { return UserDataManager.instance.inQuestionnaire ? configSuffixQuestionnaire : configSuffixDefault; } }
    /// <summary>
    /// Marks the config fields that hold the lowest and highest difficulty and the weights
    /// between them.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class DifficultyAttribute : Attribute
    {
        public enum Difficulty { Lowest, Highest, Weights }

        public readonly Difficulty difficulty;

        public DifficultyAttribute(Difficulty difficulty)
        {
            this.difficulty = difficulty;
        }
    }

    /// <summary>
    /// Abstract class for deriving game rule xml assignments.
    /// </summary>
    public abstract class XmlConfig
    {
        static Dictionary<Type, XmlSerializer> _serializers = new Dictionary<Type, XmlSerializer>();

        /// <summary>
        /// One serializer over XmlConfig for the concrete config. A class nested in a config's
        /// Weights may share its name with one nested in Difficulty (both "Scoring"); the Weights
        /// one then takes the XML type name "Weights" + its name, as its array items are written.
        /// </summary>
        static XmlSerializer Serializer(Type[] configTypes)
        {
            XmlSerializer serializer;
            if (!_serializers.TryGetValue(configTypes[0], out serializer))
            {
                List<Type> nested = new List<Type>(configTypes[0].GetNestedTypes());
                for (int i = 0; i < nested.Count; i++)
                {
                    nested.AddRange(nested[i].GetNestedTypes());
                }
                XmlAttributeOverrides overrides = new XmlAttributeOverrides();
                foreach (Type type in nested)
                {
                    if (type.DeclaringType.Name == "Weights" && nested.Exists(other => other != type && other.Name == type.Name))
                    {
                        overrides.Add(type, new XmlAttributes { XmlType = new XmlTypeAttribute("Weights" + type.Name) });
                    }
                }
                serializer = new XmlSerializer(typeof(XmlConfig), overrides, configTypes, null, null);
                _serializers[configTypes[0]] = serializer;
            }
            return serializer;
        }

        /// <summary>
        /// Load the specified game rule xml. 
        /// </summary>
        /// <param name="path">Path.</param>
        /// <typeparam name="T">The 1st type parameter.</typeparam>
        public T Load<T>(string path, string lowestDifficultyName = "lowestDifficulty", string highestDifficultyName = "highestDifficulty", string difficultyWeightName = "difficultyWeights") where T : XmlConfig
        {
            try
            {
                // Registers the derived type so one serializer over the abstract XmlConfig can
                // read and write the concrete config.
                Type[] baseType = { typeof(T) };

                    // Read from static configs
                    T configData = null;
                    string overrideData = string.Empty;
                    XmlSerializer xmlSerializer = Serializer(baseType);
                        // The path drops its last four characters (a ".xml" style extension) and
                        // every asset of that name is loaded, so the XML config and an override
                        // sheet of the same name both match.
                        foreach (TextAsset ta in Resources.LoadAll<TextAsset>(localConfigPath + path.Substring(0, path.Length - 4)))
                        {
                            // Text starting with an XML declaration is the config; anything else
                            // is the override sheet. If several assets of either kind match, the
                            // last one read wins.
                            if (ta.text.StartsWith("<?xml")) // config of some sort of another
                            {
                                configData = xmlSerializer.Deserialize(new StringReader(ta.text)) as T;
                            }
                            else // override override, non XML format
                            {
                                overrideData = ta.text;
                            }
                            // Each asset is unloaded as soon as its text has been copied out.
                            Resources.UnloadAsset(ta);
                        }
                    // Thrown into the catch below, so a missing config ends up as a null return,
                    // never an exception to the caller.
                    if (configData == null) throw new FileNotFoundException(path);

                    if (!string.IsNullOrEmpty(overrideData))
                    {
                        // Each lookup returns null if the config type has no public field of that
                        // name; the path walks below then throw and Load returns null.
                        FieldInfo difficultyWeights = configData.GetType().GetField(difficultyWeightName);
                        FieldInfo lowestDifficulty = configData.GetType().GetField(lowestDifficultyName);
                        FieldInfo highestDifficulty = configData.GetType().GetField(highestDifficultyName);

                        object difficultyWeightsTest = null;
                        object lowestDifficultyTest = null;
                        object highestDifficultyTest = null;
                        // Reads the current objects held in the weights, lowest and highest
                        // fields; the walks below descend into these same instances.
                        foreach (MemberInfo member in configData.GetType().GetMembers())
                        {
                            if (member.Name == difficultyWeightName) difficultyWeightsTest = ((FieldInfo)member).GetValue(configData);
                            else if (member.Name == lowestDifficultyName) lowestDifficultyTest = ((FieldInfo)member).GetValue(configData);
                            else if (member.Name == highestDifficultyName) highestDifficultyTest = ((FieldInfo)member).GetValue(configData);
                        }
                        // Carriage returns are stripped so files saved with CRLF endings split
                        // cleanly. The first row holds the column labels, e.g. "LVL,speed.curve".
                        string[] rows = overrideData.Replace("\r", string.Empty).Split('\n');
                        string[] fieldLabels = rows[0].Split(',');
                        object[] weightAssignmentData = new object[fieldLabels.Length];
                        object[] lowestDiffData = new object[fieldLabels.Length];
                        object[] highestDiffData = new object[fieldLabels.Length];
                        FieldInfo[] nodeFinalPaths = new FieldInfo[fieldLabels.Length];
                        FieldInfo[] lowestDiffPaths = new FieldInfo[fieldLabels.Length];
                        FieldInfo[] highestDiffPaths = new FieldInfo[fieldLabels.Length];
                        List<float>[] overrideValues = new List<float>[fieldLabels.Length];
                        for (int i = 0; i < fieldLabels.Length; i++)
                        {
                            // A label such as "speed.curve" becomes the path ["speed","curve"]
                            // under each of the three root fields.
                            string[] fieldPath = fieldLabels[i].Replace("\"", string.Empty).Trim().Split('.');
                            // get path to curve assignments
                            object weightAssignmentFound = difficultyWeightsTest;
                            FieldInfo fieldNodeFound = difficultyWeights;
                            foreach (string field in fieldPath)
                            {
                                // Descends one field per path segment. If a segment is missing,
                                // the next FieldType access throws and the whole load returns
                                // null.
                                fieldNodeFound = fieldNodeFound.FieldType.GetField(field);
                                // Moves down to the object on each level except the last, leaving
                                // the owner of the final field for SetValue.
                                if (fieldNodeFound != null && fieldNodeFound.Name != fieldPath[fieldPath.Length - 1])
                                    weightAssignmentFound = fieldNodeFound.GetValue(weightAssignmentFound);
                            }
                            // Only columns whose path resolves under the weights field collect
                            // values; the others stay null and are skipped later.
                            if (fieldNodeFound != null)
                            {
                                weightAssignmentData[i] = weightAssignmentFound;
                                nodeFinalPaths[i] = fieldNodeFound;
                                overrideValues[i] = new List<float>();
                            }
                            // get path to lowest difficulty assignment
                            weightAssignmentFound = lowestDifficultyTest;
                            fieldNodeFound = lowestDifficulty;
                            foreach (string field in fieldPath)
                            {
                                fieldNodeFound = fieldNodeFound.FieldType.GetField(field);
                                if (fieldNodeFound != null && fieldNodeFound.Name != fieldPath[fieldPath.Length - 1])
                                    weightAssignmentFound = fieldNodeFound.GetValue(weightAssignmentFound);
                            }
                            if (fieldNodeFound != null)
                            {
                                lowestDiffData[i] = weightAssignmentFound;
                                lowestDiffPaths[i] = fieldNodeFound;
                            }
                            // get path to highest difficulty assignment
                            weightAssignmentFound = highestDifficultyTest;
                            fieldNodeFound = highestDifficulty;
                            foreach (string field in fieldPath)
                            {
                                fieldNodeFound = fieldNodeFound.FieldType.GetField(field);
                                if (fieldNodeFound != null && fieldNodeFound.Name != fieldPath[fieldPath.Length - 1])
                                    weightAssignmentFound = fieldNodeFound.GetValue(weightAssignmentFound);
                            }
                            if (fieldNodeFound != null)
                            {
                                highestDiffData[i] = weightAssignmentFound;
                                highestDiffPaths[i] = fieldNodeFound;
                            }
                        }
                        // Data rows start at index 1. A trailing newline leaves an empty last row,
                        // which parses to nothing.
                        for (int i = 1; i < rows.Length; i++)
                        {
                            string[] fieldValues = rows[i].Split(',');
                            // Indexing assumes no row has more cells than the label row.
                            for (int j = 0; j < fieldValues.Length; j++) // fieldValues = LVL,0.1,0.2,0.3,...,0.99,1.0
                            {
                                if (fieldLabels[j] == "LVL") continue;
                                string fv = fieldValues[j].Replace("\"", string.Empty).Trim();
                                float val = float.NaN;
                                // Cells that do not parse as numbers are dropped, so a column's
                                // list holds only its numeric entries in row order.
                                if (overrideValues[j] != null && float.TryParse(fv, out val))
                                {
                                    overrideValues[j].Add(val);
                                }
                            }
                        }
                        // now bind the assignments to the data, using lowest and highest
                        for (int i = 0; i < overrideValues.Length; i++)
                        {
                            // Columns that did not resolve under the weights field are ignored
                            // here, even if they resolve under lowest or highest.
                            if (overrideValues[i] == null) continue;

                            // The column's minimum and maximum become the lowest and highest
                            // difficulty values. An empty column leaves them at float.MaxValue and
                            // float.MinValue.
                            float tmpLow = float.MaxValue;
                            float tmpHigh = float.MinValue;
                            foreach (float val in overrideValues[i])
                            {
                                if (val < tmpLow) tmpLow = val;
                                if (val > tmpHigh) tmpHigh = val;
                            }
                            float tmpDiv = (tmpHigh - tmpLow);
                            if (lowestDiffData[i] != null)
                            {
                                // Integer fields get the rounded value, e.g. 2.6 becomes 3; other
                                // fields receive the float as is.
                                if (lowestDiffPaths[i].FieldType == typeof(int)) lowestDiffPaths[i].SetValue(lowestDiffData[i], Mathf.RoundToInt(tmpLow));
                                else lowestDiffPaths[i].SetValue(lowestDiffData[i], tmpLow);
                            }
                            if (highestDiffData[i] != null)
                            {
                                if (highestDiffPaths[i].FieldType == typeof(int)) highestDiffPaths[i].SetValue(highestDiffData[i], Mathf.RoundToInt(tmpHigh));
                                else highestDiffPaths[i].SetValue(highestDiffData[i], tmpHigh);
                            }
                            // Assumes the final field is an AnimationCurve; any other type gives
                            // null here and the next line throws.
                            AnimationCurve curv = nodeFinalPaths[i].GetValue(weightAssignmentData[i]) as AnimationCurve;
                            while (curv.keys.Length > 0) curv.RemoveKey(0);
                            for (int j = 0; j < overrideValues[i].Count; j++)
                            {
                                // Times are spread evenly over 0..1; with 5 values they are 0,
                                // 0.25, 0.5, 0.75 and 1. A single value gives 0/0, so its time is
                                // NaN.
                                float time = j / (float)(overrideValues[i].Count - 1);
                                // Values are normalised into 0..1 between the lowest and highest;
                                // e.g. low 2, high 6 turns 4 into 0.5. A flat column sets every
                                // key to 1.
                                float val = tmpDiv == 0 ? 1f : (overrideValues[i][j] - tmpLow) / (tmpDiv);
                                Keyframe keyframe = new Keyframe(time, val);
                                curv.AddKey(keyframe);
                            }
                        }
                    }
                    return configData;
                }
            catch (Exception)
            {
            }
            // Reached whenever any step above throws; the exception is swallowed.
            return null as T;
       }

        /// <summary>
        /// Save the specified game rule xml assignments to a given target path. Note that this
        /// will not e accessible unless the application is not installed, and needs special
        /// permissions.
        /// </summary>
        public void Save<T>(string path)
        {
            Type[] baseType = { typeof(T) };
            // Writes into the project's Resources folder under Application.dataPath.
            string configPath = Application.dataPath + "/Resources/" + N.localConfigPath + path;
            // This write will only work on the Editor or non-mobile platform!
            StreamWriter fStream = new StreamWriter(configPath, false, Encoding.UTF8);
            XmlSerializer xmlSerializer = Serializer(baseType);
            xmlSerializer.Serialize(fStream, this);
            fStream.Close();
            // A second copy of the same serialized config goes to the temporary cache.
            configPath = UnityEngine.Application.temporaryCachePath + "/" + path;
            // This write will only work on the Editor or non-mobile platform!
            fStream = new StreamWriter(configPath, false, Encoding.UTF8);
            xmlSerializer = Serializer(baseType);
            xmlSerializer.Serialize(fStream, this);
            fStream.Close();
        }
    }

    /// <summary>
    /// The number of scoring objects/displays to create for showing floating
    /// score between rounds. 
    /// THIS VALUE MAY BE TOO HIGH FOR SLOW MOBILE DEVICES!
    /// </summary>
    const int kNumScorePopups = 50;

    /// <summary>
    /// The random number generator.
    /// </summary>
    static System.Random _rng = new System.Random();

    /// <summary>
    /// The menu bar UI component.
    /// </summary>
    protected MenuBar _menuBar;

    /// <summary>
    /// The prompt bar UI component.
    /// </summary>
    protected PromptBar _promptBar;

    /// <summary>
    /// The results panel UI
    /// </summary>
    protected ResultsPanel _resultsPanel;

    /// <summary>
    /// The countdown panel for starting the game.
    /// </summary>
    protected CountdownPanel _countdownPanel;

    /// <summary>
    /// The score popup displays, which drift up and fade out between rounds.
    /// </summary>
    private List<ScorePopup> _scorePopups;
    
    /// <summary>
    /// The information panel UI component.
    /// </summary>
    protected InfoPanel _infoPanel;

    /// <summary>
    /// The game session to record and send game data to the server.
    /// </summary>
    protected GameSession _currentSession;

    /// <summary>
    /// The _audio player.
    /// </summary>
    protected AudioSource _audioPlayer;

    /// <summary>
    /// The texture bundle loaded from the server.
    /// </summary>
    protected AssetBundle _textureBundle;

    /// <summary>
    /// The level to start the game with, defaulted (or overridden by user data
    /// or challenge level)
    /// </summary>
    private int _startLevel;

    /// <summary>
    /// The level that the game is using.
    /// </summary>
    public int _currentLevel;

    /// <summary>
    /// A dictionary for adding data to the analytics log.
    /// </summary>
    Dictionary<string, string> _analyticRoundData;

    /// <summary>
    /// Whether the game can pause or not. Set by the game element.
    /// </summary>
    private bool _canPause = false;

    public bool canPause { get { return _canPause; } set { _canPause = value; } }

    /// <summary>
    /// Loads the configuration files for the game.
    /// </summary>
    protected abstract void LoadConfig();

    /// <summary>
    /// Saves the configuration files for the game.
    /// </summary>
    protected abstract void SaveConfig();

    /// <summary>
    /// Restarts the game.
    /// </summary>
    public abstract void RestartGame();

    /// <summary>
    /// Shifts a level by offset and clamps it to the range 0..maxLevel.
    /// </summary>
    protected int ApplyRestartOffset(int level, int offset, int maxLevel)
    {
        level += offset;
        if (level < 0)
        {
            level = 0;
        }
        else if (level > maxLevel)
        {
            level = maxLevel;
        }
        return level;
    }

    /// <summary>
    /// Awake this instance, i.e, initialize all objects, components, and gameplay.
    /// </summary>
    protected void Awake()
    {
        string gameType = UserDataManager.instance.gameTypeString;
        // Logged before the config loads, so the start event is recorded even if later setup
        // fails.
        Analytics.LogEvent("Game " + gameType + " Start " + Application.loadedLevelName);

        LoadConfig();

        // disable multi-touch
        UICamera camera = FindObjectOfType<UICamera>();
        // Assumes the scene has a UICamera; if it does not, this line throws.
        camera.allowMultiTouch = false;

        if (UserDataManager.instance.inQuestionnaire)
        {
            // Questionnaire runs always start at level 0 and record no session.
            _currentLevel = 0;
        }
        else
        {
            if (UserDataManager.instance.currentChallenge != null)
            {
                // A friend challenge fixes the level to the challenge's; otherwise the player's
                // saved level for this scene is used.
                _currentLevel = UserDataManager.instance.currentChallenge.level;
            }
            else
            {
                _currentLevel = UserDataManager.instance.gameData[Application.loadedLevelName].user.difficultyLevel;
            }

            // create a session for recording game data
            _currentSession = gameObject.AddComponent<GameSession>();
        }
        // Start level recorded so levelChange and levelChangeDetails can report progress at the
        // end.
        _startLevel = _currentLevel;

        _audioPlayer = GetComponent<AudioSource>();
        if (_audioPlayer == null)
        {
            _audioPlayer = gameObject.AddComponent<AudioSource>();
        }

        // Any copy already placed in the scene is destroyed and replaced by a fresh instance of
        // the Resources prefab. The same pattern follows for the menu bar, countdown and info
        // panel.
        _resultsPanel = GameObject.FindObjectOfType<ResultsPanel>();
        if (_resultsPanel != null)
        {
            NGUITools.Destroy(_resultsPanel.gameObject);
        }
        UnityEngine.GameObject newResultsPanel = NGUITools.AddChild(GameObject.FindObjectOfType<UIRoot>().gameObject,
                                        Resources.Load<GameObject>("ResultsPanel"));
        newResultsPanel.name = "ResultsPanel";
        _resultsPanel = newResultsPanel.GetComponent<ResultsPanel>();
        if (_resultsPanel != null)
        {
            _resultsPanel.onPlayAgain += RestartGame;
        }

        _menuBar = GameObject.FindObjectOfType<MenuBar>();
        if (_menuBar != null)
        {
            NGUITools.Destroy(_menuBar.gameObject);
        }
        UnityEngine.GameObject newMenuBar = NGUITools.AddChild(GameObject.FindObjectOfType<UIRoot>().gameObject,
                                                               Resources.Load<GameObject>("MenuBar"));
        newMenuBar.name = "MenuBar";
        _menuBar = newMenuBar.GetComponent<MenuBar>();
        if (_menuBar != null)
        {
            _menuBar.onRestartGame += RestartNow;
        }

        _countdownPanel = GameObject.FindObjectOfType<CountdownPanel>();
        if (_countdownPanel != null)
        {
            NGUITools.Destroy(_countdownPanel.gameObject);
        }
        UnityEngine.GameObject newCountdownPanel = NGUITools.AddChild(GameObject.FindObjectOfType<UIRoot>().gameObject,         Resources.Load<GameObject>("CountdownPanel"));
        newCountdownPanel.name = "CountdownPanel";
        _countdownPanel = newCountdownPanel.GetComponent<CountdownPanel>();
        if (_countdownPanel != null)
        {
            // The intro is dismissed, and pausing enabled, only when the countdown finishes.
            _countdownPanel.onCountdownFinished += OnDismissIntro;
        }
        _promptBar = GameObject.FindObjectOfType<PromptBar>();

        // setup score popups.
        ScorePopup _popupPrefab = GameObject.FindObjectOfType<ScorePopup>();
        if (_popupPrefab != null)
        {
            UnityEngine.GameObject newParent = NGUITools.AddChild(_popupPrefab.transform.parent.gameObject);
            newParent.name = "Score Popups";
            _scorePopups = new List<ScorePopup>();
            for (int i = 0; i < kNumScorePopups; ++i)
            {
                _scorePopups.Add(NGUITools.AddChild(newParent, _popupPrefab.gameObject).GetComponent<ScorePopup>());
                _scorePopups[i].transform.localPosition = _popupPrefab.transform.localPosition;
                // Each clone keeps the template's position as its offset.
                _scorePopups[i].offset = _popupPrefab.transform.localPosition;
            }
            NGUITools.Destroy(_popupPrefab.gameObject);
        }
        _infoPanel = GameObject.FindObjectOfType<InfoPanel>();
        if (_infoPanel != null)
        {
            NGUITools.Destroy(_infoPanel.gameObject);
        }

        UnityEngine.GameObject tmpInfoPanel = NGUITools.AddChild(GameObject.FindObjectOfType<UIRoot>().gameObject, Resources.Load<GameObject>("InfoPanel"));
        tmpInfoPanel.name = "InfoPanel";
        _infoPanel = tmpInfoPanel.GetComponent<InfoPanel>();
        if (_infoPanel != null)
        {
            // only show playback if not shown, else dismiss
            if (!_infoPanel.shown)
            {
                // Assumes _menuBar was created; this path dereferences it without a check.
                _menuBar.ResetSlide();
                _menuBar.SlideOn();
                Analytics.LogTimedEvent("Game " + gameType + " How_To_Play " + Application.loadedLevelName);
            }
            // Continuing from the info panel starts the countdown.
            _infoPanel.onContinue += _countdownPanel.startCountdown;
            // A panel that is already shown is sent straight through its fade-finished step.
            if (_infoPanel.shown) _infoPanel.onFadeFinished();
        }
    }

    private void OnDestroy()
    {
        if (_textureBundle != null)
        {
            // Unload(true) also destroys any objects loaded from the bundle.
            _textureBundle.Unload(true);
        }
        // A challenge's level is never written back to the player's saved level; the challenge is
        // cleared instead. Questionnaire levels are not saved either.
        if (UserDataManager.instance.currentChallenge != null)
        {
            UserDataManager.instance.currentChallenge = null;
        }
        else if (!UserDataManager.instance.inQuestionnaire)
        {
            UserDataManager.instance.gameData[Application.loadedLevelName].user.difficultyLevel = _currentLevel;
        }

        UnityEngine.PlayerPrefs.Save();
        
    }

    protected void loadTextureBundle(UIProgressBar progressBar)
    {
        StartCoroutine(textureBundleRunner(progressBar));
    }

    protected IEnumerator textureBundleRunner(UIProgressBar progressBar)
    {
        float startTime = Time.realtimeSinceStartup;
        // LoadFromCacheOrDownload needs the cache system to be ready first.
        while (!Caching.ready)
        {
            yield return 0;
        }

        // Start a download of the given URL
        int version = UserDataManager.instance.gameData[Application.loadedLevelName].assetBundleVersion;
        string path = UserDataManager.instance.gameData[Application.loadedLevelName].assetBundle;

        // The version number picks the cached copy; a new version triggers a fresh download.
        WWW bundler = WWW.LoadFromCacheOrDownload(UserDataManager.instance.serverURL + path, version);

        // Wait for the download to complete
        while (!bundler.isDone && bundler.error == null)
        {
            if (progressBar != null)
                progressBar.value = bundler.progress;
            yield return 0;
        }
        // The extra frames let the bar show its final value before it is hidden.
        yield return 0;

        if (progressBar != null)
            progressBar.gameObject.SetActive(false);
        yield return 0;

        // Either a download error or a missing bundle counts as a failure.
        if (!string.IsNullOrEmpty(bundler.error) || bundler.assetBundle == null)
        {
            onTextureBundleFailed();
        }
        else
        {
            startTime = Time.realtimeSinceStartup;
            _textureBundle = bundler.assetBundle;
            onTextureBundleLoaded();
        }
    }


    protected virtual void onTextureBundleLoaded()
    {
    }

    protected virtual void onTextureBundleFailed()
    {
    }

    protected virtual void RestartNow()
    {
        _menuBar.onUnpause();
        Application.LoadLevel(Application.loadedLevel);
    }


    protected virtual void OnDismissIntro()
    {
        canPause = true;
        Analytics.EndTimedEvent("Game " + UserDataManager.instance.gameTypeString + " How_To_Play " + Application.loadedLevelName);
    }

    protected virtual void OnApplicationPause(bool p)
    {
        // Pausing is skipped only when questionnaire games have pausing disabled and a
        // questionnaire is running.
        if (!UserDataManager.instance.disablePauseDuringQuestionnaireGames || !UserDataManager.instance.inQuestionnaire)
        {
            if (Time.timeScale != 0 && canPause
                && p && _menuBar != null
                && Time.realtimeSinceStartup > 0.1f)
            {
                _menuBar.onPause();
                // Simulating a click on the pause button runs the same code as a manual pause.
                _menuBar._pauseButton.SendMessage("OnClick");
                if (_audioPlayer) _audioPlayer.Stop();
            }
        }
    }

    protected virtual void OnContinueQuestionnaire()
    {
    }

    protected bool CheckQuestionnaireContinue()
    {
        if (UserDataManager.instance.inQuestionnaire)
        {
            if (_infoPanel != null)
            {
                return true;
            }
        }
        return false;
    }

    public int startLevel { get { return _startLevel; } }
    public int levelChange { get { return _currentLevel - _startLevel; } }
    public string levelChangeDetails { get { return _startLevel.ToString() + " to " + _currentLevel.ToString(); } }
    
    protected virtual void onScoreEvent(UnityEngine.Object source, int adjustment, string zeroText = "")
    {
        _menuBar.AddScore(adjustment);
        // Scores are never allowed to drop below zero.
        if (_menuBar.score < 0)
        {
            _menuBar.scoreReset();
        }
    }


    /// <summary>
    /// These stubbed events are hooks for round events. Not all games are setup to call them.
    /// </summary>
    public void OnRoundStart()
    {
    }
    public void OnRoundComplete()
    {
    }
    public void OnRoundFailed()
    {
    }
    public void OnRoundReset()
    {
    }
    public void OnRoundEndGameOver()
    {
    }

    protected virtual void onScoreEvent(UnityEngine.Object source, int adjustment, bool showGraphic)
    {
        _menuBar.AddScore(adjustment);
        if (_menuBar.score < 0)
        {
            _menuBar.scoreReset();
        }
        // Zero and negative adjustments both count as misses and vibrate when allowed.
        if (adjustment <= 0 && UserDataManager.instance.allowVibration)
            Handheld.Vibrate();

        if (showGraphic)
        {
            // place a + Score or - Score graphic
            foreach (ScorePopup sp in _scorePopups)
            {
                if (!sp.inUse)
                {
                    sp.onScoreEvent(source, adjustment, string.Empty);
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Shuffle the specified list, quickly.
    /// </summary>
    /// <param name="list">List to be shuffled.</param>
    /// <typeparam name="T">List type.</typeparam>
    protected void shuffle<T>(IList<T> list)
    {
        int n = list.Count;
        // Fisher-Yates shuffle: Next(n) is taken before the decrement, so an element may stay in
        // place and every ordering is equally likely.
        while (n > 1)
        {
            int k = _rng.Next(n--);
            T temp = list[k];
            list[k] = list[n];
            list[n] = temp;
        }
    }

    /// <summary>
    /// Creates a binary sequence of length total where at most targets values are true.
    /// </summary>
    /// <returns>Binary sequence for the given number of possible correct answers "targets", and the "total" number of items.</returns>
    protected List<bool> binarySequence(int targets, int total)
    {
        List<bool> answers = new List<bool>();
        float probability = 0;
        // Starts at total+1 because the pre-decrement below brings it to the number of items still
        // to place.
        float remainingItems = total+1;
        int remainingTargets = 0;

        for (int i = 0; i < total; ++i)
        {
                // Chance equals the targets still needed divided by the items left. E.g. targets
                // 2, total 4: the first chance is 2/4; once both are placed it is 0. When a needed
                // target meets an equal number of items left, the chance reaches 1, so exactly
                // targets entries come out true.
                probability = (targets - remainingTargets) / --remainingItems;
                if (probability > UnityEngine.Random.value)
                {
                       ++remainingTargets;
                       answers.Add(true);
                }
                else
                {
                    answers.Add(false);
                }
        }

        return answers;
    }

    /// <summary>
    /// Returns a random subset of size "targets" from a sample of size "total."
    /// </summary>
    /// <returns>The subset of random length from the given sample.</returns>
    /// <param name="targets">Size of the subset.</param>
    /// <param name="total">Size of the sample to choose from.</param>
    protected List<int> randomSubset(int targets, int total)
    {
        List<int> answers = new List<int>();
        for (int i = 0; i < total; ++i)
        {
            answers.Add(i);
        }
        shuffle(answers);
        // Throws if targets is greater than total or negative.
        answers.RemoveRange(targets, total - targets);
        return answers;
    }

    /// <summary>
    /// Returns a random subset of size "targets" from the given total sample "list."
    /// </summary>
    /// <returns>A random subset from a list.</returns>
    /// <param name="targets">The size of the subset.</param>
    /// <param name="list">The total list to choose sample from.</param>
    /// <typeparam name="T">The type of list.</typeparam>
    protected List<T> randomSubset<T>(int targets, List<T> list)
    {
        List<T> result = new List<T>(list);
        shuffle(result);
        result.RemoveRange(targets, list.Count - targets);
        return result;
    }

    /// <summary>
    /// Returns a random subset of size "targets" from the given total sample "list."
    /// </summary>
    /// <returns>The random subset.</returns>
    /// <param name="targets">Size of the subset.</param>
    /// <param name="list">The array to choose from.</param>
    /// <typeparam name="T">The element type of the array.</typeparam>
    protected List<T> randomSubset<T>(int targets, T [] list)
    {
        List<T> result = new List<T>(list);
        shuffle(result);
        result.RemoveRange(targets, list.Length - targets);
        return result;
    }
    
    /// <summary>
    /// Returns a random value from the array with uniform randomness.
    /// </summary>
    /// <returns>A random value from the list provided.</returns>
    /// <param name="list">A list to choose from.</param>
    /// <typeparam name="T">The element type.</typeparam>
    protected T randomValue<T>(List<T> list)
    {
        // Range with integer arguments excludes the upper bound, so every index is valid. An empty
        // list throws.
        return list[UnityEngine.Random.Range(0, list.Count)];
    }

    /// <summary>
    /// Returns a random value from an array of values.
    /// </summary>
    /// <returns>A random value from the list.</returns>
    /// <param name="list">A list to choose from.</param>
    /// <typeparam name="T">The element type.</typeparam>
    protected T randomValue<T>(T[] list)
    {
        return list[UnityEngine.Random.Range(0, list.Length)];
    }
    

    /// <summary>
    /// Returns a random enum value.
    /// </summary>
    /// <returns>A random object with the type of the given class type.</returns>
    /// <typeparam name="T">The 1st type parameter.</typeparam>
    protected T randomEnum<T>()
    {
        try
        {
            // If the cast or the lookup fails, default(T) is returned.
            return randomValue((T[])Enum.GetValues(typeof(T)));
        }
        catch
        {
            return default(T);
        }
    }
}
