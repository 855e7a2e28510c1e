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
}
