using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

// arbitraryScales: its config through its own LoadConfig and difficulty.
public class ArbitraryScalesTests
{
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    // The game as the scene makes it (serialized fields filled, no Awake), with its config loaded.
    static ArbitraryScales Loaded(bool questionnaire = false)
    {
        TestHost.Reset();
        if (questionnaire) UserDataManager.instance.nextQuestionnaire = 0;
        var go = GameObject.CreatePrefab("arbitraryScales");
        var game = go.AddComponent<ArbitraryScales>();
        Wiring.Fill(go);
        Call(game, "LoadConfig");
        return game;
    }

    static object Call(object o, string method, params object[] args)
    {
        return o.GetType().GetMethod(method, Any).Invoke(o, args);
    }

    static ArbitraryScales.Config.Difficulty At(ArbitraryScales game, int level)
    {
        game._currentLevel = level;
        Call(game, "calculateCurrentDifficulty");
        return game._currentDifficulty;
    }

    [Fact]
    public void ConfigFileGivesThreeLightWeightsAtLevelZeroAndSixAtTheTop()
    {
        var game = Loaded();
        Assert.Equal(50, game._config.maxLevel);
        var low = At(game, 0);
        Assert.Equal((3, 2, 1, 2), (low.totalWeights, low.answerWeights, low.massDifference, low.weightsPerBasketMax));
        var high = At(game, 50);
        Assert.Equal((6, 4, 3, 3), (high.totalWeights, high.answerWeights, high.massDifference, high.weightsPerBasketMax));
        Assert.Equal(10, high.numRounds);
    }
}
