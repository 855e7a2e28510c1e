using System.Reflection;
using UnityEngine;
using Xunit;

public class CubeCountTests
{
    [Fact]
    public void ConfigGivesASmallFieldAtTheLowestLevelAndALargeOneAtTheTop()
    {
        var game = WithConfig();

        var low = DifficultyAt(game, 0);
        Assert.Equal(2, low.field.width);
        var high = DifficultyAt(game, game._config.maxLevel);
        Assert.Equal(4, high.field.width);
        Assert.Equal(20, high.field.maxHoles);
    }

    // The game as its scene creates it (fields filled, not yet awake), with its config loaded.
    static CubeCount WithConfig()
    {
        TestHost.Reset();
        var go = new GameObject("cubeCount");
        go.SetActive(false);
        var game = go.AddComponent<CubeCount>();
        Wiring.Fill(go);
        Call(game, "LoadConfig");
        return game;
    }

    static CubeCount.Config.Difficulty DifficultyAt(CubeCount game, int level)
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
