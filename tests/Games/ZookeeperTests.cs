using UnityEngine;
using Xunit;
using Difficulty = Zookeeper.Config.Difficulty;

public class ZookeeperTests
{
    [Fact]
    public void ConfigGivesFewAnimalsOneWayLowAndManyBothWaysHigh()
    {
        var game = TestHost.LoadedGame<Zookeeper>();
        Assert.Equal(20, game._config.maxLevel);

        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        Assert.Equal((3, 1, 1, 3), (low.numberOfTypes, low.promptType, low.movementType, low.buttonAmount));
        var high = TestHost.DifficultyAt<Difficulty>(game, 20);
        Assert.Equal((8, 2, 5, 5), (high.numberOfTypes, high.promptType, high.movementType, high.buttonAmount));
    }
}
