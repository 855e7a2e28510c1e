using System.Reflection;
using UnityEngine;
using Xunit;

public class ShapeChefTests
{
    // The game as its scene holds it (serialized fields filled, not yet awake), its config loaded.
    static ShapeChef LoadedGame()
    {
        TestHost.Reset();
        var go = new GameObject("ShapeChef");
        go.SetActive(false);
        var game = go.AddComponent<ShapeChef>();
        Wiring.Fill(go);
        Call(game, "LoadConfig");
        return game;
    }

    static object Call(object o, string method) =>
        o.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(o, null);

    [Fact]
    public void ConfigGivesTwoByTwoTrayAtLevelZeroAndFourByFourAtTheTop()
    {
        var game = LoadedGame();

        game._currentLevel = 0;
        Call(game, "calculateCurrentDifficulty");
        Assert.Equal(2, game._currentDifficulty.width);
        Assert.Equal(2, game._currentDifficulty.height);

        game._currentLevel = 99;
        Call(game, "calculateCurrentDifficulty");
        Assert.Equal(20, game._currentLevel);
        Assert.Equal(4, game._currentDifficulty.width);
        Assert.Equal(4, game._currentDifficulty.height);
        Assert.Equal(0, game._config.startLevel);
    }

    [Fact]
    public void QuestionnaireRunLoadsTheQuestionnaireConfig()
    {
        TestHost.Reset();
        UserDataManager.instance.nextQuestionnaire = 0;
        var go = new GameObject("ShapeChef");
        go.SetActive(false);
        var game = go.AddComponent<ShapeChef>();
        Wiring.Fill(go);
        Call(game, "LoadConfig");

        Assert.Equal(5, game._config.startLevel);
        Assert.Equal(45f, game._config.lowestDifficulty.levelTime);
    }
}
