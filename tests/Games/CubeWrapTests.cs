using System.Reflection;
using UnityEngine;
using Xunit;

public class CubeWrapTests
{
    [Fact]
    public void ConfigGivesSlowCubesAndSomeSlackAtTheLowestLevelAndFastOnesAtTheTop()
    {
        var game = WithConfig();

        var low = DifficultyAt(game, 0);
        Assert.Equal(2, low.incorrectsAllowed);
        Assert.Equal(20f, low.cubeVelocities.cube1.yVelocity);
        var high = DifficultyAt(game, game._config.maxLevel);
        Assert.Equal(0, high.incorrectsAllowed);
        Assert.Equal(80f, high.cubeVelocities.cube1.yVelocity);
    }

    // The game as its scene creates it (fields filled, not yet awake), with its config loaded.
    static CubeWrap WithConfig()
    {
        TestHost.Reset();
        var go = new GameObject("cubeWrap");
        go.SetActive(false);
        var game = go.AddComponent<CubeWrap>();
        Wiring.Fill(go);
        Call(game, "LoadConfig");
        return game;
    }

    static CubeWrap.Config.Difficulty DifficultyAt(CubeWrap game, int level)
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
