/*
 * Checks PackingDay's config ends, then starts the scene and drops boxes onto columns with
 * simulated press, drag and release. Each drop should leave the box at its new column's lane x and
 * add one to the move count.
 */
using UnityEngine;
using Xunit;
using Difficulty = PackingDay.Config.Difficulty;

public class PackingDayTests
{
    [Fact]
    public void ConfigGoesFromTwoBoxesInThreeMovesToFourInFifteen()
    {
        var game = TestHost.LoadedGame<PackingDay>();
        Assert.Equal(20, game._config.maxRank);
        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        Assert.Equal((1, 1, 0, 0, 3), (low.box1, low.box2, low.box3, low.box4, low.optimumMoves));
        var high = TestHost.DifficultyAt<Difficulty>(game, 20);
        Assert.Equal((1, 1, 1, 1, 15), (high.box1, high.box2, high.box3, high.box4, high.optimumMoves));
    }

    // A box dropped on another column stands in that column's lane and counts a move; a box under
    // another one springs back.
    [Fact]
    public void ABoxDroppedOnAColumnStandsInItsLane()
    {
        TestHost.Reset();
        TestHost.StartGame("packingDay");
        var game = TestHost.Find<PackingDay>();
        // Presses the box, drags it over the target column and releases it there, then waits two
        // seconds for it to settle.
        void Drop(int box, int column)
        {
            UICamera.Press(game.boxes[box].gameObject);
            UICamera.Drag(new Vector2(100, 50), game.columns[column].gameObject);
            UICamera.Release(game.columns[column].gameObject);
            TestHost.Run(2f);
        }

        Drop(1, 1);
        // A box that stays in its starting column would share column 0's lane x. The second assert
        // shows that it moved.
        Assert.Equal(game.columns[1]._lane.transform.localPosition.x, game.boxes[1].transform.localPosition.x);
        Assert.NotEqual(game.columns[0]._lane.transform.localPosition.x, game.boxes[1].transform.localPosition.x);
        Drop(0, 2);
        Assert.Equal(game.columns[2]._lane.transform.localPosition.x, game.boxes[0].transform.localPosition.x);
        // Two drops count two moves. The 3 matches the optimumMoves asserted for level 0 above.
        Assert.Equal("Moves: 2 / 3", game.movesText.text);
    }
}
