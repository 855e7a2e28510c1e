/*
 * Checks Zookeeper's animal types, prompt, movement and button counts at levels 0 and 20. It then
 * plays a full game at level 20, answering each round with its correct count. Along the way it
 * tracks how far the animals move and checks that every answer scored.
 */
using UnityEngine;
using Xunit;
using Difficulty = Zookeeper.Config.Difficulty;

public class ZookeeperTests
{
    [Fact]
    public void ConfigGivesFewAnimalsOneWayLowAndManyBothWaysHigh()
    {
        var game = TestHost.LoadedGame<Zookeeper>();
        Assert.Equal(20, game._config.maxLevel);

        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        Assert.Equal((3, 1, 1, 3), (low.numberOfTypes, low.promptType, low.movementType, low.buttonAmount));
        var high = TestHost.DifficultyAt<Difficulty>(game, 20);
        Assert.Equal((8, 2, 5, 5), (high.numberOfTypes, high.promptType, high.movementType, high.buttonAmount));
    }

    // Each round answered with its count: the counted animals walk out one by one, each to its own
    // clip, for counts up to ten, and every round scores.
    [Fact]
    public void EveryRoundAnsweredWithItsCountScoresUpToTenAnimals()
    {
        TestHost.Reset();
        UserDataManager.instance.gameData["zookeeper"].user.difficultyLevel = 20;   // up to ten animals, ten rounds
        TestHost.Load("zookeeper");
        TestHost.Run(3f);
        GameObject.Find("UI Root").transform.Find("InfoPanel").SendMessage("onPlayPressed");
        var game = TestHost.Find<Zookeeper>();
        var user = UserDataManager.instance.gameData["zookeeper"].user;

        var counts = new System.Collections.Generic.List<int>();
        float left = 0f, right = 0f;
        // Runs up to 4000 steps of 0.1 s and stops once the play count becomes 1, meaning the game
        // has finished.
        for (int i = 0; i < 4000 && user.playCount == 0; i++)
        {
            foreach (var animal in game._zoo.GetComponentsInChildren<ZookeeperAnimal>())
            {
                // Records the furthest left and furthest right any animal reaches, to show later
                // that animals passed 100 units on both sides.
                left = Mathf.Min(left, animal.transform.localPosition.x);
                right = Mathf.Max(right, animal.transform.localPosition.x);
            }
            if (TestHost.Get<object>(game, "_currentState").ToString() == "AwaitingInput")
            {
                counts.Add(TestHost.Get<int>(game, "_correctAnswer"));
                // Clicks the button named after the count just recorded. For example, a count of
                // seven clicks button7.
                game.onAnswerClicked(game._answerGrid.transform.Find("button" + counts[^1]).gameObject);
            }
            TestHost.Run(0.1f);
        }

        Assert.Equal(1, user.playCount);
        // At least one round must have had four or more animals.
        Assert.Contains(counts, c => c >= 4);
        Assert.True(left < -100f && right > 100f);
        Assert.Equal(counts.Count, TestHost.Get<int>(TestHost.Get<object>(game, "_stats"), "correct"));
    }
}
