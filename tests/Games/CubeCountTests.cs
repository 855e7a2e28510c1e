using System;
using System.Reflection;
using UnityEngine;
using Xunit;
using Difficulty = CubeCount.Config.Difficulty;

public class CubeCountTests
{
    [Fact]
    public void ConfigGivesASmallFieldAtTheLowestLevelAndALargeOneAtTheTop()
    {
        var game = TestHost.LoadedGame<CubeCount>();

        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        Assert.Equal(2, low.field.width);
        var high = TestHost.DifficultyAt<Difficulty>(game, game._config.maxLevel);
        Assert.Equal(4, high.field.width);
        Assert.Equal(20, high.field.maxHoles);
    }

    [Fact]
    public void MissesAtTheLevelDownCountLowerTheLevelFirstAndTheLevelStaysWithinItsRange()
    {
        var game = TestHost.LoadedGame<CubeCount>();
        var d = TestHost.DifficultyAt<Difficulty>(game, 10);
        var stats = Activator.CreateInstance(typeof(CubeCount).GetField("_stats", BindingFlags.Instance | BindingFlags.NonPublic).FieldType, true);
        TestHost.Set(game, "_stats", stats);

        // both counts reached: the level goes down, and both counts start again
        TestHost.Set(stats, "currentIncorrect", d.score.levelDown);
        TestHost.Set(stats, "currentCorrect", d.score.levelUp);
        TestHost.Call(game, "evaluateScore");
        Assert.Equal(10 + game._config.levelDecrease, game._currentLevel);
        Assert.Equal(0, TestHost.Get<int>(stats, "currentCorrect"));

        game._currentLevel = game._config.maxLevel;
        TestHost.Set(stats, "currentCorrect", d.score.levelUp);
        TestHost.Call(game, "evaluateScore");
        Assert.Equal(game._config.maxLevel, game._currentLevel);
        game._currentLevel = 0;
        TestHost.Set(stats, "currentIncorrect", d.score.levelDown);
        TestHost.Call(game, "evaluateScore");
        Assert.Equal(0, game._currentLevel);
    }
}
