using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

// brickLayer: its config through its own LoadConfig and difficulty.
public class BrickLayerTests
{
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    // The game as the scene makes it (serialized fields filled, no Awake), with its config loaded.
    static BrickLayer Loaded(bool questionnaire = false)
    {
        TestHost.Reset();
        if (questionnaire) UserDataManager.instance.nextQuestionnaire = 0;
        var go = GameObject.CreatePrefab("brickLayer");
        var game = go.AddComponent<BrickLayer>();
        Wiring.Fill(go);
        Call(game, "LoadConfig");
        return game;
    }

    static object Call(object o, string method, params object[] args)
    {
        return o.GetType().GetMethod(method, Any).Invoke(o, args);
    }

    static BrickLayer.Config.Difficulty At(BrickLayer game, int level)
    {
        game._currentLevel = level;
        Call(game, "calculateCurrentDifficulty");
        return game._currentDifficulty;
    }

    [Fact]
    public void ConfigFileGivesOneStreamOfFewShapesAtLevelZeroAndFourAtTheTop()
    {
        var game = Loaded();
        Assert.Equal(50, game._config.maxLevel);
        var low = At(game, 0);
        Assert.Equal((1, 2, 2, 10), (low.numStreams, low.stimulus.colors, low.stimulus.shapes, low.sequenceLength));
        var high = At(game, 50);
        Assert.Equal((4, 5, 5, 20), (high.numStreams, high.stimulus.colors, high.stimulus.shapes, high.sequenceLength));
        Assert.Equal(60f, high.levelTime);
    }
}
