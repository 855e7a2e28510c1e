using System.Reflection;
using UnityEngine;
using Xunit;

public class AccountTests
{
    static AccountPanel OpenAccount()
    {
        MainMenuTests.OpenMenu();
        var panel = MainMenuTests.FindAny<AccountPanel>();
        TestHost.Find<PanelManager>().TransitionToPanel(panel.GetComponent<Panel>());
        TestHost.Run(1f);
        return panel;
    }

    // The app started again: a fresh engine and UserDataManager over the same PlayerPrefs, signed in
    // by its stored session as LoginManager leaves it.
    static void Restart()
    {
        Engine.Reset();
        typeof(UserDataManager).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        UserDataManager.instance.serverURL = TestHost.ServerUrl;
    }

    [Fact]
    public void TogglesAreKeptAcrossARestart()
    {
        TestHost.Reset();
        MainMenuTests.SignUp();
        var panel = OpenAccount();
        Assert.True(panel._muteToggle.value);
        panel._muteToggle.SendMessage("OnClick");
        panel._colorBlindToggle.SendMessage("OnClick");
        Assert.False(UserDataManager.instance.allowSounds);

        Restart();
        panel = OpenAccount();
        Assert.False(panel._muteToggle.value);
        Assert.True(panel._colorBlindToggle.value);
        Assert.False(UserDataManager.instance.allowSounds);
        Assert.True(UserDataManager.instance.isColorBlind);
    }

    [Fact]
    public void AnotherLanguageChangesTheLabelsAndIsKept()
    {
        TestHost.Reset();
        MainMenuTests.SignUp();
        var panel = OpenAccount();
        var label = panel._languageSelectorButton.GetComponentInChildren<UILabel>();
        Assert.Equal("Language", label.text);

        panel._languageSelectorButton.SendMessage("OnDoubleClick");
        TestHost.Run(0.5f);
        var french = MainMenuTests.FindAny<LanguageSelector>()._langaugeGrid.transform.Find("French");
        french.SendMessage("OnClick");
        Assert.Equal("French", Localization.language);
        Assert.Equal("Langue", label.text);

        Restart();
        OpenAccount();
        Assert.Equal("French", Localization.language);
    }

    [Fact]
    public void SignOutFromTheAccountPanelEndsTheSession()
    {
        TestHost.Reset();
        MainMenuTests.SignUp();
        var panel = OpenAccount();
        panel.OnLogout();
        MainMenuTests.FindAny<PopupDialog>()._yesButton.SendMessage("OnClick");
        TestHost.Run(2f);

        Assert.Equal("loginScreen", Application.loadedLevelName);
        Assert.False(PlayerPrefs.HasKey("sessionId"));
        Assert.True(UserDataManager.instance.needsSignIn);
    }
}
