/*
 * Checks NPuzzle's config ends, then checks the game's private swap rule and solved check on nine
 * hand-built squares set into _squares. The level-0 difficulty is loaded first so that the game
 * works on a 3x3 grid.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using Difficulty = NPuzzle.Config.Difficulty;

public class NPuzzleTests
{
    [Fact]
    public void ConfigGoesFromAThreeGridWithTwoSwapsToAFiveGridWithEight()
    {
        var game = TestHost.LoadedGame<NPuzzle>();
        Assert.Equal(20, game._config.maxLevel);
        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        Assert.Equal((3, 2, 3), (low.gridSize.size, low.SwapToSolve, low.numRounds));
        var high = TestHost.DifficultyAt<Difficulty>(game, 20);
        Assert.Equal((5, 8, 5), (high.gridSize.size, high.SwapToSolve, high.numRounds));
    }

    // A grid square as the game's squares are: the fruit sprite is its first child.
    static NPuzzleSquare Square(string id)
    {
        var go = new GameObject(id);
        new GameObject("fruit", typeof(UISprite)).transform.SetParent(go.transform, false);
        return go.AddComponent<NPuzzleSquare>();
    }

    [Fact]
    public void SwapsOnlyNeighboursInARowOrColumnAndIsSolvedWhenEveryRowAndColumnHoldsEachFruitOnce()
    {
        var game = TestHost.LoadedGame<NPuzzle>();
        TestHost.DifficultyAt<Difficulty>(game, 0);
        // The test treats index i as row i/3 and column i%3 of the 3x3 grid.
        var squares = Enumerable.Range(0, 9).Select(i => Square(i.ToString())).ToArray();
        TestHost.Set(game, "_squares", squares);
        bool Swap(int a, int b) => (bool)TestHost.Call(game, "ValidSwap", squares[a], squares[b]);
        // 0-1 and 4-1 are neighbours, one across a row and one up a column, and 4-7 is one down a
        // column.
        Assert.True(Swap(0, 1) && Swap(4, 1) && Swap(4, 7));
        // 2-3 wraps across rows, 5-3 skips a cell, 0-4 is diagonal and 0-2 skips a cell, so none
        // of these are neighbours.
        Assert.False(Swap(2, 3) || Swap(5, 3) || Swap(0, 4) || Swap(0, 2));
        // Rows 1 2 3 / 3 1 2 / 2 3 1: each row and each column holds 1, 2 and 3 exactly once.
        int[] solved = { 1, 2, 3, 3, 1, 2, 2, 3, 1 };
        for (int i = 0; i < 9; i++) squares[i].Value = solved[i];
        Assert.True((bool)TestHost.Call(game, "CheckCorrect"));
        // After the swap the first row reads 2 1 3. Column 0 then holds 2, 3, 2 and column 1 holds
        // 1, 1, 3.
        squares[0].InstantSwap(squares[1]);   // the first row still holds 1..3, its columns do not
        Assert.False((bool)TestHost.Call(game, "CheckCorrect"));
    }
}
