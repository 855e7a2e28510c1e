using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

// crazyQuilt: its config through its own LoadConfig and difficulty.
public class CrazyQuiltTests
{
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    // The game as the scene makes it (serialized fields filled, no Awake), with its config loaded.
    static CrazyQuilt Loaded(bool questionnaire = false)
    {
        TestHost.Reset();
        if (questionnaire) UserDataManager.instance.nextQuestionnaire = 0;
        var go = GameObject.CreatePrefab("crazyQuilt");
        var game = go.AddComponent<CrazyQuilt>();
        Wiring.Fill(go);
        Call(game, "LoadConfig");
        return game;
    }

    static object Call(object o, string method, params object[] args)
    {
        return o.GetType().GetMethod(method, Any).Invoke(o, args);
    }

    static CrazyQuilt.Config.Difficulty At(CrazyQuilt game, int level)
    {
        game._currentLevel = level;
        Call(game, "calculateCurrentDifficulty");
        return game._currentDifficulty;
    }

    [Fact]
    public void ConfigFileGivesOneBackAtLevelZeroAndThreeBackAtTheTop()
    {
        var game = Loaded();
        Assert.Equal(20, game._config.maxRank);
        var low = At(game, 0);
        Assert.Equal(1, low.nBack);
        Assert.Equal(0.5f, low.matchingChance, 3);
        var high = At(game, 20);
        Assert.Equal(3, high.nBack);
        Assert.Equal(0.25f, high.transitionSpeed, 3);
        Assert.Equal(60, high.levelTime);
    }
}
