/*
 * Reports one play of the current level to the game server and records it locally. startGame must
 * run first: it decides whether the play was a recommended training game and posts a start
 * request, keeping the returned "_id". finishGame then updates the daily training lists, stores
 * the score and play counts, and builds the bonus rows for the ResultsPanel. For signed-in users
 * it also starts finishGameSession, which posts the result and copies the server's reported xp and
 * difficulty level back into the local game data, or queues the form for resubmission if the
 * request fails.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using SimpleJSON;
using System;

public class GameSession : MonoBehaviour
{
    /// <summary>
    /// Relative endpoint; UserDataManager.sessionURL builds the full address, and start and finish
    /// differ only in their jsonp query value.
    /// </summary>
    public static string _gamesApiURL = "games-post.php";
    public static string _finishURL = _gamesApiURL + "?jsonp=finish";
    public static string _startURL = _gamesApiURL + "?jsonp=start";
    /// <summary>
    /// Set from the "_id" of the start response; it stays null if the start request fails or its
    /// response does not parse.
    /// </summary>
    string _sessionId;
    /// <summary>
    /// Written only by startGame and read throughout finishGame, so a session finished without
    /// being started counts as not recommended.
    /// </summary>
    bool _wasRecommended;
    public void startGame()
    {
        _wasRecommended = UserDataManager.instance.todaysGames.Contains(Application.loadedLevelName) && UserDataManager.instance.inTraining;
        // The first recommended game of a day, with nothing yet completed today, stamps the start
        // of the training day in UTC.
        if (_wasRecommended && UserDataManager.instance.todaysCompletedGames.Count == 0)
        {
            UserDataManager.instance.trainingDayStarted = DateTime.UtcNow;
        }
        StartCoroutine(startGameSession(_wasRecommended));
    }

    IEnumerator startGameSession(bool recommended)
    {
        UnityEngine.WWWForm form = UserDataManager.defaultFormData;
        form.AddField("gameName", Application.loadedLevelName);
        form.AddField("title_internal", Application.loadedLevelName);
        form.AddField("recommended", recommended? "1" : "0");

        WWW downloader = new WWW(UserDataManager.sessionURL(_startURL), form.data, UserDataManager.defaultFormHeadersWithCookies);
        yield return downloader;

        // A failed start request is not retried or queued, unlike a failed finish request.
        if (!string.IsNullOrEmpty(downloader.error))
        {
            yield break;
        }
        else
        {
            JSONNode _JSON = JSON.Parse(downloader.text);
            if (_JSON != null)
            {
                _sessionId = (string)_JSON["_id"];
            }
        }
    }


    public void finishGame(int level, int score)
    {
        bool trainingCompleted = false;
        if (_wasRecommended)
        {
            // Checked before totalPlayCount is incremented below, so this event fires only for the
            // first completed game.
            if (UserDataManager.instance.gameData.totalPlayCount == 0)
            {
                com.adjust.sdk.Adjust.trackEvent(AdjustEventManager.Create("First_Game_Complete"));
            }
            // Remove returns false when this game was already taken off today's list, so replaying
            // it does not repeat any of the training bookkeeping.
            if (UserDataManager.instance.todaysGames.Remove(Application.loadedLevelName))
            {
                if (!UserDataManager.instance.todaysCompletedGames.Contains(Application.loadedLevelName))
                    UserDataManager.instance.todaysCompletedGames.Add(Application.loadedLevelName);
                // Completing the last of today's games marks training as complete; the
                // last-completed time is UTC, while the history entry is the local date.
                if (UserDataManager.instance.todaysGames.Count == 0)
                {
                    Analytics.LogEvent("Game Training_" + UserDataManager.instance.accountTypeString + " Training_Complete");
                    com.adjust.sdk.Adjust.trackEvent(AdjustEventManager.Create("Training_Complete"));
                    trainingCompleted = true;
                    UserDataManager.instance.trainingDayLastCompleted = DateTime.UtcNow;
                    UserDataManager.instance.trainingScheduleCompletedHistory.Add(System.DateTime.Now.Date);
                }
                UserDataManager.instance.gameData.updateGamesBack(Application.loadedLevelName);
            }
        }
        // Local records and saves happen before any network call, so the play is kept even when
        // offline or signed out.
        UserDataManager.instance.gameData[Application.loadedLevelName].user.Add(score,_wasRecommended, null, level);
        UserDataManager.instance.gameData[Application.loadedLevelName].user.playCount++;
        UserDataManager.instance.gameData.totalPlayCount++;

        int baseScore = score;
        int xp = 0;

        UserDataManager.instance.saveGameData(Application.loadedLevelName);
        UserDataManager.instance.saveOfflineData();

        UserDataManager.instance.daysSinceLastPlayed = 0; //reset days since last played
        if (UserDataManager.instance.isSignedIn)
        {
            StartCoroutine(finishGameSession(level, score, xp, trainingCompleted));
        }
        List<ResultsPanel.ScoreBonus> scoreBonus = new List<ResultsPanel.ScoreBonus>();

        scoreBonus.Add(new ResultsPanel.ScoreBonus("ResultsPanel_BaseScore", baseScore, Localization.Get("ResultsPanel_TagBase"), 1f));
        // For example, a multiplier of 2 gives a 200 point daily bonus row.
        int dailyBonus = UserDataManager.instance.dailyBonusMultiplier * 100;
        scoreBonus.Add(new ResultsPanel.ScoreBonus("ResultsPanel_DailyBonus", dailyBonus, Localization.Get("ResultsPanel_TagDaily"), 1f));
        // The training row is shown as base plus daily with a factor of 2, e.g. 500 base and 200
        // daily give 700 at 2x.
        if (_wasRecommended)
            scoreBonus.Add(new ResultsPanel.ScoreBonus("ResultsPanel_TrainingBonus", baseScore + dailyBonus, Localization.Get("ResultsPanel_TagTraining"), 2f));
        
        if (UserDataManager.instance.currentChallenge != null)
        {
            ChallengeData challenge = UserDataManager.instance.currentChallenge;

            // Beating the challenge adds the sender's score as a row, a tie adds half of the
            // player's own score, and a loss adds a zero row.
            if (challenge.score < score)
            {
                scoreBonus.Add(new ResultsPanel.ScoreBonus(string.Format(Localization.Get("ResultsPanel_ChallengeFriendsScore"), challenge.sender), challenge.score, Localization.Get("ResultsPanel_TagChallenge"), 1f));
            }
            else if (UserDataManager.instance.currentChallenge.score == score)
            {
                scoreBonus.Add(new ResultsPanel.ScoreBonus("ResultsPanel_ChallengeBonus", score / 2, Localization.Get("ResultsPanel_TagChallenge"), 1f));
            }
            else
            {
                scoreBonus.Add(new ResultsPanel.ScoreBonus("ResultsPanel_ChallengeFailedBonus", 0, Localization.Get("ResultsPanel_TagChallenge"), 1f));
            }
        }
        // Clearing canPause stops GameFramework.OnApplicationPause from pausing the game while the
        // results are shown.
        UnityEngine.Object.FindObjectOfType<GameFramework>().canPause = false;
        UnityEngine.Object.FindObjectOfType<ResultsPanel>().OnStatsUpdated(baseScore, scoreBonus.ToArray());
    }

    IEnumerator finishGameSession(int level, int score, int xp, bool trainingCompleted)
    {
        UnityEngine.WWWForm form = UserDataManager.defaultFormData;

        form.AddField("gameName", Application.loadedLevelName);
        form.AddField("recommended", _wasRecommended? "1" : "0");
        form.AddField("recommended_level", _wasRecommended? "1" : "0");
        form.AddField("training_completed", trainingCompleted? "1" : "0");
        form.AddField("level", level);
        form.AddField("score", score);
        form.AddField("xp", xp);

        if (UserDataManager.instance.currentChallenge != null)
        {
            ChallengeData challenge = UserDataManager.instance.currentChallenge;
            form.AddField("challenge_friend_id", challenge.senderId);
            // E.g. challenge 300 and score 400 send friend xp 0 and result xp 300; on a tie at 400
            // both are 200.
            form.AddField("challenge_friend_xp", challenge.score > score ? score : challenge.score == score ? score/2 : 0);
            form.AddField("challenge_result_xp", challenge.score < score ? challenge.score : challenge.score == score ? score/2 : 0);
        }

        WWW downloader = new WWW(UserDataManager.sessionURL(_finishURL), form.data, UserDataManager.defaultFormHeadersWithCookies);
        yield return downloader;

        if (!string.IsNullOrEmpty(downloader.error))
        {
            // A network failure queues the same form under the finish URL for later resubmission.
            UserDataManager.instance.addDataToResubmit(_finishURL, form.data);
            UserDataManager.instance.saveOfflineData();
            UserDataManager.instance.saveGameData(Application.loadedLevelName);
            yield break;
        }
        else
        {
            JSONNode _JSON = JSON.Parse(downloader.text);
            // A response the server marks as an error is saved locally but not queued for
            // resubmission.
            if (_JSON == null || _JSON["error"] != null)
            {
                UserDataManager.instance.saveOfflineData();
                UserDataManager.instance.saveGameData(Application.loadedLevelName);
            }
            else
            {
                JSONNode node = _JSON["game"]["progress"];
                if (_JSON["sessionId"] != null)
                {
                    UnityEngine.PlayerPrefs.SetString("sessionId", _JSON["sessionId"].Value);
                }
                if (node != null)
                {
                    int reportedXP = node["xp"].AsInt;

                    UserDataManager.instance.gameData[Application.loadedLevelName].user.xp = reportedXP;

                    int reportedDifficultyLevel = node["lvl"].AsInt;
                    // During a challenge the server's level is not applied, because the challenge
                    // supplies its own starting level rather than the user's progression.
                    if (UserDataManager.instance.currentChallenge == null)
                    {
                        UserDataManager.instance.gameData[Application.loadedLevelName].user.difficultyLevel = reportedDifficultyLevel;
                    }
                    UserDataManager.instance.saveGameData(Application.loadedLevelName);
                    UserDataManager.instance.saveOfflineData();
                }
            }
        }
    }
}
