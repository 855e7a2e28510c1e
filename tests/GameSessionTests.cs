using System;
using System.Linq;
using SimpleJSON;
using UnityEngine;
using Xunit;

// The shared game scene (redHerring's class + the game UI) finishing a round: the result reaches the
// server stand-in and the results panel; a result made while the server is down waits in the queue.
// The game's own round needs its full scene, so the game script is held before its Start and the
// round is finished with the call its runner ends with (GameSession.finishGame).
public class GameSessionTests
{
    // A new account made as LoginManager.createAccountDetailsRunner makes it, signed in as it leaves it.
    static void SignUp()
    {
        var form = UserDataManager.defaultFormData;
        form.AddField("email", "game" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.com");
        form.AddField("password", "secret1");
        form.AddField("mc_name", "Ann");
        form.AddField("surname", "Lee");
        form.AddField("birth_date_m", 5);
        form.AddField("birth_date_d", 4);
        form.AddField("birth_date_y", 1985);
        var www = new WWW(TestHost.ServerUrl + "create-account.php", form.data, UserDataManager.defaultFormHeaders);
        JSONNode root = JSON.Parse(www.text);
        UserDataManager.instance.serverURL = TestHost.ServerUrl;
        PlayerPrefs.SetString("sessionId", root["sessionId"].Value);
        PlayerPrefs.SetString("deviceToken", (string)root["device_token"]);
        UserDataManager.instance.userName = (string)root["username"];
        UserDataManager.instance.needsSignIn = false;
        UserDataManager.instance.needsQuestionnaire = false;
    }

    // Loads the game scene (shared UI running, game script held) and finishes a round with that score.
    static ResultsPanel FinishRound(int score)
    {
        TestHost.Load("redHerring");
        TestHost.Find<GameFramework>().enabled = false;
        TestHost.Run(0.5f);
        TestHost.Find<GameFramework>().GetComponent<GameSession>().finishGame(3, score);
        TestHost.Run(15f);
        return TestHost.Find<ResultsPanel>();
    }

    static void SyncInMenu()
    {
        UserDataManager.instance.lastSyncTime = GameData.unixEpoch;
        TestHost.Load("mainMenu");
        TestHost.Run(4f);
    }

    [Fact]
    public void FinishedGameIsPostedAndTheNextWelcomeDataShowsIt()
    {
        TestHost.Reset();
        SignUp();
        FinishRound(480);
        // forget the local record, so only the welcome data can bring it back
        UserDataManager.instance.gameData.Clear();
        SyncInMenu();

        var user = UserDataManager.instance.gameData["redHerring"].user;
        Assert.Contains(480, user.recentScores().Select(s => s.score));
        Assert.Equal(48, user.xp);   // the server's xp for that result
    }

    [Fact]
    public void ResultsPanelShowsTheScoreOfTheFinishedRound()
    {
        TestHost.Reset();
        SignUp();
        SyncInMenu();   // the game list (the game's domain colours the score lines)
        var panel = FinishRound(730);
        // swipe to the high scores page, as the player does
        panel._mainScrollView.GetComponent<UICenterOnChild>().CenterOn(panel._highScorePanel.transform);
        TestHost.Run(5f);

        var lines = panel._highScorePanel.GetComponentsInChildren<ResultsPanelScoreLine>();
        Assert.Contains("730", lines.Select(l => l._text.text));
    }

    [Fact]
    public void ResultMadeWhileServerIsDownIsQueuedAndSentOnTheNextSync()
    {
        TestHost.Reset();
        SignUp();
        UserDataManager.instance.serverURL = "http://127.0.0.1:1/";   // nothing listens there
        FinishRound(260);
        Assert.Single(UserDataManager.instance.offlineDataToSubmit);

        UserDataManager.instance.serverURL = TestHost.ServerUrl;
        UserDataManager.instance.gameData.Clear();
        SyncInMenu();

        Assert.Empty(UserDataManager.instance.offlineDataToSubmit);
        Assert.Contains(260, UserDataManager.instance.gameData["redHerring"].user.recentScores().Select(s => s.score));
    }
}
