/*
 * Runs the app's sign-in screen: at start it chooses between automatic sign-in (stored device
 * token or Facebook id), a mid-flow resume, or the splash with login buttons. It also handles
 * email sign-in, Facebook login, signup and connect, account creation and password recovery. Each
 * network step is a coroutine that posts a WWWForm to _serverURL plus an endpoint path and parses
 * the JSON reply with SimpleJSON. Results go into UserDataManager.instance and PlayerPrefs
 * (sessionId, deviceToken), and the flow then goes to the questionnaire or to
 * welcomeUserDataRunner, which shows the daily poll or loads the main menu. _facebookMode, set by
 * the button that started a Facebook flow, steers later callbacks, and _autoSignInEnabled turns
 * network failures into a fall-through to the welcome flow.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using SimpleJSON;
using com.adjust.sdk;

/// <summary>
/// Unity calls Start once and Update each frame. The public fields are serialized, so the scene
/// assigns the panels, tweens, spinners and endpoint paths.
/// </summary>
public class LoginManager : MonoBehaviour {
	/// <summary>
	/// Base address put in front of every endpoint path below. It is also copied into
	/// UserDataManager.instance.serverURL in Start and after successful sign-ins, so other code
	/// reads the same server.
	/// </summary>
	public string _serverURL;
    public TweenAlpha _splashPanelTween;

    /// <summary>
    /// Shared by the email sign-in and the Facebook sign-in posts; the server tells the two apart
    /// by the form fields sent.
    /// </summary>
    public string _loginURL;
    public UIWidget _loginSpinner;
    public UITweener _loginPanelTween;

    public string _createAccountURL;
    public TweenAlpha _createAccountTween;
    public UIWidget _createAccountSpinner;
    public UITweener _createAccountPanelTween;
    public UIWidget _ageRestrictionPopup;

    public UIWidget _connectToFacebookSpinner;
    public UITweener _connectToFacebookPanelTween;

    public string _accountDetailsURL;
    public UIWidget _accountDetailsSpinner;
    public TweenAlpha _accountDetailsErrorPopup;
    public UILabel _accountDetailsErrorText;

    public TweenAlpha _logoTween;

    public string _recoverPasswordURL;
    public TweenAlpha _recoverPasswordContent;
    public UILabel _recoverPasswordLabel;
    public UIWidget _recoverPasswordSpinner;
    /// <summary>
    /// Gates dismissRecoveryPopup: it is cleared in Start and whenever the popup is reopened, and
    /// set true only after the success label has finished fading in.
    /// </summary>
    private bool _recoveryComplete;

    public UIInput _firstNameField;
    public UIInput _lastNameField;

    public TweenAlpha _smallLogoTween;
    public UIWidget[] _buttonContainers;
    /// <summary>
    /// Built once in Start from every BoxCollider under _buttonContainers. disableButtons and
    /// enableButtons switch the whole set together, so buttons added to those containers later are
    /// not included.
    /// </summary>
    private List<BoxCollider> _buttonsToDisable;
    /// <summary>
    /// Widened when the splash finishes to the enclosing container's width minus 60; for example, a
    /// 500-wide container gives a 440-wide label.
    /// </summary>
    public UILabel[] _labelsToSetWidth;

    public TweenAlpha _loginFormTween;
    public UIEventTrigger _loginFormLoginButton;
    public UIEventTrigger _loginFormFacebookButton;
    public LoginBackButton _loginFormBackButton;
    public UIWidget _autoSignInSpinner;
    /// <summary>
    /// When true, a failed network request in either sign-in runner skips the error message and
    /// goes on to the welcome flow with the stored state; webSignInRunner also sends cookie headers
    /// in that case.
    /// </summary>
    private bool _autoSignInEnabled = false;

    /// <summary>
    /// Read by Update on Escape to stop a running calculation; cleared there and in
    /// onFinishedCalculating.
    /// </summary>
    private bool _calculatingResults = false;
    /// <summary>
    /// Set to true when an email account is created successfully.
    /// </summary>
    private bool _newAccount;

    public TweenAlpha _questionnaireAlphaTweener;
    public string _questionnaireSubmitURL;

    /// <summary>
    /// Created in Start to point at onLaunchQuestionnaire by method name. onLaunchQuestionnaire
    /// removes it from the splash tween's finish list, so the splash cannot launch the
    /// questionnaire a second time.
    /// </summary>
    private EventDelegate _onLaunchQuestionnaire;

    public string _getProductsListUrl;

    /// <summary>
    /// Kept by doSignInFacebook so that facebookWebSignInRunner, which runs later from SDK
    /// callbacks, can report errors on the label of the button that started the flow.
    /// </summary>
    private UILabel _facebookErrorLabel;
    /// <summary>
    /// None until a Facebook button handler runs. The FB.Init callback only starts automatic
    /// sign-in while it is still None, and showLoginButtons and onFacebookImageReceived branch on
    /// the mode.
    /// </summary>
    private FacebookButtonMode _facebookMode = FacebookButtonMode.None;
    private GameObject _curGenderSelection;

    void Start() {
        _autoSignInEnabled = false;

        _recoveryComplete = false;

        // Both name fields filter each typed character through nameValidate.
        _firstNameField.onValidate += nameValidate;
        _lastNameField.onValidate += nameValidate;

		_buttonsToDisable = new List<BoxCollider>();
        foreach (UIWidget widget in _buttonContainers) {
			_buttonsToDisable.AddRange(widget.GetComponentsInChildren<BoxCollider>());
        }

		// A stored build version that differs from the running build logs the user out, so the
		// next sign-in starts fresh. Before that, users who have a name but have not dismissed the
		// update notice get the brain factor dialog again.
		if (UserDataManager.instance.versionCode != BuildVersion.version) {
            if (!string.IsNullOrEmpty(UserDataManager.instance.userName) && !PlayerPrefs.HasKey(UserDataManager.instance.userName + ".brainFactorUpdateDismissed")) {
                UserDataManager.instance.brainFactorDialogShown = false;
            }
			UserDataManager.instance.OnLogOut();
		}
        
        // The spinner covers the splash until its tween finishes; the finish callback hides it and
        // sizes the button labels.
        _autoSignInSpinner.gameObject.SetActive(true);
		_splashPanelTween.SetOnFinished(delegate {
			foreach (UILabel label in _labelsToSetWidth) {
				// The search starts at the parent because GetComponentInParent also checks the
				// object itself, and the label is a widget too; starting at the label would return
				// the label.
				UIWidget buttonContainer = label.transform.parent.GetComponentInParent<UIWidget>();
				label.width = buttonContainer.width - 60;
			}
            _autoSignInSpinner.gameObject.SetActive(false);
		});

        // FB.Init finishes asynchronously, so automatic sign-in waits for its callback. It is
        // skipped if the user has already pressed a Facebook button in the meantime.
        if (!FB.IsInitialized) {
            FB.Init(delegate {
                if (_facebookMode == FacebookButtonMode.None) {
                    checkAutoSignIn();
                }
            }, null, null);
        }
        else {
            checkAutoSignIn();
        }

        UserDataManager.instance.serverURL = _serverURL;
        // Built by name so that it can later be removed from the splash tween's finish list as the
        // same delegate.
        _onLaunchQuestionnaire = new EventDelegate(this, "onLaunchQuestionnaire");
	}



    /// <summary>
    /// Decides the first screen. A nextLoginScreen of 0 or more means the app is resuming mid-flow;
    /// onLaunchMenu resets it to -1. Otherwise needsSignIn shows the splash buttons. A stored
    /// Facebook id goes through Facebook, a stored device token alone goes straight to the welcome
    /// flow, and with neither the splash is shown.
    /// </summary>
    private void checkAutoSignIn() {
        if (UserDataManager.instance.nextLoginScreen >= 0) {
            if (!UserDataManager.instance.needsSignIn) {
                StartCoroutine(welcomeUserDataRunner());
            }
            else {
                _createAccountPanelTween.PlayForward();
            }
        }
        else if (UserDataManager.instance.needsSignIn) {
            _splashPanelTween.PlayForward();
        }
        else {
            Analytics.LogEvent("Account Unlogged Login Enter");
            if (!string.IsNullOrEmpty(UserDataManager.instance.facebookDeviceId)) {
                // Offline with a stored device token, Facebook cannot be reached, so the stored
                // account state is used without contacting either service.
                if (Application.internetReachability == NetworkReachability.NotReachable && PlayerPrefs.HasKey("deviceToken")) {
                    _autoSignInSpinner.gameObject.SetActive(true);
                    UserDataManager.instance.serverURL = _serverURL;
                    if (UserDataManager.instance.retakingQuestionnaire) {
                        StartCoroutine(retakingQuestionnaire());
                    }
                    else {
                        StartCoroutine(welcomeUserDataRunner());
                    }
                }
                else {
                    if (UserDataManager.instance.retakingQuestionnaire) {
                        StartCoroutine(retakingQuestionnaire());
                    }
                    else {
                        _autoSignInSpinner.gameObject.SetActive(true);
                        // Replays the Facebook button's click handlers as if it had been tapped,
                        // so automatic Facebook sign-in takes the same path as a manual tap.
                        foreach (EventDelegate facebookEvent in _loginFormFacebookButton.onClick) {
                            facebookEvent.Execute();
                        }
                    }
                }
            }
            else if (PlayerPrefs.HasKey("deviceToken")) {
                _autoSignInSpinner.gameObject.SetActive(true);
                UserDataManager.instance.serverURL = _serverURL;
                if (UserDataManager.instance.retakingQuestionnaire) {
                    StartCoroutine(retakingQuestionnaire());
                }
                else {
                    StartCoroutine(welcomeUserDataRunner());
                }
            }
            else {
                _splashPanelTween.PlayForward();
                _autoSignInEnabled = false;
            }
        }
    }

    /// <summary>
    /// Hides the spinner and waits a tenth of a second, then opens the questionnaire with
    /// forceCompletion false for a retake.
    /// </summary>
    private IEnumerator retakingQuestionnaire() {
        _autoSignInSpinner.gameObject.SetActive(false);
        yield return new WaitForSeconds(0.1f);
        onLaunchQuestionnaire(false);
    }

    /// <summary>
    /// Records which Facebook button started the current flow.
    /// </summary>
    private enum FacebookButtonMode {
        None, Login, Signup, Connect
    }

    /// <summary>
    /// Returns the screen to a state where the user can choose again. It hides every spinner and
    /// shows the panel that matches _facebookMode: the create-account form for Signup, the connect
    /// panel for Connect, and the login form otherwise. It then re-enables the shared buttons.
    /// </summary>
    private void showLoginButtons() {
        if (_autoSignInSpinner.gameObject.activeSelf) {
            _splashPanelTween.PlayReverse();
        }
        _autoSignInSpinner.gameObject.SetActive(false);
        _loginSpinner.gameObject.SetActive(false);
        _createAccountSpinner.gameObject.SetActive(false);
        // Snaps the splash tween to its start, whatever the reverse play above was doing.
        _splashPanelTween.value = 0;
        _smallLogoTween.PlayForward();
        if (_facebookMode == FacebookButtonMode.Signup) {
            _createAccountTween.PlayForward();
        }
        else if(_facebookMode == FacebookButtonMode.Connect) {
            _connectToFacebookPanelTween.PlayForward();
        }
        else {
            _loginFormTween.PlayForward();
            _loginPanelTween.PlayForward();
            _loginFormBackButton.collider.enabled = true;
        }

        enableButtons();
    }

    /// <summary>
    /// Callers pass a panel tween's delay plus its duration, so the buttons appear only after that
    /// panel has finished animating.
    /// </summary>
    private IEnumerator showLoginButtonsWithDelay(float delay) {
        yield return new WaitForSeconds(delay);
        showLoginButtons();
    }

    /// <summary>
    /// NGUI calls this for each typed character: returning the character inserts it, and returning
    /// '\0' rejects it. Letters are always accepted. An apostrophe or hyphen is accepted only if
    /// neither neighbour is the same character. A space is accepted only if neither neighbour is a
    /// space or an apostrophe.
    /// </summary>
    private char nameValidate(string text, int charIndex, char addedChar) {
        // The neighbours are read at charIndex and charIndex+1, clamped into the text. For
        // example, typing '-' at index 3 of "Ann" reads 'n' at clamped index 2 for both, so it is
        // accepted. On empty text the defaults ' ' and '\n' make a leading space fail and a
        // leading hyphen pass.
        char prevchar = text.Length > 0 ? text[Mathf.Clamp(charIndex, 0, text.Length - 1)] : ' ';
        char nextchar = text.Length > 0 ? text[Mathf.Clamp(charIndex + 1, 0, text.Length - 1)] : '\n';

        if (addedChar >= 'a' && addedChar <= 'z') { return addedChar; }
        if (addedChar >= 'A' && addedChar <= 'Z') { return addedChar; }

        if (addedChar == '\'' || addedChar == '-') {
            if (prevchar != addedChar && nextchar != addedChar) { return addedChar; }
        }
        else if (addedChar == ' ') {
            if (prevchar != ' ' && prevchar != '\'' && nextchar != ' ' && nextchar != '\'') { return addedChar; }
        }
        return '\0';
    }

    /// <summary>
    /// Called when the results calculation ends. It fades the calculation panel, then goes to the
    /// welcome flow if the user is signed in, or to the create-account panel otherwise.
    /// </summary>
    public void onFinishedCalculating() {
        _calculatingResults = false;
        FindObjectOfType<CalculatePanel>().GetComponent<TweenAlpha>().PlayForward();
        if (!UserDataManager.instance.needsSignIn) {
            StartCoroutine(welcomeUserDataRunner());
        }
        else {
            _createAccountPanelTween.PlayForward();
        }
    }

    public void signIn(GameObject email, GameObject password, GameObject errorLabel) {
        Analytics.LogEvent("UI Navigate_Unlogged SignIn Facebook");
        // The back button is disabled while the request runs; showLoginButtons re-enables it on
        // the login-form path.
        _loginFormBackButton.collider.enabled = false;
        // Clearing the token marks this session as email-based.
        UserDataManager.instance.facebookToken = null;
        StartCoroutine(webSignInRunner(email.GetComponent<UIInput>(), password.GetComponent<UIInput>(), errorLabel.GetComponent<UILabel>()));
    }

    public void signUpFacebook(GameObject errorLabel) {
        // Drops any stored device token, so a later automatic sign-in cannot reuse an old account
        // while signup is in progress.
        PlayerPrefs.DeleteKey("deviceToken");
        Analytics.LogEvent("UI Navigate_Unlogged SignUp Facebook");
        _facebookMode = FacebookButtonMode.Signup;
        _loginFormBackButton.collider.enabled = false;
        _createAccountSpinner.gameObject.SetActive(true);
        doSignInFacebook(errorLabel.GetComponent<UILabel>());
    }

    public void signInFacebook(GameObject errorLabel) {
        Analytics.LogEvent("UI Navigate_Unlogged SignIn Facebook");
        _facebookMode = FacebookButtonMode.Login;
        _loginFormBackButton.collider.enabled = false;
        _loginSpinner.gameObject.SetActive(true);
        doSignInFacebook(errorLabel.GetComponent<UILabel>());
    }

    public void connectToFacebook(GameObject errorLabel) {
        Analytics.LogEvent("UI Navigate_Unlogged ConnectTo Facebook");
        _facebookMode = FacebookButtonMode.Connect;
        _loginSpinner.gameObject.SetActive(true);
        doSignInFacebook(errorLabel.GetComponent<UILabel>());
    }

    /// <summary>
    /// Turns a Facebook SDK error into a message on the label and resets the sign-in state. If the
    /// error text is JSON with is_logged_in, user_id and access_token, the checks run in order
    /// (offline, iOS token marker, then combinations of login state, user id and token). The first
    /// match picks a localization key; with no match, the raw text is shown.
    /// </summary>
    private void processFacebookError(UILabel errorLabel, string error) {
        _loginSpinner.gameObject.SetActive(false);
        // Text that is not a JSON object gives null from the as-cast, so it falls through to the
        // offline check.
        Dictionary<string, object> dict = Facebook.MiniJSON.Json.Deserialize(error) as Dictionary<string, object>;
        if (dict != null && dict.ContainsKey("is_logged_in") && dict.ContainsKey("user_id") && dict.ContainsKey("access_token")) {
            // FB.IsLoggedIn can override a false flag. For example, with is_logged_in false,
            // FB.IsLoggedIn false, and an empty user id and token, the result is the
            // NotLoggedIn_NoUserId_NoAccessToken key.
            bool isLoggedIn = (bool)dict["is_logged_in"] || FB.IsLoggedIn;
            string userId = (string)dict["user_id"];
            string accessToken = (string)dict["access_token"];

            string errorId = string.Empty;
            if(Application.internetReachability == NetworkReachability.NotReachable) {
                errorId = "NetworkError_Offline";
            }
            else if(accessToken == "NOT_USED_ON_IOS_FACEBOOK") {
                errorId = "Facebook_Error_NotUsedOnIOSFacebook";
            }
            else if(!isLoggedIn && string.IsNullOrEmpty(userId) && string.IsNullOrEmpty(accessToken)) {
                errorId = "Facebook_Error_NotLoggedIn_NoUserId_NoAccessToken";
            }
            else if(!isLoggedIn && !string.IsNullOrEmpty(userId) && !string.IsNullOrEmpty(accessToken)) {
                errorId = "Facebook_Error_NotLoggedIn_HasUserId_HasAccessToken";
            }
            else if(isLoggedIn && string.IsNullOrEmpty(accessToken)) {
                errorId = "Facebook_Error_LoggedIn_NoAccessToken";
            }
            

            if(errorId != string.Empty) {
                error = Localization.Get(errorId);
            }

            // With no matching case, errorId is empty, so the event name ends in "Error_FB_".
            Analytics.LogEvent("Account Unlogged Login Error_FB_" + errorId);
            

        }
        else if(Application.internetReachability == NetworkReachability.NotReachable) {
            error = Localization.Get("NetworkError_Offline");
        }
        errorLabel.text = error;
        // Whatever the cause, the user must sign in again and the Facebook token is discarded
        // before the buttons return.
        _autoSignInEnabled = false;
        UserDataManager.instance.needsSignIn = true;
        UserDataManager.instance.facebookToken = null;
        showLoginButtons();
    }

    /// <summary>
    /// Starts any Facebook flow. Offline, it shows the message and brings the buttons back after
    /// the current panel tween. If already logged in, it reuses the SDK token and asks for /me.
    /// Otherwise it requests these permissions and, on success, takes the token from the login
    /// result before asking for /me.
    /// </summary>
    private void doSignInFacebook(UILabel errorLabel) {
        if (Application.internetReachability == NetworkReachability.NotReachable) {
            errorLabel.text = Localization.Get("NetworkError_Offline");
            if (_facebookMode == FacebookButtonMode.Signup) {
                // Waits for the panel that was animating when the button was pressed; Signup uses
                // the create-account tween and the other modes use the login panel tween.
                StartCoroutine(showLoginButtonsWithDelay(_createAccountTween.delay + _createAccountTween.duration));
            }
            else {
                StartCoroutine(showLoginButtonsWithDelay(_loginPanelTween.delay + _loginPanelTween.duration));
            }
            return;
        }

        _facebookErrorLabel = errorLabel;

        if (FB.IsLoggedIn) {
            UserDataManager.instance.facebookToken = FB.AccessToken;
            FB.API("/me", Facebook.HttpMethod.GET, onFacebookGraphMeReceived);
        }
        else {
            FB.Login("public_profile,email,user_friends", result => {
                // An SDK error, or a login with no user id or token, counts as a failure. The SDK
                // error text is preferred, and the full result text is passed when there is none.
                if (!string.IsNullOrEmpty(result.Error) || !FB.IsLoggedIn || string.IsNullOrEmpty(FB.UserId) || string.IsNullOrEmpty(FB.AccessToken)) {
                    processFacebookError(errorLabel, string.IsNullOrEmpty(result.Error) ? result.Text : result.Error);
                    return;
                }
                else {
                    Dictionary<string, object> dict = Facebook.MiniJSON.Json.Deserialize(result.Text) as Dictionary<string, object>;
                    if (!FB.IsLoggedIn && Application.internetReachability != NetworkReachability.NotReachable) {
                        processFacebookError(errorLabel, result.Text);
                    }
                    else if (dict.ContainsKey("user_id") && dict.ContainsKey("access_token")) {
                        UserDataManager.instance.facebookToken = dict["access_token"].ToString();
                        FB.API("/me", Facebook.HttpMethod.GET, onFacebookGraphMeReceived);
                    }
                    else {
                        // A reply without user_id or access_token shows a generic or offline
                        // message and does not reset needsSignIn.
                        errorLabel.text = Localization.Get(Application.internetReachability == NetworkReachability.NotReachable ? "NetworkError_Offline" : "NetworkError_Generic");
                        _autoSignInEnabled = false;
                        showLoginButtons();
                    }
                }
            });
        }
    }

    /// <summary>
    /// Handles the /me reply. If the SDK is not logged in, or the result is missing or has an
    /// error, it restores the buttons and the login panel. Otherwise it hides the login panel and
    /// passes the profile fields to the server sign-in.
    /// </summary>
    private void onFacebookGraphMeReceived(FBResult result) {
        bool haveInvalidSetup = false;
        if (!FB.IsLoggedIn) {
            _autoSignInEnabled = false;
            UserDataManager.instance.needsSignIn = true;
            haveInvalidSetup = true;
        }

        if (result == null) {
            haveInvalidSetup = true;
        } else if (!string.IsNullOrEmpty(result.Error)) {
            haveInvalidSetup = true;
        }


        if (haveInvalidSetup) {
            enableButtons();
            _autoSignInEnabled = false;
            _loginPanelTween.PlayForward();
            return;
        }

        JSONNode root = JSON.Parse(result.Text);

        _loginPanelTween.PlayReverse();

        // The Facebook id is passed both as username and as facebookId.
        StartCoroutine(facebookWebSignInRunner(
            (string)root["email"], (string)root["id"], (string)root["first_name"], (string)root["last_name"], root["timezone"].AsInt,
            (string)root["id"], (string)root["gender"], (string)root["birthday"]
        ));
    }

    /// <summary>
    /// Runs after the profile picture request completes; the success analytics and Adjust events
    /// for Facebook accounts are sent from here.
    /// </summary>
    private void onFacebookImageReceived(Texture2D texResult)
    {
        UserDataManager.instance.myImage = texResult;

        Dictionary<string, string> fbInfo = new Dictionary<string, string>();
        fbInfo.Add("First Name", UserDataManager.instance.firstName);
        fbInfo.Add("Email", UserDataManager.instance.email);
        fbInfo.Add("UserName", UserDataManager.instance.userName);

        // A pending questionnaire is treated as a brand-new account. Login and Connect modes log
        // the creation events here, since no signup button was pressed, and then the questionnaire
        // opens. With no questionnaire pending, only Signup mode logs creation before the welcome
        // flow.
        if (UserDataManager.instance.needsQuestionnaire && !UserDataManager.instance.completedQuestionnaire)
        {
            if (_facebookMode == FacebookButtonMode.Login || _facebookMode == FacebookButtonMode.Connect)
            {
                Analytics.LogEventWithParameters("Account Unlogged Create Success_FB", fbInfo);
                Analytics.LogEventWithParameters("Account Unlogged Create Success_All", fbInfo);

                AdjustEvent ev = AdjustEventManager.Create("Account_Created");
                // AdjustEventManager.Create may return null; the callback parameter is only added
                // when it is not null, while trackEvent is called either way.
                if (ev != null)
                {
                    ev.addCallbackParameter("UserName", UserDataManager.instance.userName);
                }
                Adjust.trackEvent(ev);
                Adjust.trackEvent(AdjustEventManager.Create("Account_Created_FB"));
            }

            _autoSignInSpinner.gameObject.SetActive(false);
            _loginSpinner.gameObject.SetActive(false);
            enableButtons();
            onLaunchQuestionnaire(true);
        }
        else
        {
            if (_facebookMode == FacebookButtonMode.Signup)
            {
                _createAccountPanelTween.PlayReverse();
                Analytics.LogEventWithParameters("Account Unlogged Create Success_FB", fbInfo);
                Analytics.LogEventWithParameters("Account Unlogged Create Success_All", fbInfo);
                AdjustEvent ev = AdjustEventManager.Create("Account_Created");
                if (ev != null)
                {
                    ev.addCallbackParameter("UserName", UserDataManager.instance.userName);
                }
                Adjust.trackEvent(ev);
                Adjust.trackEvent(AdjustEventManager.Create("Account_Created_FB"));
            }

            _autoSignInSpinner.gameObject.SetActive(false);
            _loginSpinner.gameObject.SetActive(false);
            StartCoroutine(welcomeUserDataRunner());
        }
    }


    /// <summary>
    /// Posts the Facebook profile to the login endpoint, which answers with the account. On
    /// success, the session, device token, names and subscription state are stored, and the profile
    /// picture request continues the flow. On failure, the runner either falls through to the
    /// welcome flow (automatic sign-in) or shows a network message.
    /// </summary>
    private IEnumerator facebookWebSignInRunner(string email, string username, string firstName, string lastName, int timeZone, string facebookId, string gender, string birthday) {
        WWWForm form = UserDataManager.defaultFormData;
        if (!string.IsNullOrEmpty(email)) {
            form.AddField("fb_email", email);
        } 
        form.AddField("fb_username", facebookId);
        form.AddField("fb_name", firstName);
        form.AddField("fb_surname", lastName);
        form.AddField("fb_timezone", timeZone);

        form.AddField("deviceFbId", facebookId);

		if (!string.IsNullOrEmpty (gender)) {
			// "male" maps to "m" and "female" maps to "f"; any other non-empty value sends an
			// empty gender field.
			form.AddField ("gender", gender == "male" ? "m" : gender == "female" ? "f" : string.Empty);
		}
		if (!string.IsNullOrEmpty (birthday)) {
			// The parts are taken in month, day, year order. A value without exactly two slashes,
			// such as a year alone, adds no birth date fields.
			string[] birthdayFields = birthday.Split ('/');
			if (birthdayFields.Length == 3) {
				form.AddField ("birth_date_m", birthdayFields [0].Trim ());
				form.AddField ("birth_date_d", birthdayFields [1].Trim ());
				form.AddField ("birth_date_y", birthdayFields [2].Trim ());
			}
		}

		Analytics.SetUserID(email);

        WWW downloader = new WWW(_serverURL + _loginURL, form.data, UserDataManager.defaultFormHeaders);
        yield return downloader;

        if (downloader.error == null) {
            JSONNode root = JSON.Parse(downloader.text);
            // An unparsable reply or an errors object counts as failure. Only an email error is
            // shown, through processFacebookError, and the buttons are restored in either case.
            if (root == null || root["errors"] != null) {
                if(root != null && root["errors"] != null && root["errors"]["email"] != null) {
                    processFacebookError(_facebookErrorLabel, (string)root["errors"]["email"]);
                }
                showLoginButtons();
            }
            else {
                // Missing values are deleted rather than left in place, because checkAutoSignIn
                // treats any stored deviceToken as permission to sign in automatically.
                if (root["sessionId"] != null) {
                    PlayerPrefs.SetString("sessionId", root["sessionId"].Value);
                }
                else {
                    PlayerPrefs.DeleteKey("sessionId");
                }
                if (root["device_token"] != null) {
                    PlayerPrefs.SetString("deviceToken", (string)root["device_token"]);
                }
                else {
                    PlayerPrefs.DeleteKey("deviceToken");
                }

                UserDataManager.instance.userName = (string)root["username"];
                UserDataManager.instance.email = (string)root["email"];
                UserDataManager.instance.firstName = firstName;
                UserDataManager.instance.lastName = lastName;
                UserDataManager.instance.needsSignIn = false;
                UserDataManager.instance.serverURL = _serverURL;

                // The Facebook id is kept only when the server links it to this account;
                // checkAutoSignIn uses it to choose Facebook for automatic sign-in.
                UserDataManager.instance.facebookDeviceId = root["fb_id"].Value == facebookId ? facebookId : null;
                // Here a missing has_demographics field means demographics are still needed.
                UserDataManager.instance.needsDemographics = root["has_demographics"] == null || !root["has_demographics"].AsBool;
                UserDataManager.instance.needsQuestionnaire = !root["has_questionnaire"].AsBool;
                // "lifetime" means full unlock; any other value leaves a time-left count, read as
                // an integer.
                UserDataManager.instance.hasFullUnlock = root["subscribed_until"].Value == "lifetime";
                if (!UserDataManager.instance.hasFullUnlock) {
                    UserDataManager.instance.timeLeftInSubscription = root["time_left_in_subscription"].AsInt;
                }

                // The rest of the flow, including the questionnaire or welcome screen, continues
                // in onFacebookImageReceived after the picture request; if the picture fails,
                // the flow continues with the current image.
                FB.API("/me/picture?type=square", Facebook.HttpMethod.GET, delegate (FBResult picture) {
                    if (string.IsNullOrEmpty(picture.Error)) {
                        onFacebookImageReceived(picture.Texture);
                    }
                    else {
                        onFacebookImageReceived(UserDataManager.instance.myImage);
                    }
                });

                Dictionary<string, string> dict = new Dictionary<string, string>()
                {
                    {"UserName", UserDataManager.instance.facebookDeviceId},
                    {"Email", UserDataManager.instance.email}
                };
                Analytics.LogEventWithParameters("Account Unlogged Login Success_FB", dict);
            }
        }
        else {
            // With automatic sign-in, a failed request continues with the stored account so the
            // user is not stopped offline.
            if (_autoSignInEnabled) {
                if(UserDataManager.instance.needsSignIn) {
                    _loginPanelTween.PlayReverse();
                }
                UserDataManager.instance.needsSignIn = false;
                StartCoroutine(welcomeUserDataRunner());
                yield break;
            }
            else {
                _createAccountSpinner.gameObject.SetActive(false);
                _loginSpinner.gameObject.SetActive(false);
                UserDataManager.instance.needsSignIn = true;
                _facebookErrorLabel.text = Localization.Get(Application.internetReachability == NetworkReachability.NotReachable ? "NetworkError_Offline" : "NetworkError_Generic");
                showLoginButtons();
            }
        }
    }

    /// <summary>
    /// Email and password sign-in. It waits one frame, then handles offline by waiting for both
    /// form tweens before showing the message. Otherwise it posts the device id, the normalized
    /// email, the password and the time zone name. It parses the reply into UserDataManager and
    /// PlayerPrefs and continues to the questionnaire or the welcome flow.
    /// </summary>
    private IEnumerator webSignInRunner(UIInput email, UIInput password, UILabel errorLabel) {
        yield return 0;
		if (Application.internetReachability == NetworkReachability.NotReachable) {
			yield return new WaitForSeconds (_loginPanelTween.duration + _loginFormTween.duration);
			errorLabel.GetComponent<UILabel> ().text = Localization.Get ("NetworkError_Offline");
			showLoginButtons ();
			Analytics.LogEvent("Account Unlogged Login Error_Email_Offline");
			yield break;
		}

        string path = _serverURL + _loginURL;
        WWWForm form = new WWWForm();
        form.AddField("deviceid", SystemInfo.deviceUniqueIdentifier);
        // The email is lowercased and trimmed, and written back into the field, so the stored
        // value and the one sent match.
        email.value = email.value.ToLower().Trim();
        form.AddField("email", email.value);
        form.AddField("password", password.value);
		Analytics.SetUserID(email.value);
		form.AddField ("tz", System.TimeZone.CurrentTimeZone.StandardName);
		errorLabel.text = string.Empty;

		_loginSpinner.gameObject.SetActive(true);
		WWW downloader = new WWW(_serverURL + _loginURL, form.data, _autoSignInEnabled ? UserDataManager.defaultFormHeadersWithCookies : UserDataManager.defaultFormHeaders);
        yield return downloader;
        _loginSpinner.gameObject.SetActive(false);
        if (downloader.error == null) {
            JSONNode root = JSON.Parse(downloader.text);
            // A reply that is not JSON is shown to the user as it was received.
            if (root == null) {
                errorLabel.text = downloader.text;
            }
            else {
                if (root["error"] == null) {
                    UserDataManager.instance.serverURL = _serverURL;
                    if (!_autoSignInEnabled) {
                        _loginPanelTween.PlayReverse();
                    }
                    UserDataManager.instance.userName = (string)root["username"];
                    UserDataManager.instance.firstName = (string)root["name"];
                    UserDataManager.instance.lastName = (string)root["surname"];
                    if (root["sessionId"] != null) {
                        PlayerPrefs.SetString("sessionId", root["sessionId"].Value);
                    }
                    else {
                        PlayerPrefs.DeleteKey("sessionId");
                    }
                    if (root["device_token"] != null) {
                        PlayerPrefs.SetString("deviceToken", (string)root["device_token"]);
                    }
                    else {
                        PlayerPrefs.DeleteKey("deviceToken");
                    }
                    UserDataManager.instance.email = email.value;
                    // Saving under the field's savedAs key refills the email field on the next
                    // visit.
                    PlayerPrefs.SetString(email.savedAs, email.value);
                    UserDataManager.instance.needsSignIn = false;
                    UserDataManager.instance.hasFullUnlock = root["subscribed_until"].Value == "lifetime";
                    if (!UserDataManager.instance.hasFullUnlock) {
                        UserDataManager.instance.timeLeftInSubscription = root["time_left_in_subscription"].AsInt;
                    }
                    // Unlike the Facebook path, a missing has_demographics field here means
                    // demographics are not needed.
                    UserDataManager.instance.needsDemographics = root["has_demographics"] != null && !root["has_demographics"].AsBool;
                    UserDataManager.instance.needsQuestionnaire = !root["has_questionnaire"].AsBool;

                    if (root["created"] != null) {
                        // created.sec is a count of seconds after GameData.unixEpoch; for example,
                        // 86400 gives a memberSince one day after the epoch.
                        UserDataManager.instance.memberSince = GameData.unixEpoch.AddSeconds(root["created"]["sec"].AsInt); 
                    }

                    // Preferences are written to disk before the flow leaves this screen.
                    PlayerPrefs.Save();
                    if (UserDataManager.instance.needsQuestionnaire) {
                        UserDataManager.instance.completedQuestionnaire = false;
                        enableButtons();
                        onLaunchQuestionnaire(true);
                    }
                    else {
                        StartCoroutine(welcomeUserDataRunner());
                    }
                    yield break;
                }
                else {
                    // An error keyed "facebook" means the account signs in through Facebook, so
                    // the user is told to use that button.
                    if (root["error"]["facebook"] != null) {
                        errorLabel.text = Localization.Get("Login_UseFacebookNotEmail");
                    }
                    else {
                        errorLabel.text = Localization.Get("Login_IncorrectEmailOrPassword");
                    }
                    showLoginButtons();
                    Analytics.LogEvent("Account Unlogged Login Error_Email_Credentials");
                }
            }
        }
        else {
            // Same fall-through as the Facebook runner: automatic sign-in continues to the welcome
            // flow despite the network error.
            if (_autoSignInEnabled) {
                if (UserDataManager.instance.needsSignIn) {
                    _loginPanelTween.PlayReverse();
                }
                UserDataManager.instance.needsSignIn = false;
                StartCoroutine(welcomeUserDataRunner());
                yield break;
            }
            else {
                errorLabel.text = Localization.Get(Application.internetReachability == NetworkReachability.NotReachable ? "NetworkError_Offline" : "NetworkError_Generic");
            }
        }
        // Reached after a non-JSON reply, a credentials error, or a network error when automatic
        // sign-in is off.
        showLoginButtons();
    }

    /// <summary>
    /// Marks the questionnaire as required and drops any finish callbacks left on the questionnaire
    /// tween.
    /// </summary>
    public void onGetStarted() {
        UserDataManager.instance.needsQuestionnaire = true;
        _questionnaireAlphaTweener.onFinished.Clear();
    }

    /// <summary>
    /// Resets the recovery popup before it opens: re-enables its buttons, rewinds both tweens,
    /// clears the complete flag and copies the login email into the recovery field.
    /// </summary>
    public void recoverPasswordPopup(GameObject loginEmail, GameObject recoverEmail) {
        Collider[] buttonColliders = _recoverPasswordContent.GetComponentsInChildren<Collider>();
        foreach (Collider button in buttonColliders) {
            button.enabled = true;
        }
        _recoverPasswordLabel.GetComponent<TweenAlpha>().ResetToBeginning();
        _recoverPasswordContent.GetComponent<TweenAlpha>().ResetToBeginning();
        _recoveryComplete = false;
        recoverEmail.GetComponent<UIInput>().value = loginEmail.GetComponent<UIInput>().value;
    }

    /// <summary>
    /// The popup closes only after a successful recovery has shown its confirmation label.
    /// </summary>
    public void dismissRecoveryPopup(GameObject passwordPopup) {
        if (_recoveryComplete) {
            passwordPopup.GetComponent<TweenAlpha>().PlayReverse();
        }
    }

    /// <summary>
    /// The popup's buttons are disabled before the request starts, so a second tap cannot post
    /// twice.
    /// </summary>
    public void recoverPassword(GameObject email, GameObject errorLabel, GameObject passwordPopup) {
        Collider[] buttonColliders = _recoverPasswordContent.GetComponentsInChildren<Collider>();
        foreach (Collider button in buttonColliders) {
            button.enabled = false;
        }
        StartCoroutine(recoverPasswordRunner(email.GetComponent<UIInput>(), errorLabel.GetComponent<UILabel>(), passwordPopup.GetComponent<TweenAlpha>()));
    }

    /// <summary>
    /// Posts the lowercased email to the recovery endpoint. During the request, it disables the
    /// colliders under the parent of the last tapped control and shows a spinner. An error key
    /// means the email was not found: the popup is reversed and its content rewound after the popup
    /// tween. Otherwise the confirmation label fades in and the popup becomes dismissable.
    /// </summary>
    private IEnumerator recoverPasswordRunner(UIInput email, UILabel errorLabel, TweenAlpha passwordPopup) {
        string path = _serverURL + _loginURL;

        WWWForm form = UserDataManager.defaultFormData;
        email.value = email.value.ToLower();
        form.AddField("email", email.value);
        Analytics.LogEvent("UI Navigate_" + UserDataManager.instance.accountTypeString + " Main Recover_Password");
        form.AddField("tz", System.TimeZone.CurrentTimeZone.StandardName);

        WWW downloader = new WWW(_serverURL + _recoverPasswordURL, form.data, UserDataManager.defaultFormHeaders);
        email.RemoveFocus();
        errorLabel.text = string.Empty;

        // UICamera.lastHit is the control the user just tapped; its siblings are the buttons that
        // stay locked until the reply arrives.
        Collider[] buttonColliders = UICamera.lastHit.collider.transform.parent.GetComponentsInChildren<Collider>();
        _recoverPasswordContent.GetComponent<TweenAlpha>().PlayForward();
        _recoverPasswordSpinner.gameObject.SetActive(true);
        foreach (Collider button in buttonColliders) {
            button.enabled = false;
        }

        yield return downloader;

        _recoverPasswordSpinner.gameObject.SetActive(false);
        foreach (Collider button in buttonColliders) {
            button.enabled = true;
        }
        if (downloader.error == null) {
            JSONNode root = JSON.Parse(downloader.text);

            if (root["error"] != null) {
                errorLabel.text = Localization.Get("Login_EmailNotFound");
                passwordPopup.PlayReverse();
                // Waiting for the popup's fade-out means the content is rewound only after it is
                // hidden.
                yield return new WaitForSeconds(passwordPopup.duration);
                _recoverPasswordContent.GetComponent<TweenAlpha>().ResetToBeginning();
            }
            else {
                _recoverPasswordLabel.GetComponent<TweenAlpha>().ResetToBeginning();
                _recoverPasswordLabel.GetComponent<TweenAlpha>().PlayForward();
                yield return new WaitForSeconds(_recoverPasswordLabel.GetComponent<TweenAlpha>().duration);
                _recoveryComplete = true;
            }
        }
        else {
            passwordPopup.PlayReverse();
            errorLabel.text = Localization.Get(Application.internetReachability == NetworkReachability.NotReachable ? "NetworkError_Offline" : "NetworkError_Generic");
        }
    }

    /// <summary>
    /// Checks the age before creating an account. The year difference is reduced by one if this
    /// year's birthday has not come yet; for example, a year difference of 13 with the birthday
    /// later this year gives 12. Under 13 shows the restriction popup, which re-enables the buttons
    /// when it finishes, and highlights the birthday field.
    /// </summary>
    public void createAccountDetails(GameObject username, GameObject email, GameObject password, GameObject password2, GameObject firstName, GameObject lastName, GameObject gender, GameObject birthday) {
        UILabel birthdayLabel = FindObjectOfType<CreateAccountManager>()._birthdateField;
		DateTime bday = FindObjectOfType<CreateAccountManager>().birthdate;
		int age = DateTime.Today.Year - bday.Year;
		if (DateTime.Today < bday.AddYears(age)) age--;
		if (age < 13) {
	        Analytics.LogEvent("Account " + UserDataManager.instance.loginTypeString + "_" + UserDataManager.instance.accountTypeString + " Create UnderAge");
            _ageRestrictionPopup.GetComponent<TweenAlpha>().ResetToBeginning();
            _ageRestrictionPopup.GetComponent<TweenAlpha>().PlayForward();
            _ageRestrictionPopup.GetComponent<TweenAlpha>().SetOnFinished(enableButtons);
            birthday.GetComponentInChildren<TweenColor>().PlayForward();
            birthday.GetComponentInChildren<TweenAlpha>().PlayForward();
        }
        else {
            birthday.GetComponentInChildren<TweenColor>().PlayReverse();
            birthday.GetComponentInChildren<TweenAlpha>().PlayReverse();
            // The username and second-password inputs are passed as null.
            StartCoroutine(createAccountDetailsRunner(null, email.GetComponent<UIInput>(), password.GetComponent<UIInput>(), null, firstName.GetComponent<UIInput>(), lastName.GetComponent<UIInput>(), gender.GetComponentInChildren<UILabel>(), bday));
        }
    }

    /// <summary>
    /// Creates an email account. Stored device tokens are removed first, so no earlier account is
    /// resumed automatically. The runner posts the details, checks each server field error, and on
    /// success stores the account, logs the creation events, and moves to the questionnaire or the
    /// welcome flow.
    /// </summary>
    private IEnumerator createAccountDetailsRunner(UIInput username, UIInput email, UIInput password, UIInput password2, UIInput firstName, UIInput lastName, UILabel gender, DateTime birthday) {
        PlayerPrefs.DeleteKey("deviceToken");
        PlayerPrefs.DeleteKey("deviceFbId");

        WWWForm form = UserDataManager.defaultFormData;
        email.value = email.value.ToLower().Trim();
        form.AddField("email", email.value);
        form.AddField("password", password.value);
        form.AddField("mc_name", firstName.value);
        form.AddField("surname", lastName.value);
        form.AddField("birth_date_m", birthday.Month);
        form.AddField("birth_date_d", birthday.Day);
        form.AddField("birth_date_y", birthday.Year);

        WWW downloader = new WWW(_serverURL + _createAccountURL, form.data, UserDataManager.defaultFormHeaders);
        email.RemoveFocus();
        password.RemoveFocus();
        firstName.RemoveFocus();
        lastName.RemoveFocus();

        _accountDetailsSpinner.gameObject.SetActive(true);
        yield return downloader;
        _accountDetailsSpinner.gameObject.SetActive(false);

        // Built after the reply, so the analytics values match what was sent, including the
        // normalized email.
        Dictionary<string, string> dict = new Dictionary<string, string>()
        {
            {"UserName", UserDataManager.instance.userName},
            {"First", firstName.value},
            {"Last", lastName.value},
            {"Email", email.value},
            {"DOB", birthday.ToString("yyyy-MM-dd")}
        };

        if (downloader.error == null) {
            JSONNode root = JSON.Parse(downloader.text);

            if (root == null) {
                _accountDetailsErrorText.text = downloader.text;
                _accountDetailsErrorPopup.PlayForward();
                enableButtons();
                yield break;
            }
			// All three checks always run, so each field's outline and message are updated.
			// errorReason keeps the last failure: if both email and password fail, it is
			// "Bad_Password" and errorText holds two lines.
			bool canCreateAccount = true;
			string errorReason = "Success";
            string errorText = string.Empty;

            

            if(!validateInput(root, "email", email)) {
                canCreateAccount = false;
                errorReason = "Bad_Email";
                errorText += (string)root["errors"]["email"] + "\n";
            }

            if(!validateInput(root, "password", password)) {
                canCreateAccount = false;
                errorReason = "Bad_Password";
                errorText += (string)root["errors"]["password"] + "\n";
            }

            if(!validateInput(root, "mc_name", firstName)) {
                canCreateAccount = false;
                errorReason = "Bad_First_Name";
                errorText += (string)root["errors"]["mc_name"] + "\n";
            }

            if (canCreateAccount) {
                UserDataManager.instance.serverURL = _serverURL;
                _newAccount = true;
                if (root["sessionId"] != null) {
                    PlayerPrefs.SetString("sessionId", root["sessionId"].Value);
                }
                else {
                    PlayerPrefs.DeleteKey("sessionId");
                }
                if (root["device_token"] != null) {
                    PlayerPrefs.SetString("deviceToken", (string)root["device_token"]);
                }
                else {
                    PlayerPrefs.DeleteKey("deviceToken");
                }
                // The new email becomes the saved login email and any saved password is cleared.
                // Open fields bound to that key are updated directly, since they only read the
                // preference when loaded.
                PlayerPrefs.SetString("account_login_email", email.value);
                PlayerPrefs.DeleteKey("account_login_password");
                foreach (UIInput input in FindObjectsOfType<UIInput>()) {
                    if (input.savedAs == "account_login_email") {
                        input.value = email.value;
                    }
                }

                UserDataManager.instance.userName = (string)root["username"];
                UserDataManager.instance.firstName = (string)root["name"];
                UserDataManager.instance.lastName = (string)root["surname"];
                UserDataManager.instance.email = email.value;
                UserDataManager.instance.hasFullUnlock = root["subscribed_until"].Value == "lifetime";
                if (!UserDataManager.instance.hasFullUnlock) {
                    UserDataManager.instance.timeLeftInSubscription = root["time_left_in_subscription"].AsInt;
                }
                if (root["created"] != null) {
                    UserDataManager.instance.memberSince = GameData.unixEpoch.AddSeconds(root["created"]["sec"].AsInt);
                }

                Dictionary<string, string> advertisingDict = new Dictionary<string, string>()
                {
                    {"UserName", UserDataManager.instance.userName},
                    {"UserHash", ((uint)UserDataManager.instance.userName.GetHashCode()).ToString()},
                    {"TestGroup", UserDataManager.instance.testGroupName},
                    {"FakeBirthdate", UserDataManager.instance.fakeBirthdate.ToString()}
                };
                Analytics.LogEventWithParameters("Account Unlogged Create Success_All", advertisingDict);
                Analytics.LogEventWithParameters("Account Unlogged Create Success_Email", dict);
                AdjustEvent evt = AdjustEventManager.Create("Account_Created");
                if (evt != null) {
                    evt.addCallbackParameter("UserName", UserDataManager.instance.userName);
                }
                Adjust.trackEvent(evt);
                Adjust.trackEvent(AdjustEventManager.Create("Account_Created_Email"));

                // With the questionnaire pending, it opens at once. Otherwise the create-account
                // panel fades out, and the welcome flow starts after that fade.
                if (UserDataManager.instance.needsQuestionnaire && !UserDataManager.instance.completedQuestionnaire) {
                    enableButtons();
                    UserDataManager.instance.needsSignIn = false;
                    PlayerPrefs.Save();
                    onLaunchQuestionnaire(true);
                }
                else {
                    UserDataManager.instance.needsSignIn = false;
                    PlayerPrefs.Save();
                    _accountDetailsSpinner.gameObject.SetActive(true);
                    TweenAlpha accountTween = FindObjectOfType<CreateAccountManager>().GetComponent<TweenAlpha>();
                    accountTween.PlayReverse();
                    yield return new WaitForSeconds(accountTween.duration);
                    StartCoroutine(welcomeUserDataRunner());
                }
            }
            else {
                enableButtons();
				Analytics.LogEventWithParameters("Account " + UserDataManager.instance.loginTypeString + "_" + UserDataManager.instance.accountTypeString + " Create " + errorReason, dict);
                yield break;
            }
        }
        else {
            enableButtons();
            Analytics.LogEventWithParameters("Account " + UserDataManager.instance.loginTypeString + "_" + UserDataManager.instance.accountTypeString + " Create Network_Error", dict);
            _accountDetailsErrorText.text = Localization.Get(Application.internetReachability == NetworkReachability.NotReachable ? "NetworkError_Offline" : "NetworkError_Generic");
            _accountDetailsErrorPopup.PlayForward();
        }
    }

    /// <summary>
    /// Looks for a TweenColor outline among the input's children and the UILabel beneath it. A
    /// server error for the field is written into that label, and both tweens play forward to
    /// highlight it. With no error, both are reversed, so an earlier highlight clears.
    /// </summary>
    private bool validateInput(JSONNode root, string jsonField, UIInput inputField) {
        TweenColor inputFieldOutline = inputField.GetComponentInChildren<TweenColor>();
        UILabel label = inputFieldOutline.GetComponentInChildren<UILabel>();
        TweenAlpha labelTween = label.GetComponent<TweenAlpha>();
        if (root["errors"][jsonField] != null) {
            label.text = (string)root["errors"][jsonField];
            labelTween.PlayForward();
            inputFieldOutline.PlayForward();
            return false;
        }
        else {
            inputFieldOutline.PlayReverse();
            labelTween.PlayReverse();
        }
        return true;
    }

    public void getWelcomeUserData() {
    }
    
    /// <summary>
    /// Setting -1 stops checkAutoSignIn from treating the next start as a resume mid-flow.
    /// </summary>
    public void onLaunchMenu() {
        UserDataManager.instance.nextQuestionnaire = -1;
        UserDataManager.instance.nextLoginScreen = -1;
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Removes the splash's questionnaire trigger and saves preferences. It starts the timed
    /// completion event and hands control to the Questionnaire in the scene. The questionnaire
    /// tween's old finish callbacks are cleared before it plays.
    /// </summary>
    public void onLaunchQuestionnaire(bool forceCompletion) {
        _splashPanelTween.RemoveOnFinished(_onLaunchQuestionnaire);
        PlayerPrefs.Save();

        Analytics.LogTimedEvent("Questionnaire " + UserDataManager.instance.accountTypeString + " Completed");

        FindObjectOfType<Questionnaire>().onLaunchQuestionnaire(forceCompletion);
        _questionnaireAlphaTweener.onFinished.Clear();
        _questionnaireAlphaTweener.PlayForward();
    }

    public void disableButtons() {
        foreach (BoxCollider button in _buttonsToDisable) {
            button.enabled = false;
        }
    }

    public void enableButtons() {
        foreach (BoxCollider button in _buttonsToDisable) {
            button.enabled = true;
        }
    }

    /// <summary>
    /// Ends the timed poll event that welcomeUserDataRunner started, and stops the poll from
    /// showing again.
    /// </summary>
    public void onDailyQuestionnaireComplete() {
        UserDataManager.instance.showDailyQuestionnaire = false;
        PlayerPrefs.Save();
        
        Analytics.EndTimedEvent("Daily_Poll Poll_" + UserDataManager.instance.accountTypeString + " Completed");

    }

    /// <summary>
    /// Waits for the end of the frame before running.
    /// </summary>
    private IEnumerator welcomeUserDataRunner() {
        yield return new WaitForEndOfFrame();
        // After a first-run questionnaire its answers are posted as a retake's are
        // (Questionnaire.saveResultsRunner); the menu opens whether the post failed or not.
        if (UserDataManager.instance.nextLoginScreen >= 0) {
            var form = UserDataManager.defaultFormData;
            foreach (var category in UserDataManager.domainStringMap.categories) {
                foreach (var term in UserDataManager.instance.domainData[category].answers) {
                    // Each answer becomes its own array-style field, so a category with two
                    // answers adds two fields with the same name.
                    form.AddField(UserDataManager.domainStringMap[category] + "_s2[]", term);
                }
            }
            form.AddField("mc_questionnaire", "1");
            form.AddField("step", 3);
            yield return new WWW(UserDataManager.sessionURL(_questionnaireSubmitURL), form.data, UserDataManager.defaultFormHeadersWithCookies);
        }
        // Resets the resume markers before the poll or the menu, so a restart does not replay this
        // step.
        onLaunchMenu();
        // The daily poll comes first once a day; its continue button opens the menu.
        if (UserDataManager.instance.showDailyQuestionnaire) {
            Analytics.LogTimedEvent("Daily_Poll Poll_" + UserDataManager.instance.accountTypeString + " Completed");
            FindObjectOfType<WelcomePage>().GetComponent<TweenAlpha>().PlayForward();
            yield break;
        }
        OpenScene.LoadLevel("mainMenu");
    }

    /// <summary>
    /// Escape stops a running calculation. It quits only when the splash widget is fully opaque,
    /// that is, while the splash itself is showing.
    /// </summary>
    void Update() {
        if (Input.GetKeyDown(KeyCode.Escape)) {
            if (_calculatingResults) {
                FindObjectOfType<CalculatePanel>().StopCalculation();
                _calculatingResults = false;
            }
            if(_splashPanelTween.GetComponent<UIWidget>().alpha == 1) {
				Application.Quit ();
            }
        }
    }
}
