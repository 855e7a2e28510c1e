/*
 * Runs the main menu's start-up sync with the server and passes the results to menu listeners.
 * Awake loads cached user data and, if the stored string table passes its hash check, loads it
 * into Localization. Start then runs the news feed request and the welcome runner side by side.
 * The welcome runner sends queued offline results, refreshes the string table, requests the user's
 * account and game data, merges that data into UserDataManager and saves it, then calls the early,
 * main and late delegates one frame apart. When a sync fails it shows a sign-out/retry dialog and
 * fires onWelcomeDataError instead.
 */
using UnityEngine;
using System.Collections;
using System.Xml.XPath;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using SimpleJSON;

public class MenuUserDataTracker : MonoBehaviour {	
	/// <summary>
	/// Shared signature for the three welcome stages and the error hook. processWelcomeData calls
	/// the stage delegates in early, main, late order, one frame apart. welcomeUserDataRunner calls
	/// onWelcomeDataError when a sync fails or no game data is cached.
	/// </summary>
	public delegate void OnWelcomeDataReceived();
	public OnWelcomeDataReceived onWelcomeDataReceievedEarlyUpdate;
	public OnWelcomeDataReceived onWelcomeDataReceieved;
	public OnWelcomeDataReceived onWelcomeDataReceievedLateUpdate;
	public OnWelcomeDataReceived onWelcomeDataError;

	public delegate void OnNewsItemsReceived();
	public OnNewsItemsReceived onNewsItemsReceived;

	/// <summary>
	/// Each entry gets UserDataManager.instance.myImage as its avatar, once the welcome runner has
	/// finished the asset bundle requests.
	/// </summary>
	public FacebookName[] _playerAvatars;

	/// <summary>
	/// These URLs go through UserDataManager.sessionURL before each request.
	/// </summary>
	public string _newsFeedURL;
	public string _welcomeUserURL;
	public string _signOutURL;
	public string _stringTableURL;

	/// <summary>
	/// This value also scales every request timeout, since each download waits at most ten times
	/// this value; 2 seconds gives 20 seconds before giving up.
	/// </summary>
	[Tooltip("Amount of time that must elapse before the onWelcomeDataReceived delegates are called")]
	public float _minimumWelcomeTime;
	
	private PopupDialog _popupDialog;
	/// <summary>
	/// Kept so that startWelcomeUserDataRunner can stop a sync that is still running before it
	/// starts a new one, for example when Retry is pressed.
	/// </summary>
	private IEnumerator _welcomeUserDataCoroutine;
	
	/// <summary>
	/// Filled by newsFeedDataRunner. Feed items with the reached-level-in-domain token go to
	/// newsItemsDomains and all other items go here.
	/// </summary>
	public List<NewsFeedItem> newsItemsChallenges {get; private set;}
	public List<NewsFeedItem> newsItemsDomains {get; private set;}

	/// <summary>
	/// The lists are created before the news runner starts because that runner appends to them.
	/// Both runners then proceed concurrently, so news may still be arriving when the welcome
	/// delegates fire.
	/// </summary>
	void Start () {
		_popupDialog = FindObjectOfType<PopupDialog>();

		newsItemsDomains = new List<NewsFeedItem>();
		newsItemsChallenges = new List<NewsFeedItem>();
		StartCoroutine(newsFeedDataRunner());
		startWelcomeUserDataRunner();
	}
	
