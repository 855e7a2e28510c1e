/*
 * Checks that launching hands over from the startup scene to the sign-in scene, where LoginManager
 * exists and WebListenerScript does not.
 */
using UnityEngine;
using Xunit;

public class StartTests
{
    [Fact]
    public void LaunchSceneHandsOverToTheSignInScene()
    {
        TestHost.Reset();
        TestHost.Launch();

        Assert.Equal("loginScreen", Application.loadedLevelName);
        Assert.NotNull(TestHost.Find<LoginManager>());
        Assert.Null(TestHost.Find<WebListenerScript>());
    }
}
