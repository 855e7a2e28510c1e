/*
 * Checks cubeCount's field size at both ends of its level range. evaluateScore is driven through a
 * private stats object created by reflection to check how the level moves and where it stops. Then
 * thirty fields are generated at level 50, and the test checks that no inner column is lower than
 * all four of its neighbours.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.Reflection;
using UnityEngine;
using Xunit;
using Difficulty = CubeCount.Config.Difficulty;

public class CubeCountTests
{
    [Fact]
    public void ConfigGivesASmallFieldAtTheLowestLevelAndALargeOneAtTheTop()
    {
        var game = TestHost.LoadedGame<CubeCount>();

        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        Assert.Equal(2, low.field.width);
        var high = TestHost.DifficultyAt<Difficulty>(game, game._config.maxLevel);
        Assert.Equal(4, high.field.width);
        Assert.Equal(20, high.field.maxHoles);
    }

    [Fact]
    public void MissesAtTheLevelDownCountLowerTheLevelFirstAndTheLevelStaysWithinItsRange()
    {
        var game = TestHost.LoadedGame<CubeCount>();
        var d = TestHost.DifficultyAt<Difficulty>(game, 10);
        // The stats type is private, so it is created through its non-public constructor and set
        // on the game for evaluateScore to read.
        var stats = Activator.CreateInstance(typeof(CubeCount).GetField("_stats", BindingFlags.Instance | BindingFlags.NonPublic).FieldType, true);
        TestHost.Set(game, "_stats", stats);

        // both counts reached: the level goes down, and both counts start again
        TestHost.Set(stats, "currentIncorrect", d.score.levelDown);
        TestHost.Set(stats, "currentCorrect", d.score.levelUp);
        TestHost.Call(game, "evaluateScore");
        // The expected level is 10 plus levelDecrease. The drop wins even though currentCorrect
        // has also reached levelUp.
        Assert.Equal(10 + game._config.levelDecrease, game._currentLevel);
        // currentCorrect is zero again after the change.
        Assert.Equal(0, TestHost.Get<int>(stats, "currentCorrect"));

        game._currentLevel = game._config.maxLevel;
        TestHost.Set(stats, "currentCorrect", d.score.levelUp);
        TestHost.Call(game, "evaluateScore");
        // At maxLevel, reaching levelUp leaves the level where it is.
        Assert.Equal(game._config.maxLevel, game._currentLevel);
        game._currentLevel = 0;
        TestHost.Set(stats, "currentIncorrect", d.score.levelDown);
        TestHost.Call(game, "evaluateScore");
        // At zero, reaching levelDown leaves the level at zero.
        Assert.Equal(0, game._currentLevel);
    }

    [Fact]
    public void TheFieldIsDugFromItsEdgesSoNoInnerColumnSinksBelowAllItsNeighbours()
    {
        TestHost.Reset();
        // The level is set before the game starts, so its first field is already built at level
        // 50.
        UserDataManager.instance.gameData["cubeCount"].user.difficultyLevel = 50;   // a 4x4x4 field
        TestHost.StartGame("cubeCount");
        var game = TestHost.Find<CubeCount>();
        var field = game._currentDifficulty.field;
        Assert.Equal((4, 4), (field.width, field.length));

        for (int round = 0; round < 30; round++)
        {
            // Round zero's field comes from StartGame, and later fields come from setupTest.
            if (round > 0) TestHost.Call(game, "setupTest");   // the next round's field, as the game's runner builds it
            // cubes are named "x z y": a column's height is its cube count
            var height = new int[field.width, field.length];
            // Two-digit fields sit at positions 0 and 6. For example, "01 02 03" adds one cube to
            // column [1, 3].
            foreach (var cube in TestHost.Get<List<CubeCountCube>>(game, "_activeCubes"))
                height[int.Parse(cube.name.Substring(0, 2)), int.Parse(cube.name.Substring(6, 2))]++;
            // Only inner columns are checked, since edge columns lack four neighbours. Full-height
            // columns are passed over.
            for (int x = 1; x < field.width - 1; x++)
                for (int y = 1; y < field.length - 1; y++)
                    if (height[x, y] < field.height)
                        Assert.True(new[] { height[x - 1, y], height[x + 1, y], height[x, y - 1], height[x, y + 1] }.Min() <= height[x, y],
                            "column " + x + "," + y + " sank below all its neighbours");
        }
    }
}
