/*
 * Reads calculatedRisk's difficulty at level 0 and at its top level of 50, then checks the game
 * mode, the operands, the answer count, the variance and the opponent's chance.
 */
using UnityEngine;
using Xunit;
using Difficulty = CalculatedRisk.Config.Difficulty;

// calculatedRisk: its config through its own LoadConfig and difficulty.
public class CalculatedRiskTests
{
    [Fact]
    public void ConfigFileGivesTheFirstModeAtLevelZeroAndTheThirdAtTheTop()
    {
        var game = TestHost.LoadedGame<CalculatedRisk>();
        Assert.Equal(50, game._config.maxLevel);
        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        // The game mode goes from 1 at level zero to 3 at the top, while answerVariance falls from
        // 20 to 5.
        Assert.Equal((1, 1, 1, 3, 20), (low.gameMode, low.number1, low.number2, low.numAnswers, low.answerVariance));
        var high = TestHost.DifficultyAt<Difficulty>(game, 50);
        Assert.Equal((3, 4, 4, 5, 5), (high.gameMode, high.number1, high.number2, high.numAnswers, high.answerVariance));
        Assert.Equal(0.8f, high.enemyCorrectChance, 3);
    }
}
