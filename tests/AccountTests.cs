using UnityEngine;
using Xunit;

public class AccountTests
{
    [Fact]
    public void TogglesAreKeptAcrossARestart()
    {
        TestHost.Reset();
        TestHost.SignUp();
        TestHost.OpenMenu();
        var panel = TestHost.OpenPanel<AccountPanel>();
        // The toggle's value follows allowSounds: true for a new account, false after one click.
        Assert.True(panel._muteToggle.value);
        panel._muteToggle.SendMessage("OnClick");
        panel._colorBlindToggle.SendMessage("OnClick");
        Assert.False(UserDataManager.instance.allowSounds);

        // Restart reloads from storage, so these checks prove the toggles were saved, not just
        // held in memory.
        TestHost.Restart();
        TestHost.OpenMenu();
        panel = TestHost.OpenPanel<AccountPanel>();
        Assert.False(panel._muteToggle.value);
        Assert.True(panel._colorBlindToggle.value);
        Assert.False(UserDataManager.instance.allowSounds);
        Assert.True(UserDataManager.instance.isColorBlind);
    }

    [Fact]
    public void AnotherLanguageChangesTheLabelsAndIsKept()
    {
        TestHost.Reset();
        string session = TestHost.SignUp();
        // a played game: the next start keeps the last sync (a user with no game data syncs at every start)
        TestHost.Post("games-post.php?jsonp=finish&sessionId=" + session, "gameName=redHerring&score=100&level=1&recommended=0&training_completed=0&xp=0");
        TestHost.OpenMenu();
        var panel = TestHost.OpenPanel<AccountPanel>();
        var label = panel._languageSelectorButton.GetComponentInChildren<UILabel>();
        Assert.Equal("Language", label.text);

        panel._languageSelectorButton.SendMessage("OnDoubleClick");
        // Gives the language selector time to open before its grid is searched.
        TestHost.Run(0.5f);
        var french = TestHost.FindAny<LanguageSelector>()._langaugeGrid.transform.Find("French");
        french.SendMessage("OnClick");
        Assert.Equal("French", Localization.language);
        Assert.Equal("Langue", label.text);

        TestHost.Restart();
        TestHost.OpenMenu();
        Assert.Equal("French", Localization.language);
        // Within the hour no strings are fetched: the server's table comes from the stored copy.
        label = TestHost.OpenPanel<AccountPanel>()._languageSelectorButton.GetComponentInChildren<UILabel>();
        Assert.Equal("Langue", label.text);
    }

    [Fact]
    public void SignOutFromTheAccountPanelEndsTheSession()
    {
        TestHost.Reset();
        TestHost.SignUp();
        TestHost.OpenMenu();
        var panel = TestHost.OpenPanel<AccountPanel>();
        panel.OnLogout();
        TestHost.FindAny<PopupDialog>()._yesButton.SendMessage("OnClick");
        // Two seconds of frames for the confirmed logout to reach the login scene.
        TestHost.Run(2f);

        Assert.Equal("loginScreen", Application.loadedLevelName);
        Assert.False(PlayerPrefs.HasKey("sessionId"));
        Assert.True(UserDataManager.instance.needsSignIn);
    }
}
