using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

// colorRoll: its configs (also the questionnaire's) through its own LoadConfig and difficulty.
public class ColorRollTests
{
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    // The game as the scene makes it (serialized fields filled, no Awake), with its config loaded.
    static ColorRoll Loaded(bool questionnaire = false)
    {
        TestHost.Reset();
        if (questionnaire) UserDataManager.instance.nextQuestionnaire = 0;
        var go = GameObject.CreatePrefab("colorRoll");
        var game = go.AddComponent<ColorRoll>();
        Wiring.Fill(go);
        Call(game, "LoadConfig");
        return game;
    }

    static object Call(object o, string method, params object[] args)
    {
        return o.GetType().GetMethod(method, Any).Invoke(o, args);
    }

    static ColorRoll.Config.Difficulty At(ColorRoll game, int level)
    {
        game._currentLevel = level;
        Call(game, "calculateCurrentDifficulty");
        return game._currentDifficulty;
    }

    [Fact]
    public void ConfigFileGivesTwoLanesOfFewWedgesAtLevelZeroAndFourAtTheTop()
    {
        var game = Loaded();
        Assert.Equal(50, game._config.maxLevel);
        var low = At(game, 0);
        Assert.Equal((2, 3, 3, 2, 3, 1), (low.lanes, low.shapes, low.colors, low.minWedges, low.maxWedges, low.allowInverse));
        var high = At(game, 50);
        Assert.Equal((4, 6, 6, 3, 6, 0), (high.lanes, high.shapes, high.colors, high.minWedges, high.maxWedges, high.allowInverse));
        Assert.Equal(3f, high.rollSpeed, 3);
    }

    [Fact]
    public void QuestionnaireReadsItsOwnConfig()
    {
        var game = Loaded(questionnaire: true);
        Assert.Equal(5, game._config.startLevel);
        Assert.Equal(45f, At(game, 0).levelTime);
    }
}
