using System.Reflection;
using UnityEngine;
using Xunit;

public class SuperConnectorTests
{
    [Fact]
    public void ConfigGivesASmallBoardLowAndALargeOneWithMoreWordsHigh()
    {
        var game = WithConfig();
        Assert.Equal(20, game._config.maxLevel);

        var low = DifficultyAt(game, 0);
        Assert.Equal((6, 6, 4, 2), (low.width, low.height, low.words, low.answers));
        var high = DifficultyAt(game, 20);
        Assert.Equal((9, 9, 10, 5), (high.width, high.height, high.words, high.answers));
    }

    // The game as its scene creates it (fields filled, not yet awake), with its own LoadConfig run.
    static SuperConnector WithConfig()
    {
        TestHost.Reset();
        var go = new GameObject("SuperConnector");
        go.SetActive(false);
        var game = go.AddComponent<SuperConnector>();
        Wiring.Fill(go);
        Call(game, "LoadConfig");
        return game;
    }

    static SuperConnector.Config.Difficulty DifficultyAt(SuperConnector game, int level)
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
