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
}
