using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

public class PackingDayTests
{
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

    // The game as its scene holds it, not yet awake; its own LoadConfig has read the config.
    static PackingDay Game()
    {
        TestHost.Reset();
        var go = new GameObject("PackingDay");
        go.SetActive(false);
        var game = go.AddComponent<PackingDay>();
        Wiring.Fill(go);
        Call(game, "LoadConfig");
        return game;
    }

    static object Call(object o, string method, params object[] args) => o.GetType().GetMethod(method, Any).Invoke(o, args);

    static PackingDay.Config.Difficulty At(PackingDay game, int level)
    {
        game._currentLevel = level;
        Call(game, "calculateCurrentDifficulty");
        return game._currentDifficulty;
    }

    [Fact]
    public void ConfigGoesFromTwoBoxesInThreeMovesToFourInFifteen()
    {
        var game = Game();
        Assert.Equal(20, game._config.maxRank);
        var low = At(game, 0);
        Assert.Equal((1, 1, 0, 0, 3), (low.box1, low.box2, low.box3, low.box4, low.optimumMoves));
        var high = At(game, 20);
        Assert.Equal((1, 1, 1, 1, 15), (high.box1, high.box2, high.box3, high.box4, high.optimumMoves));
    }
}
