using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

// alchemistsVials: its config through its own LoadConfig and difficulty, and the solver that picks each round's target.
public class AlchemistsVialsTests
{
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    // The game as the scene makes it (serialized fields filled, no Awake), with its config loaded.
    static AlchemistsVials Loaded(bool questionnaire = false)
    {
        TestHost.Reset();
        if (questionnaire) UserDataManager.instance.nextQuestionnaire = 0;
        var go = GameObject.CreatePrefab("alchemistsVials");
        var game = go.AddComponent<AlchemistsVials>();
        Wiring.Fill(go);
        Call(game, "LoadConfig");
        return game;
    }

    static object Call(object o, string method, params object[] args)
    {
        return o.GetType().GetMethod(method, Any).Invoke(o, args);
    }

    static AlchemistsVials.Config.Difficulty At(AlchemistsVials game, int level)
    {
        game._currentLevel = level;
        Call(game, "calculateCurrentDifficulty");
        return game._currentDifficulty;
    }

    [Fact]
    public void ConfigFileGivesTwoSmallVialsAtLevelZeroAndThreeLargerAtTheTop()
    {
        var game = Loaded();
        Assert.Equal(50, game._config.maxLevel);
        var low = At(game, 0);
        Assert.Equal((2, 7, 3, 5), (low.numVials, low.maxVolume, low.maxMoves, low.numRounds));
        var high = At(game, 50);
        Assert.Equal((3, 20, 8, 10), (high.numVials, high.maxVolume, high.maxMoves, high.numRounds));
        Assert.Equal(0.8f, high.volumeRange, 3);
    }

    [Fact]
    public void SolverTargetIsALevelNoSingleVialMeasuresAndItTakesPours()
    {
        var solve = typeof(GameFramework).Assembly.GetType("AlchemistsSolver").GetMethod("solve", Any);
        var args = new object[] { 3, new[] { 5, 3 }, null, null };
        int steps = (int)solve.Invoke(null, args);
        int target = (int)args[3];
        Assert.True(steps > 0);
        Assert.Contains(target, new[] { 1, 2, 4 });
    }
}
