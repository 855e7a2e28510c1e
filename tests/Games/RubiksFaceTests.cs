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
}
