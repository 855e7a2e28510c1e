using System.Linq;
using UnityEngine;
using Xunit;

// The shared game scene (redHerring's class + the game UI) finishing a round: the result reaches the
// server stand-in and the results panel; a result made while the server is down waits in the queue.
// The game's own round needs its full scene, so the game script is held before its Start and the
// round is finished with the call its runner ends with (GameSession.finishGame).
public class GameSessionTests
{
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
        TestHost.OpenMenu();
    }

    [Fact]
    public void FinishedGameIsPostedAndTheNextWelcomeDataShowsIt()
    {
        TestHost.Reset();
        TestHost.SignUp();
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
        TestHost.SignUp();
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
        TestHost.SignUp();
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
