using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

public class LatinSquaresTests
{
    // The game as its scene holds it, not yet awake; its own LoadConfig has read the config.
    static LatinSquares Game()
    {
        TestHost.Reset();
        var go = new GameObject("LatinSquares");
        go.SetActive(false);
        var game = go.AddComponent<LatinSquares>();
        Wiring.Fill(go);
        Call(game, "LoadConfig");
        return game;
    }

    static void Call(object o, string method) =>
        o.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(o, null);

    static LatinSquares.Config.Difficulty At(LatinSquares game, int level)
    {
        game._currentLevel = level;
        Call(game, "calculateCurrentDifficulty");
        return game._currentDifficulty;
    }

    [Fact]
    public void ConfigGivesSmallEasyBoardsLowAndLargeHardOnesHigh()
    {
        var game = Game();
        Assert.Equal(20, game._config.maxLevel);
        var low = At(game, 0);
        Assert.Equal((3, 0, 2), (low.size, low.complexity, low.additionalBaked));
        var high = At(game, 20);
        Assert.Equal((6, 3, 0, 5), (high.size, high.complexity, high.additionalBaked, high.numRounds));
    }

    [Fact]
    public void LevelDataHoldsValidBoardsForEverySizeAndComplexityTheConfigUses()
    {
        TestHost.Reset();
        // the player's and tests' runtime switch for the level files' format (the game project sets it too)
        System.AppContext.SetSwitch("System.Runtime.Serialization.EnableUnsafeBinaryFormatterSerialization", true);
        var data = new GameObject("data").AddComponent<LatinSquaresData>();
        data._levelData = Enumerable.Range(1, 6).Select(n => Resources.Load<TextAsset>("latinSquares/size" + n)).ToArray();
        data.DoLoad();
        for (int n = 3; n <= 6; n++)
            for (int complexity = 0; complexity <= 3; complexity++)
            {
                var cells = data.randomLevel[n - 1, complexity].cells;
                Assert.Equal(n * n, cells.Length);
                Assert.Contains(cells, c => !c.filled);
                // every row, column and colour holds each number 1..n once
                var groups = Enumerable.Range(0, n * n).GroupBy(i => i / n)
                    .Concat(Enumerable.Range(0, n * n).GroupBy(i => n + i % n))
                    .Concat(Enumerable.Range(0, n * n).GroupBy(i => 2 * n + cells[i].color));
                foreach (var g in groups)
                    Assert.Equal(Enumerable.Range(1, n), g.Select(i => (int)cells[i].number).OrderBy(x => x));
            }
    }
}
