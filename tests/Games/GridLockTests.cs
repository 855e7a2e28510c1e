using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using UnityEngine;
using Xunit;
using Difficulty = GridLock.Config.Difficulty;

public class GridLockTests
{
    [Fact]
    public void ConfigAsksForShortSolutionsAtTheLowestLevelAndLongOnesAtTheTop()
    {
        var game = TestHost.LoadedGame<GridLock>();

        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        Assert.Equal(5, low.targetMovesMin);
        Assert.Equal(8, low.targetMovesMax);
        var high = TestHost.DifficultyAt<Difficulty>(game, game._config.maxLevel);
        Assert.Equal(12, high.targetMovesMin);
        Assert.Equal(16, high.targetMovesMax);
    }

    [Fact]
    public void EveryLevelsMoveRangeHasAShippedBoardOfSixRows()
    {
        var game = TestHost.LoadedGame<GridLock>();
        var data = (List<GridLock.GridLockData>)new XmlSerializer(typeof(List<GridLock.GridLockData>))
            .Deserialize(new MemoryStream(Resources.Load<TextAsset>("gridLock/levels").bytes));

        for (int level = 0; level <= game._config.maxLevel; level++)
        {
            var d = TestHost.DifficultyAt<Difficulty>(game, level);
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
        int par = TestHost.Get<int>(game, "_targetMoves");
        Assert.InRange(par, game._currentDifficulty.targetMovesMin, game._currentDifficulty.targetMovesMax);
        Assert.Equal("Par: " + par, game._movesParLabel.text);
        var placed = TestHost.Get<List<GridLockBlock>>(game, "_activeBlocks");
        Assert.True(placed.Count > 1);
    }
}
