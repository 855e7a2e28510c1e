/*
 * Checks OpposingDragons' config ends, then checks that setting up a target with more lures than
 * knights still puts the correct word on a knight. The knights, target and dragon are built by
 * hand and set into the game's private lists before setupTarget is called.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using Difficulty = OpposingDragons.Config.Difficulty;

public class OpposingDragonsTests
{
    [Fact]
    public void ConfigGoesFromTwoKnightsOnEasyWordsToSixKnightsOnHardOnes()
    {
        var game = TestHost.LoadedGame<OpposingDragons>();
        Assert.Equal("Prompt_OpposingDragons", game._config.promptString);
        // The extra "init" argument goes to TestHost.DifficultyAt along with the level.
        var low = TestHost.DifficultyAt<Difficulty>(game, 0, "init");
        Assert.Equal((2, 1, 0f, 0.5f), (low.knights, low.dragons, low.lowestPercentile, low.highestPercentile));
        var high = TestHost.DifficultyAt<Difficulty>(game, 20, "init");
        Assert.Equal((6, 3, 0.5f, 1f), (high.knights, high.dragons, high.lowestPercentile, high.highestPercentile));
    }

    /// <summary>
    /// Makes an object with the given components plus a child carrying a UILabel.
    /// </summary>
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
        var game = TestHost.LoadedGame<OpposingDragons>();
        var knights = Enumerable.Range(0, 3).Select(i =>
        {
            var k = Piece("knight", typeof(UISprite), typeof(TweenPosition), typeof(OpposingKnight)).GetComponent<OpposingKnight>();
            k._banner = Piece("banner", typeof(UISprite), typeof(TweenAlpha)).GetComponent<UISprite>();
            return k;
        }).ToList();
        // Only this target is given to the game. A short run then lets it and the knights set
        // themselves up before their fields are filled.
        var target = Piece("target", typeof(OpposingDragonTarget)).GetComponent<OpposingDragonTarget>();
        game._dragonTargets = new[] { target };
        TestHost.Run(0.1f);
        target.correctAnswer = "cold";
        // Four lures against three knights: only three words fit, so the answer must be chosen
        // over some of the lures.
        target.lures = new List<string> { "warm", "heated", "burning", "boiling" };
        TestHost.Set(game, "_activeKnights", knights);
        TestHost.Set(game, "_activeTargets", new List<OpposingDragonTarget> { target });
        TestHost.Set(game, "_dragon", new GameObject("dragon").AddComponent<OpposingDragon>());
        // A difficulty with only knights set to 3 matches the three knights built above.
        game._currentDifficulty = new Difficulty { knights = 3 };

        // The words are placed by chance, so thirty setups make a round that drops the answer
        // likely to show up.
        for (int round = 0; round < 30; round++)
        {
            TestHost.Call(game, "setupTarget", 0);
            Assert.Contains("cold", knights.Select(k => k.text));
        }
    }
}
