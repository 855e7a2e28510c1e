using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

public class HamsterMathTests
{
    [Fact]
    public void ConfigGivesFewPlainNumbersAtTheLowestLevelAndMoreEquationsAtTheTop()
    {
        var game = WithConfig();

        var low = DifficultyAt(game, 0);
        Assert.Equal(1, low.numberOfStimuli);
        Assert.Equal(10, low.numberRange.high);
        var high = DifficultyAt(game, game._config.maxRank);
        Assert.Equal(2, high.numberOfStimuli);
        Assert.Equal(4, high.numberOfOperators);
    }

    [Fact]
    public void TheQuestionnaireReadsItsOwnConfigWithItsStartLevel()
    {
        var game = WithConfig(questionnaire: true);

        Assert.Equal(10, game._config.startLevel);
        Assert.Equal(45, DifficultyAt(game, 0).levelTime);
    }

    [Fact]
    public void HamstersSortLowestFirstWhenAscendingAndHighestFirstWhenNot()
    {
        var hamsters = new[] { 7, -3, 12 }.Select(v => { var h = new GameObject("h").AddComponent<Hamster>(); h.value = v; return h; }).ToArray();

        Array.Sort(hamsters, new HamsterMath.Sorter(true));
        Assert.Equal(new[] { -3, 7, 12 }, hamsters.Select(h => (int)h.value));
        Array.Sort(hamsters, new HamsterMath.Sorter(false));
        Assert.Equal(new[] { 12, 7, -3 }, hamsters.Select(h => (int)h.value));
    }

    // The game as its scene creates it (fields filled, not yet awake), with its config loaded.
    static HamsterMath WithConfig(bool questionnaire = false)
    {
        TestHost.Reset();
        if (questionnaire) UserDataManager.instance.nextQuestionnaire = 0;
        var go = new GameObject("hamsterMath");
        go.SetActive(false);
        var game = go.AddComponent<HamsterMath>();
        Wiring.Fill(go);
        Call(game, "LoadConfig");
        return game;
    }

    static HamsterMath.Config.Difficulty DifficultyAt(HamsterMath game, int level)
    {
        game._currentLevel = level;
        Call(game, "calculateCurrentDifficulty");
        return game._currentDifficulty;
    }

    static object Call(object o, string method, params object[] args)
    {
        return o.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(o, args);
    }
}