	/// <summary>
	/// Awake runs before Start, so cached user data and the string table are ready before either
	/// runner starts.
	/// </summary>
	void Awake() {
		// This must run first, because the string table check below needs the stored
		// stringTableHash.
		UserDataManager.instance.loadOfflineData();
		if(Localization.dictionary == null) {
		}
		
		// The file holds the string table XORed character by character with its hash. XORing again
		// with the same key gives the text back, and the text is used only if its MD5 equals the
		// key.
		if(System.IO.File.Exists(Application.persistentDataPath+"/data") && !string.IsNullOrEmpty(UserDataManager.instance.stringTableHash)) {
			string key = UserDataManager.instance.stringTableHash;
			string text = System.Text.Encoding.UTF8.GetString(System.IO.File.ReadAllBytes(Application.persistentDataPath+"/data"));
			if(!string.IsNullOrEmpty(text)) {
				var xorText = new StringBuilder(text.Length);
				for (int i = 0; i < text.Length; i++) {
					// The key repeats through i % key.Length; with a 32-character key, index 32
					// uses key[0] again.
					xorText.Append((char)(text[i] ^ key[i % key.Length]));
				}
				byte[] hashText = MD5.Create().ComputeHash(UTF8Encoding.UTF8.GetBytes(xorText.ToString()));
				string hashCheck = string.Empty;
				foreach (var val in hashText)
				{
					// Each byte becomes two lowercase hex digits, so the 16-byte MD5 gives 32
					// characters and the comparison with the key is case-sensitive.
					hashCheck += Convert.ToString(val, 16).PadLeft(2, '0');
				}
				hashCheck = hashCheck.PadLeft(32, '0');
				// On a mismatch the file is ignored and Localization keeps what it already holds.
				if(key == hashCheck) {
					forceLocalizationUpdate(xorText.ToString());
				}
			}


		}
		
		// These flags are OR-ed in, so once set they stay set until the welcome runner finishes
		// and resyncs them. A change in subscription or preview state therefore forces a full
		// sync.
		UserDataManager.instance.wasSubscriber |= UserDataManager.instance.isSubscriber;
		UserDataManager.instance.wasPreview |= UserDataManager.instance.isPreview;
	}

	/// <summary>
	/// Clears localizationHasBeenSet, then loads the CSV sources in this order: the given string
	/// table (only when a dictionary already exists), the bundled about-menu CSV, and each store
	/// product's non-empty strings. Every load passes true as the second argument.
	/// </summary>
	void forceLocalizationUpdate(string dictionary) {
		Localization.localizationHasBeenSet = false;
		if(Localization.dictionary != null) {
			Localization.LoadCSV(System.Text.Encoding.UTF8.GetBytes(dictionary.ToString()), true);
		}
		Localization.LoadCSV(Resources.Load<TextAsset>(@"Localization-AboutMenu"), true);
		foreach(StoreProduct product in UserDataManager.instance.storeProducts) {
			if(!string.IsNullOrEmpty(product.strings)) {
				Localization.LoadCSV(System.Text.Encoding.UTF8.GetBytes(product.strings), true);
			}
		}
	}
	
	/// <summary>
	/// Restarts the welcome sync. Start uses it, and so does the Retry button in both error
	/// dialogs.
	/// </summary>
	public void startWelcomeUserDataRunner() {
		if(_welcomeUserDataCoroutine != null) {
			StopCoroutine(_welcomeUserDataCoroutine);
		}
		_welcomeUserDataCoroutine = welcomeUserDataRunner();
		StartCoroutine(_welcomeUserDataCoroutine);
	}
	
	/// <summary>
	/// Fetches news items once per call. It does nothing when the user is signed out or there is no
	/// network.
	/// </summary>
	IEnumerator newsFeedDataRunner() {
		if(UserDataManager.instance.isSignedIn == false || Application.internetReachability == NetworkReachability.NotReachable) {
			yield break;
		}
		
		float startTime = Time.realtimeSinceStartup;
		var downloader = new WWW(UserDataManager.sessionURL(_newsFeedURL), UserDataManager.defaultFormData.data, UserDataManager.defaultFormHeadersWithCookies);
		
		// Waits until the request is done or ten times _minimumWelcomeTime has passed. An
		// unfinished request is disposed and treated as no response.
		while(!downloader.isDone && Time.realtimeSinceStartup - startTime < _minimumWelcomeTime*10) {
			yield return 0;
		}

		if(!downloader.isDone) {
			downloader.Dispose();
			downloader = null;
		}

		float endTime = Time.realtimeSinceStartup;
		if(downloader != null && downloader.error == null) {
			var root = JSON.Parse(downloader.text);
			if(root == null) {
				// Error parsing json
				yield break;
			}
			
			// The session cookie and session id are saved in the same way as for the welcome
			// response.
			if(downloader.responseHeaders.ContainsKey("SET-COOKIE")) {
				PlayerPrefs.SetString("sessionLastLogin", downloader.responseHeaders["SET-COOKIE"]);
			}
			if(root["sessionId"] != null) {
				PlayerPrefs.SetString("sessionId", root["sessionId"].Value);
			}
			
			if(root["news_items"] != null) {
				foreach(JSONNode gameData in root["news_items"].AsArray) {
					NewsFeedItem item = new NewsFeedItem(gameData);
					if(item.token == "feed_item_reached_level_in_domain") {
						newsItemsDomains.Add(item);
					}
					else {
						newsItemsChallenges.Add(item);
					}
				}
			}
			
		}
	}

