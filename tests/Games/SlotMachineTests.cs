/*
 * Reads SlotMachine's config at rank 0 and at its maxRank of 20. It checks that wheels go from 2
 * to 4, decoys from 0 to 2 and the top value from 5 to 9, with 10 rounds at the top.
 */
using UnityEngine;
using Xunit;
using Difficulty = SlotMachine.Config.Difficulty;

public class SlotMachineTests
{
    [Fact]
    public void ConfigGivesTwoWheelsLowAndFourWithDecoysHigh()
    {
        var game = TestHost.LoadedGame<SlotMachine>();
        Assert.Equal(20, game._config.maxRank);

        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        Assert.Equal((2, 0, 5), (low.curAnswer, low.extSymbols, low.maxValue));
        var high = TestHost.DifficultyAt<Difficulty>(game, 20);
        Assert.Equal((4, 2, 9, 10), (high.curAnswer, high.extSymbols, high.maxValue, high.numRounds));
    }
}
