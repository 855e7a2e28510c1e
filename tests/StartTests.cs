using UnityEngine;
using Xunit;

public class StartTests
{
    [Fact]
    public void LaunchSceneHandsOverToTheSignInScene()
    {
        TestHost.Reset();
        TestHost.Load("startup");
        TestHost.Run(3f);

        Assert.Equal("loginScreen", Application.loadedLevelName);
        Assert.NotNull(TestHost.Find<LoginManager>());
        Assert.Null(TestHost.Find<WebListenerScript>());
    }
}
