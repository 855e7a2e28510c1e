/*
 * Checks colorRoll's config for both play and the questionnaire. It sets up twenty rounds at level
 * zero with allowInverse off and checks the shapes each round holds. Then it starts the game and
 * matches each answer ball's visible wedges to its shape's colours.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using Difficulty = ColorRoll.Config.Difficulty;

// colorRoll: its configs (also the questionnaire's) through its own LoadConfig and difficulty, and the shapes it picks from its wedge files.
public class ColorRollTests
{
    [Fact]
    public void ConfigFileGivesTwoLanesOfFewWedgesAtLevelZeroAndFourAtTheTop()
    {
        var game = TestHost.LoadedGame<ColorRoll>();
        Assert.Equal(50, game._config.maxLevel);
        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        // allowInverse is an integer flag: 1 at level zero and 0 at the top.
        Assert.Equal((2, 3, 3, 2, 3, 1), (low.lanes, low.shapes, low.colors, low.minWedges, low.maxWedges, low.allowInverse));
        var high = TestHost.DifficultyAt<Difficulty>(game, 50);
        Assert.Equal((4, 6, 6, 3, 6, 0), (high.lanes, high.shapes, high.colors, high.minWedges, high.maxWedges, high.allowInverse));
        Assert.Equal(3f, high.rollSpeed, 3);

        var questionnaire = TestHost.LoadedGame<ColorRoll>(questionnaire: true);
        Assert.Equal(5, questionnaire._config.startLevel);
        Assert.Equal(45f, TestHost.DifficultyAt<Difficulty>(questionnaire, 0).levelTime);
    }

    [Fact]
    public void ARoundOffersDistinctShapesOfItsWedgeCountsAndColours()
    {
        TestHost.Reset();
        TestHost.Load("colorRoll");
        TestHost.Run(0.1f);
        var game = TestHost.Find<ColorRoll>();
        for (int round = 0; round < 20; round++)
        {
            var d = TestHost.DifficultyAt<Difficulty>(game, 0);
            // It is turned off before each setup, so every round is checked under the same rule.
            d.allowInverse = 0;
            int minWedges = d.minWedges;
            TestHost.Call(game, "setupTest");
            var shapes = TestHost.Get<List<int[]>>(game, "_currentShapes");
            Assert.Equal(d.shapes, shapes.Count);
            Assert.All(shapes, s => Assert.InRange(s.Length, minWedges, d.maxWedges));
            Assert.All(shapes, s => Assert.All(s, c => Assert.InRange(c, 0, d.colors - 1)));
            // Each shape's colours are sorted and joined, so shapes with the same colours in
            // another order count as one. For example, {2,0} and {0,2} both give "0,2".
            Assert.Equal(shapes.Count, shapes.Select(s => string.Join(",", s.OrderBy(c => c))).Distinct().Count());
        }
    }

    [Fact]
    public void EachAnswerBallShowsItsShapesColoursAsWedges()
    {
        TestHost.Reset();
        TestHost.StartGame("colorRoll");
        var game = TestHost.Find<ColorRoll>();
        var shapes = TestHost.Get<List<int[]>>(game, "_currentShapes");
        var balls = game._answerGrid.GetComponentsInChildren<ColorRollBall>();
        Assert.Equal(shapes.Count, balls.Length);
        for (int i = 0; i < balls.Length; i++)
        {
            // Wedges are the ball's child sprites with a fill above zero; the ball's own sprite is
            // left out.
            var wedges = balls[i].GetComponentsInChildren<UISprite>().Where(s => s.gameObject != balls[i].gameObject && s.fillAmount > 0);
            // Order matters here: the i-th wedge must have wedgeColors at the shape's i-th colour
            // index.
            Assert.Equal(shapes[i].Select(c => game.wedgeColors[c]), wedges.Select(s => s.color));
            Assert.True(balls[i].GetComponent<UISprite>().enabled);
        }
    }
}
