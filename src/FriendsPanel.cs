/*
 * Lists the player's Facebook friends as tiles and handles sign-in, invites and Facebook account
 * linking. Start chooses between an offline message, a connect prompt, or waiting for the welcome
 * data before StartDownloadOfFriendsFB runs. That method fetches the friend list, then each
 * friend's picture, and addFriend clones a tile per friend. It also stores each picture in the
 * shared avatar cache under the friend's id. showError both opens a popup and updates the in-panel
 * prompt and connect button.
 */
using System.Collections.Generic;
using System.Linq;
using Facebook;
using Facebook.MiniJSON;
using UnityEngine;

public class FriendsPanel : FacebookAccountLinker
{
    /// <summary>
    /// Template tile found among the children; it is hidden and cloned for each friend.
    /// </summary>
    FriendTile _friendTile;
    public UIGrid _grid;
    public GameObject _spinner;
    public UIWidget _defaultTabButton;
    UIScrollView[] _allScrollViews;

    /// <summary>
    /// Tweens for the panel buttons, reset while loading and played forward once a friend request
    /// completes.
    /// </summary>
    public TweenAlpha[] _buttonsTweens;
    public TweenAlpha _errorMessageTween;
    public TweenAlpha _connectToFacebookButton;
    public UILabel _errorMessageLabel;
    public UILabel _connectToFacebookButtonLabel;
    public string _connectToFacebookText;
    public string _connectToFacebookButtonText;
    public string _friendsListBlockedText;
    public string _friendsListBlockedButtonText;

    public string _accountExistsText;

    public UILabel _noFriendsLabel;

    PopupDialog _popupDialog;

    TweenAlpha _inviteFriendsButton;

    FacebookAvatarCache _avatarCache;

    // Use this for initialization
    void Start()
    {
        // Single requires exactly one title button named "invite friends" and throws otherwise.
        _inviteFriendsButton = GetComponent<Panel>().title.buttons.Single(b => b.name == "invite friends").GetComponent<TweenAlpha>();

        _popupDialog = FindObjectOfType<PopupDialog>();

        _friendTile = GetComponentInChildren<FriendTile>();
        _friendTile.GetComponent<UISprite>().width = GetComponent<UIWidget>().width;
        _friendTile.gameObject.SetActive(false);

        _allScrollViews = GetComponentsInChildren<UIScrollView>();

        var avatarCache = FindObjectOfType<FacebookAvatarCache>();
        if (avatarCache != null)
        {
            _avatarCache = avatarCache;
        }
        else
        {
            _avatarCache = NGUITools.AddMissingComponent<FacebookAvatarCache>(gameObject);
        }

        _connectToFacebookButtonLabel.text = Localization.Get(_connectToFacebookButtonText);
        _errorMessageLabel.text = Localization.Get(_connectToFacebookText);

        _errorMessageTween.ResetToBeginning();
        _connectToFacebookButton.ResetToBeginning();
        foreach (var b in _buttonsTweens)
        {
            b.ResetToBeginning();
        }

        _noFriendsLabel.gameObject.SetActive(false);

        // Offline: shows the offline prompt with the connect button and hides the invite button
        // whenever the connect button is fully visible.
        if (Application.internetReachability == NetworkReachability.NotReachable)
        {
            _errorMessageTween.PlayForward();
            _connectToFacebookButton.PlayForward();
            _errorMessageLabel.text = Localization.Get(_networkOfflineMessage);

            var visible = _connectToFacebookButton.value == 1f;
            _inviteFriendsButton.value = visible ? 0f : 1f;
            _inviteFriendsButton.GetComponent<PanelButton>().ignoreDisplay = visible;
        }
        else if (FB.IsInitialized && FB.IsLoggedIn)
        {
            foreach (var b in _buttonsTweens)
            {
                b.ResetToBeginning();
            }
            _spinner.gameObject.SetActive(true);

            // The download waits for the welcome data because it compares FB.UserId with the
            // stored device id.
            FindObjectOfType<MenuUserDataTracker>().onWelcomeDataReceieved += delegate
            {
                StartDownloadOfFriendsFB();
            };
        }
        else // display connect to social media msg
        {
            _errorMessageTween.PlayForward();
            _connectToFacebookButton.PlayForward();
        }
    }

    /// <summary>
    /// Keeps the invite button's alpha the inverse of the connect button's. The null check covers
    /// the first enable, which Unity runs before Start has found the button.
    /// </summary>
    void OnEnable()
    {
        if (_inviteFriendsButton)
        {
            var visible = _connectToFacebookButton.value == 1f;
            _inviteFriendsButton.value = visible ? 0f : 1f;
            _inviteFriendsButton.GetComponent<PanelButton>().ignoreDisplay = visible;
        }
    }

