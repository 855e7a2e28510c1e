using UnityEngine;
using Xunit;
using Difficulty = GarberoFair.Config.Difficulty;

public class GarberoFairTests
{
    [Fact]
    public void ConfigGivesASlowWheelAtTheLowestLevelAndAFastOneAtTheTop()
    {
        var game = TestHost.LoadedGame<GarberoFair>();

        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        Assert.Equal(20f, low.wheelRotationSpeed);
        Assert.Equal(3f, low.kidWaitTimeMin);
        var high = TestHost.DifficultyAt<Difficulty>(game, game._config.maxLevel);
        Assert.Equal(8f, high.wheelRotationSpeed);
        Assert.Equal(1.5f, high.kidWaitTimeMin);
    }

    // Only the balloon's exit tween tells the game that its kid has gone, so a kid still waving
    // after its balloon has faded in can be tapped and scores, and the kids left alone leave their
    // cabs as misses.
    [Fact]
    public void AKidWavingPastItsBalloonsFadeInScoresWhenTappedAndKidsLeftAloneLeaveAsMisses()
    {
        TestHost.Reset();
        UserDataManager.instance.gameData["garberoFair"].user.difficultyLevel = 0;   // kids wave for 2 s
        TestHost.StartGame("garberoFair", 6f);
        var game = TestHost.Find<GarberoFair>();
        var stats = TestHost.Get<object>(game, "_stats");

        FerrisWheelKid kid = null;
        for (float t = 0; t < 20f && kid == null; t += 0.1f)
        {
            TestHost.Run(0.1f);
            kid = System.Array.Find(game.GetComponentsInChildren<FerrisWheelKid>(),
                k => k.state == FerrisWheelKid.State.Waving && Time.time - k.waitTimeStart >= 1.5f);
        }
        Assert.NotNull(kid);
        game.onCabClicked(kid.transform.parent.gameObject);
        Assert.Equal(FerrisWheelKid.State.Popping, kid.state);
        Assert.Equal(1, TestHost.Get<int>(stats, "correct"));

        TestHost.Run(5f);
        Assert.True(TestHost.Get<int>(stats, "incorrect") > 0);
    }
}
