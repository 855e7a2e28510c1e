/*
 * Checks that Mysterium runs from level 0 with one shape, 1-back and a 2-second stimulus up to
 * level 20 with three shapes, 3-back and 1.5 seconds.
 */
using UnityEngine;
using Xunit;
using Difficulty = Mysterium.Config.Difficulty;

public class MysteriumTests
{
    [Fact]
    public void ConfigGoesFromOneShapeOneBackToThreeShapesThreeBack()
    {
        var game = TestHost.LoadedGame<Mysterium>();
        Assert.Equal(20, game._config.maxLevel);
        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        Assert.Equal((1, 1, 2f), (low.nBackValue, low.numShapes, low.stimulusUpTime));
        var high = TestHost.DifficultyAt<Difficulty>(game, 20);
        Assert.Equal((3, 3, 1.5f), (high.nBackValue, high.numShapes, high.stimulusUpTime));
    }
}
