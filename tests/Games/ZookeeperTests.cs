using System.Reflection;
using UnityEngine;
using Xunit;

public class ZookeeperTests
{
    [Fact]
    public void ConfigGivesFewAnimalsOneWayLowAndManyBothWaysHigh()
    {
        var game = WithConfig();
        Assert.Equal(20, game._config.maxLevel);

        var low = DifficultyAt(game, 0);
        Assert.Equal((3, 1, 1, 3), (low.numberOfTypes, low.promptType, low.movementType, low.buttonAmount));
        var high = DifficultyAt(game, 20);
        Assert.Equal((8, 2, 5, 5), (high.numberOfTypes, high.promptType, high.movementType, high.buttonAmount));
    }

    // The game as its scene creates it (fields filled, not yet awake), with its own LoadConfig run.
    static Zookeeper WithConfig()
    {
        TestHost.Reset();
        var go = new GameObject("Zookeeper");
        go.SetActive(false);
        var game = go.AddComponent<Zookeeper>();
        Wiring.Fill(go);
        Call(game, "LoadConfig");
        return game;
    }

    static Zookeeper.Config.Difficulty DifficultyAt(Zookeeper game, int level)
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
