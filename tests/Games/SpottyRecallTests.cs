/*
 * Checks SpottyRecall's dot count, dot pattern and number-order mode at ranks 0 and 20. It then
 * feeds OnLevelCountChange one answer at a time from level 5 to show how many answers move the
 * level each way.
 */
using UnityEngine;
using Xunit;
using Difficulty = SpottyRecall.Config.Difficulty;

public class SpottyRecallTests
{
    [Fact]
    public void ConfigGivesFewDotsInOneModeLowAndManyScatteredInEveryModeHigh()
    {
        var game = TestHost.LoadedGame<SpottyRecall>();
        Assert.Equal(20, game._config.maxRank);

        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        Assert.Equal((3, 0, 0f), (low.difficultyRamp.numberOfDots, low.difficultyRamp.patternOfDots, low.gameModes.orderOfNumbers));
        var high = TestHost.DifficultyAt<Difficulty>(game, 20);
        Assert.Equal((6, 2, 1f), (high.difficultyRamp.numberOfDots, high.difficultyRamp.patternOfDots, high.gameModes.orderOfNumbers));
    }

    // The rank counts answers: at level 5, two right answers (rankChangeCount.correct) raise it one rank,
    // one wrong answer (rankChangeCount.incorrect) drops it one.
    [Fact]
    public void TwoRightAnswersRaiseTheRankAndOneWrongDropsIt()
    {
        var game = TestHost.LoadedGame<SpottyRecall>();
        TestHost.DifficultyAt<Difficulty>(game, 5);

        // The first right answer leaves the level at 5, and only the second raises it.
        TestHost.Call(game, "OnLevelCountChange", 1);
        Assert.Equal(5, game._currentLevel);
        TestHost.Call(game, "OnLevelCountChange", 1);
        Assert.Equal(6, game._currentLevel);
        // A single wrong answer is enough to drop the level back from 6 to 5.
        TestHost.Call(game, "OnLevelCountChange", -1);
        Assert.Equal(5, game._currentLevel);
    }
}
