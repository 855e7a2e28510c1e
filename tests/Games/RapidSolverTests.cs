using System.Reflection;
using UnityEngine;
using Xunit;

public class RapidSolverTests
{
    // The game as its scene holds it (serialized fields filled, not yet awake), its config loaded.
    static RapidSolver LoadedGame()
    {
        TestHost.Reset();
        var go = new GameObject("RapidSolver");
        go.SetActive(false);
        var game = go.AddComponent<RapidSolver>();
        Wiring.Fill(go);
        Call(game, "LoadConfig");
        return game;
    }

    static object Call(object o, string method) =>
        o.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(o, null);

    [Fact]
    public void ConfigGivesSmallSumsAtRankZeroAndHardestEquationsAtTheTop()
    {
        var game = LoadedGame();

        game._currentLevel = 0;
        Call(game, "calculateCurrentDifficulty");
        Assert.Equal(0, game._currentDifficulty.diffLevel);
        Assert.Equal(10, game._currentDifficulty.maxValue);

        game._currentLevel = 99;
        Call(game, "calculateCurrentDifficulty");
        Assert.Equal(20, game._currentLevel);
        Assert.Equal(2, game._currentDifficulty.diffLevel);
        Assert.Equal(20, game._currentDifficulty.maxValue);
        Assert.Equal(5f, game._config.reserveTime);
    }

    // The round's reserve time comes from the config, so the game does not end the moment the
    // clock reaches zero.
    [Fact]
    public void StartingARoundTakesTheReserveTimeFromTheConfig()
    {
        TestHost.Reset();
        TestHost.Load("rapidSolver");
        TestHost.Run(0.5f);

        var game = TestHost.Find<RapidSolver>();
        var reserve = (float)typeof(RapidSolver).GetField("_reserveTime", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(game);
        Assert.Equal(5f, reserve);
    }
}
