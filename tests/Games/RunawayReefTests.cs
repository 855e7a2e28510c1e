using System.Reflection;
using UnityEngine;
using Xunit;

public class RunawayReefTests
{
    // The game as its scene holds it (serialized fields filled, not yet awake), its config loaded.
    static RunawayReef LoadedGame()
    {
        TestHost.Reset();
        var go = new GameObject("RunawayReef");
        go.SetActive(false);
        var game = go.AddComponent<RunawayReef>();
        Wiring.Fill(go);
        Call(game, "LoadConfig");
        return game;
    }

    static object Call(object o, string method) =>
        o.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(o, null);

    [Fact]
    public void ConfigGivesSmallSwarmsAtLevelZeroAndBigMixedSwarmsAtTheTop()
    {
        var game = LoadedGame();

        game._currentLevel = 0;
        Call(game, "calculateCurrentDifficulty");
        Assert.Equal(1, game._currentDifficulty.fishTypes);
        Assert.Equal(5, game._currentDifficulty.maxSwarmSize);

        game._currentLevel = 99;
        Call(game, "calculateCurrentDifficulty");
        Assert.Equal(20, game._currentLevel);
        Assert.Equal(3, game._currentDifficulty.fishTypes);
        Assert.Equal(12, game._currentDifficulty.maxSwarmSize);
        Assert.Equal(0, game._config.startLevel);
    }

    [Fact]
    public void QuestionnaireRunLoadsTheQuestionnaireConfig()
    {
        TestHost.Reset();
        UserDataManager.instance.nextQuestionnaire = 0;
        var go = new GameObject("RunawayReef");
        go.SetActive(false);
        var game = go.AddComponent<RunawayReef>();
        Wiring.Fill(go);
        Call(game, "LoadConfig");

        Assert.Equal(5, game._config.startLevel);
        Assert.Equal(45f, game._config.lowestDifficulty.levelTime);
    }
}
