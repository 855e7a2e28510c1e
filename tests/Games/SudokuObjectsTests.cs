using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

public class SudokuObjectsTests
{
    [Fact]
    public void ConfigGivesSmallEasyBoardsLowAndNineByNineHardOnesHigh()
    {
        var game = WithConfig();
        Assert.Equal(20, game._config.maxLevel);

        var low = DifficultyAt(game, 0);
        Assert.Equal((3, 0, 2), (low.size, low.complexity, low.additionalBaked));
        var high = DifficultyAt(game, 20);
        Assert.Equal((9, 3, 0, 10), (high.size, high.complexity, high.additionalBaked, high.numRounds));
    }

    [Fact]
    public void LevelDataHoldsValidBoardsForEverySizeAndComplexityTheConfigUses()
    {
        var data = LevelData();
        for (int n = 3; n <= 9; n++)
            for (int complexity = 0; complexity <= 3; complexity++)
            {
                var cells = data.randomLevel[n - 1, complexity].cells;
                Assert.Equal(n * n, cells.Length);
                Assert.Contains(cells, c => !c.filled);
                // every row, column and colour holds each number 1..n once
                var groups = Enumerable.Range(0, n * n).GroupBy(i => i / n)
                    .Concat(Enumerable.Range(0, n * n).GroupBy(i => n + i % n))
                    .Concat(Enumerable.Range(0, n * n).GroupBy(i => 2 * n + cells[i].color));
                foreach (var g in groups)
                    Assert.Equal(Enumerable.Range(1, n), g.Select(i => (int)cells[i].number).OrderBy(x => x));
            }
    }

    [Fact]
    public void ABoardAboveFiveSquaresLaysItsCellsAtTheSmallSize()
    {
        var game = BoardAt(20);
        Assert.Equal(9, game._currentDifficulty.size);
        Assert.Equal(60 + 4, game._squaresGrid.cellWidth);
        Assert.All(Squares(game).Take(81), c => Assert.Equal(60, c.size));
    }

    [Fact]
    public void OpenCellsShowTheirFruitInTheDefaultNumberColour()
    {
        var game = BoardAt(20);
        var open = Squares(game).Take(81).Where(c => c.GetComponent<BoxCollider>().enabled).ToList();
        Assert.NotEmpty(open);
        Assert.All(open, c => Assert.Equal(Color.red, c.transform.GetChild(0).GetComponent<UISprite>().color));
    }

    // A board set up by the game's own setupTest for a level: 81 cells (an outline sprite, a fruit
    // sprite child), nine answer buttons and the level files, as the scene holds them.
    static SudokuObjects BoardAt(int level)
    {
        var game = WithConfig();
        Set(game, "_levelData", LevelData());
        var cells = Enumerable.Range(0, 81).Select(i =>
        {
            var go = new GameObject("cell " + i);
            go.AddComponent<UISprite>();
            go.AddComponent<BoxCollider>();
            go.AddComponent<TweenPosition>();
            go.AddComponent<TweenColor>();
            var fruit = new GameObject("fruit");
            fruit.transform.SetParent(go.transform, false);
            fruit.AddComponent<UISprite>();
            return go.AddComponent<SudokuObjectsCell>();
        }).ToArray();
        Engine.Step();   // the cells' Start
        Set(game, "_squares", cells);
        Set(game, "_answers", Enumerable.Range(0, 9).Select(i => new GameObject("answer " + i).AddComponent<SudokuObjectsAnswer>()).ToArray());
        game._answerGrid.gameObject.AddComponent<UIWidget>();
        game._smallSquareSize = 60;
        game._squarePadding = 4;
        game._defaultNumberColor = Color.red;
        game._allShapeColors = Enumerable.Range(0, 9).Select(i => new Color(i / 9f, 0.5f, 0.5f)).ToArray();
        DifficultyAt(game, level);
        Call(game, "setupTest");
        return game;
    }

    static SudokuObjectsCell[] Squares(SudokuObjects game)
    {
        return (SudokuObjectsCell[])typeof(SudokuObjects).GetField("_squares", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(game);
    }

    static LatinSquaresData LevelData()
    {
        // the player's and tests' runtime switch for the level files' format (the game project sets it too)
        AppContext.SetSwitch("System.Runtime.Serialization.EnableUnsafeBinaryFormatterSerialization", true);
        var data = new GameObject("levelData").AddComponent<LatinSquaresData>();
        data._levelData = Enumerable.Range(1, 9).Select(n => Resources.Load<TextAsset>("sudokuObjects/size" + n)).ToArray();
        data.DoLoad();
        return data;
    }

    // The game as its scene creates it (fields filled, not yet awake), with its own LoadConfig run.
    static SudokuObjects WithConfig()
    {
        TestHost.Reset();
        var go = new GameObject("SudokuObjects");
        go.SetActive(false);
        var game = go.AddComponent<SudokuObjects>();
        Wiring.Fill(go);
        Call(game, "LoadConfig");
        return game;
    }

    static SudokuObjects.Config.Difficulty DifficultyAt(SudokuObjects game, int level)
    {
        game._currentLevel = level;
        Call(game, "calculateCurrentDifficulty");
        return game._currentDifficulty;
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
