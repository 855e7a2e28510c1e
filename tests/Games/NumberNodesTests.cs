/*
 * Checks that NumberNodes runs from a 4x4 grid with 3-step paths and values up to 10 at level 0,
 * to a 6x6 grid with 5-step paths up to 20 at level 20.
 */
using UnityEngine;
using Xunit;
using Difficulty = NumberNodes.Config.Difficulty;

public class NumberNodesTests
{
    [Fact]
    public void ConfigGoesFromAFourGridWithShortPathsToASixGridWithLongOnes()
    {
        var game = TestHost.LoadedGame<NumberNodes>();
        Assert.Equal("Prompt_NumberNodes_Remember", game._config.rememberPrompt);
        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        Assert.Equal((4, 4, 3, 10), (low.gridSize.width, low.gridSize.height, low.pathLength, low.value.max));
        var high = TestHost.DifficultyAt<Difficulty>(game, 20);
        Assert.Equal((6, 6, 5, 20), (high.gridSize.width, high.gridSize.height, high.pathLength, high.value.max));
    }
}
