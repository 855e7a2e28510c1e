using System.Reflection;
using UnityEngine;
using Xunit;

public class SkiSpreeTests
{
    [Fact]
    public void ConfigGivesShortWideRunsLowAndLongTightOnesHigh()
    {
        var game = WithConfig();
        Assert.Equal(20, game._config.maxLevel);

        var low = DifficultyAt(game, 0);
        Assert.Equal((2, 4, 800f), (low.numAnswers, low.sequenceLength, low.distanceBetweenGates));
        var high = DifficultyAt(game, 20);
        Assert.Equal((6, 12, 400f), (high.numAnswers, high.sequenceLength, high.distanceBetweenGates));
    }

    // The game as its scene creates it (fields filled, not yet awake), with its own LoadConfig run.
    static SkiSpree WithConfig()
    {
        TestHost.Reset();
        var go = new GameObject("SkiSpree");
        go.SetActive(false);
        var game = go.AddComponent<SkiSpree>();
        Wiring.Fill(go);
        Call(game, "LoadConfig");
        return game;
    }

    static SkiSpree.Config.Difficulty DifficultyAt(SkiSpree game, int level)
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
