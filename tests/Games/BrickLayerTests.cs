using UnityEngine;
using Xunit;
using Difficulty = BrickLayer.Config.Difficulty;

// brickLayer: its config through its own LoadConfig and difficulty.
public class BrickLayerTests
{
    [Fact]
    public void ConfigFileGivesOneStreamOfFewShapesAtLevelZeroAndFourAtTheTop()
    {
        var game = TestHost.LoadedGame<BrickLayer>();
        Assert.Equal(50, game._config.maxLevel);
        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        Assert.Equal((1, 2, 2, 10), (low.numStreams, low.stimulus.colors, low.stimulus.shapes, low.sequenceLength));
        var high = TestHost.DifficultyAt<Difficulty>(game, 50);
        Assert.Equal((4, 5, 5, 20), (high.numStreams, high.stimulus.colors, high.stimulus.shapes, high.sequenceLength));
        Assert.Equal(60f, high.levelTime);
    }
}
