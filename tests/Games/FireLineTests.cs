using System.Reflection;
using UnityEngine;
using Xunit;

public class FireLineTests
{
    [Fact]
    public void ConfigGivesOneSlowAnswerAtTheLowestLevelAndThreeFastOnesAtTheTop()
    {
        var game = WithConfig();

        var low = DifficultyAt(game, 0);
        Assert.Equal(1, low.numberOfAnswers);
        Assert.Equal(60, low.fallingSpeed);
        var high = DifficultyAt(game, game._config.maxLevel);
        Assert.Equal(3, high.numberOfAnswers);
        Assert.Equal(20, high.fallingSpeed);
        Assert.Equal(-50, high.answerRange.low);
    }

    [Fact]
    public void EquationsEvaluateWithOperatorPrecedenceAndFractionalDivision()
    {
        Assert.Equal(14, FireLine.Evaluate("2+3*4"));
        Assert.Equal(-3, FireLine.Evaluate("5-8"));
        Assert.Equal(3.5, FireLine.Evaluate("7/2"));
    }

    // The game as its scene creates it (fields filled, not yet awake), with its config loaded.
    static FireLine WithConfig()
    {
        TestHost.Reset();
        var go = new GameObject("fireLine");
        go.SetActive(false);
        var game = go.AddComponent<FireLine>();
        Wiring.Fill(go);
        Call(game, "LoadConfig");
        return game;
    }

    static FireLine.Config.Difficulty DifficultyAt(FireLine game, int level)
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
