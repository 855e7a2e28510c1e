/*
 * Base for screens that link a Facebook login to the game account. Subclasses decide how errors
 * and the connect prompt are shown. The coroutine linkAccountRunner accepts at once when the
 * Facebook id equals the user name, refuses when this device already holds data for that id, and
 * otherwise asks the server. Accepting stores the Facebook id and token in UserDataManager and
 * reloads the current scene. The account-exists refusals also log out of Facebook.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Facebook.MiniJSON;
using SimpleJSON;

public abstract class FacebookAccountLinker : MonoBehaviour
{
	public string 	_inspectorURL;
	public float	_inspectorMinTime;
	
	public string	_networkErrorMessage;
	public string	_networkOfflineMessage;
	public string	_accountExistsMessage;
	
	protected abstract void showError(string text, string buttonText = null);
	protected abstract void showConfirmConnect();

	/// <summary>
	/// An uninitialized SDK or an explicit error message decides the text first. Otherwise the JSON
	/// in result.Text is checked for the three login fields. If they are all present but match none
	/// of the listed combinations, no error is shown.
	/// </summary>
	protected virtual void showFacebookError(FBResult result)
	{
		if (!FB.IsInitialized)
		{
			showError(_networkErrorMessage);
			return;
		}
		if (!string.IsNullOrEmpty(result.Error) )
		{
			showError(result.Error);
			return;
		}

		// there was no error message, so check the result for another reason the login failed
		// response dictionary should have the following entries
		// "is_logged_in" = bool
		// "user_id" = string, optional
		// "access_token" = string, optional
		IDictionary<string, object> dictionary = Json.Deserialize( result.Text ) as Dictionary<string, object>;
		if ( dictionary.ContainsKey("is_logged_in") && dictionary.ContainsKey("user_id") && dictionary.ContainsKey("access_token") )
		{
			// The SDK's own login state can override a false flag in the response.
			bool 	isLoggedIn 	= (bool)dictionary["is_logged_in"] || FB.IsLoggedIn;
			string 	userId		= (string)dictionary["user_id"];
			string 	accessToken	= (string)dictionary["access_token"];
			if (accessToken == "NOT_USED_ON_IOS_FACEBOOK")
			{
				showError("Facebook_Error_NotUsedOnIOSFacebook");
			}
			else if (!isLoggedIn && string.IsNullOrEmpty(userId) && string.IsNullOrEmpty(accessToken))
			{
				showError("Facebook_Error_NotLoggedIn_NoUserId_NoAccessToken");
			}
			else if (!isLoggedIn && !string.IsNullOrEmpty(userId) && !string.IsNullOrEmpty(accessToken))
			{
				showError("Facebook_Error_NotLoggedIn_HasUserId_HasAccessToken");
			}
			else if (isLoggedIn && string.IsNullOrEmpty(accessToken))
			{
				showError("Facebook_Error_LoggedIn_NoAccessToken");
			}
		}
		else
		{
			showError(_networkErrorMessage);
		}
	}
	
	/// <summary>
	/// Logs out only when the SDK is ready and logged in, so declining is harmless otherwise.
	/// </summary>
	public virtual void onDeclineConnectToFacebook()
	{
		if (FB.IsInitialized && FB.IsLoggedIn)
			FB.Logout();
	}
	
	public virtual void onAcceptConnectToFacebook()
	{
		UserDataManager.instance.facebookDeviceId = FB.UserId;
		UserDataManager.instance.facebookToken = FB.AccessToken;
		OpenScene.LoadLevel(Application.loadedLevelName);
	}
	
	/// <summary>
	/// Must run as a coroutine. Each early exit either accepts the account, shows the connect
	/// prompt, or shows an error.
	/// </summary>
	protected IEnumerator linkAccountRunner()
	{
		yield return 0;
		
		// get user data from fb_id
		if (FB.IsLoggedIn && FB.UserId == UserDataManager.instance.userName)
		{
			onAcceptConnectToFacebook();
			yield break;
		}
		

		if (PlayerPrefs.HasKey(FB.UserId + ".account firstname"))
		{
			// the user has played on the device before with the same fb account
			showError(_accountExistsMessage);
			FB.Logout();
			yield break;
		}
		
		WWWForm form = UserDataManager.defaultFormData;
		form.AddField("fb_id", FB.UserId);
		float startTime = Time.realtimeSinceStartup;
		WWW downloader = new WWW(UserDataManager.sessionURL(_inspectorURL), form.data, UserDataManager.defaultFormHeadersWithCookies);
		// Waits until the request is done or until ten times _inspectorMinTime has passed. For
		// example, 3 gives a 30-second limit.
		while (!downloader.isDone && Time.realtimeSinceStartup - startTime < _inspectorMinTime * 10)
		{
			yield return 0;
		}
		
		// A timeout and a transport error both end here, without logging out.
		if (!downloader.isDone || downloader.error != null)
		{
			showError(_networkErrorMessage);
		}
		else
		{
			JSONNode root = JSON.Parse(downloader.text);
			// Only user_not_found equal to 1 leads to the connect prompt. Any other error falls
			// through to the logout below.
			if (root["error"] != null)
			{
				if (root["error"]["user_not_found"] != null && root["error"]["user_not_found"].AsInt == 1)
				{
					showConfirmConnect();
					yield break;
				}
			}
			else if (root["fb_id"] != null && root["fb_id"].Value == FB.UserId && FB.UserId == UserDataManager.instance.facebookDeviceId)
			{
				// if has variable fb_id and value == the login current fb_id, then the user can connect
				onAcceptConnectToFacebook();
				yield break;
			}

			// Reached for other server errors, or when the returned fb_id does not match both the
			// current and the stored Facebook id.
			FB.Logout();
			showError(_accountExistsMessage);
			
		}
		
		yield break;
	}
}
