/*
 * Checks Tourist's piece counts at level 0 and at its maxLevel of 14. It then builds bare cells in
 * code, hands them and empty shape lists to the game, and runs setupTest. This checks that the
 * active cells are ordered column by column, so the index x * rows + y finds the cell laid out at
 * (x, y).
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using Difficulty = Tourist.Config.Difficulty;

public class TouristTests
{
    [Fact]
    public void ConfigGivesTwoPiecesLowAndSixteenHigh()
    {
        var game = TestHost.LoadedGame<Tourist>();
        Assert.Equal(14, game._config.maxLevel);

        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        Assert.Equal((2, 1, 5), (low.shapes, low.placedShapes, low.numRounds));
        var high = TestHost.DifficultyAt<Difficulty>(game, 14);
        Assert.Equal((16, 2, 10), (high.shapes, high.placedShapes, high.numRounds));
    }

    [Fact]
    public void FromTenColumnsOnEachGridPlaceIsTheCellLaidOutThere()
    {
        var game = TestHost.LoadedGame<Tourist>();
        // 13 pieces: 52 cells, 13 columns of 4
        var difficulty = TestHost.DifficultyAt<Difficulty>(game, 11);
        Assert.Equal(13, difficulty.shapes);
        // With no shapes placed beforehand, the layout uses all 13 shapes.
        difficulty.placedShapes = 0;
        // 64 cells are supplied, 12 more than the 52 the layout needs.
        var cells = Enumerable.Range(0, 64).Select(i =>
        {
            var go = new GameObject("cell");
            go.AddComponent<UISprite>();
            go.AddComponent<BoxCollider>();
            go.AddComponent<TweenPosition>();
            return go.AddComponent<TouristCell>();
        }).ToArray();
        Engine.Step();   // the cells' Start
        TestHost.Set(game, "_allCells", cells);
        foreach (var list in new[] { "_shapePool", "_answerShapes", "_lockedShapes", "_placedShapes" })
            TestHost.Set(game, list, new List<TouristShape>());
        TestHost.Set(game, "_activeCells", new List<TouristCell>());
        // The answers grid is set to the game's own grid.
        TestHost.Set(game, "_answersGrid", game._grid);

        TestHost.Call(game, "setupTest");

        var active = TestHost.Get<List<TouristCell>>(game, "_activeCells");
        Assert.Equal(52, active.Count);
        // the game reads the cell at (x, y) as _activeCells[x * rows + y]
        for (int x = 0; x < 13; x++)
            for (int y = 0; y < 4; y++)
                Assert.Equal("cell " + x + "," + y, active[x * 4 + y].name);
    }
}
