using UnityEngine;
using Xunit;
using Difficulty = GarberoFair.Config.Difficulty;

public class GarberoFairTests
{
    [Fact]
    public void ConfigGivesASlowWheelAtTheLowestLevelAndAFastOneAtTheTop()
    {
        var game = TestHost.LoadedGame<GarberoFair>();

        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        Assert.Equal(20f, low.wheelRotationSpeed);
        Assert.Equal(3f, low.kidWaitTimeMin);
        var high = TestHost.DifficultyAt<Difficulty>(game, game._config.maxLevel);
        Assert.Equal(8f, high.wheelRotationSpeed);
        Assert.Equal(1.5f, high.kidWaitTimeMin);
    }
}
