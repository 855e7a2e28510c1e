/*
 * Checks LatinSquares' config range, the board data for sizes up to six, and the rule that moves
 * the level from the correct and incorrect counts kept in the private stats object.
 */
using UnityEngine;
using Xunit;
using Difficulty = LatinSquares.Config.Difficulty;

public class LatinSquaresTests
{
    [Fact]
    public void ConfigGivesSmallEasyBoardsLowAndLargeHardOnesHigh()
    {
        var game = TestHost.LoadedGame<LatinSquares>();
        Assert.Equal(20, game._config.maxLevel);
        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        Assert.Equal((3, 0, 2), (low.size, low.complexity, low.additionalBaked));
        var high = TestHost.DifficultyAt<Difficulty>(game, 20);
        Assert.Equal((6, 3, 0, 5), (high.size, high.complexity, high.additionalBaked, high.numRounds));
    }

    [Fact]
    public void LevelDataHoldsValidBoardsForEverySizeAndComplexityTheConfigUses()
    {
        TestHost.Reset();
        // Reads the latinSquares level data for sizes up to 6 and asserts that each board is a
        // valid Latin square.
        TestHost.AssertLatinBoards(TestHost.LatinLevels("latinSquares", 6), 6);
    }

    [Fact]
    public void LevelGoesDownBeforeUpWhenBothCountsAreReachedAndStaysInRange()
    {
        var game = TestHost.LoadedGame<LatinSquares>();
        TestHost.DifficultyAt<Difficulty>(game, 5);
        // Stats is a private nested type, so it is created through reflection and set into _stats,
        // which lets the test choose the counts.
        var stats = System.Activator.CreateInstance(typeof(LatinSquares).GetNestedType("Stats", System.Reflection.BindingFlags.NonPublic), true);
        TestHost.Set(game, "_stats", stats);
        void Counts(int correct, int incorrect) { TestHost.Set(stats, "currentCorrect", correct); TestHost.Set(stats, "currentIncorrect", incorrect); }
        // At level 5, both counts reaching 2 moves the level down to 4, not up, and both counts go
        // back to 0.
        Counts(2, 2);
        TestHost.Call(game, "evaluateScore");
        Assert.Equal(4, game._currentLevel);
        Assert.Equal((0, 0), (TestHost.Get<int>(stats, "currentCorrect"), TestHost.Get<int>(stats, "currentIncorrect")));
        // Two correct and one incorrect move the level back up from 4 to 5.
        Counts(2, 1);
        TestHost.Call(game, "evaluateScore");
        Assert.Equal(5, game._currentLevel);
        // Two incorrect at level 0 would lower the level, but it stays at 0.
        game._currentLevel = 0; Counts(0, 2);
        TestHost.Call(game, "evaluateScore");
        Assert.Equal(0, game._currentLevel);
    }
}
