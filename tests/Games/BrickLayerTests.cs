/*
 * Checks brickLayer's difficulty table, read through its own config, at level 0 and at the top
 * level 50, then plays one whole round. The round is played by always pressing the right button
 * and stepping time until the user's play count shows the result was recorded. Meanwhile the test
 * tracks the strongest background colour factor and the faintest shape alpha seen.
 */
using UnityEngine;
using Xunit;
using Difficulty = BrickLayer.Config.Difficulty;

// brickLayer: its config through its own LoadConfig and difficulty.
public class BrickLayerTests
{
    [Fact]
    public void ConfigFileGivesOneStreamOfFewShapesAtLevelZeroAndFourAtTheTop()
    {
        var game = TestHost.LoadedGame<BrickLayer>();
        Assert.Equal(50, game._config.maxLevel);
        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        Assert.Equal((1, 2, 2, 10), (low.numStreams, low.stimulus.colors, low.stimulus.shapes, low.sequenceLength));
        var high = TestHost.DifficultyAt<Difficulty>(game, 50);
        Assert.Equal((4, 5, 5, 20), (high.numStreams, high.stimulus.colors, high.stimulus.shapes, high.sequenceLength));
        Assert.Equal(60f, high.levelTime);
    }

    // Right answers raise the tower until the scenery scrolls and the sky darkens; the round runs
    // to its end and its result is recorded.
    [Fact]
    public void RightAnswersScrollTheSkyAndTheRoundEndsWithItsResult()
    {
        TestHost.Reset();
        TestHost.StartGame("brickLayer");
        var game = TestHost.Find<BrickLayer>();
        var user = UserDataManager.instance.gameData["brickLayer"].user;

        // sky only ever rises to the largest background factor seen and faded only ever falls to
        // the smallest shape alpha, so the asserts check the extremes reached during the round
        // rather than the last frame.
        float sky = 0f, faded = 1f;
        // At most 400 steps of 0.3 s, about 120 s of game time; the loop stops as soon as
        // playCount leaves 0.
        for (int i = 0; i < 400 && user.playCount == 0; i++)
        {
            foreach (var shape in game.GetComponentsInChildren<BrickLayerShape>())
                faded = Mathf.Min(faded, shape.GetComponent<UISprite>().alpha);
            // Reading the private _correctVisible flag picks the matching button, so every answer
            // given is a right one.
            if (TestHost.Get<bool>(game, "_correctVisible")) game.onCorrectButtonClicked();
            else game.onIncorrectButtonClicked();
            TestHost.Run(0.3f);
            sky = Mathf.Max(sky, game._backgroundColor.factor);
        }

        Assert.True(sky > 0.1f);
        Assert.Equal(0f, faded);
        Assert.Equal(1, user.playCount);
    }
}
