/*
 * Checks letterGetter's config at levels 0 and 20, and how it deals a board. Deal wires a minimal
 * board onto the game through reflection and calls setupTest directly. It then returns the words
 * the game judged playable, so each case is decided only by the word list passed in.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
using Difficulty = LetterGetter.Config.Difficulty;

public class LetterGetterTests
{
    [Fact]
    public void ConfigGivesShortWordsOnASmallBoardLowAndLongerOnesHigh()
    {
        var game = TestHost.LoadedGame<LetterGetter>();
        Assert.Equal(5f, game._config.reserveTime);
        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        Assert.Equal((3, 2, 4, 2, 0), (low.width, low.height, low.letters, low.lettersFilled, low.variety));
        var high = TestHost.DifficultyAt<Difficulty>(game, 20);
        Assert.Equal((5, 3, 5, 1, 2), (high.width, high.height, high.letters, high.lettersFilled, high.variety));
    }

    // A board of three answer slots (two given) and the given tiles, dealt from the word list.
    static List<string> Deal(LetterGetter game, int tiles, params string[] words)
    {
        // Three answer slots, matching letters = 3 in the hand-built difficulty; with
        // lettersFilled = 2 exactly one slot is left open.
        TestHost.Set(game, "_answerLetters", Enumerable.Range(0, 3).Select(i => new GameObject("slot", typeof(UISprite), typeof(UILabel), typeof(LetterGetterDropContainer))
            .GetComponent<LetterGetterDropContainer>()).ToArray());
        TestHost.Set(game, "_letters", Enumerable.Range(0, tiles).Select(i => new GameObject("tile", typeof(UISprite), typeof(UILabel), typeof(LetterGetterDraggableLetter))
            .GetComponent<LetterGetterDraggableLetter>()).ToArray());
        TestHost.Set(game, "_allWords", words.ToList());
        // Stats may be non-public, so both binding flags are searched, and true lets a non-public
        // constructor be used.
        TestHost.Set(game, "_stats", System.Activator.CreateInstance(typeof(LetterGetter).GetNestedType("Stats", BindingFlags.NonPublic | BindingFlags.Public), true));
        TestHost.Set(game, "_wordsFoundPrefix", "");
        TestHost.Set(game, "_wordsRemainingPrefix", "");
        // A fixed difficulty keeps the deal independent of the config file's levels.
        game._currentDifficulty = new Difficulty { width = 3, height = 3, letters = 3, lettersFilled = 2, requiredFactor = 1, hardCap = 10 };
        // The attempt count starts at 0 so each Deal gets its full run of rolls, even when the
        // same game is reused.
        TestHost.Set(game, "_setupAttempts", 0);
        TestHost.Call(game, "setupTest");
        // The result is the game's own _possibleWords list after setup, duplicates included.
        return TestHost.Get<List<string>>(game, "_possibleWords");
    }

    [Fact]
    public void BoardGoesOnAfterTenRollsAndDealsTheLetterThatMakesMostWords()
    {
        var game = TestHost.LoadedGame<LetterGetter>();
        // one playable word: ten rolls, then the round goes on with it
        Assert.Equal(new[] { "AAB" }, Deal(game, 1, "AAB"));
        // whichever slot is open, "A" completes two words and "B" one: a single tile shows "A"
        Assert.Equal(new[] { "AAA", "AAA" }, Deal(game, 1, "AAA", "AAA", "AAB", "ABA", "BAA"));
    }
}
