/*
 * Reads SuperConnector's config at level 0 and at its maxLevel of 20. It checks that the board
 * grows from 6×6 to 9×9, words from 4 to 10 and answers from 2 to 5.
 */
using UnityEngine;
using Xunit;
using Difficulty = SuperConnector.Config.Difficulty;

public class SuperConnectorTests
{
    [Fact]
    public void ConfigGivesASmallBoardLowAndALargeOneWithMoreWordsHigh()
    {
        var game = TestHost.LoadedGame<SuperConnector>();
        Assert.Equal(20, game._config.maxLevel);

        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        Assert.Equal((6, 6, 4, 2), (low.width, low.height, low.words, low.answers));
        var high = TestHost.DifficultyAt<Difficulty>(game, 20);
        Assert.Equal((9, 9, 10, 5), (high.width, high.height, high.words, high.answers));
    }
}
