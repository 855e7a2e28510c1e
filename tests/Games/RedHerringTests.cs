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

    // Using up the round's attempts ends the round, level drop or not: all targets but one found
    // and one wrong dot (one wrong tap, fewer than the level drop asks) count one miss, and a
    // further tap counts nothing.
    [Fact]
    public void AWrongTapOnTheLastAttemptEndsTheRound()
    {
        TestHost.Reset();
        TestHost.StartGame("redHerring", 12f);
        var game = TestHost.Find<RedHerring>();
        Assert.True(game._currentDifficulty.score.levelDown > 1);
        var targets = TestHost.Get<List<RedHerringShape>>(game, "_correctAnswers");
        var wrong = TestHost.Get<List<RedHerringShape>>(game, "_activeShapes").Find(s => !targets.Contains(s));

        while (targets.Count > 1) game.onShapeClicked(targets[0].gameObject);
        game.onShapeClicked(wrong.gameObject);
        TestHost.Run(0.5f);
        game.onShapeClicked(wrong.gameObject);
        Assert.Equal(1, TestHost.Get<int>(TestHost.Get<object>(game, "_stats"), "incorrect"));
    }
}
