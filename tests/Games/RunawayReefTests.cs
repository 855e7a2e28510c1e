/*
 * Checks RunawayReef's config at level 0, at a request for level 99 (clamped to 20) and in
 * questionnaire mode. Then it plays real rounds. It steps the game until it waits for input,
 * checks which fish is the asked one in size rounds, and clicks an arrow. It then compares the
 * stats with the one wrong answer it gave on purpose.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using Difficulty = RunawayReef.Config.Difficulty;

public class RunawayReefTests
{
    [Fact]
    public void ConfigGivesSmallSwarmsAtLevelZeroAndBigMixedSwarmsAtTheTop()
    {
        var game = TestHost.LoadedGame<RunawayReef>();

        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        Assert.Equal(1, low.fishTypes);
        Assert.Equal(5, low.maxSwarmSize);

        var high = TestHost.DifficultyAt<Difficulty>(game, 99);
        Assert.Equal(20, game._currentLevel);
        Assert.Equal(3, high.fishTypes);
        Assert.Equal(12, high.maxSwarmSize);
        Assert.Equal(0, game._config.startLevel);

        // Loading again with questionnaire: true gives a config with its own start level and level
        // time.
        var questionnaire = TestHost.LoadedGame<RunawayReef>(questionnaire: true);
        Assert.Equal(5, questionnaire._config.startLevel);
        Assert.Equal(45f, questionnaire._config.lowestDifficulty.levelTime);
    }

    // The arrow the asked fish faces scores and another arrow counts wrong; in a Smallest or
    // Biggest round the asked fish is the one sized apart. The tank's fish swim at the scene's
    // sizes (a swimming fish's width wiggles, its height stays).
    [Fact]
    public void TheArrowTheAskedFishFacesScoresAndASizeRoundAsksTheFishSizedApart()
    {
        TestHost.Reset();
        TestHost.StartGame("runawayReef", 0f);
        var game = TestHost.Find<RunawayReef>();
        int rounds = 0, sized = 0;
        // This runs at most 1000 steps of 0.1 s. It stops once at least four rounds are answered
        // and at least one of them was a Smallest or Biggest round.
        for (int i = 0; i < 1000 && (rounds < 4 || sized == 0); i++)
        {
            TestHost.Run(0.1f);
            if (TestHost.Get<object>(game, "_currentState").ToString() != "AwaitingInput") continue;
            var asked = TestHost.Get<RunawayFish>(game, "_answerFish");
            var others = TestHost.Get<List<RunawayFish>>(game, "_activeFish").Where(f => f != asked).ToList();
            string mode = TestHost.Get<object>(game, "_gameMode").ToString();
            if (mode == "Smallest") { sized++; Assert.All(others, f => Assert.True(f.size > asked.size)); }
            if (mode == "Biggest") { sized++; Assert.All(others, f => Assert.True(f.size < asked.size)); }
            string answer = TestHost.Get<object>(game, "_correctAnswer").ToString();
            // Round index 1 is answered with the wrong arrow on purpose (Down when the answer is
            // Up, otherwise Up), so exactly one answer counts as wrong.
            game.onArrowClicked(game._buttonsWidget.transform.Find(rounds == 1 ? (answer == "Up" ? "Down" : "Up") : answer).gameObject);
            rounds++;
        }
        // One more step runs after the last click, before the stats are read.
        TestHost.Run(0.1f);

        var stats = TestHost.Get<object>(game, "_stats");
        Assert.True(sized > 0);
        // One wrong round means correct is rounds - 1 and incorrect is 1. For example, five rounds
        // give (4, 1).
        Assert.Equal((rounds - 1, 1), (TestHost.Get<int>(stats, "correct"), TestHost.Get<int>(stats, "incorrect")));
        // Only the height is checked because a swimming fish's width changes. Every sprite in the
        // tank must be between 40 and 79 high.
        Assert.All(TestHost.FindAny<RunawayFishTank>().GetComponentsInChildren<UISprite>(), f => Assert.InRange(f.height, 40, 79));
    }
}
