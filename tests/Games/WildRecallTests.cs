/*
 * Tests for the WildRecall game: its config at the lowest and top levels, how animal texture names
 * group the animals, and what one answer does during play. The config and grouping tests build the
 * game with LoadedGame and call its methods by name without starting the scene. The play tests
 * start the scene, call onYesAnswer directly and then advance the engine clock.
 */
using UnityEngine;
using Xunit;
using Difficulty = WildRecall.Config.Difficulty;

public class WildRecallTests
{
    [Fact]
    public void ConfigGivesOneBackLowAndThreeBackWithLuresHigh()
    {
        var game = TestHost.LoadedGame<WildRecall>();
        Assert.Equal(20, game._config.maxLevel);

        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        Assert.Equal((1, 100, 2f), (low.nBackValue, low.uniqueWeight, low.stimulusUpTime));
        var high = TestHost.DifficultyAt<Difficulty>(game, 20);
        Assert.Equal((3, 20, 1f), (high.nBackValue, high.uniqueWeight, high.stimulusUpTime));
    }

    [Fact]
    public void AnimalBundleNamesGiveEachAnimalItsKindAndBackground()
    {
        var game = TestHost.LoadedGame<WildRecall>();
        var bundle = Resources.Load<GameObject>("wildRecall/allAnimals").GetComponent<TextureBundle>();
        TestHost.Set(game, "_allAnimals", bundle);
        // The expected lists below depend on the bundle's first texture being this lion.
        var lion = bundle[0];
        Assert.Equal("lion1_FS", lion.name);

        Assert.Equal(new[] { "lion1_FS", "lion2_FG" }, Names(TestHost.Call(game, "sameAnimalTextures", lion)));
        // Each name listed here shares the first letter after the underscore, F.
        Assert.Equal(new[] { "lion1_FS", "lion2_FG", "tiger1_FJ", "tiger2_FS" }, Names(TestHost.Call(game, "sameTypeTextures", lion)));
        // Each name listed here shares the second letter after the underscore, S.
        Assert.Equal(new[] { "lion1_FS", "tiger2_FS", "wolf2_CS", "eagle1_BS" }, Names(TestHost.Call(game, "sameBackgroundTextures", lion)));
        Assert.Equal(10, Names(TestHost.Call(game, "differentAnimalTextures", lion)).Length);
    }

    static string[] Names(object textures)
    {
        // Call returns object, so the cast is needed to read the names.
        return ((System.Collections.Generic.List<Texture2D>)textures).ConvertAll(t => t.name).ToArray();
    }

    [Fact]
    public void TheAnimalStandsInTheMiddleAndSlidesOutToTheLeftWhenAnswered()
    {
        TestHost.Reset();
        TestHost.StartGame("wildRecall", 15f);   // the opening animal, then the first one to answer
        var game = TestHost.Find<WildRecall>();
        Transform animal = game._animal.transform;
        Assert.Equal(0f, animal.localPosition.x);

        game.onYesAnswer(null);
        // At 0.3 s the half-time exit of 0.25 s has already finished.
        TestHost.Run(0.3f);   // the way out takes half the level's transition time (0.5 s)
        Assert.True(animal.localPosition.x < -100f, "the animal is at x " + animal.localPosition.x);
    }

    [Fact]
    public void AnAnswerIsTimedWhenItIsGivenAndNotOnceTheAnimalHasLeft()
    {
        TestHost.Reset();
        TestHost.StartGame("wildRecall", 15f);
        var game = TestHost.Find<WildRecall>();

        game.onYesAnswer(null);
        TestHost.Run(0.1f);   // the animal is still on its way out (0.3 s)

        // One entry after only 0.1 s shows the response time is recorded at the answer.
        Assert.Single(TestHost.Get<System.Collections.Generic.List<float>>(TestHost.Get<object>(game, "_stats"), "responseTimes"));
    }
}
