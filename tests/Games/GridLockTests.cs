using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using UnityEngine;
using Xunit;

public class GridLockTests
{
    [Fact]
    public void ConfigAsksForShortSolutionsAtTheLowestLevelAndLongOnesAtTheTop()
    {
        var game = WithConfig();

        var low = DifficultyAt(game, 0);
        Assert.Equal(5, low.targetMovesMin);
        Assert.Equal(8, low.targetMovesMax);
        var high = DifficultyAt(game, game._config.maxLevel);
        Assert.Equal(12, high.targetMovesMin);
        Assert.Equal(16, high.targetMovesMax);
    }

    [Fact]
    public void EveryLevelsMoveRangeHasAShippedBoardOfSixRows()
    {
        var game = WithConfig();
        var data = (List<GridLock.GridLockData>)new XmlSerializer(typeof(List<GridLock.GridLockData>))
            .Deserialize(new MemoryStream(Resources.Load<TextAsset>("gridLock/levels").bytes));

        for (int level = 0; level <= game._config.maxLevel; level++)
        {
            var d = DifficultyAt(game, level);
            Assert.Contains(data, e => e.moves >= d.targetMovesMin && e.moves <= d.targetMovesMax && e.layouts.Count > 0);
        }
        Assert.All(data.SelectMany(e => e.layouts), l => Assert.Matches("^[A-Z_]{36}$", l));
    }

    [Fact]
    public void ARoundInTheSceneSetsUpAShippedBoardWithItsMovesAsPar()
    {
        TestHost.Reset();
        TestHost.Load("gridLock");
        TestHost.Run(2);
        GameObject.Find("UI Root").transform.Find("InfoPanel").SendMessage("onPlayPressed");
        TestHost.Run(8);

        var game = TestHost.Find<GridLock>();
        int par = (int)typeof(GridLock).GetField("_targetMoves", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(game);
        Assert.InRange(par, game._currentDifficulty.targetMovesMin, game._currentDifficulty.targetMovesMax);
        Assert.Equal("Par: " + par, game._movesParLabel.text);
        var placed = (List<GridLockBlock>)typeof(GridLock).GetField("_activeBlocks", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(game);
        Assert.True(placed.Count > 1);
    }

    // The game as its scene creates it (fields filled, not yet awake), with its config loaded.
    static GridLock WithConfig()
    {
        TestHost.Reset();
        var go = new GameObject("gridLock");
        go.SetActive(false);
        var game = go.AddComponent<GridLock>();
        Wiring.Fill(go);
        Call(game, "LoadConfig");
        return game;
    }

    static GridLock.Config.Difficulty DifficultyAt(GridLock game, int level)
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
