using UnityEngine;
using Xunit;

// The menu's panels: a panel button leads to its panel, and a back button returns to the one before.
public class PanelTests
{
    [Fact]
    public void APanelButtonLeadsToItsPanelAndABackButtonReturnsToThePreviousOne()
    {
        TestHost.Reset();
        TestHost.SignUp();
        TestHost.OpenMenu();
        var manager = TestHost.Find<PanelManager>();
        Panel training = manager.CurrentPanel;

        GameObject.Find("PanelManager/games").SendMessage("OnClick");
        TestHost.Run(2f);
        Assert.Equal(TestHost.FindAny<GamesPanel>().GetComponent<Panel>(), manager.CurrentPanel);
        Assert.False(training.gameObject.activeSelf);

        var back = new GameObject("back").AddComponent<PanelButton>();
        back.goToPrevious = true;
        back.SendMessage("OnClick");
        TestHost.Run(2f);
        Assert.Equal(training, manager.CurrentPanel);
        Assert.True(training.gameObject.activeSelf);
    }
}
