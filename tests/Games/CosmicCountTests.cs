using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

// cosmicCount: its config through its own LoadConfig and difficulty.
public class CosmicCountTests
{
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    // The game as the scene makes it (serialized fields filled, no Awake), with its config loaded.
    static CosmicCount Loaded(bool questionnaire = false)
    {
        TestHost.Reset();
        if (questionnaire) UserDataManager.instance.nextQuestionnaire = 0;
        var go = GameObject.CreatePrefab("cosmicCount");
        var game = go.AddComponent<CosmicCount>();
        Wiring.Fill(go);
        Call(game, "LoadConfig");
        return game;
    }

    static object Call(object o, string method, params object[] args)
    {
        return o.GetType().GetMethod(method, Any).Invoke(o, args);
    }

    static CosmicCount.Config.Difficulty At(CosmicCount game, int level)
    {
        game._currentLevel = level;
        Call(game, "calculateCurrentDifficulty");
        return game._currentDifficulty;
    }

    [Fact]
    public void ConfigFileGivesATwoByTwoBoardAtLevelZeroAndFourByFiveAtTheTop()
    {
        var game = Loaded();
        Assert.Equal(50, game._config.maxLevel);
        var low = At(game, 0);
        Assert.Equal((2, 2, 1, 4, 20), (low.width, low.height, low.operandValue.min, low.operandValue.max, low.maximumValue));
        var high = At(game, 50);
        Assert.Equal((4, 5, 2, 10, 99), (high.width, high.height, high.operandValue.min, high.operandValue.max, high.maximumValue));
        Assert.Equal(60f, high.levelTime);
    }
}
