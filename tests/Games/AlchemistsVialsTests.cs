/*
 * Reads alchemistsVials' difficulty at level 0 and at its top level of 50. It starts the game to
 * check the round counter, and confirms a skip straight from the menu bar. The solver is reached
 * by reflection, found by name in the assembly that holds GameFramework.
 */
using System.Reflection;
using UnityEngine;
using Xunit;
using Difficulty = AlchemistsVials.Config.Difficulty;

// alchemistsVials: its config through its own LoadConfig and difficulty, and the solver that picks each round's target.
public class AlchemistsVialsTests
{
    [Fact]
    public void ConfigFileGivesTwoSmallVialsAtLevelZeroAndThreeLargerAtTheTop()
    {
        var game = TestHost.LoadedGame<AlchemistsVials>();
        Assert.Equal(50, game._config.maxLevel);
        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        // The tuple order is vials, largest volume, most moves and rounds.
        Assert.Equal((2, 7, 3, 5), (low.numVials, low.maxVolume, low.maxMoves, low.numRounds));
        var high = TestHost.DifficultyAt<Difficulty>(game, 50);
        Assert.Equal((3, 20, 8, 10), (high.numVials, high.maxVolume, high.maxMoves, high.numRounds));
        Assert.Equal(0.8f, high.volumeRange, 3);
    }

    [Fact]
    public void TheRoundCounterShowsTheRoundAndTheNumberOfRounds()
    {
        TestHost.Reset();
        TestHost.SignUp();
        TestHost.StartGame("alchemistsVials");
        // Level zero has five rounds, so the first round reads "Round 1 of 5".
        Assert.Equal("Round 1 of 5", TestHost.Find<MenuBar>()._round.text);
    }

    // A skip confirmed from the menu bar sets a new puzzle for the same round.
    [Fact]
    public void ASkippedRoundIsPlayedAgain()
    {
        TestHost.Reset();
        TestHost.SignUp();
        TestHost.StartGame("alchemistsVials");
        var bar = TestHost.Find<MenuBar>();
        // Calling the confirmed handler directly leaves out the confirmation dialog.
        bar.onSkipRoundConfirmed();
        TestHost.Run(5f);
        Assert.Equal("Round 1 of 5", bar._round.text);
        // Five seconds later the counter has not moved on and the game is waiting for input again.
        Assert.Equal("AwaitingInput", TestHost.Get<object>(TestHost.Find<AlchemistsVials>(), "_currentState").ToString());
    }

    [Fact]
    public void SolverTargetIsALevelNoSingleVialMeasuresAndItTakesPours()
    {
        // The lookup includes non-public methods, so solve is found whether or not it is public,
        // as long as it is static.
        var solve = typeof(GameFramework).Assembly.GetType("AlchemistsSolver").GetMethod("solve", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        // The two null slots are filled in by the call; after Invoke, args[3] holds the target.
        var args = new object[] { 3, new[] { 5, 3 }, null, null };
        int steps = (int)solve.Invoke(null, args);
        int target = (int)args[3];
        Assert.True(steps > 0);
        // 3 and 5 are the vial sizes themselves, so the accepted targets are the amounts that only
        // pouring between them gives.
        Assert.Contains(target, new[] { 1, 2, 4 });
    }
}
