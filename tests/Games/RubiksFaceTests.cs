using System.Reflection;
using UnityEngine;
using Xunit;

public class RubiksFaceTests
{
    // The game as its scene holds it (serialized fields filled, not yet awake), its config loaded.
    static RubiksFace LoadedGame()
    {
        TestHost.Reset();
        var go = new GameObject("RubiksFace");
        go.SetActive(false);
        var game = go.AddComponent<RubiksFace>();
        Wiring.Fill(go);
        Call(game, "LoadConfig");
        return game;
    }

    static object Call(object o, string method) =>
        o.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(o, null);

    [Fact]
    public void ConfigGivesTwoColoursOneSwapAtLevelZeroAndFourColoursFourSwapsAtTheTop()
    {
        var game = LoadedGame();

        game._currentLevel = 0;
        Call(game, "calculateCurrentDifficulty");
        Assert.Equal(2, game._currentDifficulty.ColorCount);
        Assert.Equal(1, game._currentDifficulty.Swaps);

        game._currentLevel = 99;
        Call(game, "calculateCurrentDifficulty");
        Assert.Equal(20, game._currentLevel);
        Assert.Equal(4, game._currentDifficulty.ColorCount);
        Assert.Equal(4, game._currentDifficulty.Swaps);
        Assert.Equal(300, game._currentDifficulty.correctScore);
    }
}
