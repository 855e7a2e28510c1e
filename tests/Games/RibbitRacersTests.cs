using System.Reflection;
using UnityEngine;
using Xunit;

public class RibbitRacersTests
{
    // The game as its scene holds it (serialized fields filled, not yet awake), its config loaded.
    static RibbitRacers LoadedGame()
    {
        TestHost.Reset();
        var go = new GameObject("RibbitRacers");
        go.SetActive(false);
        var game = go.AddComponent<RibbitRacers>();
        Wiring.Fill(go);
        Call(game, "LoadConfig");
        return game;
    }

    static object Call(object o, string method) =>
        o.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(o, null);

    [Fact]
    public void ConfigGivesSteadyModeAtLevelZeroAndFastSwitchingRaceAtTheTop()
    {
        var game = LoadedGame();

        game._currentLevel = 0;
        Call(game, "calculateCurrentDifficulty");
        Assert.Equal(0f, game._currentDifficulty.modeChangeRate);
        Assert.Equal(30, game._currentDifficulty.scoring[0].score);
        Assert.Equal(2, game._config.modeHelperText.Length);

        game._currentLevel = 99;
        Call(game, "calculateCurrentDifficulty");
        Assert.Equal(20, game._currentLevel);
        Assert.Equal(0.5f, game._currentDifficulty.modeChangeRate);
        Assert.Equal(50, game._currentDifficulty.scoring[0].score);
        Assert.Equal(1f, game._currentDifficulty.averageResponseTimeFast);
    }
}
