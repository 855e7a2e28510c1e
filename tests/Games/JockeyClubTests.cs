using System.Reflection;
using UnityEngine;
using Xunit;

public class JockeyClubTests
{
    [Fact]
    public void ConfigAsksForOneShapeRuleAtTheLowestLevelAndMixedRulesAtTheTop()
    {
        var game = WithConfig();

        var low = DifficultyAt(game, 0);
        Assert.Equal(1f, low.rules.matchShape);
        Assert.Equal(0f, low.rules.matchColor);
        Assert.Equal(1200f, low.distanceBetweenHurdles);
        var high = DifficultyAt(game, game._config.maxLevel);
        Assert.Equal(0.5f, high.rules.matchColor);
        Assert.Equal(4, high.maxShapes);
    }

    // The game as its scene creates it (fields filled, not yet awake), with its config loaded.
    static JockeyClub WithConfig()
    {
        TestHost.Reset();
        var go = new GameObject("jockeyClub");
        go.SetActive(false);
        var game = go.AddComponent<JockeyClub>();
        Wiring.Fill(go);
        Call(game, "LoadConfig");
        return game;
    }

    static JockeyClub.Config.Difficulty DifficultyAt(JockeyClub game, int level)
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
