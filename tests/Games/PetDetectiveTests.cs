using System.Reflection;
using UnityEngine;
using Xunit;

public class PetDetectiveTests
{
    // The game as its scene holds it (serialized fields filled, not yet awake), its config loaded.
    static PetDetective LoadedGame()
    {
        TestHost.Reset();
        var go = new GameObject("PetDetective");
        go.SetActive(false);
        var game = go.AddComponent<PetDetective>();
        Wiring.Fill(go);
        Call(game, "LoadConfig");
        return game;
    }

    static object Call(object o, string method) =>
        o.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(o, null);

    [Fact]
    public void ConfigGivesSmallOneBackGridAtLevelZeroAndFullFourBackGridAtTheTop()
    {
        var game = LoadedGame();
        Assert.Equal(20, game._config.maxLevel);

        game._currentLevel = 0;
        Call(game, "calculateCurrentDifficulty");
        Assert.Equal(3, game._currentDifficulty.gridSize);
        Assert.Equal(1, game._currentDifficulty.nBackValue);

        game._currentLevel = 99;
        Call(game, "calculateCurrentDifficulty");
        Assert.Equal(20, game._currentLevel);
        Assert.Equal(15, game._currentDifficulty.gridSize);
        Assert.Equal(4, game._currentDifficulty.nBackValue);
        Assert.Equal(60f, game._currentDifficulty.levelTime);
    }
}
