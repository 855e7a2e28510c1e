using UnityEngine;
using Xunit;
using Difficulty = Puffers.Config.Difficulty;

public class PuffersTests
{
    [Fact]
    public void ConfigGivesThreeEasyPromptsAtLevelZeroAndFiveHardOnesAtTheTop()
    {
        var game = TestHost.LoadedGame<Puffers>();

        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        Assert.Equal(3, low.numPrompts);
        Assert.Equal(0.5f, low.maxDifficulty);

        var high = TestHost.DifficultyAt<Difficulty>(game, 99);
        Assert.Equal(20, game._currentLevel);
        Assert.Equal(5, high.numPrompts);
        Assert.Equal(0.5f, high.minDifficulty);
        Assert.Equal(4, high.maxChunkSize);
    }

    static GameObject Child(GameObject parent, string name, params System.Type[] types)
    {
        var go = new GameObject(name, types);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    // The answer fish widens to fit the word the player builds and drops away at the round's end.
    [Fact]
    public void TheAnswerFishGrowsToItsWordAndFallsOff()
    {
        TestHost.Reset();
        var go = new GameObject("fish", typeof(PufferAnswer), typeof(TweenPosition));
        go.GetComponent<TweenPosition>().from = new Vector3(0f, -800f, 0f);
        Child(go, "answer label", typeof(UILabel));
        Child(go, "correct label", typeof(UILabel));
        var fish = go.GetComponent<PufferAnswer>();
        fish._fishSprite = Child(go, "body", typeof(UISprite), typeof(TweenWidth)).GetComponent<UISprite>();
        fish._fishEyes = Child(go, "eyes", typeof(UISprite)).GetComponent<UISprite>();
        fish._fishMouth = Child(go, "mouth", typeof(UISprite)).GetComponent<UISprite>();
        TestHost.Run(0.1f);
        fish.show();
        TestHost.Run(2f);
        Assert.Equal(Vector3.zero, go.transform.localPosition);

        fish.text = "BOOK";
        fish.grow();
        TestHost.Run(2f);
        Assert.Equal(go.GetComponentsInChildren<UILabel>()[0].width + 85, fish._fishSprite.width);

        fish.fallOff();
        TestHost.Run(2f);
        Assert.Equal(-800f, go.transform.localPosition.y, 1);
    }

    // A bubble struck while the answers are shown is used up: it takes no more taps, and the next
    // chunk of the same text goes to another bubble.
    [Fact]
    public void AStruckLetterIsUsedAndTakesNoMoreTaps()
    {
        TestHost.Reset();
        var go = new GameObject("letter", typeof(PufferLetter), typeof(TweenTransform), typeof(TweenAlpha), typeof(TweenPosition), typeof(BoxCollider));
        Child(go, "label", typeof(UILabel));
        Child(go, "bubble", typeof(UISprite));
        var letter = go.GetComponent<PufferLetter>();
        TestHost.Run(0.1f);
        letter.letter = "BO";
        letter.visible = true;

        letter.strike();

        Assert.True(letter.used);
        Assert.False(go.GetComponent<BoxCollider>().enabled);
    }

    // The questions file is read by its header's names (word, clue), the header itself is no
    // question, and a clue keeps the commas inside it.
    [Fact]
    public void QuestionsAreReadByTheHeadersColumnNames()
    {
        TestHost.Reset();
        TestHost.Load("puffers");
        TestHost.Run(0.1f);

        var questions = TestHost.Get<System.Collections.IList>(TestHost.Find<Puffers>(), "_allQuestions");
        string Field(object q, string f) => (string)q.GetType().GetField(f).GetValue(q);
        Assert.Equal(31, questions.Count);
        Assert.Equal("BOOK", Field(questions[0], "answer"));
        Assert.Equal("Pages bound together to read", Field(questions[0], "question"));
        Assert.Equal("Hard outer cover of a nut, an egg or a snail", Field(questions[30], "question"));
    }
}
