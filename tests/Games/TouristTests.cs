using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

public class TouristTests
{
    [Fact]
    public void ConfigGivesTwoPiecesLowAndSixteenHigh()
    {
        var game = WithConfig();
        Assert.Equal(14, game._config.maxLevel);

        var low = DifficultyAt(game, 0);
        Assert.Equal((2, 1, 5), (low.shapes, low.placedShapes, low.numRounds));
        var high = DifficultyAt(game, 14);
        Assert.Equal((16, 2, 10), (high.shapes, high.placedShapes, high.numRounds));
    }

    [Fact]
    public void FromTenColumnsOnEachGridPlaceIsTheCellLaidOutThere()
    {
        var game = WithConfig();
        // 13 pieces: 52 cells, 13 columns of 4
        var difficulty = DifficultyAt(game, 11);
        Assert.Equal(13, difficulty.shapes);
        difficulty.placedShapes = 0;
        var cells = Enumerable.Range(0, 64).Select(i =>
        {
            var go = new GameObject("cell");
            go.AddComponent<UISprite>();
            go.AddComponent<BoxCollider>();
            go.AddComponent<TweenPosition>();
            return go.AddComponent<TouristCell>();
        }).ToArray();
        Engine.Step();   // the cells' Start
        Set(game, "_allCells", cells);
        foreach (var list in new[] { "_shapePool", "_answerShapes", "_lockedShapes", "_placedShapes" })
            Set(game, list, new List<TouristShape>());
        Set(game, "_activeCells", new List<TouristCell>());
        Set(game, "_answersGrid", game._grid);

        Call(game, "setupTest");

        var active = (List<TouristCell>)Get(game, "_activeCells");
        Assert.Equal(52, active.Count);
        // the game reads the cell at (x, y) as _activeCells[x * rows + y]
        for (int x = 0; x < 13; x++)
            for (int y = 0; y < 4; y++)
                Assert.Equal("cell " + x + "," + y, active[x * 4 + y].name);
    }

    // The game as its scene creates it (fields filled, not yet awake), with its own LoadConfig run.
    static Tourist WithConfig()
    {
        TestHost.Reset();
        var go = new GameObject("Tourist");
        go.SetActive(false);
        var game = go.AddComponent<Tourist>();
        Wiring.Fill(go);
        Call(game, "LoadConfig");
        return game;
    }

    static Tourist.Config.Difficulty DifficultyAt(Tourist game, int level)
    {
        game._currentLevel = level;
        Call(game, "calculateCurrentDifficulty");
        return game._currentDifficulty;
    }

    static object Get(object o, string field)
    {
        return o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(o);
    }

    static void Set(object o, string field, object value)
    {
        o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(o, value);
    }

    static object Call(object o, string method, params object[] args)
    {
        return o.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(o, args);
    }
}
