/*
 * Loads bubbleBabble's config twice, once for play and once for the questionnaire, and checks
 * both. The second test loads the words file, builds the questions from it and sets rank 20. It
 * then asks for five answers to each question and checks them against the types the file gives.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using Difficulty = BubbleBabble.Config.Difficulty;

// bubbleBabble: its configs (also the questionnaire's) through its own LoadConfig and difficulty, and the answers it offers from its words file.
public class BubbleBabbleTests
{
    [Fact]
    public void ConfigFileGivesThreeEasyAnswersAtLevelZeroAndFiveHarderAtTheTop()
    {
        var game = TestHost.LoadedGame<BubbleBabble>();
        Assert.Equal(20, game._config.maxRank);
        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        Assert.Equal(3, low.numAnswers);
        // At level zero the answers come from the lower half of the percentile range; at rank 20
        // they come from the upper half.
        Assert.Equal((0f, 0.5f), (low.lowestPercentile, low.highestPercentile));
        var high = TestHost.DifficultyAt<Difficulty>(game, 20);
        Assert.Equal(5, high.numAnswers);
        Assert.Equal((0.5f, 1f), (high.lowestPercentile, high.highestPercentile));
        Assert.Equal(60, high.levelTime);

        var questionnaire = TestHost.LoadedGame<BubbleBabble>(questionnaire: true);
        // The questionnaire starts at level 5 and allows 45 seconds rather than 60.
        Assert.Equal(5, questionnaire._config.startLevel);
        Assert.Equal(45, TestHost.DifficultyAt<Difficulty>(questionnaire, 0).levelTime);
    }

    [Fact]
    public void EveryQuestionOffersItsWordOnceAmongDistinctWordsOfTheSameType()
    {
        var game = TestHost.LoadedGame<BubbleBabble>();
        game._wordsFile = Resources.Load<TextAsset>("bubbleBabble/words");
        // The words file is assigned first, so LoadQuestions builds the questions from it.
        TestHost.Call(game, "LoadQuestions");
        // The result is discarded. The call is kept for the rank-20 difficulty it leaves on the
        // game, which has five answers.
        TestHost.DifficultyAt<Difficulty>(game, 20);
        var questions = TestHost.Get<IList>(game, "_questions");
        var types = new Dictionary<string, string>();
        // Blank lines, such as one left by a trailing newline, are skipped. The first field is the
        // word and the second is its type.
        foreach (var line in game._wordsFile.text.Split('\n').Where(l => l.Length > 0))
            types[line.Split(',')[0]] = line.Split(',')[1];
        Assert.True(questions.Count > 10);
        foreach (var q in questions)
        {
            string answer = TestHost.Get<string>(q, "answer");
            var offered = (List<string>)TestHost.Call(game, "FindAnswersForQuestion", q, 5);
            Assert.Equal(5, offered.Distinct().Count());
            // Of the five distinct words offered, exactly one is the answer, and all share the
            // answer's type.
            Assert.Single(offered, answer);
            Assert.All(offered, w => Assert.Equal(types[answer], types[w]));
        }
    }
}
