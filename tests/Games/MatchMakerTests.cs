using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

public class MatchMakerTests
{
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

    // The game as its scene holds it, not yet awake; its own LoadConfig has read the config.
    static MatchMaker Game()
    {
        TestHost.Reset();
        var go = new GameObject("MatchMaker");
        go.SetActive(false);
        var game = go.AddComponent<MatchMaker>();
        Wiring.Fill(go);
        Call(game, "LoadConfig");
        return game;
    }

    static object Call(object o, string method) => o.GetType().GetMethod(method, Any).Invoke(o, null);

    static MatchMaker.Config.Difficulty At(MatchMaker game, int level)
    {
        game._currentLevel = level;
        Call(game, "calculateCurrentDifficulty");
        return game._currentDifficulty;
    }

    [Fact]
    public void ConfigDealsWholePairsAtEveryLevelFromAFewCardsToAFullSingleThenDoubleSidedBoard()
    {
        var game = Game();
        Assert.Equal(150, game._config.cardSizeLarge);
        var low = At(game, 0);
        Assert.Equal((4, 2, 2, 0f), (low.width, low.height, low.matchingCards, low.doubleSided));
        var high = At(game, 20);
        Assert.Equal((4, 6, 2, 1f), (high.width, high.height, high.matchingCards, high.doubleSided));
        // setupTest deals width * height / matchingCards groups to width * height cards
        for (int level = 0; level <= game._config.maxLevel; level++)
        {
            var d = At(game, level);
            Assert.Equal(0, d.width * d.height % d.matchingCards);
        }
    }
}
