using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using SimpleJSON;
using UnityEngine;
using Xunit;

public class MainMenuTests
{
    // A new account on the server stand-in, signed in as LoginManager leaves it (prefs + serverURL).
    internal static string SignUp()
    {
        string email = "menu" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.com";
        var root = Post("create-account.php", "email=" + email + "&password=secret1&mc_name=Ann&surname=Lee&birth_date_m=5&birth_date_d=4&birth_date_y=1985&deviceid=test");
        PlayerPrefs.SetString("sessionId", root["sessionId"].Value);
        PlayerPrefs.SetString("deviceToken", root["device_token"].Value);
        UserDataManager.instance.userName = root["username"].Value;
        UserDataManager.instance.firstName = root["name"].Value;
        UserDataManager.instance.needsSignIn = false;
        UserDataManager.instance.needsQuestionnaire = false;
        UserDataManager.instance.serverURL = TestHost.ServerUrl;
        return root["sessionId"].Value;
    }

    internal static JSONNode Post(string path, string body)
    {
        using var http = new HttpClient();
        var reply = http.PostAsync(TestHost.ServerUrl + path, new StringContent(body, System.Text.Encoding.UTF8, "application/x-www-form-urlencoded")).Result;
        return JSON.Parse(reply.Content.ReadAsStringAsync().Result);
    }

    internal static void OpenMenu()
    {
        TestHost.Load("mainMenu");
        TestHost.Run(4f);
    }

    // A script of the scene, also on an inactive panel.
    internal static T FindAny<T>() where T : Component =>
        Engine.RootObjects.Select(r => r.GetComponentInChildren<T>(true)).FirstOrDefault(c => c != null);

    static List<MenuGameButton> ShownTiles() =>
        TestHost.Find<GamesPanel>()._grid.GetComponentsInChildren<MenuGameButton>().ToList();

    [Fact]
    public void SyncFillsThePanelsFromTheServer()
    {
        TestHost.Reset();
        SignUp();
        OpenMenu();

        Assert.Equal(50, UserDataManager.instance.gameData.Keys.Count);
        Assert.Equal(new[] { "redHerring", "brickLayer", "oddManOut" }, UserDataManager.instance.todaysGames);
        var star = TestHost.Find<DailyTraining>().DailyTrainingStar;
        Assert.Equal(3, star.GetComponentsInChildren<DailyTrainingStarSegment>().Length);
        Assert.True(Localization.Exists("Login_IncorrectEmailOrPassword"));   // string table loaded
        TestHost.Find<PanelManager>().TransitionToPanel(FindAny<GamesPanel>().GetComponent<Panel>());
        TestHost.Run(1f);
        Assert.Equal(50, ShownTiles().Count);
    }

    [Fact]
    public void ServerDownShowsLogoutRetryAndRetrySyncsOnceItIsBack()
    {
        TestHost.Reset();
        SignUp();
        UserDataManager.instance.serverURL = "http://127.0.0.1:1/";   // nothing listens there
        OpenMenu();
        // The stand-in's WWW fails within the frame it is made, the same frame the dialog's own
        // one-frame-late deactivation runs, so the first dialog is hidden again; the second try shows it.
        TestHost.Find<MenuUserDataTracker>().startWelcomeUserDataRunner();
        TestHost.Run(2f);

        var dialog = TestHost.Find<PopupDialog>();
        Assert.NotNull(dialog);
        Assert.Equal("MainMenu_LogoutButton", dialog._yesButton.GetComponentInChildren<UILabel>().text);
        Assert.Equal("MainMenu_RetryButton", dialog._noButton.GetComponentInChildren<UILabel>().text);
        Assert.Equal(0, UserDataManager.instance.gameData.Keys.Count);

        UserDataManager.instance.serverURL = TestHost.ServerUrl;
        dialog._noButton.SendMessage("OnClick");
        TestHost.Run(4f);
        Assert.Equal(50, UserDataManager.instance.gameData.Keys.Count);
        Assert.Equal(3, UserDataManager.instance.todaysGames.Count);
    }

    [Fact]
    public void DomainFilterNarrowsTheGamesList()
    {
        TestHost.Reset();
        SignUp();
        OpenMenu();
        var games = FindAny<GamesPanel>();
        TestHost.Find<PanelManager>().TransitionToPanel(games.GetComponent<Panel>());
        TestHost.Run(1f);

        var memory = games.GetComponentsInChildren<GamesListFilter>().Single(f => f._category == DomainCategory.Memory).GetComponent<UIToggle>();
        memory.SendMessage("OnClick");
        games.onFilterByDomain(memory);
        TestHost.Run(1f);

        var shown = ShownTiles();
        Assert.InRange(shown.Count, 1, 49);
        Assert.All(shown, t => Assert.Equal(DomainCategory.Memory, UserDataManager.instance.gameData[t.levelToLoad].primaryDomain));
    }

    [Fact]
    public void ALockedGameOffersTheSubscriptionAndDoesNotLaunch()
    {
        TestHost.Reset();
        SignUp();
        OpenMenu();
        var launch = FindAny<GameLaunchPanel>();
        TestHost.Find<PanelManager>().TransitionToPanel(FindAny<GamesPanel>().GetComponent<Panel>());
        TestHost.Run(1f);
        var tile = ShownTiles().Single(t => t.levelToLoad == "crazyQuilt");
        Assert.True(tile.locked);

        tile.SendMessage("OnClick");
        TestHost.Run(1f);
        Assert.False(launch._playButton.gameObject.activeSelf);
        Assert.True(launch._subscribeButton.gameObject.activeSelf);
        launch.Launch();
        TestHost.Run(1f);
        Assert.Equal("mainMenu", Application.loadedLevelName);
    }

    [Fact]
    public void PerformanceShowsTheResultsPlayed()
    {
        TestHost.Reset();
        string session = SignUp();
        foreach (var (game, score) in new[] { ("redHerring", 1200), ("redHerring", 1500), ("brickLayer", 900) })
            Post("games-post.php?jsonp=finish&sessionId=" + session, "gameName=" + game + "&score=" + score + "&level=1&recommended=1&training_completed=0&xp=0");
        OpenMenu();
        TestHost.Find<PanelManager>().TransitionToPanel(FindAny<PerformancePanel>().GetComponent<Panel>());
        TestHost.Run(2f);

        var mostPlayed = UnityEngine.Object.FindObjectsOfType<PerformanceItemMostPlayed>().OrderBy(i => i._index).ToList();
        Assert.Equal("RedHerring", mostPlayed[0]._gameNameLabel.text);
        Assert.Equal("BrickLayer", mostPlayed[1]._gameNameLabel.text);
        var recent = UnityEngine.Object.FindObjectsOfType<PerformanceItemRecentlyPlayed>().Single(i => i._index == 0);
        Assert.Equal(2, UserDataManager.instance.gameData["redHerring"].user.playCount);
        Assert.NotEmpty(recent._gameNameLabel.text);
        Assert.NotEqual(string.Empty, TestHost.Find<BrainScoreGauge>()._brainScoreLabel.text);
        var gauge = TestHost.Find<BrainScoreGauge>()._domainGauges.Single(g => g._category == DomainCategory.Memory);
        Assert.Contains("Gauge_Memory", gauge._text.text);
    }
}
