using System.Linq;
using UnityEngine;
using Xunit;
using Difficulty = SudokuObjects.Config.Difficulty;

public class SudokuObjectsTests
{
    [Fact]
    public void ConfigGivesSmallEasyBoardsLowAndNineByNineHardOnesHigh()
    {
        var game = TestHost.LoadedGame<SudokuObjects>();
        Assert.Equal(20, game._config.maxLevel);

        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        Assert.Equal((3, 0, 2), (low.size, low.complexity, low.additionalBaked));
        var high = TestHost.DifficultyAt<Difficulty>(game, 20);
        Assert.Equal((9, 3, 0, 10), (high.size, high.complexity, high.additionalBaked, high.numRounds));
    }

    [Fact]
    public void LevelDataHoldsValidBoardsForEverySizeAndComplexityTheConfigUses()
    {
        TestHost.Reset();
        TestHost.AssertLatinBoards(TestHost.LatinLevels("sudokuObjects", 9), 9);
    }

    // A board set up by the game's own setupTest at the top level: 81 cells (an outline sprite, a fruit
    // sprite child), nine answer buttons and the level files, as the scene holds them.
    [Fact]
    public void ANineByNineBoardLaysItsCellsAtTheSmallSizeAndShowsOpenCellsInTheDefaultColour()
    {
        var game = TestHost.LoadedGame<SudokuObjects>();
        TestHost.Set(game, "_levelData", TestHost.LatinLevels("sudokuObjects", 9));
        var cells = Enumerable.Range(0, 81).Select(i =>
        {
            var go = new GameObject("cell " + i, typeof(UISprite), typeof(BoxCollider), typeof(TweenPosition), typeof(TweenColor));
            var fruit = new GameObject("fruit", typeof(UISprite));
            fruit.transform.SetParent(go.transform, false);
            return go.AddComponent<SudokuObjectsCell>();
        }).ToArray();
        Engine.Step();   // the cells' Start
        TestHost.Set(game, "_squares", cells);
        TestHost.Set(game, "_answers", Enumerable.Range(0, 9).Select(i => new GameObject("answer " + i).AddComponent<SudokuObjectsAnswer>()).ToArray());
        game._answerGrid.gameObject.AddComponent<UIWidget>();
        game._smallSquareSize = 60;
        game._squarePadding = 4;
        game._defaultNumberColor = Color.red;
        game._allShapeColors = Enumerable.Range(0, 9).Select(i => new Color(i / 9f, 0.5f, 0.5f)).ToArray();
        TestHost.DifficultyAt<Difficulty>(game, 20);

        TestHost.Call(game, "setupTest");

        Assert.Equal(9, game._currentDifficulty.size);
        Assert.Equal(60 + 4, game._squaresGrid.cellWidth);
        Assert.All(cells, c => Assert.Equal(60, c.size));
        var open = cells.Where(c => c.GetComponent<BoxCollider>().enabled).ToList();
        Assert.NotEmpty(open);
        Assert.All(open, c => Assert.Equal(Color.red, c.transform.GetChild(0).GetComponent<UISprite>().color));
    }

    // The lowest level bakes additionalBaked hints into a 3x3 board of complexity 0; every such board
    // must keep an open cell after them, or the round has nothing to answer and never ends.
    [Fact]
    public void EveryLowestLevelBoardKeepsAnOpenCellAfterItsHints()
    {
        var game = TestHost.LoadedGame<SudokuObjects>();
        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        var data = TestHost.LatinLevels("sudokuObjects", 9);

        Assert.All(data.randomLevel._levels[low.size - 1][low.complexity], level => Assert.True(level.cells.Count(c => !c.filled) > low.additionalBaked));
    }
}
