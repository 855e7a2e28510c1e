using System.Linq;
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

    // The rows stand in the scene from row 6 down to row 1, as the drag reads them (that list
    // reversed, by row number): an answer dragged from row 2 onto row 1 trades places with row 1's,
    // and one dragged from row 5 onto row 2 moves rows 2-4's answers down by one.
    [Fact]
    public void AnAnswerDraggedOntoAHigherRowMovesTheAnswersBetweenDownAndEachRowKeepsOne()
    {
        TestHost.Reset();
        UserDataManager.instance.gameData["pyramidProblems"].user.difficultyLevel = 99;   // six rows
        TestHost.StartGame("pyramidProblems");
        var pyramid = TestHost.Find<PyramidProblems>().transform.Find("pyramid");
        Transform Row(int n) => pyramid.Find("row" + n);
        string Answer(int n) => Assert.Single(Row(n).GetComponentsInChildren<PyramidAnswer>()).GetComponentInChildren<UILabel>().text;
        void Drag(int from, int to)
        {
            UICamera.Press(Row(from).GetComponentInChildren<PyramidAnswer>().gameObject);
            UICamera.Drag(new Vector2(0, 100 * (from - to)), Row(to).gameObject);
            UICamera.Release(Row(to).gameObject);
            TestHost.Run(2f);
        }
        var before = Enumerable.Range(1, 6).Select(Answer).ToArray();

        Drag(2, 1);
        Assert.Equal(new[] { before[1], before[0] }, new[] { Answer(1), Answer(2) });
        Drag(5, 2);
        Assert.Equal(new[] { before[1], before[4], before[0], before[2], before[3], before[5] }, Enumerable.Range(1, 6).Select(Answer));
    }
}
