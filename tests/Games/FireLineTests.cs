/*
 * Reads fireLine's answer count, falling speed and answer range at both ends of its level range.
 * It also checks that the static Evaluate follows operator precedence and divides without
 * truncating.
 */
using UnityEngine;
using Xunit;
using Difficulty = FireLine.Config.Difficulty;

public class FireLineTests
{
    [Fact]
    public void ConfigGivesOneSlowAnswerAtTheLowestLevelAndThreeFastOnesAtTheTop()
    {
        var game = TestHost.LoadedGame<FireLine>();

        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        Assert.Equal(1, low.numberOfAnswers);
        // fallingSpeed is 60 at level zero and 20 at the top.
        Assert.Equal(60, low.fallingSpeed);
        var high = TestHost.DifficultyAt<Difficulty>(game, game._config.maxLevel);
        Assert.Equal(3, high.numberOfAnswers);
        Assert.Equal(20, high.fallingSpeed);
        Assert.Equal(-50, high.answerRange.low);
    }

    [Fact]
    public void EquationsEvaluateWithOperatorPrecedenceAndFractionalDivision()
    {
        // The multiplication binds first: 2 + 12 = 14.
        Assert.Equal(14, FireLine.Evaluate("2+3*4"));
        Assert.Equal(-3, FireLine.Evaluate("5-8"));
        // 7/2 gives 3.5 rather than the integer 3.
        Assert.Equal(3.5, FireLine.Evaluate("7/2"));
    }
}
