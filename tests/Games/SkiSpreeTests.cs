using UnityEngine;
using Xunit;
using Difficulty = SkiSpree.Config.Difficulty;

public class SkiSpreeTests
{
    [Fact]
    public void ConfigGivesShortWideRunsLowAndLongTightOnesHigh()
    {
        var game = TestHost.LoadedGame<SkiSpree>();
        Assert.Equal(20, game._config.maxLevel);

        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        Assert.Equal((2, 4, 800f), (low.numAnswers, low.sequenceLength, low.distanceBetweenGates));
        var high = TestHost.DifficultyAt<Difficulty>(game, 20);
        Assert.Equal((6, 12, 400f), (high.numAnswers, high.sequenceLength, high.distanceBetweenGates));
    }
}
