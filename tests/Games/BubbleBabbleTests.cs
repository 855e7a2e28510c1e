using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

// bubbleBabble: its configs (also the questionnaire's) through its own LoadConfig and difficulty, and the answers it offers from its words file.
public class BubbleBabbleTests
{
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    // The game as the scene makes it (serialized fields filled, no Awake), with its config loaded.
    static BubbleBabble Loaded(bool questionnaire = false)
    {
        TestHost.Reset();
        if (questionnaire) UserDataManager.instance.nextQuestionnaire = 0;
        var go = GameObject.CreatePrefab("bubbleBabble");
        var game = go.AddComponent<BubbleBabble>();
        Wiring.Fill(go);
        Call(game, "LoadConfig");
        return game;
    }

    static object Call(object o, string method, params object[] args)
    {
        return o.GetType().GetMethod(method, Any).Invoke(o, args);
    }

    static BubbleBabble.Config.Difficulty At(BubbleBabble game, int level)
    {
        game._currentLevel = level;
        Call(game, "calculateCurrentDifficulty");
        return game._currentDifficulty;
    }

    [Fact]
    public void ConfigFileGivesThreeEasyAnswersAtLevelZeroAndFiveHarderAtTheTop()
    {
        var game = Loaded();
        Assert.Equal(20, game._config.maxRank);
        var low = At(game, 0);
        Assert.Equal(3, low.numAnswers);
        Assert.Equal((0f, 0.5f), (low.lowestPercentile, low.highestPercentile));
        var high = At(game, 20);
        Assert.Equal(5, high.numAnswers);
        Assert.Equal((0.5f, 1f), (high.lowestPercentile, high.highestPercentile));
        Assert.Equal(60, high.levelTime);
    }

    [Fact]
    public void QuestionnaireReadsItsOwnConfig()
    {
        var game = Loaded(questionnaire: true);
        Assert.Equal(5, game._config.startLevel);
        Assert.Equal(45, At(game, 0).levelTime);
    }

    [Fact]
    public void EveryQuestionOffersItsWordOnceAmongDistinctWordsOfTheSameType()
    {
        var game = Loaded();
        game._wordsFile = Resources.Load<TextAsset>("bubbleBabble/words");
        Call(game, "LoadQuestions");
        At(game, 20);
        var questions = (IList)typeof(BubbleBabble).GetField("_questions", Any).GetValue(game);
        var types = new Dictionary<string, string>();
        foreach (var line in game._wordsFile.text.Split('\n').Where(l => l.Length > 0))
            types[line.Split(',')[0]] = line.Split(',')[1];
        Assert.True(questions.Count > 10);
        foreach (var q in questions)
        {
            string answer = (string)q.GetType().GetField("answer").GetValue(q);
            var offered = (List<string>)Call(game, "FindAnswersForQuestion", q, 5);
            Assert.Equal(5, offered.Distinct().Count());
            Assert.Single(offered, answer);
            Assert.All(offered, w => Assert.Equal(types[answer], types[w]));
        }
    }
}
