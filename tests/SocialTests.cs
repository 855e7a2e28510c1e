/*
 * Checks the friends and challenge panels when no Facebook session exists, while a signed-up
 * user's challenge result still arrives from the server.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class SocialTests
{
    [Fact]
    public void WithoutFacebookFriendsAskToConnectAndLinkingShowsTheError()
    {
        TestHost.Reset();
        TestHost.SignUp();
        TestHost.OpenMenu();
        var friends = TestHost.OpenPanel<FriendsPanel>();
        // Without Facebook, the friends panel shows its connect text and button and leaves the
        // grid without tiles.
        friends.OnSignInFacebook();
        TestHost.Run(1f);

        Assert.Equal(friends._connectToFacebookText, friends._errorMessageLabel.text);
        Assert.Equal(1f, friends._connectToFacebookButton.value);
        Assert.Empty(friends._grid.GetComponentsInChildren<FriendTile>());

        // Linking from the account panel opens the popup dialog with the Facebook error.
        TestHost.FindAny<AccountPanel>().onConnectToFacebook();
        var dialog = TestHost.FindAny<PopupDialog>();
        Assert.True(dialog.gameObject.activeSelf);
        Assert.Equal("Facebook is not available here", dialog._message.text);
    }

    [Fact]
    public void ChallengesShowTheResultsFromTheNewsFeed()
    {
        TestHost.Reset();
        string session = TestHost.SignUp();
        // The challenge result is posted through games-post.php before the menu opens, so the
        // menu's welcome sync brings it in.
        TestHost.Post("games-post.php?jsonp=finish&sessionId=" + session,
            "gameName=redHerring&score=900&level=1&recommended=0&training_completed=0&xp=0&challenge_friend_id=1001&challenge_friend_xp=0&challenge_result_xp=450");
        TestHost.OpenMenu();
        var challenges = TestHost.OpenPanel<ChallengePanel>();
        challenges.showChallenges();

        var result = challenges._resultsTilesGrid.GetComponentsInChildren<ChallengeTile>().Single();
        Assert.Equal("redHerring", result.data.game);
        Assert.Equal("450", result.data.result);
        Assert.Equal("1001", result.data.senderId);
        // The game name appears inside an NGUI colour tag built from the Memory domain's colour.
        Assert.Equal("Ann won 450 XP in a challenge of [" + NGUIText.EncodeColor(DomainColorizer.domainColors[DomainCategory.Memory]) + "]RedHerring[-]", result._message.text);
        // The no-challenges label still shows, because requests come only through Facebook.
        Assert.True(challenges._noChallengesLabel.gameObject.activeSelf);   // no requests without Facebook
    }
}
