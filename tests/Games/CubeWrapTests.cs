/*
 * Reads cubeWrap's allowed misses and first-cube speed at both ends of its level range. It then
 * starts the game and checks that each of the four cubes turns by more than a degree within one
 * frame.
 */
using UnityEngine;
using Xunit;
using Difficulty = CubeWrap.Config.Difficulty;

public class CubeWrapTests
{
    [Fact]
    public void ConfigGivesSlowCubesAndSomeSlackAtTheLowestLevelAndFastOnesAtTheTop()
    {
        var game = TestHost.LoadedGame<CubeWrap>();

        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        Assert.Equal(2, low.incorrectsAllowed);
        // yVelocity rises from 20 at level zero to 80 at the top.
        Assert.Equal(20f, low.cubeVelocities.cube1.yVelocity);
        var high = TestHost.DifficultyAt<Difficulty>(game, game._config.maxLevel);
        Assert.Equal(0, high.incorrectsAllowed);
        Assert.Equal(80f, high.cubeVelocities.cube1.yVelocity);
    }

    [Fact]
    public void TheCubesTurnWhileARoundIsShown()
    {
        TestHost.Reset();
        TestHost.StartGame("cubeWrap");

        var cubes = Object.FindObjectsOfType<CubeWrapCube>();
        Assert.Equal(4, cubes.Length);
        foreach (var cube in cubes)
        {
            // The rotation is measured on the parent of the cube's _cube object.
            Transform turning = cube._cube.transform.parent;
            Quaternion before = turning.rotation;
            // Each cube is stepped separately, so each one is measured over its own frame.
            Engine.Step();   // one frame
            Assert.True(Quaternion.Angle(before, turning.rotation) > 1f, cube.name + " did not turn");
        }
    }
}
