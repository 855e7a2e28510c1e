/*
 * Checks NestingBirds' prompt and its level-0 and level-20 nest settings, then lands a hand-built
 * mother bird at a hand-built nest. The landing is driven by ending the flight tween and calling
 * its finish directly, which checks that onReachedNest receives the nest.
 */
using UnityEngine;
using Xunit;
using Difficulty = NestingBirds.Config.Difficulty;

public class NestingBirdsTests
{
    [Fact]
    public void ConfigGoesFromThreeNestsOfBroadCategoriesToSixOfNarrowOnes()
    {
        var game = TestHost.LoadedGame<NestingBirds>();
        Assert.Equal("Prompt_NestingBirds", game._config.promptString);
        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        Assert.Equal((3, 5, 2, 1), (low.nests, low.answers, low.discreteness, low.relatedness));
        var high = TestHost.DifficultyAt<Difficulty>(game, 20);
        Assert.Equal((6, 12, 3, 2), (high.nests, high.answers, high.discreteness, high.relatedness));
    }

    [Fact]
    public void MotherBirdLandingAtANestReportsItWithoutAFlightHandler()
    {
        TestHost.Reset();
        // Before the flight, the bird needs a sprite, position and transform tweens, and a child
        // label with an alpha tween.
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
        // The nest carries a scale tween and a collider, and has a label child and a landing
        // widget child added before NestingNest itself.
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
        // A short run lets the new components set themselves up before the flight.
        TestHost.Run(0.1f);

        NestingNest reached = null;
        // The handler records the nest it is given and returns true.
        mother.onReachedNest = n => { reached = n; return true; };
        mother.flyToNest(nest);
        // The flight tween is moved to its end, and onFlyFinished is called by hand in place of
        // waiting for the tween.
        flight.tweenFactor = 1;
        mother.onFlyFinished();

        Assert.Same(nest.GetComponent<NestingNest>(), reached);
    }
}