    /// <summary>
    /// Offline shows an error popup without a button. Otherwise it opens a Facebook app request
    /// limited to friends who do not use the app and logs an analytics event. The callback discards
    /// both errors and results.
    /// </summary>
    public void showInviteDialog()
    {
        if (Application.internetReachability == NetworkReachability.NotReachable)
        {
            _errorMessageTween.ResetToBeginning();
            _errorMessageTween.enabled = false;
            showError(_networkOfflineMessage, null);
            return;
        }

        string inviteHeading = Localization.Get("Facebook_InviteHeading");

        FacebookDelegate inviteCallback = delegate (FBResult result)
        {
            if (!string.IsNullOrEmpty(result.Error))
                return;
        };

        string message = Localization.Get("Facebook_InviteMessage");
        List<object> filters = new List<object>();
        filters.Add("app_non_users");
        FB.AppRequest(message, null, null, filters, null, null, string.Empty, inviteHeading, inviteCallback);

        Analytics.LogEvent("Social Social_" + UserDataManager.instance.accountTypeString + " Invite_Friend(s)");
    }

    //NOTE: called directly by OnWelcomeDataReceieved, need to make sure userData is populated
    void StartDownloadOfFriendsFB()
    {
        if (Application.internetReachability == NetworkReachability.NotReachable)
        {
            showError(_networkOfflineMessage, _connectToFacebookButtonText);
            return;
        }

        if (!FB.IsLoggedIn)
        {
            _errorMessageLabel.text = Localization.Get(_connectToFacebookText);

            _errorMessageTween.ResetToBeginning();
            _errorMessageTween.PlayForward();

            _connectToFacebookButtonLabel.text = Localization.Get(_connectToFacebookButtonText);

            _connectToFacebookButton.ResetToBeginning();
            _connectToFacebookButton.PlayForward();

            foreach (var b in _buttonsTweens)
            {
                b.ResetToBeginning();
            }

            _noFriendsLabel.gameObject.SetActive(false);
            _spinner.gameObject.SetActive(false);

            return;
        }

        if (FB.IsLoggedIn && FB.UserId != UserDataManager.instance.facebookDeviceId)
        {
            StartCoroutine(linkAccountRunner());
            return;
        }

        _errorMessageTween.PlayReverse();
        _connectToFacebookButton.PlayReverse();
        _spinner.gameObject.SetActive(true);

        // Asks the Graph API for the friends' first and last names; a failed request shows the
        // network error with the connect button.
        FB.API("/me/friends?fields=first_name,last_name", HttpMethod.GET, delegate(FBResult result)
            {
                if (!string.IsNullOrEmpty(result.Error))
                {
                    _errorMessageTween.ResetToBeginning();
                    _errorMessageTween.enabled = false;
                    showError(_networkErrorMessage, _connectToFacebookButtonText);
                    _spinner.gameObject.SetActive(false);
                    return;
                }

                var resultData = Json.Deserialize(result.Text) as Dictionary<string, object>;
                var friends = resultData == null || !resultData.ContainsKey("data") ? null : resultData["data"] as List<object>;

                var friendsGranted = friends != null && friends.Count > 0;
                // An empty list is ambiguous, so the permissions are fetched to tell a blocked
                // user_friends permission from a player with no friends using the app.
                if (friends == null || friends.Count == 0)
                {
                    FB.API("/me/permissions", HttpMethod.GET, permissionsResult =>
                    {
                        if (string.IsNullOrEmpty(permissionsResult.Error))
                        {
                            var permissionsData = Json.Deserialize(permissionsResult.Text) as Dictionary<string, object>;
                            foreach (var entry in permissionsData)
                            {
                                foreach (var item in (entry.Value as List<object>))
                                {
                                    var itemData = item as Dictionary<string, object>;
                                    if (itemData.ContainsKey("permission") && itemData["permission"].ToString() == "user_friends")
                                    {
                                        // The last user_friends entry found decides; the flag is
                                        // true only when its status is "granted".
                                        friendsGranted = itemData.ContainsKey("status") && itemData["status"].ToString() == "granted";
                                    }
                                }
                            }

                            if (!friendsGranted)
                            {
                                showError(_friendsListBlockedText, _friendsListBlockedButtonText);
                            }
                            else
                            {
                                _noFriendsLabel.gameObject.SetActive(true);
                            }
                        }
                        else
                        {
                            showError(_networkErrorMessage, _friendsListBlockedButtonText);
                        }

                        _spinner.gameObject.SetActive(false);
                        foreach (var b in _buttonsTweens)
                        {
                            b.PlayForward();
                        }
                    });
                }
                else
                {
                    _noFriendsLabel.gameObject.SetActive(false);

                    // Requests each friend's square picture separately; friends whose picture
                    // fails are not added.
                    foreach (var f in friends)
                    {
                        var friend = f as Dictionary<string, object>;

                        FB.API("/" + friend["id"] + "/picture?type=square", HttpMethod.GET, delegate(FBResult picture)
                            {
                                if (!string.IsNullOrEmpty(picture.Error))
                                {
                                    return;
                                }

                                addFriend(friend["id"] as string, friend["first_name"] as string + " " + friend["last_name"] as string, picture.Texture);
                            }
                        );
                    }

                    // The spinner is hidden and the buttons are shown as soon as the picture
                    // requests are issued, before any of them returns.
                    _spinner.gameObject.SetActive(false);
                    foreach (var b in _buttonsTweens)
                    {
                        b.PlayForward();
                    }
                }
            }
        );
    }

