using System.Linq;
using UnityEngine;
using Xunit;
using Difficulty = RubiksFace.Config.Difficulty;

public class RubiksFaceTests
{
    [Fact]
    public void ConfigGivesTwoColoursOneSwapAtLevelZeroAndFourColoursFourSwapsAtTheTop()
    {
        var game = TestHost.LoadedGame<RubiksFace>();

        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        Assert.Equal(2, low.ColorCount);
        Assert.Equal(1, low.Swaps);

        var high = TestHost.DifficultyAt<Difficulty>(game, 99);
        Assert.Equal(20, game._currentLevel);
        Assert.Equal(4, high.ColorCount);
        Assert.Equal(4, high.Swaps);
        Assert.Equal(300, high.correctScore);
    }

    // The scramble turns a row or a column round by one, the end tile wrapping to the other end.
    [Fact]
    public void RowsAndColumnsTurnRoundByOneWithWrapping()
    {
        var game = TestHost.LoadedGame<RubiksFace>();
        game._answerGrid.maxPerLine = 3;
        int[,] Grid() => new int[,] { { 0, 1, 2 }, { 3, 4, 5 }, { 6, 7, 8 } };

        var left = Grid();
        TestHost.Call(game, "rotateLeft", left, Grid(), 1);
        Assert.Equal(new[] { 4, 5, 3 }, new[] { left[1, 0], left[1, 1], left[1, 2] });

        var right = Grid();
        TestHost.Call(game, "rotateRight", right, Grid(), 0);
        Assert.Equal(new[] { 2, 0, 1 }, new[] { right[0, 0], right[0, 1], right[0, 2] });

        var up = Grid();
        TestHost.Call(game, "rotateUp", up, Grid(), 2);
        Assert.Equal(new[] { 5, 8, 2 }, new[] { up[0, 2], up[1, 2], up[2, 2] });

        var down = Grid();
        TestHost.Call(game, "rotateDown", down, Grid(), 0);
        Assert.Equal(new[] { 6, 0, 3 }, new[] { down[0, 0], down[1, 0], down[2, 0] });
    }

    // The tiles sit in their cells in the scene, so the homes Start records are those cells: the
    // answer's row or column dragged the wrong way by part of a cell turns the other way, every tile
    // springing to a cell of its own, and is not scored; the same line then dragged the right way
    // (twice, to undo the wrong turn) rebuilds the answer and scores.
    [Fact]
    public void ALineDraggedTheWrongWayIsNotScoredAndTheRightWayScores()
    {
        TestHost.Reset();
        UserDataManager.instance.gameData["rubiksFace"].user.difficultyLevel = 0;   // one move
        TestHost.StartGame("rubiksFace");
        var game = TestHost.Find<RubiksFace>();
        var tiles = TestHost.Get<RubiksTile[,]>(game, "_currentTileLayout");
        var answer = TestHost.Get<RubiksTile[]>(game, "_answerTiles").Select(t => t.color).ToArray();
        Color32 At(int y, int x) => tiles[(y + 3) % 3, (x + 3) % 3].color;
        // the one move (line, horizontal?, step +1 right/down or -1) whose result is the answer
        var move = (from line in Enumerable.Range(0, 3) from across in new[] { true, false } from step in new[] { 1, -1 }
                    where Enumerable.Range(0, 9).All(i => answer[i].Equals(across
                        ? (i / 3 == line ? At(line, i % 3 - step) : At(i / 3, i % 3))
                        : (i % 3 == line ? At(i / 3 - step, line) : At(i / 3, i % 3))))
                    select (line, across, step)).First();
        void Drag(int step)
        {
            var tile = move.across ? tiles[move.line, 0] : tiles[0, move.line];
            UICamera.Press(tile.gameObject);
            UICamera.Drag(move.across ? new Vector2(60 * step, 0) : new Vector2(0, -60 * step), tile.gameObject);
            UICamera.Release(tile.gameObject);
            TestHost.Run(2);
        }

        Drag(-move.step);
        Assert.Equal(0, TestHost.Find<MenuBar>().score);
        Assert.Equal(9, game._tilesGrid.GetComponentsInChildren<RubiksTile>().Select(t => t.transform.localPosition).Distinct().Count());

        Drag(move.step);
        Drag(move.step);
        Assert.True(TestHost.Find<MenuBar>().score > 0);
    }
}
