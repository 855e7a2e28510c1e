using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

public class LetterGetterTests
{
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

    // The game as its scene holds it, not yet awake; its own LoadConfig has read the config.
    static LetterGetter Game()
    {
        TestHost.Reset();
        var go = new GameObject("LetterGetter");
        go.SetActive(false);
        var game = go.AddComponent<LetterGetter>();
        Wiring.Fill(go);
        Call(game, "LoadConfig");
        return game;
    }

    static object Call(object o, string method) => o.GetType().GetMethod(method, Any).Invoke(o, null);
    static object Get(object o, string field) => o.GetType().GetField(field, Any).GetValue(o);
    static void Set(object o, string field, object value) => o.GetType().GetField(field, Any).SetValue(o, value);

    static LetterGetter.Config.Difficulty At(LetterGetter game, int level)
    {
        game._currentLevel = level;
        Call(game, "calculateCurrentDifficulty");
        return game._currentDifficulty;
    }

    [Fact]
    public void ConfigGivesShortWordsOnASmallBoardLowAndLongerOnesHigh()
    {
        var game = Game();
        Assert.Equal(5f, game._config.reserveTime);
        var low = At(game, 0);
        Assert.Equal((3, 2, 4, 2, 0), (low.width, low.height, low.letters, low.lettersFilled, low.variety));
        var high = At(game, 20);
        Assert.Equal((5, 3, 5, 1, 2), (high.width, high.height, high.letters, high.lettersFilled, high.variety));
    }

    // A board of three answer slots (two given) and the given tiles, dealt from the word list.
    static List<string> Deal(LetterGetter game, int tiles, params string[] words)
    {
        GameObject Piece(string name, params System.Type[] types)
        {
            var go = new GameObject(name);
            foreach (var t in types) go.AddComponent(t);
            return go;
        }
        Set(game, "_answerLetters", Enumerable.Range(0, 3).Select(i => Piece("slot", typeof(UISprite), typeof(UILabel), typeof(LetterGetterDropContainer))
            .GetComponent<LetterGetterDropContainer>()).ToArray());
        Set(game, "_letters", Enumerable.Range(0, tiles).Select(i => Piece("tile", typeof(UISprite), typeof(UILabel), typeof(LetterGetterDraggableLetter))
            .GetComponent<LetterGetterDraggableLetter>()).ToArray());
        Set(game, "_allWords", words.ToList());
        Set(game, "_stats", System.Activator.CreateInstance(typeof(LetterGetter).GetNestedType("Stats", Any), true));
        Set(game, "_wordsFoundPrefix", "");
        Set(game, "_wordsRemainingPrefix", "");
        game._currentDifficulty = new LetterGetter.Config.Difficulty { width = 3, height = 3, letters = 3, lettersFilled = 2, requiredFactor = 1, hardCap = 10 };
        Set(game, "_setupAttempts", 0);
        Call(game, "setupTest");
        return (List<string>)Get(game, "_possibleWords");
    }

    [Fact]
    public void BoardGoesOnAfterTenRollsAndDealsTheLetterThatMakesMostWords()
    {
        var game = Game();
        // one playable word: ten rolls, then the round goes on with it
        Assert.Equal(new[] { "AAB" }, Deal(game, 1, "AAB"));
        // whichever slot is open, "A" completes two words and "B" one: a single tile shows "A"
        Assert.Equal(new[] { "AAA", "AAA" }, Deal(game, 1, "AAA", "AAA", "AAB", "ABA", "BAA"));
    }
}
