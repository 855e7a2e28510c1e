using System.Reflection;
using UnityEngine;
using Xunit;

public class ShapesAndShadesTests
{
    [Fact]
    public void ConfigGivesShortSlowSequencesLowAndLongFastOnesHigh()
    {
        var game = WithConfig();
        Assert.Equal(20, game._config.maxLevel);

        var low = DifficultyAt(game, 0);
        Assert.Equal((2, 3f, 0f), (low.sequence, low.displayTime, low.matchColorFrequency));
        var high = DifficultyAt(game, 20);
        Assert.Equal((8, 1f, 1f), (high.sequence, high.displayTime, high.matchColorFrequency));
    }

    // The game as its scene creates it (fields filled, not yet awake), with its own LoadConfig run.
    static ShapesAndShades WithConfig()
    {
        TestHost.Reset();
        var go = new GameObject("ShapesAndShades");
        go.SetActive(false);
        var game = go.AddComponent<ShapesAndShades>();
        Wiring.Fill(go);
        Call(game, "LoadConfig");
        return game;
    }

    static ShapesAndShades.Config.Difficulty DifficultyAt(ShapesAndShades game, int level)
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
