using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

public class NPuzzleTests
{
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

    // The game as its scene holds it, not yet awake; its own LoadConfig has read the config.
    static NPuzzle Game()
    {
        TestHost.Reset();
        var go = new GameObject("NPuzzle");
        go.SetActive(false);
        var game = go.AddComponent<NPuzzle>();
        Wiring.Fill(go);
        Call(game, "LoadConfig");
        return game;
    }

    static object Call(object o, string method) => o.GetType().GetMethod(method, Any).Invoke(o, null);

    static NPuzzle.Config.Difficulty At(NPuzzle game, int level)
    {
        game._currentLevel = level;
        Call(game, "calculateCurrentDifficulty");
        return game._currentDifficulty;
    }

    [Fact]
    public void ConfigGoesFromAThreeGridWithTwoSwapsToAFiveGridWithEight()
    {
        var game = Game();
        Assert.Equal(20, game._config.maxLevel);
        var low = At(game, 0);
        Assert.Equal((3, 2, 3), (low.gridSize.size, low.SwapToSolve, low.numRounds));
        var high = At(game, 20);
        Assert.Equal((5, 8, 5), (high.gridSize.size, high.SwapToSolve, high.numRounds));
    }
}
