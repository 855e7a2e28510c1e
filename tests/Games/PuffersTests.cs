using System.Reflection;
using UnityEngine;
using Xunit;

public class PuffersTests
{
    // The game as its scene holds it (serialized fields filled, not yet awake), its config loaded.
    static Puffers LoadedGame()
    {
        TestHost.Reset();
        var go = new GameObject("Puffers");
        go.SetActive(false);
        var game = go.AddComponent<Puffers>();
        Wiring.Fill(go);
        Call(game, "LoadConfig");
        return game;
    }

    static object Call(object o, string method) =>
        o.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(o, null);

    [Fact]
    public void ConfigGivesThreeEasyPromptsAtLevelZeroAndFiveHardOnesAtTheTop()
    {
        var game = LoadedGame();

        game._currentLevel = 0;
        Call(game, "calculateCurrentDifficulty");
        Assert.Equal(3, game._currentDifficulty.numPrompts);
        Assert.Equal(0.5f, game._currentDifficulty.maxDifficulty);

        game._currentLevel = 99;
        Call(game, "calculateCurrentDifficulty");
        Assert.Equal(20, game._currentLevel);
        Assert.Equal(5, game._currentDifficulty.numPrompts);
        Assert.Equal(0.5f, game._currentDifficulty.minDifficulty);
        Assert.Equal(4, game._currentDifficulty.maxChunkSize);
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
}
