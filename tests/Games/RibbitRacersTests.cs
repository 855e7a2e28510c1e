/*
 * Checks RibbitRacers in two ways. First, the difficulty values its config gives at level 0 and at
 * a request for level 99, which is clamped. Second, the labels on its buttons once setupTest
 * reaches the colour-to-word mode.
 */
using UnityEngine;
using Xunit;
using Difficulty = RibbitRacers.Config.Difficulty;

public class RibbitRacersTests
{
    [Fact]
    public void ConfigGivesSteadyModeAtLevelZeroAndFastSwitchingRaceAtTheTop()
    {
        var game = TestHost.LoadedGame<RibbitRacers>();

        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        Assert.Equal(0f, low.modeChangeRate);
        Assert.Equal(30, low.scoring[0].score);
        Assert.Equal(2, game._config.modeHelperText.Length);

        var high = TestHost.DifficultyAt<Difficulty>(game, 99);
        // Asking for level 99 leaves the current level at 20, so the values checked below are
        // those of the top row.
        Assert.Equal(20, game._currentLevel);
        Assert.Equal(0.5f, high.modeChangeRate);
        Assert.Equal(50, high.scoring[0].score);
        Assert.Equal(1f, high.averageResponseTimeFast);
    }

    [Fact]
    public void InTheModeOfWhiteButtonsEachButtonShowsItsColoursName()
    {
        TestHost.Reset();
        UserDataManager.instance.gameData["ribbitRacers"].user.difficultyLevel = 20;
        TestHost.StartGame("ribbitRacers", 4f);
        var game = TestHost.Find<RibbitRacers>();
        // The mode can only change between setupTest calls because level 20 has a modeChangeRate
        // above zero (0.5, as the first test shows).
        while (TestHost.Get<RibbitRacers.GameMode>(game, "_currentMode") != RibbitRacers.GameMode.MatchColorToWord)
            TestHost.Call(game, "setupTest");
        for (int i = 0; i < game._buttons.Length; i++)
        {
            // Each button's label must match the colour name at the same index and be fully
            // opaque.
            var label = game._buttons[i].GetComponentInChildren<UILabel>();
            Assert.Equal(game._colorNames[i], label.text);
            Assert.Equal(1f, label.alpha);
        }
    }
}
