using System.Reflection;
using UnityEngine;
using Xunit;

public class SlotMachineTests
{
    [Fact]
    public void ConfigGivesTwoWheelsLowAndFourWithDecoysHigh()
    {
        var game = WithConfig();
        Assert.Equal(20, game._config.maxRank);

        var low = DifficultyAt(game, 0);
        Assert.Equal((2, 0, 5), (low.curAnswer, low.extSymbols, low.maxValue));
        var high = DifficultyAt(game, 20);
        Assert.Equal((4, 2, 9, 10), (high.curAnswer, high.extSymbols, high.maxValue, high.numRounds));
    }

    // The game as its scene creates it (fields filled, not yet awake), with its own LoadConfig run.
    static SlotMachine WithConfig()
    {
        TestHost.Reset();
        var go = new GameObject("SlotMachine");
        go.SetActive(false);
        var game = go.AddComponent<SlotMachine>();
        Wiring.Fill(go);
        Call(game, "LoadConfig");
        return game;
    }

    static SlotMachine.Config.Difficulty DifficultyAt(SlotMachine game, int level)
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
