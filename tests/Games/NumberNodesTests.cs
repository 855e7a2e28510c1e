using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

public class NumberNodesTests
{
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

    // The game as its scene holds it, not yet awake; its own LoadConfig has read the config.
    static NumberNodes Game()
    {
        TestHost.Reset();
        var go = new GameObject("NumberNodes");
        go.SetActive(false);
        var game = go.AddComponent<NumberNodes>();
        Wiring.Fill(go);
        Call(game, "LoadConfig");
        return game;
    }

    static object Call(object o, string method, params object[] args) => o.GetType().GetMethod(method, Any).Invoke(o, args);

    static NumberNodes.Config.Difficulty At(NumberNodes game, int level)
    {
        game._currentLevel = level;
        Call(game, "calculateCurrentDifficulty");
        return game._currentDifficulty;
    }

    [Fact]
    public void ConfigGoesFromAFourGridWithShortPathsToASixGridWithLongOnes()
    {
        var game = Game();
        Assert.Equal("Prompt_NumberNodes_Remember", game._config.rememberPrompt);
        var low = At(game, 0);
        Assert.Equal((4, 4, 3, 10), (low.gridSize.width, low.gridSize.height, low.pathLength, low.value.max));
        var high = At(game, 20);
        Assert.Equal((6, 6, 5, 20), (high.gridSize.width, high.gridSize.height, high.pathLength, high.value.max));
    }
}
