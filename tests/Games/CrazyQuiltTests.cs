/*
 * Checks crazyQuilt's difficulty at rank 0 and 20. The second test gives the game the fractal
 * bundle and an empty list of its private TileData type. Then, at matching chances of 0 and 1, it
 * starts a round, queues twenty tiles and compares each tile with the one nBack places earlier.
 */
using System.Collections;
using UnityEngine;
using Xunit;
using Difficulty = CrazyQuilt.Config.Difficulty;

// crazyQuilt: its config through its own LoadConfig and difficulty, and the tiles it deals.
public class CrazyQuiltTests
{
    [Fact]
    public void ConfigFileGivesOneBackAtLevelZeroAndThreeBackAtTheTop()
    {
        var game = TestHost.LoadedGame<CrazyQuilt>();
        Assert.Equal(20, game._config.maxRank);
        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        Assert.Equal(1, low.nBack);
        Assert.Equal(0.5f, low.matchingChance, 3);
        var high = TestHost.DifficultyAt<Difficulty>(game, 20);
        Assert.Equal(3, high.nBack);
        Assert.Equal(0.25f, high.transitionSpeed, 3);
        Assert.Equal(60, high.levelTime);
    }

    [Fact]
    public void ANewTileRepeatsTheTileNBackOnlyWhenItIsAMatch()
    {
        var game = TestHost.LoadedGame<CrazyQuilt>();
        TestHost.Set(game, "_imageList", Resources.Load<GameObject>("crazyQuilt/allFractals").GetComponent<TextureBundle>());
        var tileData = typeof(CrazyQuilt).GetNestedType("TileData", System.Reflection.BindingFlags.NonPublic);
        // TileData is private and nested, so the List<TileData> is built by reflection.
        TestHost.Set(game, "_currentRoundFractals", System.Activator.CreateInstance(typeof(System.Collections.Generic.List<>).MakeGenericType(tileData)));
        var d = TestHost.DifficultyAt<Difficulty>(game, 20);
        foreach (float chance in new[] { 0f, 1f })
        {
            d.matchingChance = chance;
            TestHost.Call(game, "InitializeRound");
            for (int i = 0; i < 20; i++) TestHost.Call(game, "QueueNextImage");
            var tiles = TestHost.Get<IList>(game, "_currentRoundFractals");
            for (int i = d.nBack; i < tiles.Count; i++)
            {
                int now = TestHost.Get<int>(tiles[i], "fractal"), back = TestHost.Get<int>(tiles[i - d.nBack], "fractal");
                // At chance 1 every tile repeats the one nBack places earlier; at chance 0, none
                // does.
                Assert.Equal(chance == 1f, now == back);
                // At chance 0 a tile also differs from the tile just before it.
                if (chance == 0f) Assert.NotEqual(TestHost.Get<int>(tiles[i - 1], "fractal"), now);
            }
            // _currentMatch agrees with the chance for the last queued tile.
            Assert.Equal(chance == 1f, TestHost.Get<bool>(game, "_currentMatch"));
        }
    }
}
