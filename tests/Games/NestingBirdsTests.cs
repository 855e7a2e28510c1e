using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

public class NestingBirdsTests
{
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

    // The game as its scene holds it, not yet awake; its own LoadConfig has read the config.
    static NestingBirds Game()
    {
        TestHost.Reset();
        var go = new GameObject("NestingBirds");
        go.SetActive(false);
        var game = go.AddComponent<NestingBirds>();
        Wiring.Fill(go);
        Call(game, "LoadConfig");
        return game;
    }

    static object Call(object o, string method) => o.GetType().GetMethod(method, Any).Invoke(o, null);

    static NestingBirds.Config.Difficulty At(NestingBirds game, int level)
    {
        game._currentLevel = level;
        Call(game, "calculateCurrentDifficulty");
        return game._currentDifficulty;
    }

    [Fact]
    public void ConfigGoesFromThreeNestsOfBroadCategoriesToSixOfNarrowOnes()
    {
        var game = Game();
        Assert.Equal("Prompt_NestingBirds", game._config.promptString);
        var low = At(game, 0);
        Assert.Equal((3, 5, 2, 1), (low.nests, low.answers, low.discreteness, low.relatedness));
        var high = At(game, 20);
        Assert.Equal((6, 12, 3, 2), (high.nests, high.answers, high.discreteness, high.relatedness));
    }

    [Fact]
    public void MotherBirdLandingAtANestReportsItWithoutAFlightHandler()
    {
        TestHost.Reset();
        var bird = new GameObject("bird");
        var mother = bird.AddComponent<NestingMotherBird>();
        bird.AddComponent<UISprite>();
        bird.AddComponent<TweenPosition>();
        var flight = bird.AddComponent<TweenTransform>();
        var label = new GameObject("text");
        label.transform.SetParent(bird.transform, false);
        label.AddComponent<UILabel>();
        label.AddComponent<TweenAlpha>();
        mother._flyAwayTarget = new GameObject("away").AddComponent<UIWidget>();
        var nest = new GameObject("nest");
        nest.AddComponent<TweenScale>();
        nest.AddComponent<BoxCollider>();
        var nestLabel = new GameObject("label");
        nestLabel.transform.SetParent(nest.transform, false);
        nestLabel.AddComponent<UILabel>();
        nestLabel.AddComponent<TweenAlpha>();
        var spot = new GameObject("landing");
        spot.transform.SetParent(nest.transform, false);
        spot.AddComponent<UIWidget>();
        nest.AddComponent<NestingNest>();
        TestHost.Run(0.1f);

        NestingNest reached = null;
        mother.onReachedNest = n => { reached = n; return true; };
        mother.flyToNest(nest);
        flight.tweenFactor = 1;
        mother.onFlyFinished();

        Assert.Same(nest.GetComponent<NestingNest>(), reached);
    }
}
