using UnityEngine;
using Xunit;
using Difficulty = MatchMaker.Config.Difficulty;

public class MatchMakerTests
{
    [Fact]
    public void ConfigDealsWholePairsAtEveryLevelFromAFewCardsToAFullSingleThenDoubleSidedBoard()
    {
        var game = TestHost.LoadedGame<MatchMaker>();
        Assert.Equal(150, game._config.cardSizeLarge);
        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        Assert.Equal((4, 2, 2, 0f), (low.width, low.height, low.matchingCards, low.doubleSided));
        var high = TestHost.DifficultyAt<Difficulty>(game, 20);
        Assert.Equal((4, 6, 2, 1f), (high.width, high.height, high.matchingCards, high.doubleSided));
        // setupTest deals width * height / matchingCards groups to width * height cards
        for (int level = 0; level <= game._config.maxLevel; level++)
        {
            var d = TestHost.DifficultyAt<Difficulty>(game, level);
            // The cards must split into whole groups of matchingCards, or some cards would have no
            // group.
            Assert.Equal(0, d.width * d.height % d.matchingCards);
        }
    }
}
