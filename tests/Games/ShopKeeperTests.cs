using UnityEngine;
using Xunit;
using Difficulty = ShopKeeper.Config.Difficulty;

public class ShopKeeperTests
{
    [Fact]
    public void ConfigGivesFewShelvesAndAnswersLowAndAFullShopHigh()
    {
        var game = TestHost.LoadedGame<ShopKeeper>();
        Assert.Equal(20, game._config.maxLevel);

        var low = TestHost.DifficultyAt<Difficulty>(game, 0);
        Assert.Equal((2, 2, 2), (low.shelves, low.columns, low.answers));
        var high = TestHost.DifficultyAt<Difficulty>(game, 20);
        Assert.Equal((6, 3, 8), (high.shelves, high.columns, high.answers));
    }
}