	/// <summary>
	/// Runs the sync sequence. All asset bundle requests finish before avatars or data are touched,
	/// and a return through yield break before the end skips processWelcomeData.
	/// </summary>
	IEnumerator welcomeUserDataRunner() {
		// log welcome_user stats
		if(Application.internetReachability == NetworkReachability.NotReachable) {
			Analytics.LogEvent("Application General Sync_Offline");
		}
		else {
			Analytics.LogEvent("Application General Sync_Online");
		}
		
		yield return 0;
		
		// Each of PanelLoader's asset bundle requests runs to completion, one after another,
		// before the sync continues.
		foreach(IEnumerator request in FindObjectOfType<PanelLoader>().assetBundleRequests) {
			yield return StartCoroutine(request);
		}


		foreach(FacebookName avatar in _playerAvatars){
			avatar.avatar = UserDataManager.instance.myImage;
		}

		// When signed out there is no network sync. After the minimum welcome time the runner
		// either uses cached game data or, if none is cached, shows the no-data dialog.
		if(UserDataManager.instance.isSignedIn == false) {
			yield return new WaitForSeconds(_minimumWelcomeTime);
			if(UserDataManager.instance.gameData.Keys.Count == 0) {
				// no game data
				_popupDialog.showDialog(string.Empty, Localization.Get("MainMenu_SyncError_NoGameData"), Localization.Get("MainMenu_LogoutButton"), Localization.Get("MainMenu_RetryButton"), null, ()=> {signOut();}, ()=>{startWelcomeUserDataRunner();}, null);
				if(onWelcomeDataError != null) {
					// Error callbacks are called one per frame, each after a yield.
					foreach(OnWelcomeDataReceived callback in onWelcomeDataError.GetInvocationList()) {
						yield return 0;
						callback();
					}
				}
			}
			else {
				yield return StartCoroutine(processWelcomeData());
			}
			yield break;
		}
		else {
			// Setting lastSyncTime to the epoch makes the 60-minute check below pass, which forces
			// a sync.
			if(UserDataManager.instance.wasSubscriber != UserDataManager.instance.isSubscriber || UserDataManager.instance.wasPreview != UserDataManager.instance.isPreview) {
				UserDataManager.instance.lastSyncTime = GameData.unixEpoch;
			}
			
			// A new build also sends "0" as the meta data hash in the welcome form.
			if(UserDataManager.instance.versionCode != BuildVersion.version) {
				UserDataManager.instance.versionCode = BuildVersion.version;
				UserDataManager.instance.lastSyncTime = GameData.unixEpoch;
				UserDataManager.instance.gameData.hashCode = "0";
			}
		}

		// Set to true once a sync is attempted and cleared only when the welcome response is
		// merged. If no sync is due it stays false, and cached data is used.
		bool downloadFailed = false;
		
		float startTime = Time.realtimeSinceStartup;
		WWW downloader = null;
		// Syncs at most once an hour. A last sync 45 minutes ago skips every request and goes
		// straight to processing cached data, while 61 minutes ago triggers them.
		TimeSpan time = System.DateTime.UtcNow - UserDataManager.instance.lastSyncTime;
		if(time.TotalMinutes > 60 && Application.internetReachability != NetworkReachability.NotReachable) {
			// Results are sent oldest first and each is removed only on success; an error stops
			// the loop and keeps the rest queued. A timeout also stops the loop and keeps the item queued.
			while(UserDataManager.instance.offlineDataToSubmit.Count > 0) {
				UserDataManager.UnsynchronizedData resubmitData = UserDataManager.instance.offlineDataToSubmit[0];
				WWW resubmit = new WWW(UserDataManager.instance.serverURL + resubmitData.url, resubmitData.data, UserDataManager.defaultFormHeadersWithCookies);
				// startTime is not reset here, so the queue flush and the string table download
				// below share one timeout budget; the welcome request gets a fresh budget.
				while(!resubmit.isDone && Time.realtimeSinceStartup - startTime < _minimumWelcomeTime*10) {
					yield return 0;
				}
				
				if(resubmit.isDone && string.IsNullOrEmpty(resubmit.error)) {
					UserDataManager.instance.offlineDataToSubmit.Remove(resubmitData);
				}
				else {
					break;
				}
			}

			downloadFailed = true;

			// lastSyncTime is set before the requests finish. If the sync fails it is reset to the
			// epoch further down, so the next run tries again.
			UserDataManager.instance.lastSyncTime = System.DateTime.UtcNow;

			var stringTableForm = UserDataManager.defaultFormData;
			// Sends the current table hash as the version.
			stringTableForm.AddField("version", UserDataManager.instance.stringTableHash);
			var stringTableDownloader = new WWW(UserDataManager.sessionURL(_stringTableURL), stringTableForm.data, UserDataManager.defaultFormHeaders);
			while(!stringTableDownloader.isDone && Time.realtimeSinceStartup - startTime < _minimumWelcomeTime*10) {
				yield return 0;
			}

			if(stringTableDownloader.isDone && string.IsNullOrEmpty(stringTableDownloader.error)) {
				var response = new OnePF.JSON(stringTableDownloader.text);
				yield return 0;
				// The response carries the key in md5 and the table text in mobile. The XORed text
				// is written to the file and the key is saved as stringTableHash, which is what
				// Awake decodes on the next launch.
				if(response != null && response["md5"] != null && response["mobile"] != null) {
					string key = response.ToString("md5");
					string originalText = response.ToString("mobile");

					var xorText = new StringBuilder(originalText.Length);
					
					for (int i = 0; i < originalText.Length; i++) {
						xorText.Append((char)(originalText[i] ^ key[i % key.Length]));
					}
					yield return 0;
					System.IO.File.WriteAllBytes(Application.persistentDataPath+"/data", System.Text.Encoding.UTF8.GetBytes(xorText.ToString()));
					UserDataManager.instance.stringTableHash = key;
					yield return 0;
					// The plain text is loaded directly; only the stored file is XORed.
					forceLocalizationUpdate(originalText);
				}
			}

			var formData = UserDataManager.defaultFormData;
			// Sends the cached meta data hash with the welcome request.
			formData.AddField("meta", UserDataManager.instance.gameData.hashCode);
			
			downloader = new WWW(UserDataManager.sessionURL(_welcomeUserURL), formData.data, UserDataManager.defaultFormHeadersWithCookies);
			startTime = Time.realtimeSinceStartup;
			while(!downloader.isDone && Time.realtimeSinceStartup - startTime < _minimumWelcomeTime*10) {
				yield return 0;
			}

			if(!downloader.isDone) {
				downloader.Dispose();
				downloader = null;
			}
		}

		// downloader is null when no sync was due or when the request timed out. After a timeout
		// or a request error, downloadFailed is still true.
		if(downloader != null && downloader.error == null) {	
			float parseTime = Time.realtimeSinceStartup;

			var root = JSON.Parse(downloader.text);
			var userData = root != null ? root["user"] : null;
			parseTime = Time.realtimeSinceStartup;
			
			yield return 0;
			
			if(root == null || userData == null) {
				// Error parsing json
				yield break;
			}

			if(downloader.responseHeaders.ContainsKey("SET-COOKIE")) {
				PlayerPrefs.SetString("sessionLastLogin", downloader.responseHeaders["SET-COOKIE"]);
			}
			if(root["sessionId"] != null) {
				PlayerPrefs.SetString("sessionId", root["sessionId"].Value);
			}

			// Only the exact value lifetime counts as a full unlock, and in that case the
			// remaining subscription time is not updated.
			UserDataManager.instance.hasFullUnlock = userData["subscribed_until"].Value == "lifetime";
			if(!UserDataManager.instance.hasFullUnlock) { // only track time left if not a lifetime member, which means 'indefinite'
				UserDataManager.instance.timeLeftInSubscription = userData["time_left_in_subscription"].AsInt;
			}
			if(userData["time_left_in_preview"] != null) {
				UserDataManager.instance.timeLeftInPreview = userData["time_left_in_preview"].AsInt;
			}


			UserDataManager.instance.recommendedGames.Clear();
			foreach(string gameName in root["mobile_recommended_games"].AsArray) {
				UserDataManager.instance.recommendedGames.Add(gameName);
			}

			#region questionnaire
			JSONNode questionnaireData = root["questionnaire_data"];
			if(questionnaireData != null) {
				// Domain data is cleared and rebuilt only when questionnaire data is present. Each
				// category's name from domainStringMap is used as the key into pscores, qscores,
				// s2_scores, domain_game_scores and domain_default_weights.
				UserDataManager.instance.domainData.Clear();
				foreach(DomainCategory category in UserDataManager.domainStringMap.categories) {
					string domainName = UserDataManager.domainStringMap[category];
					UserDataManager.instance.domainData[category].pScore = questionnaireData["pscores"][domainName].AsFloat;
					UserDataManager.instance.domainData[category].qScore = questionnaireData["qscores"][domainName].AsFloat;
					foreach(JSONNode answer in (questionnaireData["s2_scores"][domainName]).AsArray) {
						UserDataManager.instance.domainData[category].answers.Add(answer.AsInt);
					}

					if(userData["domain_game_scores"] != null && userData["domain_game_scores"][domainName] != null) {
						UserDataManager.instance.domainData[category].xp = userData["domain_game_scores"][domainName].AsInt;
					}

					if(root["domain_default_weights"] != null && root["domain_default_weights"][domainName] != null) {
						UserDataManager.instance.domainData[category].defaultWeight = root["domain_default_weights"][domainName].AsFloat;
					}

				}
				
				// Server dates are objects whose sec field counts seconds after
				// GameData.unixEpoch.
				UserDataManager.instance.demographics.birthday = GameData.unixEpoch.AddSeconds(questionnaireData["birth_date"]["sec"].AsInt);
				if(questionnaireData["gender"] != null) {
					string gender = questionnaireData["gender"].Value;
					// m maps to Male and f to Female; any other value, or a missing gender, gives
					// NotListed.
					UserDataManager.instance.demographics.gender = gender == "m" ? DemographicData.Gender.Male : gender == "f" ? DemographicData.Gender.Female : DemographicData.Gender.NotListed;
				}
				else {
					UserDataManager.instance.demographics.gender = DemographicData.Gender.NotListed;
				}
				UserDataManager.instance.demographics.education = questionnaireData["education"];
				UserDataManager.instance.demographics.firstLanguage = questionnaireData["first_language"];
				UserDataManager.instance.demographics.occupation = questionnaireData["occupation"];
				// Demographics are needed when demographics_done is missing or false.
				UserDataManager.instance.needsDemographics = questionnaireData["demographics_done"] == null || !questionnaireData["demographics_done"].AsBool;
			}
			#endregion

			if(userData["subscribed_since"] != null) {
				UserDataManager.instance.subscriberSince = GameData.unixEpoch.AddSeconds(userData["subscribed_since"]["sec"].AsInt);
			}
			if(userData["created"] != null) {
				UserDataManager.instance.memberSince = GameData.unixEpoch.AddSeconds(userData["created"]["sec"].AsInt);
			}

			if(userData["fb_id"] != null) {
				// Acted on only when the Facebook SDK is initialized and logged in as the same
				// user id the server reports, with a non-empty access token.
				if(FB.IsInitialized && FB.IsLoggedIn && FB.UserId == userData["fb_id"].Value && !string.IsNullOrEmpty(FB.AccessToken)) {
					// Server is sending valid/required Facebook data
					if(FB.AccessTokenExpiresAt == DateTime.MinValue || FB.AccessTokenExpiresAt > DateTime.Now) {
						UserDataManager.instance.facebookDeviceId = FB.UserId;
						UserDataManager.instance.facebookToken = FB.AccessToken;
					}
					else {
						// Token has expired
						UserDataManager.instance.facebookDeviceId = string.Empty;
						UserDataManager.instance.facebookToken = string.Empty;
						FB.Logout();
					}
				}
			}

			UserDataManager.instance.gameData.hashCode = root["game_meta_data_hash"].Value;

			// Existing meta data is cleared only when the server sends at least one entry, so an
			// empty or missing list keeps the cached meta data.
			var gameMetaData = root["game_meta_data"] == null ? new JSONArray() : root["game_meta_data"].AsArray;
			if(gameMetaData.Count > 0) {
				UserDataManager.instance.gameData.ClearMetaData();
			}

			foreach(JSONClass gameData in gameMetaData) {
				string gameId = gameData["internal_name"];
				if(gameData["asset_bundle"] != null) {
					var assetBundle = gameData["asset_bundle"].AsObject;
					if(assetBundle["path"] != null) {
						UserDataManager.instance.gameData[gameId].assetBundle = assetBundle["path"].Value;
					}
					if(assetBundle["version"] != null) {
						UserDataManager.instance.gameData[gameId].assetBundleVersion = assetBundle["version"].AsInt; // 0 if not included
					}
					if(assetBundle["crc"] != null) {
						UserDataManager.instance.gameData[gameId].assetBundleCRC = (uint)assetBundle["crc"].AsInt; // 0 if not included
					}
				}
				if(gameData["thumbnail"] != null) {
					UserDataManager.instance.gameData[gameId].webThumbnail = gameData["thumbnail"].Value;
				}
				if(gameData["training_priority"] != null) {
					UserDataManager.instance.gameData[gameId].trainingPriority = gameData["training_priority"].AsInt;
				}
				if(gameData["training_game"] != null) {
					UserDataManager.instance.gameData[gameId].isTrainingGame = gameData["training_game"].AsInt == 1;
				}
				if(gameData["color_blind"] != null) {
					UserDataManager.instance.gameData[gameId].isColorBlind = gameData["color_blind"].AsInt == 1;
				}

				if(gameData["primary_domain"] != null) {
					UserDataManager.instance.gameData[gameId].primaryDomain = UserDataManager.domainStringMap[gameData["primary_domain"].Value];
				}
				if(gameData["demographics"] != null) {
					UserDataManager.instance.gameData[gameId].demographics = gameData["demographics"];
				}
				if(gameData["demographicsDayOne"] != null) {
					UserDataManager.instance.gameData[gameId].demographicsDayOne = gameData["demographicsDayOne"];
				}
				if(gameData["domains"] != null) {
					UserDataManager.instance.gameData[gameId].domainWeights = gameData["domains"];
				}
				// Adjusts the weights toward a total of 100. A zero sum puts 100 on the primary
				// domain. A sum under 100 is scaled up, so weights of 30 and 20 (sum 50) get a
				// multiplier of 2 and become 60 and 40. A sum of 100 or more, or a zero primary
				// weight, is left as it is.
				if(UserDataManager.instance.gameData[gameId].domainWeights.sum == 0) {
					UserDataManager.instance.gameData[gameId].domainWeights[UserDataManager.instance.gameData[gameId].primaryDomain] = 100.0f; // set primary to 100
				}
				else if(UserDataManager.instance.gameData[gameId].domainWeights[UserDataManager.instance.gameData[gameId].primaryDomain] == 0.0f) {
					// This should not happen; the weights are left as they are
				}
				else if(UserDataManager.instance.gameData[gameId].domainWeights.sum < 100.0f) { // All domain weights must add to 100
					float sum = UserDataManager.instance.gameData[gameId].domainWeights.sum;
					float multiplier = 100.0f/sum;
					foreach(DomainCategory category in UserDataManager.domainStringMap.categories) {
						if(UserDataManager.instance.gameData[gameId].domainWeights[category] > 0.0f) {
							UserDataManager.instance.gameData[gameId].domainWeights[category] *= multiplier;
						}
					}
				}

				// Counts the games that have a positive training priority.
				if(UserDataManager.instance.gameData[gameId].trainingPriority > 0) {
					UserDataManager.instance.gameData.prioritizedGamesCount++;
				}
				// Each game's meta data is saved as soon as it is parsed.
				UserDataManager.instance.saveGameMetaData(gameId);
			}
			
			// User data is rebuilt from the response, and totalPlayCount is summed from each
			// game's play_count.
			UserDataManager.instance.gameData.Clear();
			UserDataManager.instance.gameData.totalPlayCount = 0;
			var gameUserData = root["game_user_data"] == null ? new JSONArray() : root["game_user_data"].AsArray;
			foreach(JSONClass gameData in gameUserData) {
				string gameId = gameData["internal_name"];
				var levelData = gameData["level"].AsObject;
				if(levelData != null && levelData.Count > 0) {
					// check that user does not have more xp from being offline
					int currentXP = UserDataManager.instance.gameData[gameId].user.xp;
					int reportedXP = levelData["xp"].AsInt;
					if(currentXP > reportedXP) {
					}
					else {
						UserDataManager.instance.gameData[gameId].user.xp = reportedXP;
					}
					int currentDifficulty = UserDataManager.instance.gameData[gameId].user.difficultyLevel;
					int reportedDifficulty = levelData["lvl"].AsInt;
					
					if(currentDifficulty > reportedDifficulty) {
					}
					else {
						UserDataManager.instance.gameData[gameId].user.difficultyLevel = reportedDifficulty;
					}
				}
				
				var scores = gameData["scores"].AsArray;
				if(scores.Count > 0) {
					DateTime now = DateTime.UtcNow;
					DateTime today = DateTime.UtcNow;
					DateTime startOfDay = now - today.TimeOfDay;

					// Only logs that have both score and end_time are added. level defaults to -1
					// when absent, and recommended is true only when the value is 1.
					for(int i = 0; i < scores.Count; ++i) {
						var gameLog = scores[i].AsObject;
						if(gameLog["score"] != null && gameLog["end_time"] != null) {
							DateTime timestamp = GameData.unixEpoch.AddSeconds(gameLog["end_time"]["sec"].AsInt);
							TimeSpan span = startOfDay.Subtract(timestamp);
							
							bool recommended = gameLog["recommended"] != null && gameLog["recommended"].AsInt == 1;
							int level = gameLog["level"] != null ? gameLog["level"].AsInt : -1;
							UserDataManager.instance.gameData[gameId].user.Add(gameLog["score"].AsInt, recommended, timestamp, level);
						}
					}
				}

				var stats = gameData["stats"].AsObject;
				// Stats are read only when play_count is present.
				if(stats != null && stats["play_count"] != null) {
					UserDataManager.instance.gameData[gameId].user.trainingGamesBack = stats["T_g"].AsInt;
					UserDataManager.instance.gameData[gameId].user.skipCount = stats["skip_count"].AsInt;
					UserDataManager.instance.gameData[gameId].user.consecutiveSkips = stats["consecutive_skips"].AsInt;
					UserDataManager.instance.gameData[gameId].user.playCount = stats["play_count"].AsInt;
					UserDataManager.instance.gameData.totalPlayCount += stats["play_count"].AsInt;
				}
				
				// A game is locked only when the server sends 1 and the user is not a subscriber.
				UserDataManager.instance.gameData[gameId].user.locked = (gameData["locked"] != null ? gameData["locked"].AsInt == 1 : false) && UserDataManager.instance.isSubscriber == false;
				UserDataManager.instance.saveGameData(gameId);
			}
			// Reached only when the response parsed and every game has been merged.
			downloadFailed = false;
		}
		
		// A failure resets lastSyncTime to the epoch so the next run syncs again. The dialog
		// message depends on whether any game data is cached.
		if(downloadFailed) {
			UserDataManager.instance.lastSyncTime = GameData.unixEpoch;
			_popupDialog.showDialog(string.Empty, Localization.Get(UserDataManager.instance.gameData.Count == 0 ? "MainMenu_SyncError" : "NetworkError_Generic"), Localization.Get("MainMenu_LogoutButton"), Localization.Get("MainMenu_RetryButton"), null, ()=> {signOut();}, ()=>{startWelcomeUserDataRunner();}, null);
			if(onWelcomeDataError != null) {
				foreach(OnWelcomeDataReceived callback in onWelcomeDataError.GetInvocationList()) {
					yield return 0;
					callback();
				}
			}
			yield break;
		}
		
		var _todaysGames = UserDataManager.instance.todaysGames;
		var _todaysCompletedGames = UserDataManager.instance.todaysCompletedGames;
		
		// When no games are scheduled or completed today but the user has played before, the
		// first-training-day flag is cleared.
		if(_todaysGames.Count == 0 && _todaysCompletedGames.Count == 0 && UserDataManager.instance.gameData.totalPlayCount > 0) {
			if(UserDataManager.instance.firstTrainingDay) {

			}
			UserDataManager.instance.firstTrainingDay = false;
		}
		
		yield return 0;
		
		// Always save after successful bring up
		UserDataManager.instance.saveOfflineData();
		PlayerPrefs.Save();
		
		yield return 0;
		
		float endTime = Time.realtimeSinceStartup;
		// The welcome delegates fire here, after the data has been saved.
		yield return StartCoroutine(processWelcomeData());
		
		// Resyncs the flags that Awake OR-ed in, so the next launch compares against the state
		// just applied.
		UserDataManager.instance.wasSubscriber = UserDataManager.instance.isSubscriber;
		UserDataManager.instance.wasPreview = UserDataManager.instance.isPreview;
		
		AccountPanel ap = FindObjectOfType<AccountPanel>();
		if(ap) {
			ap.EvaluateUnlock();
		}
	}
	
