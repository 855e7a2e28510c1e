/*
 * Checks ShapeChef's tray size at level 0 and at a request for level 99 (clamped to 20), and the
 * start level and level time of the questionnaire config. It also tests evaluateScore by setting
 * the streak counts directly on a fresh private stats object.
 */
using UnityEngine;
using Xunit;
using Difficulty = ShapeChef.Config.Difficulty;

public class ShapeChefTests
{
    [Fact]
    public void ConfigGivesTwoByTwoTrayAtLevelZeroAndFourByFourAtTheTop()
    {
        var game = TestHost.LoadedGame<ShapeChef>();

        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        Assert.Equal(2, low.width);
        Assert.Equal(2, low.height);

        var high = TestHost.DifficultyAt<Difficulty>(game, 99);
        Assert.Equal(20, game._currentLevel);
        Assert.Equal(4, high.width);
        Assert.Equal(4, high.height);
        Assert.Equal(0, game._config.startLevel);

        var questionnaire = TestHost.LoadedGame<ShapeChef>(questionnaire: true);
        Assert.Equal(5, questionnaire._config.startLevel);
        Assert.Equal(45f, questionnaire._config.lowestDifficulty.levelTime);
    }

    // Enough wrong orders in a row lower the level and enough right ones raise it, both counts
    // starting over, and the level stays within 0..maxLevel.
    [Fact]
    public void WrongAndRightStreaksMoveTheLevelWithinItsRange()
    {
        var game = TestHost.LoadedGame<ShapeChef>();
        var d = TestHost.DifficultyAt<Difficulty>(game, 3);
        // The private _stats field gets a new instance built through its non-public constructor,
        // so the streak counts can be set directly below.
        var statsField = typeof(ShapeChef).GetField("_stats", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        var stats = System.Activator.CreateInstance(statsField.FieldType, true);
        statsField.SetValue(game, stats);

        // At level 3, a wrong streak equal to levelDown must make evaluateScore add levelDecrease
        // to the level and reset the count. A negative levelDecrease lowers the level.
        TestHost.Set(stats, "currentIncorrect", d.score.levelDown);
        TestHost.Call(game, "evaluateScore");
        Assert.Equal(3 + game._config.levelDecrease, game._currentLevel);
        Assert.Equal(0, TestHost.Get<int>(stats, "currentIncorrect"));

        // At maxLevel, a full right streak must leave the level unchanged, but the count is still
        // reset to zero.
        game._currentLevel = game._config.maxLevel;
        TestHost.Set(stats, "currentCorrect", d.score.levelUp);
        TestHost.Call(game, "evaluateScore");
        Assert.Equal(game._config.maxLevel, game._currentLevel);
        Assert.Equal(0, TestHost.Get<int>(stats, "currentCorrect"));
    }
}
