/*
 * Reads ShapesAndShades' config at level 0 and at its maxLevel of 20. It checks that the sequence
 * grows from 2 to 8, the display time falls from 3 s to 1 s, and the colour-match frequency rises
 * from 0 to 1.
 */
using UnityEngine;
using Xunit;
using Difficulty = ShapesAndShades.Config.Difficulty;

public class ShapesAndShadesTests
{
    [Fact]
    public void ConfigGivesShortSlowSequencesLowAndLongFastOnesHigh()
    {
        var game = TestHost.LoadedGame<ShapesAndShades>();
        Assert.Equal(20, game._config.maxLevel);

        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        Assert.Equal((2, 3f, 0f), (low.sequence, low.displayTime, low.matchColorFrequency));
        var high = TestHost.DifficultyAt<Difficulty>(game, 20);
        Assert.Equal((8, 1f, 1f), (high.sequence, high.displayTime, high.matchColorFrequency));
    }
}
