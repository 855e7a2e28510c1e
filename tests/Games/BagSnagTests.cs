/*
 * Reads bagSnag's difficulty at rank 0 and at its top rank of 20. This game's ceiling is maxRank
 * rather than maxLevel.
 */
using UnityEngine;
using Xunit;
using Difficulty = BagSnag.Config.Difficulty;

// bagSnag: its config through its own LoadConfig and difficulty.
public class BagSnagTests
{
    [Fact]
    public void ConfigFileGivesOneSlowConveyorAtLevelZeroAndThreeFasterAtTheTop()
    {
        var game = TestHost.LoadedGame<BagSnag>();
        Assert.Equal(20, game._config.maxRank);
        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        // The tuple order is conveyors, conveyor speed, bag types and handlers. The speed value
        // falls from 10 to 6 at the top.
        Assert.Equal((1, 10, 2, 2), (low.numConveyors, low.conveyorSpeed, low.numBagTypes, low.numHandlers));
        var high = TestHost.DifficultyAt<Difficulty>(game, 20);
        Assert.Equal((3, 6, 3, 3), (high.numConveyors, high.conveyorSpeed, high.numBagTypes, high.numHandlers));
        Assert.Equal(60, high.levelTime);
    }
}
