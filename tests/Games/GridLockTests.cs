/*
 * Checks the GridLock puzzle through its loaded config, its shipped level file and live rounds in
 * the scene. The first two tests read the per-level move ranges and confirm that the level data
 * has boards for each range. The scene tests start a round, read private fields through TestHost,
 * and drive blocks with simulated presses, drags and releases. The last test plays a whole round
 * on a fixed layout and checks the move counter and the round statistics.
 */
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
        // The top of the range is read at the config's own maxLevel, so the test holds whatever
        // that maximum is.
        var high = TestHost.DifficultyAt<Difficulty>(game, game._config.maxLevel);
        Assert.Equal(12, high.targetMovesMin);
        Assert.Equal(16, high.targetMovesMax);
    }

    [Fact]
    public void EveryLevelsMoveRangeHasAShippedBoardOfSixRows()
    {
        var game = TestHost.LoadedGame<GridLock>();
        // The level file is an XML list of entries, each with a move count and its layouts, read
        // straight from the Resources text asset.
        var data = (List<GridLock.GridLockData>)new XmlSerializer(typeof(List<GridLock.GridLockData>))
            .Deserialize(new MemoryStream(Resources.Load<TextAsset>("gridLock/levels").bytes));

        for (int level = 0; level <= game._config.maxLevel; level++)
        {
            var d = TestHost.DifficultyAt<Difficulty>(game, level);
            // Each level needs at least one entry whose move count falls inside that level's
            // min..max range and that has at least one layout. An entry with an empty layout list
            // does not count.
            Assert.Contains(data, e => e.moves >= d.targetMovesMin && e.moves <= d.targetMovesMax && e.layouts.Count > 0);
        }
        // Each layout is 36 characters of capital letters or underscores, which is six rows of six
        // cells.
        Assert.All(data.SelectMany(e => e.layouts), l => Assert.Matches("^[A-Z_]{36}$", l));
    }

    [Fact]
    public void ARoundInTheSceneSetsUpAShippedBoardWithItsMovesAsPar()
    {
        TestHost.Reset();
        TestHost.StartGame("gridLock");

        var game = TestHost.Find<GridLock>();
        // Par is read from the private _targetMoves field and must fall within the current
        // difficulty's move range and match the par label's text.
        int par = TestHost.Get<int>(game, "_targetMoves");
        Assert.InRange(par, game._currentDifficulty.targetMovesMin, game._currentDifficulty.targetMovesMax);
        Assert.Equal("Par: " + par, game._movesParLabel.text);
        var placed = TestHost.Get<List<GridLockBlock>>(game, "_activeBlocks");
        Assert.True(placed.Count > 1);
    }

    /// <summary>
    /// Presses, drags by (dx, dy) and releases on the same block, then runs half a second so that
    /// the block's snap can finish before the test reads its position.
    /// </summary>
    static void Drag(Component block, float dx, float dy)
    {
        UICamera.Press(block.gameObject);
        UICamera.Drag(new Vector2(dx, dy), block.gameObject);
        UICamera.Release(block.gameObject);
        TestHost.Run(0.5f);
    }

    // Two blockers dragged off the answer block's row snap onto the cells they reach, the answer
    // block dragged right leaves by the exit, the round counts its three moves and the next one starts.
    [Fact]
    public void ARoundIsSolvedByDragsAndCountsItsMoves()
    {
        TestHost.Reset();
        TestHost.Load("gridLock");
        var game = TestHost.Find<GridLock>();
        // Six rows of six cells: B stands upright in column 3 on rows 1 and 2, C upright in column
        // 4 on rows 2 and 3, and the two-cell A lies on row 2 at columns 0 and 1.
        game._useLayout = "______" + "___B__" + "AA_BC_" + "____C_" + "______" + "______";
        TestHost.Run(2);
        // The round only starts once the info panel receives onPlayPressed. The eight seconds that
        // follow let the board come up before the blocks are read.
        GameObject.Find("UI Root").transform.Find("InfoPanel").SendMessage("onPlayPressed");
        TestHost.Run(8);
        var blocks = TestHost.Get<List<GridLockBlock>>(game, "_activeBlocks");

        Drag(blocks[1], 0, 64);
        Drag(blocks[2], 0, -128);
        // These are the snapped local positions after a 64-unit drag up and a 128-unit drag down.
        // Each drag counts as one move.
        Assert.Equal(new Vector3(32, -32), blocks[1].transform.localPosition);
        Assert.Equal(new Vector3(96, -288), blocks[2].transform.localPosition);
        Assert.Equal("Moves: 2", game._movesTakenLabel.text);

        Drag(blocks[0], 256, 0);
        Assert.Equal("Moves: 3", game._movesTakenLabel.text);
        TestHost.Run(5);
        var stats = TestHost.Get<object>(game, "_stats");
        // One round solved in three moves gives total 1 and moves 3 in the private stats object.
        Assert.Equal((1, 3), (TestHost.Get<int>(stats, "total"), TestHost.Get<int>(stats, "moves")));
        Assert.Equal("Moves: 0", game._movesTakenLabel.text);   // the next round is set up
    }
}
