using System.Reflection;
using UnityEngine;
using Xunit;

public class WildRecallTests
{
    [Fact]
    public void ConfigGivesOneBackLowAndThreeBackWithLuresHigh()
    {
        var game = WithConfig();
        Assert.Equal(20, game._config.maxLevel);

        var low = DifficultyAt(game, 0);
        Assert.Equal((1, 100, 2f), (low.nBackValue, low.uniqueWeight, low.stimulusUpTime));
        var high = DifficultyAt(game, 20);
        Assert.Equal((3, 20, 1f), (high.nBackValue, high.uniqueWeight, high.stimulusUpTime));
    }

    [Fact]
    public void AnimalBundleNamesGiveEachAnimalItsKindAndBackground()
    {
        var game = WithConfig();
        var bundle = Resources.Load<GameObject>("wildRecall/allAnimals").GetComponent<TextureBundle>();
        typeof(WildRecall).GetField("_allAnimals", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(game, bundle);
        var lion = bundle[0];
        Assert.Equal("lion1_FS", lion.name);

        Assert.Equal(new[] { "lion1_FS", "lion2_FG" }, Names(Call(game, "sameAnimalTextures", lion)));
        Assert.Equal(new[] { "lion1_FS", "lion2_FG", "tiger1_FJ", "tiger2_FS" }, Names(Call(game, "sameTypeTextures", lion)));
        Assert.Equal(new[] { "lion1_FS", "tiger2_FS", "wolf2_CS", "eagle1_BS" }, Names(Call(game, "sameBackgroundTextures", lion)));
        Assert.Equal(10, Names(Call(game, "differentAnimalTextures", lion)).Length);
    }

    static string[] Names(object textures)
    {
        return ((System.Collections.Generic.List<Texture2D>)textures).ConvertAll(t => t.name).ToArray();
    }

    // The game as its scene creates it (fields filled, not yet awake), with its own LoadConfig run.
    static WildRecall WithConfig()
    {
        TestHost.Reset();
        var go = new GameObject("WildRecall");
        go.SetActive(false);
        var game = go.AddComponent<WildRecall>();
        Wiring.Fill(go);
        Call(game, "LoadConfig");
        return game;
    }

    static WildRecall.Config.Difficulty DifficultyAt(WildRecall game, int level)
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
