using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

public class MysteriumTests
{
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

    // The game as its scene holds it, not yet awake; its own LoadConfig has read the config.
    static Mysterium Game()
    {
        TestHost.Reset();
        var go = new GameObject("Mysterium");
        go.SetActive(false);
        var game = go.AddComponent<Mysterium>();
        Wiring.Fill(go);
        Call(game, "LoadConfig");
        return game;
    }

    static object Call(object o, string method) => o.GetType().GetMethod(method, Any).Invoke(o, null);

    static Mysterium.Config.Difficulty At(Mysterium game, int level)
    {
        game._currentLevel = level;
        Call(game, "calculateCurrentDifficulty");
        return game._currentDifficulty;
    }

    [Fact]
    public void ConfigGoesFromOneShapeOneBackToThreeShapesThreeBack()
    {
        var game = Game();
        Assert.Equal(20, game._config.maxLevel);
        var low = At(game, 0);
        Assert.Equal((1, 1, 2f), (low.nBackValue, low.numShapes, low.stimulusUpTime));
        var high = At(game, 20);
        Assert.Equal((3, 3, 1.5f), (high.nBackValue, high.numShapes, high.stimulusUpTime));
    }
}
