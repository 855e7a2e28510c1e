using System.Reflection;
using UnityEngine;
using Xunit;

public class RedHerringTests
{
    // The game as its scene holds it (serialized fields filled, not yet awake), its config loaded.
    static RedHerring LoadedGame()
    {
        TestHost.Reset();
        var go = new GameObject("RedHerring");
        go.SetActive(false);
        var game = go.AddComponent<RedHerring>();
        Wiring.Fill(go);
        Call(game, "LoadConfig");
        return game;
    }

    static object Call(object o, string method) =>
        o.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(o, null);

    [Fact]
    public void ConfigGivesFourCirclesAtLevelZeroAndTwelveAtTheTop()
    {
        var game = LoadedGame();

        game._currentLevel = 0;
        Call(game, "calculateCurrentDifficulty");
        Assert.Equal(4, game._currentDifficulty.numCircles);
        Assert.Equal(2, game._currentDifficulty.numAnswers);

        game._currentLevel = 99;
        Call(game, "calculateCurrentDifficulty");
        Assert.Equal(20, game._currentLevel);
        Assert.Equal(12, game._currentDifficulty.numCircles);
        Assert.Equal(4, game._currentDifficulty.numAnswers);
        Assert.Equal(1f, game._currentDifficulty.displayTime);
    }
}
