/*
 * Reads cosmicCount's difficulty at level 0 and at its top level of 50. It checks the board size,
 * the operand range, the largest value and the level time.
 */
using UnityEngine;
using Xunit;
using Difficulty = CosmicCount.Config.Difficulty;

// cosmicCount: its config through its own LoadConfig and difficulty.
public class CosmicCountTests
{
    [Fact]
    public void ConfigFileGivesATwoByTwoBoardAtLevelZeroAndFourByFiveAtTheTop()
    {
        var game = TestHost.LoadedGame<CosmicCount>();
        Assert.Equal(50, game._config.maxLevel);
        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        // Operands run from 1 to 4 on a 2 by 2 board at level zero, with values capped at 20.
        Assert.Equal((2, 2, 1, 4, 20), (low.width, low.height, low.operandValue.min, low.operandValue.max, low.maximumValue));
        var high = TestHost.DifficultyAt<Difficulty>(game, 50);
        Assert.Equal((4, 5, 2, 10, 99), (high.width, high.height, high.operandValue.min, high.operandValue.max, high.maximumValue));
        Assert.Equal(60f, high.levelTime);
    }
}
