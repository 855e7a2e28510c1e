using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

public class DejaVuTests
{
    [Fact]
    public void ConfigGivesOneBackWithRandomFacesAtTheLowestLevelAndThreeBackWithLookalikesAtTheTop()
    {
        var game = WithConfig();

        var low = DifficultyAt(game, 0);
        Assert.Equal(1, low.previousMatchingImages);
        Assert.Equal(0, low.similarities);
        var high = DifficultyAt(game, game._config.maxLevel);
        Assert.Equal(3, high.previousMatchingImages);
        Assert.Equal(3, high.similarities);
    }

    [Fact]
    public void TheShippedFacesMakeAFullSequenceWithMatchesNBackAtTheTopLevel()
    {
        var game = WithConfig();
        var n = DifficultyAt(game, game._config.maxLevel).previousMatchingImages;
        var faces = Resources.Load<GameObject>("dejaVu/allFaces").GetComponent<TextureBundle>();
        typeof(DejaVu).GetField("_allFaces", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(game, faces);

        Call(game, "setupTest");

        var list = (System.Collections.Generic.List<Texture2D>)typeof(DejaVu).GetField("_currentFaces", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(game);
        Assert.Equal(50, list.Count);
        string Person(int i) => list[i].name.Substring(0, list[i].name.Length - 2);
        Assert.Equal(n, Enumerable.Range(0, n).Select(Person).Distinct().Count());
        Assert.Contains(Enumerable.Range(n, 50 - n), i => Person(i) == Person(i - n) && list[i] != list[i - n]);
    }

    // The game as its scene creates it (fields filled, not yet awake), with its config loaded.
    static DejaVu WithConfig()
    {
        TestHost.Reset();
        var go = new GameObject("dejaVu");
        go.SetActive(false);
        var game = go.AddComponent<DejaVu>();
        Wiring.Fill(go);
        Call(game, "LoadConfig");
        return game;
    }

    static DejaVu.Config.Difficulty DifficultyAt(DejaVu game, int level)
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
