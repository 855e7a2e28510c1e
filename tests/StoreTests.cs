/*
 * Opens the subscription page for a new user and checks the products it lists, a purchase that
 * fails, and a restore that finds nothing.
 */
using System.Linq;
using OnePF;
using UnityEngine;
using Xunit;

public class StoreTests
{
    static SubscriptionPage OpenStore()
    {
        TestHost.Reset();
        // Test purchases are cleared before signing up, so none left by earlier tests can count
        // toward a subscription.
        OpenIAB.ClearTestPurchases();
        TestHost.SignUp();
        TestHost.OpenMenu();
        var page = TestHost.Find<SubscriptionPage>();
        page.showUpsell("AccountPanel", false);
        TestHost.Run(2f);
        return page;
    }

    static SubscriptionButton[] Buttons(SubscriptionPage page) =>
        page._buttonsGrid.GetComponentsInChildren<SubscriptionButton>().ToArray();

    [Fact]
    public void TheServersProductsShowAndAPurchaseEndsInTheStoresFailure()
    {
        var page = OpenStore();

        // The two products come in this order, and the yearly one is marked recommended.
        Assert.Equal(new[] { "subscription_monthly", "subscription_yearly" }, Buttons(page).Select(b => b.productId));
        Assert.True(Buttons(page)[1].recommended);
        Assert.Equal(2, UserDataManager.instance.storeProducts.Count);

        // Buying the monthly product fails with the store's generic error, and the user stays a
        // non-subscriber with crazyQuilt still locked.
        page.onButtonClicked(Buttons(page)[0].gameObject);
        TestHost.Run(1f);
        Assert.Equal("MainMenu_Subscription_Error_Other", page._errorText.text);
        Assert.False(UserDataManager.instance.isSubscriber);
        Assert.True(UserDataManager.instance.gameData["crazyQuilt"].user.locked);
    }

    [Fact]
    public void RestoreFindsNothingInTheUnpaidStore()
    {
        var page = OpenStore();
        TestHost.FindAny<AccountPanel>().onRestoreButtonClicked();
        TestHost.Run(1f);

        // A restore finds no purchases and shows the restore-failed message.
        Assert.Equal("MainMenu_Subscription_Error_RestoreFailed", page._restoreDialogMessage.text);
        Assert.False(UserDataManager.instance.isSubscriber);
    }
}
