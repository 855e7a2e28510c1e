/*
 * Reads aMaze's difficulty at both ends of its 0 to 100 level range, and builds Path objects
 * directly to check that they walk the grid one tile at a time. It also plays the scene until the
 * path has been shown, collecting every tile sprite drawn in the show colour. The last test reads
 * the private _state and _path and calls GetSprite through TestHost reflection helpers, so
 * renaming those members breaks it.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;
using Difficulty = AMaze.Config.Difficulty;

// aMaze: its config through its own LoadConfig and difficulty, and the path it asks the player to repeat.
public class AMazeTests
{
    [Fact]
    public void ConfigFileGivesTheSmallGridAtLevelZeroAndTheLargestAtTheTop()
    {
        var game = TestHost.LoadedGame<AMaze>();
        Assert.Equal(100, game._config.maxLevel);

        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        // The tuple order is width, height and path length: a 3 by 3 grid with four steps at level
        // zero.
        Assert.Equal((3, 3, 4), (low.gridSize.width, low.gridSize.height, low.pathLength));
        Assert.Equal(0.8f, low.showInterval, 3);
        Assert.Equal(10, low.score.correct);

        var high = TestHost.DifficultyAt<Difficulty>(game, 100);
        Assert.Equal((5, 7, 16), (high.gridSize.width, high.gridSize.height, high.pathLength));
        Assert.Equal(0.3f, high.showInterval, 3);
        Assert.Equal(50, high.score.correct);
        Assert.Equal(60, high.levelTime);
    }

    [Fact]
    public void PathStepsToAnUnvisitedNeighbourEachTime()
    {
        var size = new AMaze.Config.Difficulty.GridSize { width = 3, height = 4 };
        // Eight points on a 3 by 4 grid of twelve tiles.
        var path = new AMaze.Path(size, 8);
        Assert.Equal(8, path.Length);
        var seen = new HashSet<(int, int)>();
        for (int i = 0; i < path.Length; i++)
        {
            var p = path.GetPoint(i);
            Assert.InRange(p._x, 0, 2);
            Assert.InRange(p._y, 0, 3);
            // HashSet.Add returns false on a repeat, so a revisited tile fails here.
            Assert.True(seen.Add((p._x, p._y)));
            if (i > 0)
            {
                var q = path.GetPoint(i - 1);
                // A Manhattan distance of exactly 1 allows only one step left, right, up or down,
                // never a diagonal or a step that stays in place.
                Assert.Equal(1, System.Math.Abs(p._x - q._x) + System.Math.Abs(p._y - q._y));
            }
        }
    }

    [Fact]
    public void ShowingThePathLightsEachOfItsTiles()
    {
        TestHost.Reset();
        TestHost.Load("aMaze");
        TestHost.Run(3f);
        // SendMessage calls onPlayPressed by name, as the play button would, after three seconds
        // of startup.
        GameObject.Find("UI Root").transform.Find("InfoPanel").SendMessage("onPlayPressed");
        var game = TestHost.Find<AMaze>();
        var lit = new HashSet<string>();
        // frames until the player may repeat the path, and the last tile's half second
        for (int frame = 0, after = 0; frame < 600 && after < 10; frame++)
        {
            // The loop keeps running for ten more 0.05 s frames once the state reads
            // AwaitingInput, which covers the last tile's half second. It stops after 600 frames
            // (30 s) if that state never comes.
            if (TestHost.Get<object>(game, "_state").ToString() == "AwaitingInput") after++;
            TestHost.Run(0.05f);
            // A sprite counts as lit when its RGB channels differ from the show colour by less
            // than 0.01 in total and its alpha is full.
            foreach (var sprite in game._grid.GetComponentsInChildren<UISprite>())
                if (Mathf.Abs(sprite.color.r - game._colorShowPath.r) + Mathf.Abs(sprite.color.g - game._colorShowPath.g) + Mathf.Abs(sprite.color.b - game._colorShowPath.b) < 0.01f && sprite.alpha == 1f)
                    lit.Add(sprite.name);
        }
        var path = TestHost.Get<AMaze.Path>(game, "_path");
        // Tiles are compared by sprite name, so the sprite GetSprite gives for each path point
        // must have been lit at some sampled frame.
        for (int i = 0; i < path.Length; i++)
            Assert.Contains(((UISprite)TestHost.Call(game, "GetSprite", path.GetPoint(i))).name, lit);
    }
}
