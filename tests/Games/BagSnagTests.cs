using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

// bagSnag: its config through its own LoadConfig and difficulty.
public class BagSnagTests
{
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    // The game as the scene makes it (serialized fields filled, no Awake), with its config loaded.
    static BagSnag Loaded(bool questionnaire = false)
    {
        TestHost.Reset();
        if (questionnaire) UserDataManager.instance.nextQuestionnaire = 0;
        var go = GameObject.CreatePrefab("bagSnag");
        var game = go.AddComponent<BagSnag>();
        Wiring.Fill(go);
        Call(game, "LoadConfig");
        return game;
    }

    static object Call(object o, string method, params object[] args)
    {
        return o.GetType().GetMethod(method, Any).Invoke(o, args);
    }

    static BagSnag.Config.Difficulty At(BagSnag game, int level)
    {
        game._currentLevel = level;
        Call(game, "calculateCurrentDifficulty");
        return game._currentDifficulty;
    }

    [Fact]
    public void ConfigFileGivesOneSlowConveyorAtLevelZeroAndThreeFasterAtTheTop()
    {
        var game = Loaded();
        Assert.Equal(20, game._config.maxRank);
        var low = At(game, 0);
        Assert.Equal((1, 10, 2, 2), (low.numConveyors, low.conveyorSpeed, low.numBagTypes, low.numHandlers));
        var high = At(game, 20);
        Assert.Equal((3, 6, 3, 3), (high.numConveyors, high.conveyorSpeed, high.numBagTypes, high.numHandlers));
        Assert.Equal(60, high.levelTime);
    }
}
