/*
 * Checks ShopKeeper's shelves, columns and answers at both ends of its 0..20 range. Then it plays
 * a round: it waits for input, drags each expected product from the tray onto its slot, and checks
 * that every drop is filled, placed and scored.
 */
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

    // Each product dragged from the tray onto the slot that showed it fills that slot (a copy
    // leaves the tray and glides onto it; the shelves stand one above the other), and the round
    // scores every one.
    [Fact]
    public void ProductsDraggedFromTheTrayOntoTheirSlotsScore()
    {
        TestHost.Reset();
        TestHost.Load("shopKeeper");
        TestHost.Run(3f);
        // Sends onPlayPressed to the info panel to start play.
        GameObject.Find("UI Root").transform.Find("InfoPanel").SendMessage("onPlayPressed");
        var game = TestHost.Find<ShopKeeper>();
        // Waits up to 200 steps of 0.1 s (20 s in all) for the game to reach the AwaitingInput
        // state.
        for (int i = 0; i < 200 && TestHost.Get<object>(game, "_currentState").ToString() != "AwaitingInput"; i++)
            TestHost.Run(0.1f);
        var answers = TestHost.Get<System.Collections.Generic.Dictionary<ShopKeeperShelfSlot, string>>(game, "_correctAnswers");
        var tray = game._productGrid.GetComponentsInChildren<ShopKeeperProduct>();

        foreach (var answer in answers)
        {
            // Finds the tray product whose name the slot expects, then drags it 300 units upward
            // and releases it on that slot.
            var product = System.Array.Find(tray, p => p.productName == answer.Value);
            UICamera.Press(product.gameObject);
            UICamera.Drag(new Vector2(0, 300), answer.Key.gameObject);
            UICamera.Release(answer.Key.gameObject);
            TestHost.Run(1f);
            Assert.Equal(answer.Value, answer.Key.Product.productName);
            // The placed product's x must match the slot's x to one decimal place, which shows it
            // has glided onto the slot.
            Assert.Equal(answer.Key.transform.position.x, answer.Key.Product.transform.position.x, 1);
        }
        // Every shelf stays at local x 0, so the shelves stand one above the other.
        Assert.All(game._shelvesGrid.GetComponentsInChildren<ShopKeeperShelf>(), s => Assert.Equal(0f, s.transform.localPosition.x));

        // Each product dropped must count once as correct.
        Assert.Equal(answers.Count, TestHost.Get<int>(TestHost.Get<object>(game, "_stats"), "correct"));
    }
}
