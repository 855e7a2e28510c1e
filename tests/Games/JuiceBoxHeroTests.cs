using System.Reflection;
using UnityEngine;
using Xunit;

public class JuiceBoxHeroTests
{
    [Fact]
    public void ConfigAsksOnlyForTheFruitColourAtTheLowestLevelAndMixesSplitModesAtTheTop()
    {
        var game = WithConfig();

        var low = DifficultyAt(game, 0);
        Assert.Equal(1f, low.fruitColorFrequency);
        Assert.Equal(0f, low.modes.fruitColorBubbleWord);
        var high = DifficultyAt(game, game._config.maxLevel);
        Assert.Equal(0.25f, high.wordMeaningFrequency);
        Assert.Equal(0.75f, high.modes.wordColorBubbleColor);
    }

    // The game as its scene creates it (fields filled, not yet awake), with its config loaded.
    static JuiceBoxHero WithConfig()
    {
        TestHost.Reset();
        var go = new GameObject("juiceBoxHero");
        go.SetActive(false);
        var game = go.AddComponent<JuiceBoxHero>();
        Wiring.Fill(go);
        Call(game, "LoadConfig");
        return game;
    }

    static JuiceBoxHero.Config.Difficulty DifficultyAt(JuiceBoxHero game, int level)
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
