/*
 * Checks RoboBrain in three ways: its config at level 0 and at a request for level 99, which is
 * clamped; how a round starts once every word has been used; and how the word file is parsed into
 * _allWords. The private fields are read by name through TestHost after the game loads.
 */
using UnityEngine;
using Xunit;
using Difficulty = RoboBrain.Config.Difficulty;

public class RoboBrainTests
{
    [Fact]
    public void ConfigGivesEasyWordsAtLevelZeroAndHardestWordsAtTheTop()
    {
        var game = TestHost.LoadedGame<RoboBrain>();

        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        Assert.Equal(1, low.wordDifficultyRating);
        Assert.Equal(2, low.unscrambledFromStart);

        var high = TestHost.DifficultyAt<Difficulty>(game, 99);
        Assert.Equal(20, game._currentLevel);
        Assert.Equal(3, high.wordDifficultyRating);
        Assert.Equal(4, high.maxScrambledClusterLength);
    }

    // Once every word of the level has been asked, the words are asked again.
    [Fact]
    public void ARoundIsSetWhenEveryWordOfTheLevelHasBeenAsked()
    {
        TestHost.Reset();
        TestHost.Load("roboBrain");
        TestHost.Run(0.1f);
        var game = TestHost.Find<RoboBrain>();
        TestHost.DifficultyAt<Difficulty>(game, 0);
        // Every key of _allWords is added to the list read from _usedWords, so setupTest finds
        // that every word of the level has already been asked.
        var used = TestHost.Get<System.Collections.Generic.List<string>>(game, "_usedWords");
        foreach (string word in TestHost.Get<System.Collections.IDictionary>(game, "_allWords").Keys) used.Add(word);

        TestHost.Call(game, "setupTest");
        // Assert.Single passes only if the used list now holds exactly one word, and that word
        // must be the answer setupTest just chose.
        Assert.Equal(TestHost.Get<string>(game, "_correctAnswer"), Assert.Single(used));
    }

    // The words file gives each word (raised to capitals) its type, difficulty and definition, commas
    // in the definition kept; the header line is skipped.
    [Fact]
    public void WordsAreReadWithTypeDifficultyAndWholeDefinition()
    {
        TestHost.Reset();
        TestHost.Load("roboBrain");
        TestHost.Run(0.1f);

        var words = TestHost.Get<System.Collections.IDictionary>(TestHost.Find<RoboBrain>(), "_allWords");
        // The word entries' type is not named here, so each public field is read by reflection
        // from the entry stored under the word.
        object Field(string w, string f) => words[w].GetType().GetField(f).GetValue(words[w]);
        // There are 49 entries and no WORD key, which shows the header line was skipped rather
        // than read as a word.
        Assert.Equal(49, words.Count);
        Assert.False(words.Contains("WORD"));
        Assert.Equal("noun", Field("APPLE", "type"));
        Assert.Equal(1, Field("APPLE", "difficulty"));
        Assert.Equal("to travel round a planet, star or moon", Field("ORBIT", "definition"));
    }
}
