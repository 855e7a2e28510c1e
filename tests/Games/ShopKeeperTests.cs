using System.Reflection;
using UnityEngine;
using Xunit;

public class ShopKeeperTests
{
    [Fact]
    public void ConfigGivesFewShelvesAndAnswersLowAndAFullShopHigh()
    {
        var game = WithConfig();
        Assert.Equal(20, game._config.maxLevel);

        var low = DifficultyAt(game, 0);
        Assert.Equal((2, 2, 2), (low.shelves, low.columns, low.answers));
        var high = DifficultyAt(game, 20);
        Assert.Equal((6, 3, 8), (high.shelves, high.columns, high.answers));
    }

    // The game as its scene creates it (fields filled, not yet awake), with its own LoadConfig run.
    static ShopKeeper WithConfig()
    {
        TestHost.Reset();
        var go = new GameObject("ShopKeeper");
        go.SetActive(false);
        var game = go.AddComponent<ShopKeeper>();
        Wiring.Fill(go);
        Call(game, "LoadConfig");
        return game;
    }

    static ShopKeeper.Config.Difficulty DifficultyAt(ShopKeeper game, int level)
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
