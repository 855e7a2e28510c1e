using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using SimpleJSON;

public class WebListenerScript : MonoBehaviour {
	public GameObject _spinner;
	public UITweener _startupTween;

	public GameObject   _adjustIOS;
	public GameObject	_adjustAndroid;
	public GameObject	_adjustAmazon;

	public string 		_verifyWeb;

	// Use this for initialization
	void Start () {

		//Log a checksum of the device ID
		string identifier = SystemInfo.deviceUniqueIdentifier;
		Dictionary<string,string> dictionary = new Dictionary<string, string>();
		int value = 0;
		foreach (byte by in identifier)
		{
			value += (int)by;
		}
		UserDataManager.instance.useQuestionnaireGames = false;
		dictionary["Score"] = "" + value;
		Analytics.LogEventWithParameters("Application General Launch", dictionary);

		// Exactly one platform object is turned on; _adjustIOS is never activated here.
		if(UserDataManager.isAmazonBuild) {
			_adjustAmazon.SetActive(true);
		} else {
			_adjustAndroid.SetActive(true);
		}
		
		_startupTween.PlayForward();
		// Falls back to the about-menu strings from a separate CSV when English lacks them.
		if (!Localization.Exists("MainMenu_AboutMenu_TermsBlurb") && Localization.language == "English")
		{
			Localization.LoadCSV(Resources.Load<TextAsset>("Localization-AboutMenu"), true);
		}
	}
	
	public void onFadeFinished() {
		if( !Application.isWebPlayer ) {
			Application.LoadLevel("loginScreen");
		}
	}
	
	IEnumerator obbDownloadRunner( string expPath ) {
		_spinner.gameObject.SetActive(true);
		string mainPath = GooglePlayDownloader.GetMainOBBPath( expPath );
		yield return new WaitForSeconds(1.5f);
		// Polls every half second until the expansion file path shows up, so after the loop it is
		// always non-null.
		while(mainPath == null) {
			mainPath = GooglePlayDownloader.GetMainOBBPath( expPath );
			yield return new WaitForSeconds(0.5f);
		}
		_spinner.gameObject.SetActive(false);
		if ( mainPath != null ) {
			Application.LoadLevel("loginScreen");
		}
		yield return 0;
	}

	IEnumerator noExternalStorageRunner() {
		// Gives the user 20 seconds before the application quits.
		yield return new WaitForSeconds(20.0f);
		Application.Quit();
	}

	[ContextMenu("test web")]
	void testWeb() {
		if ( !Application.isPlaying )
			return;
		
		if ( !string.IsNullOrEmpty(_verifyWeb) ) {
			VerifyLogin( _verifyWeb );
		} else {
			testLogin();
		}
	}
	
	[ContextMenu("login")]
	void testLogin() {
		if ( !Application.isPlaying )
			return;

		_startupTween.PlayForward();
	}


	void VerifyLogin( string s ) {
		StartCoroutine(verifyLoginRunner( s ) );
	}
	
