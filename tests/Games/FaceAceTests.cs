/*
 * Checks faceAce in three ways. The first reads its normal and questionnaire configs at the
 * extreme levels. The second builds just enough state for one tile click at the eighth face of a
 * long sequence, to see which correct clip is played. The third compares the answer grid's cell
 * width on the small level 0 grid with the full top level grid.
 */
using System;
using System.Reflection;
using UnityEngine;
using Xunit;
using Difficulty = FaceAce.Config.Difficulty;

public class FaceAceTests
{
    [Fact]
    public void ConfigGivesAShortSequenceOnASmallGridAtTheLowestLevelAndALongOneOnTheFullGridAtTheTop()
    {
        var game = TestHost.LoadedGame<FaceAce>();

        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        Assert.Equal(3, low.sequenceLength);
        // The tile count is width times height, so 4 tiles at level 0 and 24 at the top.
        Assert.Equal(4, low.width * low.height);
        var high = TestHost.DifficultyAt<Difficulty>(game, game._config.maxLevel);
        Assert.Equal(12, high.sequenceLength);
        Assert.Equal(24, high.width * high.height);

        // The questionnaire variant has its own config: it starts at level 10, and its level 0
        // gives 45 s per level.
        var questionnaire = TestHost.LoadedGame<FaceAce>(questionnaire: true);
        Assert.Equal(10, questionnaire._config.startLevel);
        Assert.Equal(45f, TestHost.DifficultyAt<Difficulty>(questionnaire, 0).levelTime);
    }

    [Fact]
    public void ALongSequencePlaysTheCorrectClipsBackDownInsteadOfIndexingPastThem()
    {
        var game = TestHost.LoadedGame<FaceAce>();
        // Four clips against a 12-face top level sequence, so the sequence outruns the clips.
        var clips = new[] { new AudioClip(), new AudioClip(), new AudioClip(), new AudioClip() };
        game._correctClips = clips;
        game._currentDifficulty = TestHost.DifficultyAt<Difficulty>(game, game._config.maxLevel);
        var tile = new GameObject("tile", typeof(UISprite), typeof(TweenTransform), typeof(BoxCollider), typeof(FaceAceTile));
        tile.GetComponent<FaceAceTile>().face = "face07";
        // the 8th face of the sequence (index 7) with four clips: back down to clip 1
        var left = new System.Collections.Generic.List<string>();
        // left holds the faces still to be answered; at the top level that is 12 - 7 = 5 entries,
        // which puts the click at index 7.
        for (int i = 7; i < game._currentDifficulty.sequenceLength; i++) left.Add("face07");
        TestHost.Set(game, "_currentSequence", left);
        // TestState is a non-public nested enum, so its AwaitingInput value is reached by
        // reflection for the click to be accepted.
        TestHost.Set(game, "_currentState", Enum.Parse(typeof(FaceAce).GetNestedType("TestState", BindingFlags.NonPublic), "AwaitingInput"));
        TestHost.Set(game, "_answerTiles", new FaceAceTile[0]);
        TestHost.Set(game, "_audioPlayer", game.gameObject.AddComponent<AudioSource>());
        // The menu bar stays inactive and gets the score tweens it uses attached by hand, with no
        // scene behind it.
        var bar = new GameObject("MenuBar");
        bar.SetActive(false);
        var menuBar = bar.AddComponent<MenuBar>();
        TestHost.Set(menuBar, "_scoreColor", bar.AddComponent<TweenColor>());
        TestHost.Set(menuBar, "_scoreScale", bar.AddComponent<TweenScale>());
        TestHost.Set(game, "_menuBar", menuBar);
        TestHost.Set(game, "_scorePopups", new System.Collections.Generic.List<ScorePopup>());

        game.onTileClicked(tile);

        Assert.Same(clips[1], game.GetComponent<AudioSource>().lastPlayed);
    }

    [Fact]
    public void ASmallGridHasLargerTilesAndTheFullGridTheDefaultSize()
    {
        TestHost.Reset();
        TestHost.StartGame("faceAce");
        var game = TestHost.Find<FaceAce>();
        // A default cell is the tile size plus its padding; the small grid must be wider than
        // that.
        float defaultCell = TestHost.Get<int>(game, "_defaultTileSize") + TestHost.Get<int>(game, "_defaultTilePadding");
        Assert.True(game._answerGrid.cellWidth > defaultCell, "the 2x2 grid's cell is " + game._answerGrid.cellWidth);

        // The returned difficulty is discarded: the call is made for its effect on game, so that
        // the setupTest that follows lays the grid out for the top level.
        TestHost.DifficultyAt<Difficulty>(game, game._config.maxLevel);
        TestHost.Call(game, "setupTest");

        Assert.Equal(defaultCell, game._answerGrid.cellWidth);
    }
}
