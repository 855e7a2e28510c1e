using UnityEngine;
using Xunit;
using Difficulty = RapidSolver.Config.Difficulty;

public class RapidSolverTests
{
    [Fact]
    public void ConfigGivesSmallSumsAtRankZeroAndHardestEquationsAtTheTop()
    {
        var game = TestHost.LoadedGame<RapidSolver>();

        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        Assert.Equal(0, low.diffLevel);
        Assert.Equal(10, low.maxValue);

        var high = TestHost.DifficultyAt<Difficulty>(game, 99);
        Assert.Equal(20, game._currentLevel);
        Assert.Equal(2, high.diffLevel);
        Assert.Equal(20, high.maxValue);
        Assert.Equal(5f, game._config.reserveTime);
    }

    // The round's reserve time comes from the config, so the game does not end the moment the
    // clock reaches zero.
    [Fact]
    public void StartingARoundTakesTheReserveTimeFromTheConfig()
    {
        TestHost.Reset();
        TestHost.Load("rapidSolver");
        TestHost.Run(0.5f);

        var game = TestHost.Find<RapidSolver>();
        var reserve = TestHost.Get<float>(game, "_reserveTime");
        Assert.Equal(5f, reserve);
    }

    // Every equation the game makes (sums at level 0, all four operations at 1, one more term at 2)
    // carries the answer its text works out to.
    [Fact]
    public void EachEquationCarriesTheAnswerItsTextWorksOutTo()
    {
        TestHost.Reset();
        var table = new System.Data.DataTable();
        for (int diff = 0; diff <= 2; diff++)
            for (int i = 0; i < 200; i++)
            {
                var eq = new RapidSolver.Answer(diff, 20);
                Assert.Equal(System.Convert.ToDouble(table.Compute(eq.text, null)), eq.answer);
            }
    }

    // The rank moves only once rankChangeCount answers in the same direction have come in.
    [Fact]
    public void RankMovesAfterTheConfiguredCountOfRightOrWrongAnswers()
    {
        var game = TestHost.LoadedGame<RapidSolver>();
        var d = TestHost.DifficultyAt<Difficulty>(game, 5);
        TestHost.Set(game, "_allAnswers", new RapidSolverAnswer[0]);
        TestHost.Set(game, "_allSlots", new RapidSolverSlot[0]);

        for (int i = 1; i < d.rankChangeCount.correct; i++) TestHost.Call(game, "OnLevelCountChange", d.rankChange.up);
        Assert.Equal(5, game._currentLevel);
        TestHost.Call(game, "OnLevelCountChange", d.rankChange.up);
        Assert.Equal(6, game._currentLevel);

        for (int i = 0; i < d.rankChangeCount.incorrect; i++) TestHost.Call(game, "OnLevelCountChange", d.rankChange.down);
        Assert.Equal(5, game._currentLevel);
    }
}
