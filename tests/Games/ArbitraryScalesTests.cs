/*
 * Reads arbitraryScales' difficulty at level 0 and at its top level of 50, then checks the counts
 * of weights, answer weights, mass difference, weights per basket and rounds.
 */
using UnityEngine;
using Xunit;
using Difficulty = ArbitraryScales.Config.Difficulty;

// arbitraryScales: its config through its own LoadConfig and difficulty.
public class ArbitraryScalesTests
{
    [Fact]
    public void ConfigFileGivesThreeLightWeightsAtLevelZeroAndSixAtTheTop()
    {
        var game = TestHost.LoadedGame<ArbitraryScales>();
        Assert.Equal(50, game._config.maxLevel);
        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        // The tuple order is total weights, answer weights, mass difference and most weights per
        // basket.
        Assert.Equal((3, 2, 1, 2), (low.totalWeights, low.answerWeights, low.massDifference, low.weightsPerBasketMax));
        var high = TestHost.DifficultyAt<Difficulty>(game, 50);
        Assert.Equal((6, 4, 3, 3), (high.totalWeights, high.answerWeights, high.massDifference, high.weightsPerBasketMax));
        Assert.Equal(10, high.numRounds);
    }
}
