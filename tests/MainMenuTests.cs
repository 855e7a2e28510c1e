/*
 * Runs the main menu against the test server. It covers syncing after sign-up, the Logout/Retry
 * dialog when the server cannot be reached and a retry after it is back, domain filtering of the
 * games list, and a locked game that offers subscription instead of launching. It also checks the
 * performance panel after results are posted. Each test starts with Reset and SignUp before
 * opening the menu.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using SimpleJSON;
using UnityEngine;
using Xunit;

public class MainMenuTests
{
    /// <summary>
    /// The game tiles currently shown in the games panel's grid.
    /// </summary>
    static List<MenuGameButton> ShownTiles() =>
        TestHost.Find<GamesPanel>()._grid.GetComponentsInChildren<MenuGameButton>().ToList();

    [Fact]
    public void SyncFillsThePanelsFromTheServer()
    {
        TestHost.Reset();
        TestHost.SignUp();
        TestHost.OpenMenu();

        // Syncing fills game data for 50 games, sets three games for today and gives the daily
        // star one segment for each.
        Assert.Equal(50, UserDataManager.instance.gameData.Keys.Count);
        Assert.Equal(new[] { "redHerring", "brickLayer", "oddManOut" }, UserDataManager.instance.todaysGames);
        var star = TestHost.Find<DailyTraining>().DailyTrainingStar;
        Assert.Equal(3, star.GetComponentsInChildren<DailyTrainingStarSegment>().Length);
        Assert.True(Localization.Exists("Login_IncorrectEmailOrPassword"));   // string table loaded
        TestHost.OpenPanel<GamesPanel>();
        Assert.Equal(50, ShownTiles().Count);
    }

    [Fact]
    public void ServerDownShowsLogoutRetryAndRetrySyncsOnceItIsBack()
    {
        TestHost.Reset();
        TestHost.SignUp();
        // Port 1 on the loopback address gets no answer, so the sync fails.
        UserDataManager.instance.serverURL = "http://127.0.0.1:1/";   // nothing listens there
        TestHost.OpenMenu();

        var dialog = TestHost.Find<PopupDialog>();
        Assert.NotNull(dialog);
        Assert.Equal("MainMenu_LogoutButton", dialog._yesButton.GetComponentInChildren<UILabel>().text);
        Assert.Equal("MainMenu_RetryButton", dialog._noButton.GetComponentInChildren<UILabel>().text);
        // The failed sync leaves no game data at all.
        Assert.Empty(UserDataManager.instance.gameData.Keys);

        // The server URL is set back before Retry (the no button) is pressed, so the retry can
        // succeed.
        UserDataManager.instance.serverURL = TestHost.ServerUrl;
        dialog._noButton.SendMessage("OnClick");
        TestHost.Run(4f);
        // After the retry, the dialog is hidden, the current panel is enabled and the data matches
        // a normal sync.
        Assert.False(dialog.gameObject.activeSelf);
        Assert.False(TestHost.Find<PanelManager>().CurrentPanel.IsDisabled);
        Assert.Equal(50, UserDataManager.instance.gameData.Keys.Count);
        Assert.Equal(3, UserDataManager.instance.todaysGames.Count);
    }

    [Fact]
    public void DomainFilterNarrowsTheGamesList()
    {
        TestHost.Reset();
        TestHost.SignUp();
        TestHost.OpenMenu();
        var games = TestHost.OpenPanel<GamesPanel>();

        var memory = games.GetComponentsInChildren<GamesListFilter>().Single(f => f._category == DomainCategory.Memory).GetComponent<UIToggle>();
        // The Memory toggle is clicked, and onFilterByDomain is also called directly with it.
        memory.SendMessage("OnClick");
        games.onFilterByDomain(memory);
        TestHost.Run(1f);

        var shown = ShownTiles();
        // Between 1 and 49 tiles must remain: the list is narrowed but not emptied, and every tile
        // left has Memory as its primary domain.
        Assert.InRange(shown.Count, 1, 49);
        Assert.All(shown, t => Assert.Equal(DomainCategory.Memory, UserDataManager.instance.gameData[t.levelToLoad].primaryDomain));
    }

    [Fact]
    public void ALockedGameOffersTheSubscriptionAndDoesNotLaunch()
    {
        TestHost.Reset();
        TestHost.SignUp();
        TestHost.OpenMenu();
        var launch = TestHost.FindAny<GameLaunchPanel>();
        TestHost.OpenPanel<GamesPanel>();
        var tile = ShownTiles().Single(t => t.levelToLoad == "crazyQuilt");
        // crazyQuilt must be locked for this signed-up user.
        Assert.True(tile.locked);

        tile.SendMessage("OnClick");
        TestHost.Run(1f);
        Assert.False(launch._playButton.gameObject.activeSelf);
        Assert.True(launch._subscribeButton.gameObject.activeSelf);
        // Pressing subscribe must open the subscription page with a monthly and a yearly product,
        // and the user stays a non-subscriber.
        UICamera.Press(launch._subscribeButton.gameObject);
        UICamera.Release(launch._subscribeButton.gameObject);
        TestHost.Run(2f);
        Assert.Equal(new[] { "subscription_monthly", "subscription_yearly" },
            TestHost.Find<SubscriptionPage>()._buttonsGrid.GetComponentsInChildren<SubscriptionButton>().Select(b => b.productId));
        Assert.False(UserDataManager.instance.isSubscriber);
        // Calling Launch directly on the locked game still leaves the loaded scene at mainMenu.
        launch.Launch();
        TestHost.Run(1f);
        Assert.Equal("mainMenu", Application.loadedLevelName);
    }

    [Fact]
    public void PerformanceShowsTheResultsPlayed()
    {
        TestHost.Reset();
        string session = TestHost.SignUp();
        // Posts three results under the session from SignUp: redHerring twice and brickLayer once.
        foreach (var (game, score) in new[] { ("redHerring", 1200), ("redHerring", 1500), ("brickLayer", 900) })
            TestHost.Post("games-post.php?jsonp=finish&sessionId=" + session, "gameName=" + game + "&score=" + score + "&level=1&recommended=1&training_completed=0&xp=0");
        TestHost.OpenMenu();
        TestHost.OpenPanel<PerformancePanel>();
        TestHost.Run(1f);

        var mostPlayed = UnityEngine.Object.FindObjectsOfType<PerformanceItemMostPlayed>().OrderBy(i => i._index).ToList();
        // Ordered by _index, the most-played list must put RedHerring (two plays) before
        // BrickLayer (one play).
        Assert.Equal("RedHerring", mostPlayed[0]._gameNameLabel.text);
        Assert.Equal("BrickLayer", mostPlayed[1]._gameNameLabel.text);
        var recent = UnityEngine.Object.FindObjectsOfType<PerformanceItemRecentlyPlayed>().Single(i => i._index == 0);
        Assert.Equal(2, UserDataManager.instance.gameData["redHerring"].user.playCount);
        Assert.NotEmpty(recent._gameNameLabel.text);
        // The brain score label must not be empty, and the Memory gauge's text must contain its
        // localisation key.
        Assert.NotEqual(string.Empty, TestHost.Find<BrainScoreGauge>()._brainScoreLabel.text);
        var gauge = TestHost.Find<BrainScoreGauge>()._domainGauges.Single(g => g._category == DomainCategory.Memory);
        Assert.Contains("Gauge_Memory", gauge._text.text);
    }
}
