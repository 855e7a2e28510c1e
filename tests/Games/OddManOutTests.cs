using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

public class OddManOutTests
{
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

    // The game as its scene holds it, not yet awake; its own LoadConfig has read the config.
    static OddManOut Game()
    {
        TestHost.Reset();
        var go = new GameObject("OddManOut");
        go.SetActive(false);
        var game = go.AddComponent<OddManOut>();
        Wiring.Fill(go);
        Call(game, "LoadConfig");
        return game;
    }

    static object Call(object o, string method, params object[] args) => o.GetType().GetMethod(method, Any).Invoke(o, args);

    static OddManOut.Config.Difficulty At(OddManOut game, int level)
    {
        game._currentLevel = level;
        Call(game, "calculateCurrentDifficulty");
        return game._currentDifficulty;
    }

    [Fact]
    public void ConfigGoesFromTwoRowsWithThreeDifferencesToThreeRowsWithOne()
    {
        var game = Game();
        Assert.Equal(2f, game._config.reserveTime);
        var low = At(game, 0);
        Assert.Equal((3, 2, 60, 10), (low.differentCharacteristics, low.rows, low.levelTime, low.scoring.correctAnswer));
        var high = At(game, 20);
        Assert.Equal((1, 3, 90, 30), (high.differentCharacteristics, high.rows, high.levelTime, high.scoring.correctAnswer));
    }
}
