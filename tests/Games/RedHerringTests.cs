using System.Collections.Generic;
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

    [Fact]
    public void TheTopLevelShowsAsManyCirclesAsItsConfigAsks()
    {
        TestHost.Reset();
        TestHost.StartGame("redHerring", 4f);
        var game = TestHost.Find<RedHerring>();
        game._currentLevel = 20;   // the start lowered it by the top level's restart offset
        TestHost.Call(game, "calculateCurrentDifficulty");
        TestHost.Call(game, "setupTest");
        Assert.Equal(12, game._currentDifficulty.numCircles);
        Assert.Equal(12, game._answerGrid.GetComponentsInChildren<RedHerringGroup>().Length);
        Assert.Equal(12, TestHost.Get<List<RedHerringShape>>(game, "_activeShapes").Count);
    }
}
