/*
 * Shows a panel about one Facebook friend. getFriend resets the panel's fade tweens and starts
 * getFriendRunner, which takes one of two paths. It reuses the data already kept in _friendCache
 * for that friend, or it posts the friend id to the server. It then parses the JSON reply into the
 * cache and into each locally known game's per-friend score list. Finally it fills the recent-game
 * tile, the last-online text, the domain gauges and the overall brain score. Only one run proceeds
 * at a time, guarded by _downloadCoroutine, which the runner clears on every exit path.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using SimpleJSON;

public class FriendInspector : MonoBehaviour
{
    /// <summary>
    /// Path appended to UserDataManager.instance.serverURL to form the address that the friend id
    /// is posted to.
    /// </summary>
    public string _inspectorURL;
    public FacebookName _friendAvatar;
    TweenAlpha _fadeTween;

    public UILabel _lastActivityLabel;
    public TweenAlpha _lastActivityTween;

    FriendGameTile _recentGameTile;
    public string _recentGameChallengeMessage;

    public UILabel _brainScoreLabel;
    public UILabel _brainScoreHeading;

    public string _domainScoreLabelFormat;

    public UISprite _domainGaugeBackground;
    public TweenAlpha _domainGaugeTween;

    public BrainDomainGauge[] _domainGauges;

    public TweenAlpha _contentsTween;

    public UILabel _downloadErrorLabel;
    public string _downloadErrorText;
    public string _downloadErrorNoHistory;

    public string _networkOfflineMessage;

    TweenAlpha _downloadErrorTween;
    public GameObject _spinner;
    /// <summary>
    /// Seconds the spinner stays up at the least, even when cached data is available at once. Ten
    /// times this value is also the cap on how long a download may run.
    /// </summary>
    public float _minimumSpinnerTime;

    /// <summary>
    /// Non-null while getFriendRunner is in progress; getFriend refuses to start a second run until
    /// the runner sets it back to null.
    /// </summary>
    IEnumerator _downloadCoroutine = null;
    FacebookAvatarCache _avatarCache;

    /// <summary>
    /// Per-friend data parsed from the server reply, kept for the life of this component so that
    /// inspecting the same friend again skips the network.
    /// </summary>
    class FriendCache
    {
        public string _friendId;
        public string _friendName;
        public string _prevGame;
        public string _prevGameName;
        public int _prevGameScore;
        public int _totalPlayCount;
        public System.DateTime _prevGameTime;
        public System.DateTime _lastActivity;
    }

    /// <summary>
    /// Keyed by Facebook friend id; created empty in Start, so getFriend must not run before Start.
    /// </summary>
    Dictionary<string, FriendCache> _friendCache;

    // Use this for initialization
    void Start()
    {
        _downloadErrorTween = _downloadErrorLabel.GetComponent<TweenAlpha>();
        _downloadErrorTween.ResetToBeginning();
        _lastActivityTween.ResetToBeginning();
        _domainGaugeTween.ResetToBeginning();
        _contentsTween.ResetToBeginning();

        _brainScoreLabel.text = string.Empty;

        _recentGameTile = GetComponentInChildren<FriendGameTile>();

        _fadeTween = GetComponent<TweenAlpha>();
        _fadeTween.ResetToBeginning();

        // Reuses a scene-wide avatar cache when one exists, so avatars stored by other components
        // are visible here by friend id; otherwise one is added to this object.
        var avatarCache = FindObjectOfType<FacebookAvatarCache>();
        if (avatarCache != null)
        {
            _avatarCache = avatarCache;
        }
        else
        {
            _avatarCache = NGUITools.AddMissingComponent<FacebookAvatarCache>(gameObject);
        }

        _friendCache = new Dictionary<string, FriendCache>();
    }

    [ContextMenu("test")]
    void test()
    {
        getFriend("100000000000001", "Joe Schmo");
    }

    /// <summary>
    /// Entry point for inspecting a friend. It is ignored while a previous inspection is still
    /// running. It makes the panel active, logs analytics and forces every fade tween to fully
    /// transparent before starting the coroutine.
    /// </summary>
    public void getFriend(string friendID, string name)
    {
        if (_downloadCoroutine != null)
            return;

        gameObject.SetActive(true);

        Dictionary<string, string> eventParamaters = new Dictionary<string, string>();
        eventParamaters["FB_ID"] = friendID;
        eventParamaters["Name"] = name;

        Analytics.LogEvent("Social Social_" + UserDataManager.instance.accountTypeString + " Inspect_Friend");
        Analytics.LogEventWithParameters("UI Navigate_" + UserDataManager.instance.accountTypeString + " Main Friend_Inspection", eventParamaters);

        // Stretches the recent-game tile's divider to the panel's width.
        _recentGameTile._divider.width = GetComponent<UIWidget>().width;

        _downloadErrorTween.ResetToBeginning();
        _downloadErrorTween.value = 0f;

        _contentsTween.ResetToBeginning();
        _contentsTween.value = 0f;

        _lastActivityTween.ResetToBeginning();
        _lastActivityTween.value = 0f;

        _domainGaugeTween.ResetToBeginning();
        _domainGaugeTween.value = 0f;

        _downloadCoroutine = getFriendRunner(friendID, name);
        StartCoroutine(_downloadCoroutine);
    }

    /// <summary>
    /// Coroutine behind getFriend; it downloads or reuses friend data, pads the wait to
    /// _minimumSpinnerTime, then fills the UI and clears _downloadCoroutine.
    /// </summary>
    IEnumerator getFriendRunner(string friendID, string name)
    {
        var startTime = Time.realtimeSinceStartup;
        _spinner.gameObject.SetActive(true);
        string rawData = null;
        WWW downloader = null;

        // A cached friend skips the request entirely, so downloader stays null and the parsing
        // block below is skipped, leaving only the cached display at the end.
        if (_friendCache.ContainsKey(friendID))
        {
            _friendAvatar.fullName = name;
        }
        else
        {
            // With no cache and no network there is nothing to show, so after the minimum spinner
            // time the offline message is shown and the guard is cleared before exiting.
            if (Application.internetReachability == NetworkReachability.NotReachable)
            {
                _friendAvatar.fullName = string.Empty;
                _friendAvatar.avatar = null;
                yield return new WaitForSeconds (_minimumSpinnerTime);
                _spinner.gameObject.SetActive(false);
                showError(Localization.Get(_networkOfflineMessage));

                _downloadCoroutine = null;

                yield break;
            }

            var form = UserDataManager.defaultFormData;
            form.AddField("fb_id", friendID);

            downloader = new WWW(UserDataManager.instance.serverURL + _inspectorURL, form.data, UserDataManager.defaultFormHeadersWithCookies);

            // Polls each frame until the request finishes or runs ten times the minimum spinner
            // time; with a 0.5 s minimum the cap is 5 s.
            while (!downloader.isDone && Time.realtimeSinceStartup - startTime < _minimumSpinnerTime*10)
                yield return null;

            // An unfinished request is disposed and treated below as a failed download.
            if (!downloader.isDone)
            {
                downloader.Dispose();
                downloader = null;
            }
        }
        
        var endTime = Time.realtimeSinceStartup;
        // Elapsed time minus the minimum; e.g. a 0.3 s download with a 1 s minimum gives -0.7, so
        // the runner waits another 0.7 s.
        var remainingTime = (endTime - startTime) - _minimumSpinnerTime;
        if (remainingTime < 0)
        {
            yield return new WaitForSeconds(-remainingTime);
        }

        if (downloader == null || downloader.error != null)
        {
            // The download error is shown only when no cached data exists, since cached data is
            // still displayed further down.
            if (!_friendCache.ContainsKey(friendID))
            {
                showError(Localization.Get(_downloadErrorText));
            }
        }
        else
        {            
            rawData = downloader.text;
        }       

        if (!string.IsNullOrEmpty(rawData))
        {
            var root = JSON.Parse(rawData);

            // A reply that fails to parse shows the generic download error.
            if (root == null)
            {
                showError(Localization.Get(_downloadErrorText));
            }
            else if (root["error"] == null)
            {
                // The entry is created on first success and afterwards updated in place.
                if (!_friendCache.ContainsKey(friendID))
                {
                    _friendCache[friendID] = new FriendCache();
                }

                _friendCache[friendID]._friendName = name;
                // Server times arrive as seconds under a "sec" field and are added to
                // GameData.unixEpoch.
                _friendCache[friendID]._lastActivity = GameData.unixEpoch.AddSeconds(root["last_active"]["sec"].AsInt);
                _friendCache[friendID]._prevGameTime = GameData.unixEpoch.AddSeconds(root["prev_game_time"]["sec"].AsInt);
                _friendCache[friendID]._prevGame = root["previous_game"];

                // The display name comes from the game id used as a localization key. If no such
                // key exists, the id with its first letter upper-cased is looked up instead, e.g.
                // "memory" becomes "Memory".
                if (root["previous_game"] != null && root["previous_game"].Value.Length > 0)
                {
                    if (Localization.Exists(root["previous_game"]))
                    {
                        _friendCache[friendID]._prevGameName = Localization.Get(root["previous_game"]);
                    }
                    else
                    {
                        _friendCache[friendID]._prevGameName = Localization.Get(char.ToUpper(root["previous_game"].Value[0]) + root["previous_game"].Value.Substring(1));
                    }
                }

                if (root["all_games"] != null)
                {
                    var games = root["all_games"].AsArray;
                    // Each game entry updates the friend's score list in the matching local game;
                    // games absent from UserDataManager.instance.gameData are skipped and add
                    // nothing to the play count.
                    foreach (JSONClass gameData in games)
                    {
                        var gameId = gameData["internal_name"];

                        if (!UserDataManager.instance.gameData.Keys.Contains(gameId))
                            continue;

                        if (!UserDataManager.instance.gameData[gameId].user.friends.ContainsKey(friendID))
                        {
                            UserDataManager.instance.gameData[gameId].user.friends[friendID] = new GameData.User();
                        }

                        var friendScores = UserDataManager.instance.gameData[gameId].user.friends[friendID];

                        var scores = gameData["scores"].AsArray;
                        // The existing list is cleared and rebuilt only when the reply carries
                        // scores, so an empty array keeps the previously stored scores.
                        if (scores.Count > 0)
                        {
                            friendScores.Clear();

                            for (int i = 0; i < scores.Count; ++i)
                            {
                                var gameLog = scores[i].AsObject;

                                // Logs lacking a score or an end time are dropped; a missing level
                                // is stored as -1.
                                if (gameLog["score"] != null && gameLog["end_time"] != null)
                                {
                                    var timestamp = GameData.unixEpoch.AddSeconds(gameLog["end_time"]["sec"].AsInt);

                                    var level = gameLog["level"] != null ? gameLog["level"].AsInt : -1;

                                    friendScores.Add(gameLog["score"].AsInt, false, timestamp, level);
                                }
                            }
                        }

                        // The total is added to, not replaced, across runs and counts every score
                        // entry, including dropped ones.
                        _friendCache[friendID]._totalPlayCount += scores.Count;
                    }

                    if (root["previous_game"] != null
                        && UserDataManager.instance.gameData.Keys.Contains(_friendCache[friendID]._prevGame)
                        && UserDataManager.instance.gameData[_friendCache[friendID]._prevGame].user.friends.ContainsKey(friendID))
                    {
                        // The previous game's score is read only when that game is known locally
                        // and holds scores for this friend.
                        var prevScores = UserDataManager.instance.gameData[_friendCache[friendID]._prevGame].user.friends[friendID].recentScores();
                        if (prevScores.Count > 0)
                        {
                            _friendCache[friendID]._prevGameScore = prevScores[0].score;
                        }
                    }
                }
            }
            else if (root["error"]["user_not_found"] != null)
            {
                _friendAvatar.avatar = _avatarCache[friendID];
                _friendAvatar.fullName = name;
                showError(string.Format(Localization.Get(_downloadErrorNoHistory), name));
            }
        }
        else if (downloader != null && !_friendCache.ContainsKey(friendID))
        {
            _friendAvatar.avatar = _avatarCache[friendID];
        }

        // Fills the panel from the cache, whether it was filled just now or on an earlier
        // inspection.
        if (_friendCache.ContainsKey(friendID))
        {
            var lastActiveRelative = UserDataManager.relativeTime(_friendCache[friendID]._lastActivity);
            var prevGameTimeRelative = UserDataManager.relativeTime(_friendCache[friendID]._prevGameTime);

            _recentGameTile._icon.spriteName = _friendCache[friendID]._prevGame;

            // Without a previous game the tile is hidden and the last-activity tween is not
            // played.
            if (string.IsNullOrEmpty(_friendCache[friendID]._prevGame))
            {
                _recentGameTile.gameObject.SetActive(false);
            }
            else
            {
                _recentGameTile.gameObject.SetActive(true);
                _recentGameTile._name.text = _friendCache[friendID]._prevGameName;
                _recentGameTile._data.senderId = friendID;
                _recentGameTile._data.sender = _friendCache[friendID]._friendName;
                _recentGameTile._data.game = _friendCache[friendID]._prevGame;
                _recentGameTile._data.timestamp = _friendCache[friendID]._prevGameTime;
                _recentGameTile._data.score = _friendCache[friendID]._prevGameScore;
                // The tile background takes the dark colour of the game's primary domain, but only
                // when the game exists locally.
                if (UserDataManager.instance.gameData.Keys.Contains(_friendCache[friendID]._prevGame))
                    _recentGameTile._background.color = DomainColorizer.domainColorsDark[UserDataManager.instance.gameData[_friendCache[friendID]._prevGame].primaryDomain];
                // The tile gets an OpenScene component whose level to load is the previous game's
                // id.
                var openScene = NGUITools.AddMissingComponent<OpenScene>(_recentGameTile.gameObject);
                openScene._levelToLoad = _recentGameTile._data.game;

                _lastActivityTween.PlayForward();
            }

            _recentGameTile._domain.text = prevGameTimeRelative;

            _lastActivityLabel.text = Localization.Get("LastOnline_Label") + " " + lastActiveRelative;

            // Gauges and brain score are drawn only when the friend has at least one score entry.
            if (_friendCache[friendID]._totalPlayCount > 0)
            {
                float brainScoreActualTotal = 0;
                float brainScoreFillTotal = 0;

                float[] brainFactorsActual = new float[_domainGauges.Length];
                float[] brainFactorsFill = new float[_domainGauges.Length];

                for (int i = 0; i < brainFactorsActual.Length; ++i)
                {
                    // Positive daily factors are summed into the actual total; zero or negative
                    // ones are left out.
                    brainFactorsActual[i] = UserDataManager.instance.calculateDailyBrainFactor(_domainGauges[i]._category, 0, friendID);
                    if (brainFactorsActual[i] > 0)
                    {
                        brainScoreActualTotal += brainFactorsActual[i];
                    }
                }

                for (int i = 0; i < brainFactorsActual.Length; ++i)
                {
                    // Each slice is at least 0.5 and at least half the average positive factor.
                    // With four gauges at 2, 0, 1 and -1, the positive total is 3 and half the
                    // average is 0.375. The fills are then 2, 0.5, 1 and 0.5, which sum to 4.
                    brainFactorsFill[i] = Mathf.Max(0.5f, (brainScoreActualTotal / _domainGauges.Length) * 0.5f, brainFactorsActual[i]);
                    brainScoreFillTotal += brainFactorsFill[i];
                }

                float brainScoreCurrent = 0;

                int domainId = 0;
                // Slices are laid end to end as fractions of the fill total; the example above
                // gives ranges 0–0.5, 0.5–0.625, 0.625–0.875 and 0.875–1, each labelled with its
                // actual factor.
                for (int i = 0; i < _domainGauges.Length; ++i)
                {
                    // With no positive factor, the gauges split the ring evenly: for four gauges
                    // the ranges are 0–0.25, 0.25–0.5 and so on, since domainId is incremented
                    // between the two divisions.
                    if (brainScoreActualTotal == 0)
                    {
                        _domainGauges[i].mainmenuSetGauge((float)domainId++ / (float)_domainGauges.Length, (float)domainId / (float)_domainGauges.Length);
                    }
                    else if (brainFactorsFill[i] < 0)
                    {
                        _domainGauges[i].mainmenuSetGauge(0, 0);
                    }
                    else
                    {
                        _domainGauges[i].mainmenuSetGauge(brainScoreCurrent / brainScoreFillTotal, (brainScoreCurrent + brainFactorsFill[i]) / brainScoreFillTotal, Localization.Get("Gauge_" + _domainGauges[i]._category.ToString()), brainFactorsActual[i], _domainScoreLabelFormat);
                        brainScoreCurrent += brainFactorsFill[i];
                    }
                }

                // The overall factor is scaled by 400 and shown with no decimals, e.g. 0.5 becomes
                // "200".
                _brainScoreLabel.text = (UserDataManager.instance.calculateOverallBrainFactor(0, friendID) * 400f).ToString("N0");

                _domainGaugeTween.PlayForward();
            }
            else if (string.IsNullOrEmpty(_friendCache[friendID]._prevGame))
            {
                showError(string.Format(Localization.Get(_downloadErrorNoHistory), _friendCache[friendID]._friendName));
            }

            // The avatar is read by friend id from the shared cache.
            _friendAvatar.avatar = _avatarCache[friendID];
            
            _contentsTween.PlayForward();
        }

        // Runs on every path that reaches the end, so the name is shown even after an error.
        _friendAvatar.fullName = name;

        _downloadCoroutine = null;
        _spinner.gameObject.SetActive(false);
    }

    /// <summary>
    /// Shows the text in the error label and fades in the contents as well, so the error appears
    /// inside the visible panel.
    /// </summary>
    void showError(string text)
    {
        _downloadErrorLabel.text = text;
        _downloadErrorTween.PlayForward();
        _contentsTween.PlayForward();
    }
}
