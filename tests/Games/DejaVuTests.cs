/*
 * Reads dejaVu's difficulty at both ends of its level range. With the faces bundle and the top
 * level's setting, it builds a sequence and checks its length, its opening run and that at least
 * one n-back match uses another image of the same person.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using Difficulty = DejaVu.Config.Difficulty;

public class DejaVuTests
{
    [Fact]
    public void ConfigGivesOneBackWithRandomFacesAtTheLowestLevelAndThreeBackWithLookalikesAtTheTop()
    {
        var game = TestHost.LoadedGame<DejaVu>();

        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        Assert.Equal(1, low.previousMatchingImages);
        Assert.Equal(0, low.similarities);
        var high = TestHost.DifficultyAt<Difficulty>(game, game._config.maxLevel);
        Assert.Equal(3, high.previousMatchingImages);
        Assert.Equal(3, high.similarities);
    }

    [Fact]
    public void TheShippedFacesMakeAFullSequenceWithMatchesNBackAtTheTopLevel()
    {
        var game = TestHost.LoadedGame<DejaVu>();
        var n = TestHost.DifficultyAt<Difficulty>(game, game._config.maxLevel).previousMatchingImages;
        var faces = Resources.Load<GameObject>("dejaVu/allFaces").GetComponent<TextureBundle>();
        // The bundle is assigned before setupTest, which builds _currentFaces from it.
        TestHost.Set(game, "_allFaces", faces);

        TestHost.Call(game, "setupTest");

        var list = TestHost.Get<System.Collections.Generic.List<Texture2D>>(game, "_currentFaces");
        Assert.Equal(50, list.Count);
        // Person drops the last two characters of the texture name. For example, "abc01" and
        // "abc02" both give "abc".
        string Person(int i) => list[i].name.Substring(0, list[i].name.Length - 2);
        // The first n faces are n different people, so none of them can match a face n places
        // back.
        Assert.Equal(n, Enumerable.Range(0, n).Select(Person).Distinct().Count());
        // At least one later face shows the same person as the face n places back, but in a
        // different image.
        Assert.Contains(Enumerable.Range(n, 50 - n), i => Person(i) == Person(i - n) && list[i] != list[i - n]);
    }
}