    /// <summary>
    /// Clones the template under the grid, sizes it to the panel, records the texture in the shared
    /// avatar cache under the friend id and asks the grid to lay out again.
    /// </summary>
    void addFriend(string friendId, string name, Texture2D texture)
    {
        var newTile = NGUITools.AddChild(_grid.gameObject, _friendTile.gameObject);
        var tile = newTile.GetComponent<FriendTile>();
        tile.GetComponent<UISprite>().width = GetComponent<UIWidget>().width;

        _avatarCache[friendId] = texture;
        
        tile.setFriend(friendId, texture, name);

        _grid.repositionNow = true;
    }

    /// <summary>
    /// Initializes the SDK when needed and asks for the email and user_friends permissions. The
    /// download then runs whatever the login result is, and it shows the connect prompt again if
    /// the player is still logged out.
    /// </summary>
    public void OnSignInFacebook()
    {
        _errorMessageTween.PlayReverse();

        if (!FB.IsInitialized)
        {
            FB.Init(() => FB.Login("email,user_friends", loginResult => StartDownloadOfFriendsFB()));
        }
        else
        {
            FB.Login("email,user_friends", loginResult => StartDownloadOfFriendsFB());
        }
    }

    public override void onDeclineConnectToFacebook()
    {
        base.onDeclineConnectToFacebook();
        showError (_connectToFacebookText, _connectToFacebookButtonText);
    }

    /// <summary>
    /// Resets the last sync time to the epoch and reloads the current scene after the account link
    /// is accepted.
    /// </summary>
    public override void onAcceptConnectToFacebook()
    {
        base.onAcceptConnectToFacebook();
        UserDataManager.instance.lastSyncTime = GameData.unixEpoch;
        var openScene = NGUITools.AddMissingComponent<OpenScene>(gameObject);
        openScene._levelToLoad = Application.loadedLevelName;
        openScene.LoadLevel();

        Analytics.LogEvent("Account " + UserDataManager.instance.loginTypeString + "_" + UserDataManager.instance.accountTypeString + " Other LinkTo");
    }

    void onFacebookReauth()
    {
        _errorMessageTween.PlayReverse();
        _connectToFacebookButton.PlayReverse();

        StartDownloadOfFriendsFB();
    }

    protected override void showConfirmConnect()
    {
        _popupDialog.showDialog (
            Localization.Get("Facebook_ConfirmConnectAccount_Heading"),
            Localization.Get("Facebook_ConfirmConnectAccount_Message"),
            null, null, null, 
            () => onAcceptConnectToFacebook(),
            () => onDeclineConnectToFacebook(),
            null);
    }


    /// <summary>
    /// Always opens a popup with the localized text. The account-exists message also puts this
    /// panel's own account text into the prompt. Any other text with a button label shows the
    /// connect button with that label, and text without one resets the connect button.
    /// </summary>
    protected override void showError(string text, string buttonText = null)
    {
        _popupDialog.showDialog(
            Localization.Get("Facebook_ConfirmConnectAccount_Heading"),
            Localization.Get(text),
            null, null, null, null, null, null
            );

        if (text == _accountExistsMessage)
        {
            // deviceIsLinked
            text = _accountExistsText;
            _connectToFacebookButtonLabel.text = Localization.Get(_connectToFacebookButtonText);
            _errorMessageLabel.text = Localization.Get(text);
            _errorMessageTween.PlayForward();
        }
        else if (!string.IsNullOrEmpty(buttonText))
        {
            _connectToFacebookButtonLabel.text = Localization.Get(buttonText);
            _connectToFacebookButton.PlayForward();
            _errorMessageLabel.text = Localization.Get(text);
            _errorMessageTween.PlayForward();
        }
        else
        {
            _connectToFacebookButton.ResetToBeginning();
        }
    }
}
