using System.Reflection;
using UnityEngine;
using Xunit;

public class GarberoFairTests
{
    [Fact]
    public void ConfigGivesASlowWheelAtTheLowestLevelAndAFastOneAtTheTop()
    {
        var game = WithConfig();

        var low = DifficultyAt(game, 0);
        Assert.Equal(20f, low.wheelRotationSpeed);
        Assert.Equal(3f, low.kidWaitTimeMin);
        var high = DifficultyAt(game, game._config.maxLevel);
        Assert.Equal(8f, high.wheelRotationSpeed);
        Assert.Equal(1.5f, high.kidWaitTimeMin);
    }

    // The game as its scene creates it (fields filled, not yet awake), with its config loaded.
    static GarberoFair WithConfig()
    {
        TestHost.Reset();
        var go = new GameObject("garberoFair");
        go.SetActive(false);
        var game = go.AddComponent<GarberoFair>();
        Wiring.Fill(go);
        Call(game, "LoadConfig");
        return game;
    }

    static GarberoFair.Config.Difficulty DifficultyAt(GarberoFair game, int level)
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
