using System.Collections.Generic;
using UnityEngine;
using Xunit;
using Difficulty = PetDetective.Config.Difficulty;

public class PetDetectiveTests
{
    [Fact]
    public void ConfigGivesSmallOneBackGridAtLevelZeroAndFullFourBackGridAtTheTop()
    {
        var game = TestHost.LoadedGame<PetDetective>();
        Assert.Equal(20, game._config.maxLevel);

        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        Assert.Equal(3, low.gridSize);
        Assert.Equal(1, low.nBackValue);

        var high = TestHost.DifficultyAt<Difficulty>(game, 99);
        Assert.Equal(20, game._currentLevel);
        Assert.Equal(15, high.gridSize);
        Assert.Equal(4, high.nBackValue);
        Assert.Equal(60f, high.levelTime);
    }

    // A tap on the house the dog visited one turn before scores; a tap while the houses take no
    // input (the dog still showing its path) counts for nothing.
    [Fact]
    public void TappingTheHouseTheDogVisitedBeforeScores()
    {
        TestHost.Reset();
        TestHost.StartGame("petDetective", 0f);
        var game = TestHost.Find<PetDetective>();
        var past = TestHost.Get<List<PetDetectiveTile>>(game, "_pastTiles");
        var stats = TestHost.Get<object>(game, "_stats");
        for (int i = 0; i < 300 && TestHost.Get<object>(game, "_currentState").ToString() != "AwaitingInput"; i++)
        {
            if (past.Count > 0) UICamera.Click(past[0].gameObject);
            TestHost.Run(0.1f);
        }
        Assert.Equal(0, TestHost.Get<int>(stats, "total"));

        UICamera.Click(past[past.Count - 1].gameObject);
        TestHost.Run(0.1f);
        Assert.Equal((1, 1), (TestHost.Get<int>(stats, "total"), TestHost.Get<int>(stats, "correct")));
    }

    // Play Again on the results panel starts a new game in the same scene; a right tap still
    // counts once.
    [Fact]
    public void AfterPlayAgainARightTapCountsOnce()
    {
        TestHost.Reset();
        TestHost.StartGame("petDetective", 0f);
        var game = TestHost.Find<PetDetective>();
        for (int i = 0; i < 100 && TestHost.Get<object>(game, "_currentState").ToString() != "GameComplete"; i++)
            TestHost.Run(1f);
        game.RestartGame();
        var past = TestHost.Get<List<PetDetectiveTile>>(game, "_pastTiles");
        for (int i = 0; i < 300 && TestHost.Get<object>(game, "_currentState").ToString() != "AwaitingInput"; i++)
            TestHost.Run(0.1f);

        UICamera.Click(past[past.Count - 1].gameObject);
        TestHost.Run(0.1f);
        var stats = TestHost.Get<object>(game, "_stats");
        Assert.Equal((1, 1), (TestHost.Get<int>(stats, "total"), TestHost.Get<int>(stats, "correct")));
    }
}
