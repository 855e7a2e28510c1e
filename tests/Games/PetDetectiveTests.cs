using UnityEngine;
using Xunit;
using Difficulty = PetDetective.Config.Difficulty;

public class PetDetectiveTests
{
    [Fact]
    public void ConfigGivesSmallOneBackGridAtLevelZeroAndFullFourBackGridAtTheTop()
    {
        var game = TestHost.LoadedGame<PetDetective>();
        Assert.Equal(20, game._config.maxLevel);

        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        Assert.Equal(3, low.gridSize);
        Assert.Equal(1, low.nBackValue);

        var high = TestHost.DifficultyAt<Difficulty>(game, 99);
        Assert.Equal(20, game._currentLevel);
        Assert.Equal(15, high.gridSize);
        Assert.Equal(4, high.nBackValue);
        Assert.Equal(60f, high.levelTime);
    }
}
