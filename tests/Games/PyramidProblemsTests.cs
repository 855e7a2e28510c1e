using UnityEngine;
using Xunit;
using Difficulty = PyramidProblems.Config.Difficulty;

public class PyramidProblemsTests
{
    [Fact]
    public void ConfigGivesThreeRowsOfSumsAtLevelZeroAndSixMixedRowsAtTheTop()
    {
        var game = TestHost.LoadedGame<PyramidProblems>();

        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        Assert.Equal(3, low.rows);
        Assert.Equal(0f, low.divisionFrequency);

        var high = TestHost.DifficultyAt<Difficulty>(game, 99);
        Assert.Equal(20, game._currentLevel);
        Assert.Equal(6, high.rows);
        Assert.Equal(4, high.operands);
        Assert.Equal(0.1f, high.divisionFrequency, 3);
    }

    // A tile dragged out as a clone and let go off any row springs back: the clone hands the drop
    // back for the original (which shows again) and goes away, so the game's drag list can empty.
    [Fact]
    public void ADraggedCloneThatSpringsBackReportsTheOriginalAndIsRemoved()
    {
        TestHost.Reset();
        var row = new GameObject("row", typeof(PyramidRow), typeof(TweenPosition), typeof(TweenColor), typeof(BoxCollider));
        var tile = new GameObject("answer", typeof(PyramidAnswer), typeof(TweenPosition), typeof(BoxCollider));
        tile.transform.parent = row.transform;
        new GameObject("sprite", typeof(UISprite)).transform.parent = tile.transform;
        new GameObject("label", typeof(UILabel)).transform.parent = tile.transform;
        var original = tile.GetComponent<PyramidAnswer>();
        original.cloneOnDrag = true;
        PyramidAnswer dropped = null;
        original.onAnswerDropped += (answer, r, snapBack) => dropped = answer;
        TestHost.Run(0.1f);

        TestHost.Call(original, "StartDragging");
        var clone = System.Array.Find(Object.FindObjectsOfType<PyramidAnswer>(), a => a != original);
        Assert.Same(original, clone.cloneSource);
        TestHost.Call(clone, "OnDragDropRelease", new object[] { null });
        TestHost.Run(2f);

        Assert.Same(original, dropped);
        Assert.Single(Object.FindObjectsOfType<PyramidAnswer>());
        Assert.Equal(1f, original.GetComponentInChildren<UISprite>().alpha);
    }
}
