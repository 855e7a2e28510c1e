/*
 * Checks that JockeyClub's lowest level asks only for shape matches with hurdles 1200 apart, and
 * its top level mixes colour rules and allows up to four shapes.
 */
using UnityEngine;
using Xunit;
using Difficulty = JockeyClub.Config.Difficulty;

public class JockeyClubTests
{
    [Fact]
    public void ConfigAsksForOneShapeRuleAtTheLowestLevelAndMixedRulesAtTheTop()
    {
        var game = TestHost.LoadedGame<JockeyClub>();

        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        Assert.Equal(1f, low.rules.matchShape);
        Assert.Equal(0f, low.rules.matchColor);
        Assert.Equal(1200f, low.distanceBetweenHurdles);
        var high = TestHost.DifficultyAt<Difficulty>(game, game._config.maxLevel);
        Assert.Equal(0.5f, high.rules.matchColor);
        Assert.Equal(4, high.maxShapes);
    }
}
