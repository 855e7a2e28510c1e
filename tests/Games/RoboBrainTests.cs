using System.Reflection;
using UnityEngine;
using Xunit;

public class RoboBrainTests
{
    // The game as its scene holds it (serialized fields filled, not yet awake), its config loaded.
    static RoboBrain LoadedGame()
    {
        TestHost.Reset();
        var go = new GameObject("RoboBrain");
        go.SetActive(false);
        var game = go.AddComponent<RoboBrain>();
        Wiring.Fill(go);
        Call(game, "LoadConfig");
        return game;
    }

    static object Call(object o, string method) =>
        o.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(o, null);

    [Fact]
    public void ConfigGivesEasyWordsAtLevelZeroAndHardestWordsAtTheTop()
    {
        var game = LoadedGame();

        game._currentLevel = 0;
        Call(game, "calculateCurrentDifficulty");
        Assert.Equal(1, game._currentDifficulty.wordDifficultyRating);
        Assert.Equal(2, game._currentDifficulty.unscrambledFromStart);

        game._currentLevel = 99;
        Call(game, "calculateCurrentDifficulty");
        Assert.Equal(20, game._currentLevel);
        Assert.Equal(3, game._currentDifficulty.wordDifficultyRating);
        Assert.Equal(4, game._currentDifficulty.maxScrambledClusterLength);
    }
}
