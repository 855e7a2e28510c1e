using System.Reflection;
using UnityEngine;
using Xunit;

public class SpottyRecallTests
{
    [Fact]
    public void ConfigGivesFewDotsInOneModeLowAndManyScatteredInEveryModeHigh()
    {
        var game = WithConfig();
        Assert.Equal(20, game._config.maxRank);

        var low = DifficultyAt(game, 0);
        Assert.Equal((3, 0, 0f), (low.difficultyRamp.numberOfDots, low.difficultyRamp.patternOfDots, low.gameModes.orderOfNumbers));
        var high = DifficultyAt(game, 20);
        Assert.Equal((6, 2, 1f), (high.difficultyRamp.numberOfDots, high.difficultyRamp.patternOfDots, high.gameModes.orderOfNumbers));
    }

    // The game as its scene creates it (fields filled, not yet awake), with its own LoadConfig run.
    static SpottyRecall WithConfig()
    {
        TestHost.Reset();
        var go = new GameObject("SpottyRecall");
        go.SetActive(false);
        var game = go.AddComponent<SpottyRecall>();
        Wiring.Fill(go);
        Call(game, "LoadConfig");
        return game;
    }

    static SpottyRecall.Config.Difficulty DifficultyAt(SpottyRecall game, int level)
    {
        game._currentLevel = level;
        Call(game, "calculateCurrentDifficulty");
        return game._currentDifficulty;
    }

    static object Call(object o, string method, params object[] args)
    {
        return o.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(o, args);
    }
}