	/// <summary>
	/// Logs out locally first, starts the server sign-out only if the user is still reported as
	/// signed in, and loads the login scene either way.
	/// </summary>
	public void signOut() {
		Analytics.LogEvent("Account " + UserDataManager.instance.loginTypeString + "_" + UserDataManager.instance.accountTypeString + " Logout");
		UserDataManager.instance.OnLogOut();
		
		if(UserDataManager.instance.isSignedIn) {
			StartCoroutine(signOutRunner());
		}
		
		OpenScene leaveScene = this.gameObject.AddMissingComponent<OpenScene>();
		leaveScene._levelToLoad = "loginScreen";
		leaveScene.LoadLevel();
	}
	
	IEnumerator signOutRunner() {
		// The request is sent first, then the stored device token and session id are deleted and
		// saved, and the coroutine then waits for the request to finish.
		WWW downloader = new WWW(UserDataManager.sessionURL(_signOutURL), UserDataManager.defaultFormData.data, UserDataManager.defaultFormHeadersWithCookies);
		PlayerPrefs.DeleteKey("deviceToken");
		PlayerPrefs.DeleteKey("sessionId");
		PlayerPrefs.Save();
		yield return downloader;
	}
	
	/// <summary>
	/// Places the cloned panel under the AccountPanel's parent without keeping its world position.
	/// A uGUI panel gets a zero anchored position and size delta; otherwise its UIWidget anchors
	/// target that parent with absolute offsets of 0 left and right and 360 top and bottom. A null
	/// clone does nothing.
	/// </summary>
	void replaceSubscriptionPanel(GameObject clone) {
		SubscriptionPage subPage = FindObjectOfType<SubscriptionPage>();
		
		if(clone != null) {
			Transform parentTransform = FindObjectOfType<AccountPanel>().transform.parent;
			clone.transform.SetParent(parentTransform, false);
			if(clone.GetComponent<RectTransform>()) {
				(clone.transform as RectTransform).anchoredPosition = Vector2.zero;
				(clone.transform as RectTransform).sizeDelta = Vector2.zero;
			}
			else {
				UIWidget widget = clone.GetComponent<UIWidget>();
				widget.leftAnchor.target = parentTransform;
				widget.leftAnchor.absolute = 0;
				widget.topAnchor.target = parentTransform;
				widget.topAnchor.absolute = 360;
				widget.rightAnchor.target = parentTransform;
				widget.rightAnchor.absolute = 0;
				widget.bottomAnchor.target = parentTransform;
				widget.bottomAnchor.absolute = 360;
			}
			
			FindObjectOfType<PanelLoader>().reparentTitleAndButtons(clone);
		}
		
	}
	
	/// <summary>
	/// For non-subscribers this first loads the upsell panel from Resources under mainMenu, using
	/// the name held in upsellPanel. It then calls the three stage delegates one frame apart,
	/// followed by onNewsItemsReceived if it is set.
	/// </summary>
	IEnumerator processWelcomeData() {
		
		if(UserDataManager.instance.isSubscriber == false) {
			replaceSubscriptionPanel(Instantiate(Resources.Load<GameObject>("mainMenu/"+UserDataManager.instance.upsellPanel)) as GameObject);
		}

		onWelcomeDataReceievedEarlyUpdate();// These should ideally be hooks that game object maintainers can use to init their thumbnails or etc
		yield return 0;
		onWelcomeDataReceieved();
		yield return 0;
		onWelcomeDataReceievedLateUpdate();
		if(onNewsItemsReceived != null) {
			onNewsItemsReceived();
		}
	}


}
