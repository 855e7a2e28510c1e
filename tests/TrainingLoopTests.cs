using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

// Daily training as a new user plays it: a game launched from the training panel, its round played
// in the game scene, the results panel's continue back to the menu.
public class TrainingLoopTests
{
    [Fact]
    public void ATrainingGameLaunchedFromThePanelFillsItsStarAndIsPosted()
    {
        TestHost.Reset();
        TestHost.SignUp();
        TestHost.OpenMenu();
        TestHost.Find<DailyTraining>().GetComponentInChildren<DailyTrainingContents>().onStartTrainingClicked();
        TestHost.Run(2f);
        TestHost.Find<GameLaunchPanel>().Launch();
        TestHost.Run(2f);
        Assert.Equal("redHerring", Application.loadedLevelName);

        // The round: play pressed on the info panel, then every target dot tapped until time runs out.
        TestHost.Call(TestHost.Find<InfoPanel>(), "onPlayPressed");
        var game = TestHost.Find<RedHerring>();
        for (float t = 0; t < 80f; t += 0.5f)
        {
            TestHost.Run(0.5f);
            foreach (var shape in TestHost.Get<List<RedHerringShape>>(game, "_correctAnswers").ToList())
                game.onShapeClicked(shape.gameObject);
        }
        int score = TestHost.Find<MenuBar>().score;
        Assert.True(score > 0);
        Assert.Matches(@"^You scored better than \d+% of people your age\.$", TestHost.Find<ResultsPanel>()._dayOneBlurbLabel.text);

        EventDelegate.Execute(TestHost.Find<ResultsPanel>()._trainingButton.GetComponent<UIButton>().onClick);
        TestHost.Run(4f);
        Assert.Equal("mainMenu", Application.loadedLevelName);
        var segments = TestHost.Find<DailyTraining>().DailyTrainingStar.GetComponentsInChildren<DailyTrainingStarSegment>();
        Assert.Equal(new[] { true, false, false }, segments.Select(s => s.filled));

        // The next welcome data brings the result back from the server.
        UserDataManager.instance.gameData.Clear();
        UserDataManager.instance.lastSyncTime = GameData.unixEpoch;
        TestHost.OpenMenu();
        Assert.Contains(score, UserDataManager.instance.gameData["redHerring"].user.recentScores().Select(s => s.score));
    }
}
