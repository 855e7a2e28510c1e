using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

public class OpposingDragonsTests
{
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

    // The game as its scene holds it, not yet awake; its own LoadConfig has read the config.
    static OpposingDragons Game()
    {
        TestHost.Reset();
        var go = new GameObject("OpposingDragons");
        go.SetActive(false);
        var game = go.AddComponent<OpposingDragons>();
        Wiring.Fill(go);
        Call(game, "LoadConfig");
        return game;
    }

    static object Call(object o, string method, params object[] args) => o.GetType().GetMethod(method, Any).Invoke(o, args);

    static OpposingDragons.Config.Difficulty At(OpposingDragons game, int level)
    {
        game._currentLevel = level;
        Call(game, "init");
        return game._currentDifficulty;
    }

    [Fact]
    public void ConfigGoesFromTwoKnightsOnEasyWordsToSixKnightsOnHardOnes()
    {
        var game = Game();
        Assert.Equal("Prompt_OpposingDragons", game._config.promptString);
        var low = At(game, 0);
        Assert.Equal((2, 1, 0f, 0.5f), (low.knights, low.dragons, low.lowestPercentile, low.highestPercentile));
        var high = At(game, 20);
        Assert.Equal((6, 3, 0.5f, 1f), (high.knights, high.dragons, high.lowestPercentile, high.highestPercentile));
    }

    static GameObject Piece(string name, params System.Type[] types)
    {
        var go = new GameObject(name);
        foreach (var t in types) go.AddComponent(t);
        var label = new GameObject("label");
        label.transform.SetParent(go.transform, false);
        label.AddComponent<UILabel>();
        return go;
    }

    [Fact]
    public void TheAntonymIsAlwaysOnAKnightWhenThereAreMoreLuresThanKnights()
    {
        var game = Game();
        var knights = Enumerable.Range(0, 3).Select(i =>
        {
            var k = Piece("knight", typeof(UISprite), typeof(TweenPosition), typeof(OpposingKnight)).GetComponent<OpposingKnight>();
            k._banner = Piece("banner", typeof(UISprite), typeof(TweenAlpha)).GetComponent<UISprite>();
            return k;
        }).ToList();
        var target = Piece("target", typeof(OpposingDragonTarget)).GetComponent<OpposingDragonTarget>();
        game._dragonTargets = new[] { target };
        TestHost.Run(0.1f);
        target.correctAnswer = "cold";
        target.lures = new List<string> { "warm", "heated", "burning", "boiling" };
        game.GetType().GetField("_activeKnights", Any).SetValue(game, knights);
        game.GetType().GetField("_activeTargets", Any).SetValue(game, new List<OpposingDragonTarget> { target });
        game.GetType().GetField("_dragon", Any).SetValue(game, new GameObject("dragon").AddComponent<OpposingDragon>());
        game._currentDifficulty = new OpposingDragons.Config.Difficulty { knights = 3 };

        for (int round = 0; round < 30; round++)
        {
            Call(game, "setupTarget", 0);
            Assert.Contains("cold", knights.Select(k => k.text));
        }
    }
}
