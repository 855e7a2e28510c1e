/*
 * Checks menu navigation and the games grid's spacing for a newly signed-up user. Each test first
 * runs TestHost.Reset, SignUp and OpenMenu, so it starts with a fresh engine, empty PlayerPrefs
 * and an account that needs no sign-in or questionnaire.
 */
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
        // This is the panel showing once the menu has opened, and the back button must later
        // return to it.
        Panel training = manager.CurrentPanel;

        // SendMessage delivers OnClick to the "games" button as a tap would, and two seconds of
        // running let the transition finish.
        GameObject.Find("PanelManager/games").SendMessage("OnClick");
        TestHost.Run(2f);
        Assert.Equal(TestHost.FindAny<GamesPanel>().GetComponent<Panel>(), manager.CurrentPanel);
        Assert.False(training.gameObject.activeSelf);

        // This back button is new and placed outside the menu, so the panel it returns to has to
        // come from the PanelManager.
        var back = new GameObject("back").AddComponent<PanelButton>();
        back.goToPrevious = true;
        back.SendMessage("OnClick");
        TestHost.Run(2f);
        Assert.Equal(training, manager.CurrentPanel);
        Assert.True(training.gameObject.activeSelf);
    }

    [Fact]
    public void TheGamesListSpacesItsTilesByTheirWidthAndThePaddingOnBothSides()
    {
        TestHost.Reset();
        TestHost.SignUp();
        TestHost.OpenMenu();
        var games = TestHost.OpenPanel<GamesPanel>();
        TestHost.Run(1f);

        var grid = games._unlockedGamesGrid;
        var tiles = grid.GetChildList();
        // Padding must be positive, or the spacing check below would also pass with no padding at
        // all.
        Assert.True(grid._cellPadding > 0f);
        // Neighbouring tiles sit one cell width plus padding on both sides apart, checked to 3
        // decimal places; a width of 100 with padding 10 gives 120.
        Assert.Equal(grid.cellWidth + 2f * grid._cellPadding, tiles[1].localPosition.x - tiles[0].localPosition.x, 3);
    }
}
