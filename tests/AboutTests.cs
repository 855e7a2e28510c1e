using UnityEngine;
using Xunit;

public class AboutTests
{
    [Fact]
    public void ASectionOpensAndALinkGoesToOpenURL()
    {
        TestHost.Reset();
        TestHost.SignUp();
        TestHost.OpenMenu();
        var about = TestHost.OpenPanel<AboutPanel>();

        about.showInfo(about._buttons[0].gameObject);
        TestHost.Run(2f);
        Assert.Equal("By using this app you agree to the Terms of Service and the Privacy Policy.", about._text.text);

        // Cleared first, so the check below proves that this click opened the link.
        Application.lastOpenedURL = null;
        var link = about.GetComponentInChildren<HyperlinkButton>();
        link.SendMessage("OnClick");
        Assert.Equal(link._link, Application.lastOpenedURL);
    }
}
