using UnityEngine;
using Xunit;
using Difficulty = RedHerring.Config.Difficulty;

public class RedHerringTests
{
    [Fact]
    public void ConfigGivesFourCirclesAtLevelZeroAndTwelveAtTheTop()
    {
        var game = TestHost.LoadedGame<RedHerring>();

        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        Assert.Equal(4, low.numCircles);
        Assert.Equal(2, low.numAnswers);

        var high = TestHost.DifficultyAt<Difficulty>(game, 99);
        Assert.Equal(20, game._currentLevel);
        Assert.Equal(12, high.numCircles);
        Assert.Equal(4, high.numAnswers);
        Assert.Equal(1f, high.displayTime);
    }
}
