/*
 * Checks that JuiceBoxHero's lowest level always asks for the fruit colour with no bubble-word
 * mode, and its top level splits the split modes and word meanings by set weights.
 */
using UnityEngine;
using Xunit;
using Difficulty = JuiceBoxHero.Config.Difficulty;

public class JuiceBoxHeroTests
{
    [Fact]
    public void ConfigAsksOnlyForTheFruitColourAtTheLowestLevelAndMixesSplitModesAtTheTop()
    {
        var game = TestHost.LoadedGame<JuiceBoxHero>();

        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        Assert.Equal(1f, low.fruitColorFrequency);
        Assert.Equal(0f, low.modes.fruitColorBubbleWord);
        var high = TestHost.DifficultyAt<Difficulty>(game, game._config.maxLevel);
        Assert.Equal(0.25f, high.wordMeaningFrequency);
        Assert.Equal(0.75f, high.modes.wordColorBubbleColor);
    }
}
