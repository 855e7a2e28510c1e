using System;
using System.Reflection;
using UnityEngine;
using Xunit;

public class FaceAceTests
{
    [Fact]
    public void ConfigGivesAShortSequenceOnASmallGridAtTheLowestLevelAndALongOneOnTheFullGridAtTheTop()
    {
        var game = WithConfig();

        var low = DifficultyAt(game, 0);
        Assert.Equal(3, low.sequenceLength);
        Assert.Equal(4, low.width * low.height);
        var high = DifficultyAt(game, game._config.maxLevel);
        Assert.Equal(12, high.sequenceLength);
        Assert.Equal(24, high.width * high.height);
    }

    [Fact]
    public void TheQuestionnaireReadsItsOwnConfigWithItsStartLevel()
    {
        var game = WithConfig(questionnaire: true);

        Assert.Equal(10, game._config.startLevel);
        Assert.Equal(45f, DifficultyAt(game, 0).levelTime);
    }

    [Fact]
    public void ALongSequencePlaysTheCorrectClipsBackDownInsteadOfIndexingPastThem()
    {
        var game = WithConfig();
        var clips = new[] { new AudioClip(), new AudioClip(), new AudioClip(), new AudioClip() };
        game._correctClips = clips;
        game._currentDifficulty = DifficultyAt(game, game._config.maxLevel);
        var tile = new GameObject("tile", typeof(UISprite), typeof(TweenTransform), typeof(BoxCollider), typeof(FaceAceTile));
        tile.GetComponent<FaceAceTile>().face = "face07";
        // the 8th face of the sequence (index 7) with four clips: back down to clip 1
        var left = new System.Collections.Generic.List<string>();
        for (int i = 7; i < game._currentDifficulty.sequenceLength; i++) left.Add("face07");
        Set(game, "_currentSequence", left);
        Set(game, "_currentState", Enum.Parse(typeof(FaceAce).GetNestedType("TestState", BindingFlags.NonPublic), "AwaitingInput"));
        Set(game, "_answerTiles", new FaceAceTile[0]);
        Set(game, "_audioPlayer", game.gameObject.AddComponent<AudioSource>());
        var bar = new GameObject("MenuBar");
        bar.SetActive(false);
        var menuBar = bar.AddComponent<MenuBar>();
        Set(menuBar, "_scoreColor", bar.AddComponent<TweenColor>());
        Set(menuBar, "_scoreScale", bar.AddComponent<TweenScale>());
        Set(game, "_menuBar", menuBar);
        Set(game, "_scorePopups", new System.Collections.Generic.List<ScorePopup>());

        game.onTileClicked(tile);

        Assert.Same(clips[1], game.GetComponent<AudioSource>().lastPlayed);
    }

    static void Set(object o, string field, object value)
    {
        for (var t = o.GetType(); t != null; t = t.BaseType)
        {
            var f = t.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
            if (f != null) { f.SetValue(o, value); return; }
        }
        throw new MissingFieldException(field);
    }

    // The game as its scene creates it (fields filled, not yet awake), with its config loaded.
    static FaceAce WithConfig(bool questionnaire = false)
    {
        TestHost.Reset();
        if (questionnaire) UserDataManager.instance.nextQuestionnaire = 0;
        var go = new GameObject("faceAce");
        go.SetActive(false);
        var game = go.AddComponent<FaceAce>();
        Wiring.Fill(go);
        Call(game, "LoadConfig");
        return game;
    }

    static FaceAce.Config.Difficulty DifficultyAt(FaceAce game, int level)
    {
        game._currentLevel = level;
        Call(game, "calculateCurrentDifficulty");
        return game._currentDifficulty;
    }

    static object Call(object o, string method, params object[] args)
    {
        return o.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(o, args);
    }
}
