/*
 * Checks OddManOut's 2-second reserve and its level-0 and level-20 rows, differences, time and
 * score per correct answer.
 */
using UnityEngine;
using Xunit;
using Difficulty = OddManOut.Config.Difficulty;

public class OddManOutTests
{
    [Fact]
    public void ConfigGoesFromTwoRowsWithThreeDifferencesToThreeRowsWithOne()
    {
        var game = TestHost.LoadedGame<OddManOut>();
        Assert.Equal(2f, game._config.reserveTime);
        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        Assert.Equal((3, 2, 60, 10), (low.differentCharacteristics, low.rows, low.levelTime, low.scoring.correctAnswer));
        var high = TestHost.DifficultyAt<Difficulty>(game, 20);
        Assert.Equal((1, 3, 90, 30), (high.differentCharacteristics, high.rows, high.levelTime, high.scoring.correctAnswer));
    }
}
