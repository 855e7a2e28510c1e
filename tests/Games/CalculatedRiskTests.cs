using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

// calculatedRisk: its config through its own LoadConfig and difficulty.
public class CalculatedRiskTests
{
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    // The game as the scene makes it (serialized fields filled, no Awake), with its config loaded.
    static CalculatedRisk Loaded(bool questionnaire = false)
    {
        TestHost.Reset();
        if (questionnaire) UserDataManager.instance.nextQuestionnaire = 0;
        var go = GameObject.CreatePrefab("calculatedRisk");
        var game = go.AddComponent<CalculatedRisk>();
        Wiring.Fill(go);
        Call(game, "LoadConfig");
        return game;
    }

    static object Call(object o, string method, params object[] args)
    {
        return o.GetType().GetMethod(method, Any).Invoke(o, args);
    }

    static CalculatedRisk.Config.Difficulty At(CalculatedRisk game, int level)
    {
        game._currentLevel = level;
        Call(game, "calculateCurrentDifficulty");
        return game._currentDifficulty;
    }

    [Fact]
    public void ConfigFileGivesTheFirstModeAtLevelZeroAndTheThirdAtTheTop()
    {
        var game = Loaded();
        Assert.Equal(50, game._config.maxLevel);
        var low = At(game, 0);
        Assert.Equal((1, 1, 1, 3, 20), (low.gameMode, low.number1, low.number2, low.numAnswers, low.answerVariance));
        var high = At(game, 50);
        Assert.Equal((3, 4, 4, 5, 5), (high.gameMode, high.number1, high.number2, high.numAnswers, high.answerVariance));
        Assert.Equal(0.8f, high.enemyCorrectChance, 3);
    }
}
