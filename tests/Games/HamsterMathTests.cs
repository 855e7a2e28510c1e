/*
 * Checks the HamsterMath config at its lowest and highest rank, including the separate
 * questionnaire config, and checks the sorter that orders hamsters by value. Hamsters are built as
 * bare components with only their value set, then sorted with Array.Sort.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;
using Difficulty = HamsterMath.Config.Difficulty;

public class HamsterMathTests
{
    [Fact]
    public void ConfigGivesFewPlainNumbersAtTheLowestLevelAndMoreEquationsAtTheTop()
    {
        var game = TestHost.LoadedGame<HamsterMath>();

        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        Assert.Equal(1, low.numberOfStimuli);
        Assert.Equal(10, low.numberRange.high);
        var high = TestHost.DifficultyAt<Difficulty>(game, game._config.maxRank);
        Assert.Equal(2, high.numberOfStimuli);
        Assert.Equal(4, high.numberOfOperators);

        // With the questionnaire flag set, the load uses a config of its own: play starts at level
        // 10 and level 0 gets 45 seconds.
        var questionnaire = TestHost.LoadedGame<HamsterMath>(questionnaire: true);
        Assert.Equal(10, questionnaire._config.startLevel);
        Assert.Equal(45, TestHost.DifficultyAt<Difficulty>(questionnaire, 0).levelTime);
    }

    [Fact]
    public void HamstersSortLowestFirstWhenAscendingAndHighestFirstWhenNot()
    {
        // Values 7, -3 and 12 are given out of order, so both sort directions have work to do.
        var hamsters = new[] { 7, -3, 12 }.Select(v => { var h = new GameObject("h").AddComponent<Hamster>(); h.value = v; return h; }).ToArray();

        // The flag chooses the direction: true gives -3, 7, 12, and false gives 12, 7, -3.
        Array.Sort(hamsters, new HamsterMath.Sorter(true));
        Assert.Equal(new[] { -3, 7, 12 }, hamsters.Select(h => (int)h.value));
        Array.Sort(hamsters, new HamsterMath.Sorter(false));
        Assert.Equal(new[] { 12, 7, -3 }, hamsters.Select(h => (int)h.value));
    }
}