	IEnumerator verifyLoginRunner( string s ) {
		WWW www = new WWW(s);
		yield return www;
		
		string text = "";
		
		// Profile data is applied only when the request succeeds; either way the login screen
		// loads next.
		if ( string.IsNullOrEmpty(www.error) ) {
			JSONNode jsonData = SimpleJSON.JSONNode.Parse( www.text );


			JSONNode user = jsonData["User"];
			JSONNode session = jsonData["Session"];
			JSONNode purchase = jsonData["Purchase"];
			JSONNode virtualGoods = jsonData["VirtualGood"];
			JSONNode domain = jsonData["DomainCategoryDetail"];
			JSONNode category = jsonData["Category"];
			// Category lookups search this array by Id for every domain mapping.
			JSONArray categories = category.AsArray;

#if WEB_PROFILE_LOGIN
			List<DomainCategory> tDomains = new List<DomainCategory>();
			foreach (JSONNode domainMapping in domain)
			{
				int domainId = domainMapping["DomainId"].AsInt;
				int categoryId = domainMapping["CategoryId"].AsInt;
				int siblingOrder = domainMapping["SiblingOrder"].AsInt;

				// An unmatched CategoryId leaves the index at -1 and is passed to the lookup
				// as-is.
				int categoryIndex = -1;
				for (int i = 0; i < categories.Count; ++i)
				{
					if (categories[i]["Id"].AsInt == categoryId)
					{
						categoryIndex = i;
						break;
					}
				}
				JSONNode foundCategory = categories[categoryIndex];
				string title = foundCategory["Title"].Value;
				string titleNative = foundCategory["TitleNative"].Value;
				int colorId = foundCategory["ColorId"].AsInt;
				
					// Mappings that share a DomainId are collected into one DomainCategory.
					DomainCategory newDomain = tDomains.Find(d => d.DomainId == domainId);
					if (newDomain == null)
					{
						newDomain = new DomainCategory();
						newDomain.DomainId = domainId;
						tDomains.Add(newDomain);
					}
					newDomain.CategoryId.Add(categoryId);
					newDomain.SiblingOrder.Add(siblingOrder);
					newDomain.Title.Add(title);
					newDomain.TitleNative.Add(titleNative);
					newDomain.ColorId.Add(colorId);
			}	//end foreach domain mapping


			//Create filters
			foreach (DomainCategory t in tDomains)
			{
				//Sort each domain to be in order
				for (int i = 0; i < t.SiblingOrder.Count; ++i)
				{
					// A bubble sort by SiblingOrder; all five parallel lists are swapped together
					// so each index stays one category.
					for (int j = 0; j < t.SiblingOrder.Count - i - 1; ++j)
					{
						if (t.SiblingOrder[j] > t.SiblingOrder[j+1])
						{
							int tempSiblingOrder = t.SiblingOrder[j];
							t.SiblingOrder[j] = t.SiblingOrder[j+1];
							t.SiblingOrder[j+1] = tempSiblingOrder;

							int tempCategoryId = t.CategoryId[j];
							t.CategoryId[j] = t.CategoryId[j+1];
							t.CategoryId[j+1] = tempCategoryId;

							string tempTitle = t.Title[j];
							t.Title[j] = t.Title[j+1];
							t.Title[j+1] = tempTitle;

							string tempTitleNative = t.TitleNative[j];
							t.TitleNative[j] = t.TitleNative[j+1];
							t.TitleNative[j+1] = tempTitleNative;

							int tempColorId = t.ColorId[j];
							t.ColorId[j] = t.ColorId[j+1];
							t.ColorId[j+1] = tempColorId;
						}
					}	//end sort pass
				}	//end sort domain
				// Filters are appended to the existing list rather than replacing it.
				UserDataManager.instance.filters.Add(t);
			}	//end foreach create filters
#endif


			
			string aSession = session["Token"].Value;
			string aEmail = user["Email"].Value;
			int aUserId = user["Id"].AsInt;	
			string aUser = user["Name"].Value;
			string aStars = user["Coins"].Value;
			string aPhoto = user["Photo"].Value;
			string withInUse = virtualGoods["ItemDataWithin"].Value;
			string multipleChoiceInUse = virtualGoods["ItemMultipleChoice"].Value;
			string fillInUse = virtualGoods["ItemFill"].Value;
			string mysteryWordInUse = virtualGoods["ItemMysteryWord"].Value;
			string mysteryWordsInUse = virtualGoods["ItemMysteryWords"].Value;
			
			int aAge = user["Age"].AsInt;
			int aGrade = user["Grade"].AsInt;
			string aSountOn = user["SoundOn"].Value;
			string aSongOn = user["MusicOn"].Value;
			string aGamesPerWeek = user["GamesPerWeek"].Value;
			string aWhatsNewRead = user["LastWhatsNewRead"].Value;
			string aShowWhatsNew = user["ShowLastWhatsNew"].Value;
			string aVirtualGoodBasketed = user["ItemInBasket"]["Id"].Value;
			string aSecondsPerGame = user["SecondsPerGame"].Value;
			
#if WEB_PROFILE_LOGIN
			UserDataManager.instance.virtualGoodBasketed = aVirtualGoodBasketed;
			// int.Parse throws on an empty or non-numeric field, which stops the coroutine before
			// the login flag is set.
			UserDataManager.instance.SecondsPerGame = int.Parse(aSecondsPerGame);
			UserDataManager.instance.virtualGoodWithin = int.Parse(withInUse);
			UserDataManager.instance.virtualGoodMultipleChoice = int.Parse(multipleChoiceInUse);
			UserDataManager.instance.virtualGoodFill = int.Parse(fillInUse);
			UserDataManager.instance.virtualGoodMysteryWord = int.Parse(mysteryWordInUse);
			UserDataManager.instance.virtualGoodMysteryWords = int.Parse(mysteryWordsInUse);
			UserDataManager.instance.grade = aGrade;
			UserDataManager.instance.age = aAge;
			UserDataManager.instance.session = aSession;
			UserDataManager.instance.email = aEmail;
			UserDataManager.instance.user = aUser;
			UserDataManager.instance.stars = int.Parse(aStars);
			UserDataManager.instance.userId = aUserId;
			// Only the exact string "1" counts as on.
			UserDataManager.instance.soundOn = aSountOn.Equals("1");
			UserDataManager.instance.songOn = aSongOn.Equals("1");
			UserDataManager.instance.gamesPerWeek = aGamesPerWeek;
			UserDataManager.instance.whatsNewRead = aWhatsNewRead;
			UserDataManager.instance.showWhatsNew = aShowWhatsNew;
			
			
			// Set only after every field has been parsed and stored.
			UserDataManager.instance.isPlayerLoggedIn = true;
#endif

			text = Localization.Localize("verify_message", new Dictionary<string, string>() { {"CONTENT", aUser } } );

		} else {
			text = string.Concat( "error: ", www.error );
		}

		
		Debug.Log(text);
		
		yield return StartCoroutine( waitForLevel("loginScreen") );
	}
	
	IEnumerator waitForLevel( string levelName ) {
		Application.LoadLevel( levelName );
		yield break;
	}
}
