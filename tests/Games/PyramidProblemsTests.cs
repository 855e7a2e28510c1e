using System.Reflection;
using UnityEngine;
using Xunit;

public class PyramidProblemsTests
{
    // The game as its scene holds it (serialized fields filled, not yet awake), its config loaded.
    static PyramidProblems LoadedGame()
    {
        TestHost.Reset();
        var go = new GameObject("PyramidProblems");
        go.SetActive(false);
        var game = go.AddComponent<PyramidProblems>();
        Wiring.Fill(go);
        Call(game, "LoadConfig");
        return game;
    }

    static object Call(object o, string method) =>
        o.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(o, null);

    [Fact]
    public void ConfigGivesThreeRowsOfSumsAtLevelZeroAndSixMixedRowsAtTheTop()
    {
        var game = LoadedGame();

        game._currentLevel = 0;
        Call(game, "calculateCurrentDifficulty");
        Assert.Equal(3, game._currentDifficulty.rows);
        Assert.Equal(0f, game._currentDifficulty.divisionFrequency);

        game._currentLevel = 99;
        Call(game, "calculateCurrentDifficulty");
        Assert.Equal(20, game._currentLevel);
        Assert.Equal(6, game._currentDifficulty.rows);
        Assert.Equal(4, game._currentDifficulty.operands);
        Assert.Equal(0.1f, game._currentDifficulty.divisionFrequency, 3);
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

        original.GetType().GetMethod("StartDragging", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(original, null);
        var clone = System.Array.Find(Object.FindObjectsOfType<PyramidAnswer>(), a => a != original);
        Assert.Same(original, clone.cloneSource);
        clone.GetType().GetMethod("OnDragDropRelease", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(clone, new object[] { null });
        TestHost.Run(2f);

        Assert.Same(original, dropped);
        Assert.Single(Object.FindObjectsOfType<PyramidAnswer>());
        Assert.Equal(1f, original.GetComponentInChildren<UISprite>().alpha);
    }
}
