using UnityEngine;
using Xunit;
using Difficulty = RunawayReef.Config.Difficulty;

public class RunawayReefTests
{
    [Fact]
    public void ConfigGivesSmallSwarmsAtLevelZeroAndBigMixedSwarmsAtTheTop()
    {
        var game = TestHost.LoadedGame<RunawayReef>();

        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        Assert.Equal(1, low.fishTypes);
        Assert.Equal(5, low.maxSwarmSize);

        var high = TestHost.DifficultyAt<Difficulty>(game, 99);
        Assert.Equal(20, game._currentLevel);
        Assert.Equal(3, high.fishTypes);
        Assert.Equal(12, high.maxSwarmSize);
        Assert.Equal(0, game._config.startLevel);

        var questionnaire = TestHost.LoadedGame<RunawayReef>(questionnaire: true);
        Assert.Equal(5, questionnaire._config.startLevel);
        Assert.Equal(45f, questionnaire._config.lowestDifficulty.levelTime);
    }
}
