/*
 * Checks matchMaker's config at levels 0 and 20, and that every level's board splits into whole
 * groups of matching cards. It then starts a round with no delay and steps short frames until the
 * first card accepts taps, and checks that this happens only once the card is face down and its
 * flip tween has stopped.
 */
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
            // For example, level 0 gives 4 * 2 = 8 cards in four pairs, and level 20 gives 24
            // cards in twelve pairs; any remainder would leave a card without a match.
            Assert.Equal(0, d.width * d.height % d.matchingCards);
        }
    }

    [Fact]
    public void CardsTakeTapsOnlyOnceTheyHaveTurnedFaceDown()
    {
        TestHost.Reset();
        TestHost.StartGame("matchMaker", 0f);
        var card = TestHost.Get<MatchMakerCard[]>(TestHost.Find<MatchMaker>(), "_cards")[0];
        // 500 frames of 0.02 s cap the wait at 10 s of game time; the loop ends on the frame the
        // collider is enabled.
        for (int frame = 0; frame < 500 && !card.GetComponent<BoxCollider>().enabled; frame++)
            TestHost.Run(0.02f);

        Assert.Equal(MatchMakerCard.State.BackFace, card.state);
        // The width tween drives the turn, so a still-running tween here would mean taps were
        // enabled mid-flip.
        Assert.False(card.GetComponent<TweenWidth>().enabled, "the card is still turning");
    }
}
