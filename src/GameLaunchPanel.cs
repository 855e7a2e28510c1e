/**
 * Controls the Game Launch panel
 */

using UnityEngine;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// MonoBehaviour behind the pre-game panel. A preview call fills it with one game's data, buttons
/// and high scores, and Launch, ShowScience, HideScience and Dismiss then act on that game through
/// _currentGameId and the _state guards.
/// </summary>
public class GameLaunchPanel : MonoBehaviour {
	/// <summary>
	/// Training means the panel was opened from daily training and shows the training button sets
	/// and labels; Games is the plain practice path and is also the default branch in each switch
	/// on it.
	/// </summary>
	enum Mode {
		Training,
		Games
	}
	/// <summary>
	/// Launch is set at the end of ConfigurePanel and is the state that ShowScience and Dismiss
	/// require; the asset bundle coroutines only finish their work while the state is
	/// LoadingAssetBundle.
	/// </summary>
	enum State {
		Launch,
		Science,
		LoadingAssetBundle,
		Off
	}
	// Widgets
	public UIWidget			_sciencePanel;
	UIScrollView 			_scienceScrollView;
	public UILabel			_gameName;
	public UILabel			_gameDomain;
	public UILabel			_gameDescription;
	public UILabel			_scienceLabel;
	public UISprite			_gameImage;
	public UISprite			_domainBar;
	public UISprite			_brainImage;
	public UIWidget			_playButton;
	public UIWidget			_subscribeButton;
	public UILabel			_buttonLabel;
	public TweenAlpha		_lockTween;
	public UIWidget			_normalButtons;
	public UIWidget			_trainingButtons;
	public UIWidget			_trainingLockedButtons;
	public TweenAlpha		_buttonsTween;
	public TweenAlpha		_highScoresTween;
	ResultsPanelScoreLine[] _highScoreLines;
	public Color			_noScoreBannerColor;
	public TweenColor		_playButtonColorTween;
	public MenuToggleButton	_filterToggleButton;
	public MenuToggleButton	_menuToggleButton;
	GamesListFilter[]		_domainColors;
	/// <summary>
	/// Key into UserDataManager.instance.gameData, set by ConfigurePanel; every later method on
	/// this panel reads it, so it must be set before any of them run.
	/// </summary>
	string					_currentGameId;

	public UIProgressBar	_assetBundleProgressBar;
	UILabel					_assetBundleProgressLabel;

	public UILabel			_noHighScoresMessage;
	TweenAlpha				_noHighScoresTween;
	public UISprite			_dayOneStartGameSprite;
	UITexture				_dayOneStartGameTexture;
	public UILabel			_dayOneStartMessage;
	TweenAlpha				_dayOneStartTween;
	
	// Game selection screen widgets
	GamesPanel				_gamesPanel;
	Panel					_gamesPanelPanel;
	DailyTraining			_dailyTraining;
	Panel					_dailyTrainingPanel;

	// Manage which panel we go to.
	PanelManager			_panelManager;
	public MenuTitle		gameSelectionTitle;
	
	public GameObject		_gameWarning;
	UILabel					_gameWarningLabel;

	
	Mode					_mode;
	State					_state;
	
	// Use this for initialization
	void Start () {
		_domainColors = GameObject.FindObjectsOfType<GamesListFilter>();
		_mode = Mode.Games;
		_state = State.Off;
		
		// Index 0 of this array is treated as the top score row, so the child order under the high
		// score tween decides which row gets the best score.
		_highScoreLines = _highScoresTween.GetComponentsInChildren<ResultsPanelScoreLine>();
		_highScoresTween.ResetToBeginning();
		
		// Reset lock tween
		_lockTween.ResetToBeginning();
		
		// Show Play button
		_buttonsTween.ResetToBeginning();
		
		// Reset high score message
		_noHighScoresTween = _noHighScoresMessage.GetComponent<TweenAlpha>();
		_noHighScoresTween.ResetToBeginning();
		
		// Reset "Start Training Day 1 on [game]
		_dayOneStartTween = _dayOneStartMessage.GetComponent<TweenAlpha>();
		// This reads the day-one message's own TweenAlpha, so resetting or playing it leaves the
		// no-scores message alone.
		_dayOneStartTween.ResetToBeginning();
		
		// Adjust masking panel to be the right height.
		_scienceScrollView = _sciencePanel.GetComponentInChildren<UIScrollView>();
		UIPanel scienceScrollPanel = _scienceScrollView.panel;
		Vector4 scienceScrollRegion = scienceScrollPanel.baseClipRegion;
		// The clip region's z is its width, so the scroll mask is 40 units narrower than the
		// science panel and the label below is 20 narrower again; for a 400-wide panel that is a
		// 360 clip and a 340 label.
		scienceScrollRegion.z = _sciencePanel.width - 40;
		scienceScrollPanel.baseClipRegion = scienceScrollRegion;
		
		// Resize science label and scroll area
		_scienceLabel.width = _sciencePanel.width - 60;
		
		// Disable "Whats the Science Panel"
		_sciencePanel.GetComponent<TweenPosition>().ResetToBeginning();
		_sciencePanel.gameObject.SetActive(false);
		
		// Deal with game selection screen widgets.
		_gamesPanel = GameObject.FindObjectOfType<GamesPanel>();
		// get handle to dailyTraining's panel for cursory analytics.
		_dailyTraining = GameObject.FindObjectOfType<DailyTraining>();
		// Kept so that Launch can move back to the daily training panel when a training game is
		// locked.
		_dailyTrainingPanel = _dailyTraining.GetComponent<Panel>();
		// And panel manager.
		_panelManager = GameObject.FindObjectOfType<PanelManager>();
		
		_gamesPanelPanel = _gamesPanel.GetComponent<Panel>();
		// Disable the title button on gamesPanel's title.
		gameSelectionTitle.buttons[0].SetActive(false);
		gameSelectionTitle.gameObject.SetActive(false);
		
		
		// Deal with asset bundle loading.
		_assetBundleProgressLabel = _assetBundleProgressBar.GetComponentInChildren<UILabel>();
		// AddMissingComponent reuses an existing trigger, so the click handler is added to one
		// trigger only; clicks start the download coroutine, and the coroutines turn the bar's
		// collider on or off to allow or block those clicks.
		var uiEventTrigger = _assetBundleProgressBar.gameObject.AddMissingComponent<UIEventTrigger>();
		uiEventTrigger.onClick.Add(new EventDelegate(() =>
        {
            StartCoroutine(assetBundleLoader());
        }));
        _assetBundleProgressBar.gameObject.SetActive(false);
		
		
		// Deal with the launch picture.
        _dayOneStartGameTexture = _dayOneStartGameSprite.gameObject.AddMissingComponent<UITexture>();
        _dayOneStartGameTexture.width = _dayOneStartGameSprite.width;
        _dayOneStartGameTexture.height = _dayOneStartGameSprite.height;
        Destroy(_dayOneStartGameSprite);
        _dayOneStartGameSprite = null;


		_gameWarningLabel = _gameWarning.GetComponentInChildren<UILabel>();
		_gameWarning.SetActive(false);
	}
	

	
	public void ToggleWarning(bool on) {
		_gameWarning.SetActive(on);
	}

	public void TrainingPreview(string gameId)
	{
		// The mode must be set before ConfigurePanel, which reads it, and the log runs after it so
		// that _currentGameId already holds gameId, e.g. "Game Training_<account type> Intro_Enter
		// <gameId>".
		_mode = Mode.Training;
		ConfigurePanel(gameId);
		Analytics.LogEvent(
			"Game " +
			"Training" +
			"_" +
			UserDataManager.instance.accountTypeString +
			" Intro_Enter " +
			_currentGameId);
	}
	
	public void FriendPreview(GameObject source)
	{
		_mode = Mode.Games;
		// The game id comes from the OpenScene component on the clicked object, so that object
		// must carry one.
		ConfigurePanel(source.GetComponent<OpenScene>()._levelToLoad);
		Analytics.LogEvent(
			"Game " +
			"Practice" +
			"_" +
			UserDataManager.instance.accountTypeString +
			" Intro_Enter " +
			_currentGameId);
	}

	public void Preview(GameObject source)
	{
		_mode = Mode.Games;
		ConfigurePanel(source.GetComponent<OpenScene>()._levelToLoad);
		Analytics.LogEvent(
			"Game " +
			"Practice" +
			"_" +
			UserDataManager.instance.accountTypeString +
			" Intro_Enter " +
			_currentGameId);
	}
	
	public void KeepPreviousScores()
	{
		List<GameData.User.Score> highScores = UserDataManager.instance.gameData[_currentGameId].user.highScores(3);
		// With no stored scores the loop does not run; with at least one, every line is shown in
		// place, including the dashed placeholder lines.
		for (int i=0; i < _highScoreLines.Length && highScores.Count != 0; i++) {
			_highScoreLines[i].ShowInPlace();
		}
	}
	
	
	void ConfigurePanel(string gameId) {
		// Reset
		_highScoresTween.ResetToBeginning();
		_noHighScoresTween.ResetToBeginning();
		
		_currentGameId = gameId;
		// All score lines are reset before refilling, so rows from the previously previewed game
		// do not remain.
		foreach (ResultsPanelScoreLine highScoreLine in _highScoreLines) {
			highScoreLine.reset();
		}
		
		// Show the game launch panel.
		if(!gameObject.activeSelf) gameObject.SetActive(true);
		
		// Populate the game information.
		DomainCategory domainCategory = UserDataManager.instance.gameData[_currentGameId].primaryDomain;
		List<GameData.User.Score> highScores = UserDataManager.instance.gameData[_currentGameId].user.highScores(3);
		// The loop runs only when there is at least one score. Banners shade from dark to light:
		// with three lines, index 0 is dark, 1 normal and 2 light; with a single line, index 0
		// takes the dark branch.
		for (int i=0; i < _highScoreLines.Length && highScores.Count != 0; i++) {
			//--------- Set high score values. -----------
			if (i == 0) {
				_highScoreLines[i].bannerColor = DomainColorizer.domainColorsDark[domainCategory];
			} else if (i == _highScoreLines.Length - 1) {
				_highScoreLines[i].bannerColor = DomainColorizer.domainColorsLight[domainCategory];
			} else {
				_highScoreLines[i].bannerColor = DomainColorizer.domainColors[domainCategory];
			}
			
			// Do we have this high score?
			if (highScores.Count > i) {
				// "N0" adds group separators and drops decimals, so 12345 shows as "12,345" under
				// a culture that groups with commas.
				_highScoreLines[i]._text.text = highScores[i].score.ToString("N0");
			} else {
				_highScoreLines[i]._text.text = "------";
			}
			
			_highScoreLines[i].show(false);
		}
		
		bool isLocked = !UserDataManager.instance.GameIsUnlocked(_currentGameId);
		
		// Show the right launch buttons
		// If it's day 1 of training, don't show "Skip Game" button
		switch(_mode) {
			case Mode.Training: {
				// In training, the normal buttons show on the first training day or when the user
				// lacks isUnlocked but this game is open; the training buttons need an open game,
				// isUnlocked and not the first day; the locked set follows the game lock alone.
				_normalButtons.gameObject.SetActive(UserDataManager.instance.firstTrainingDay || (!UserDataManager.instance.isUnlocked && !isLocked));

				_trainingButtons.gameObject.SetActive(!isLocked && UserDataManager.instance.isUnlocked && !UserDataManager.instance.firstTrainingDay);
				_trainingLockedButtons.gameObject.SetActive(isLocked);

				break;
			}
			case Mode.Games:
			default: {
				_normalButtons.gameObject.SetActive(true);

				_trainingButtons.gameObject.SetActive(false);
				_trainingLockedButtons.gameObject.SetActive(false);
				
				break;
			}
		}
		// And animate them all
		_buttonsTween.gameObject.SetActive(true);
		// Resetting before PlayForward makes the button fade run again on each preview, even if
		// the tween had already finished.
		_buttonsTween.ResetToBeginning();
		_buttonsTween.PlayForward();
		
		// Should a warning be showing?
		if(!isLocked) {
			GameData gameData = UserDataManager.instance.gameData[gameId];
			bool colorBlind = UserDataManager.instance.isColorBlind && gameData.isColorBlind;
			bool fluency = !UserDataManager.instance.isFluentInEnglish && gameData.primaryDomain == DomainCategory.Language;
			bool showWarning = (colorBlind || fluency) && !UserDataManager.instance.firstTrainingDay;
			if(showWarning) {
				_gameWarningLabel.text = Localization.Get(colorBlind ? "MainMenu_GameLaunch_Warning_Color_Blind" : "MainMenu_GameLaunch_Warning_Language");
			}
			ToggleWarning(showWarning);
		}
		

		
		// Set the color on the play button.
		if (UserDataManager.instance.isUnlocked || !isLocked) {
			// The play button colour tween is played in reverse when either the user's isUnlocked
			// flag is set or this game is unlocked, and forward only when both are false.
			_playButtonColorTween.PlayReverse();
		}
		else _playButtonColorTween.PlayForward();
		
		// Deal with the science image and domain color.
		_scienceScrollView.ResetPosition();
		// Align science sprite
		string spriteName = domainCategory.ToString().Replace(" ","").Replace("-","");
		if (_brainImage.atlas.GetListOfSprites().Contains(_currentGameId)) {
			spriteName = _currentGameId;
		}
		_brainImage.spriteName = spriteName;
		_scienceLabel.text = Localization.Get("WhatsTheScience_" + _currentGameId);
		// The second reset follows the text change, so the scroll view is positioned against the
		// new science text rather than the previous game's.
		_scienceScrollView.ResetPosition();
		
		_domainBar.color = DomainColorizer.domainColors[domainCategory];
		
		
//------------------ show special warning for training day 1. --------------------------------
		float dailyBrainScore = UserDataManager.instance.calculateDailyBrainFactor(_currentGameId);
		_noHighScoresTween.ResetToBeginning();
		_dayOneStartTween.ResetToBeginning();
		
		// The day-one picture and message replace the normal view only in training, with no stored
		// scores, on the first training day; otherwise an empty score list plays the no-scores
		// message instead.
		if (_mode == Mode.Training && highScores.Count == 0 && UserDataManager.instance.firstTrainingDay) {
			// Show game launch pic, show "Start Training Day 1 on [game]
			_noHighScoresMessage.gameObject.SetActive(false);
			_dayOneStartGameTexture.gameObject.SetActive(true);
			_dayOneStartGameTexture.mainTexture = Resources.Load<Texture2D>("mainMenu/GameLaunch/" + _currentGameId);
			_dayOneStartMessage.gameObject.SetActive(true);
			_dayOneStartMessage.text = Localization.Get("DailyTraining_Intro_DayOne_"+_currentGameId);
			_dayOneStartTween.PlayForward();
		}
		else {
			// Show regular stuff
			_noHighScoresMessage.gameObject.SetActive(true);
			_dayOneStartGameTexture.gameObject.SetActive(false);
			_dayOneStartMessage.gameObject.SetActive(false);
		
			if(highScores.Count == 0) {
				// No high scores, so first day
				_noHighScoresTween.PlayForward();
			}
		}
//------------------ end special case for training day 1. --------------------------------
		
		_highScoresTween.Play(UserDataManager.instance.GameIsUnlocked(_currentGameId));
		
		
		// make gameName (translateable?)
		string name = _currentGameId;
		string translationTest = string.Format("{0}", name);
		// Tries the raw id as a localization key first, then with its first letter upper-cased,
		// e.g. "memory" to "Memory"; Get is called on the second key whether or not it exists.
		if (Localization.Exists (translationTest) == false) {
			name = char.ToUpper(name[0]) + name.Substring(1); // fix lowercased name to capitalized
			translationTest = string.Format("{0}", name);
		}
		
		// show gameName (translateable)
		_gameName.text = Localization.Get (translationTest);
		
		// make gameDomain (translateable)
		_gameDomain.text = Localization.Get (domainCategory.ToString());
		
		// Configure game description.
		// Take into account devlang support. Prepend 'Blurb_' to device language code gameName for description container
		_gameImage.spriteName = _currentGameId;
		
		
		// make gameName (translateable?)
		name = _currentGameId;
		translationTest = string.Format("{0}", "Blurb_" + name);
		if (Localization.Exists (translationTest) == false) {
			name = char.ToUpper(name[0]) + name.Substring(1); // fix lowercased name to capitalized
			translationTest = string.Format("{0}", "Blurb_" + name);
		}
		
		// Lone-word check: the text is wrapped at 349, and if the last line is more than 7 visible
		// characters shorter than the one before, 280 is tried. With a previous line of 30 and a
		// last line of 5, 5 + 7 = 12 < 30 so it narrows; with a last line of 25, 32 is not below
		// 30 so it stays.
		int defaultAreaWidth = 349;
		int reducedAreaWidth = 280;
		int moreThanXLettersWarning = 7;
		_gameDescription.width = defaultAreaWidth;
		// show description (translateable)
		_gameDescription.text = Localization.Get (translationTest);
		// Wrap game description
		string wrappedDescription;
		_gameDescription.Wrap(_gameDescription.text, out wrappedDescription);
		string[] wrappedDescriptionLines = wrappedDescription.Split('\n');
		
		int loneWordLines = wrappedDescriptionLines.Length;
		if (loneWordLines > 1) {
			// StripSymbols removes NGUI markup so only visible characters are compared.
			int lastLineLength = NGUIText.StripSymbols(wrappedDescriptionLines[loneWordLines - 1]).Length;
			int prevLineLength = NGUIText.StripSymbols(wrappedDescriptionLines[loneWordLines - 2]).Length;
			// Check for loneword wraps
			if (lastLineLength + moreThanXLettersWarning < prevLineLength) {
				// if loneword wrap, test by making background box width smaller
				_gameDescription.width = reducedAreaWidth;
				// ProcessText refreshes the label for the new width before it is wrapped again.
				_gameDescription.ProcessText();
				// Wrap game description
				string wrappedDescription2;
				_gameDescription.Wrap(_gameDescription.text, out wrappedDescription2);
				string[] wrappedDescriptionLines2 = wrappedDescription2.Split('\n');
				// Check for extra line warps
				if (wrappedDescriptionLines2.Length > wrappedDescriptionLines.Length) {
					_gameDescription.width = defaultAreaWidth;
					_gameDescription.ProcessText();
				}
			}
		}
		
		// Hide asset bundle progress bar.
		_assetBundleProgressBar.gameObject.SetActive(false);
		
		// Configure the launch button.
		ConfigureLaunchButton();
		
		// Set last so that ShowScience and Dismiss only respond once the panel is fully filled in.
		_state = State.Launch;
	}

	/// <summary>
	/// The game id is copied so the cached branch only completes if the same game is still shown
	/// and the state is LoadingAssetBundle; otherwise the bar becomes clickable to start a
	/// download.
	/// </summary>
	IEnumerator assetBundleChecker() {
		// Save the current game id.
		string gameId = _currentGameId;
		
		// Show the asset bundle progress bar.
		_assetBundleProgressBar.value = 0.0f;
		_assetBundleProgressBar.collider.enabled = false;
		_assetBundleProgressBar.gameObject.SetActive(true);
		_assetBundleProgressBar.backgroundWidget.gameObject.SetActive(false);
		_assetBundleProgressLabel.text = string.Format(Localization.Get("MainMenu_GameAssetBundle_Checking"), Localization.Get(UserDataManager.instance.gameData[_currentGameId].name));
		
		// Wait until the cache is ready.
		while(!Caching.ready) {
			// Yields one frame at a time until Unity's cache is ready, since IsVersionCached is
			// only queried after that.
			yield return 0;
		}
		
		string url = UserDataManager.instance.serverURL + UserDataManager.instance.gameData[gameId].assetBundle;
		int version = UserDataManager.instance.gameData[gameId].assetBundleVersion;
		if(Caching.IsVersionCached(url, version) &&
			_state==State.LoadingAssetBundle &&
			gameId==_currentGameId) {
			
			_assetBundleProgressBar.gameObject.SetActive(false);
			ConfigureLaunchButton();
			_state = State.Launch;
		}
		else {
			// Make the view ready for the player to download it.
			_assetBundleProgressBar.collider.enabled = true;
			_assetBundleProgressLabel.transform.localPosition = Vector3.zero;
			_assetBundleProgressLabel.text = string.Format(Localization.Get("MainMenu_GameAssetBundle_Start"), Localization.Get(UserDataManager.instance.gameData[_currentGameId].name));
		}
	}
	
	/// <summary>
	/// The bar's collider is turned off while downloading so clicks cannot start a second load, and
	/// it is turned back on after a failure so the user can retry.
	/// </summary>
	IEnumerator assetBundleLoader() {
		// Show the progress bar.
		_assetBundleProgressBar.backgroundWidget.gameObject.SetActive(true);
		_assetBundleProgressBar.gameObject.SetActive(true);
		_assetBundleProgressBar.collider.enabled = false;
		_assetBundleProgressBar.value = 0.0f;
		string gameId = _currentGameId;
		string url = UserDataManager.instance.serverURL + UserDataManager.instance.gameData[gameId].assetBundle;
		int version = UserDataManager.instance.gameData[gameId].assetBundleVersion;
		uint crc = UserDataManager.instance.gameData[gameId].assetBundleCRC;
		
		// Update the progress bar and download bundle.
		_assetBundleProgressLabel.text = string.Format(Localization.Get("MainMenu_GameAssetBundle_Downloading"), Localization.Get(UserDataManager.instance.gameData[_currentGameId].name));
		// The label sits 6 units higher only during the download; each exit path puts it back at
		// zero.
		_assetBundleProgressLabel.transform.localPosition = new Vector3(0.0f, 6.0f, 0.0f);
        WWW bundle = WWW.LoadFromCacheOrDownload(url, version, crc);
		// The progress value is copied after each yielded frame until the request is done or
		// reports an error.
		while(!bundle.isDone && bundle.error==null) {
			yield return 0;
			_assetBundleProgressBar.value = bundle.progress;
		}
		
		// Check for error.
		if(!string.IsNullOrEmpty(bundle.error) || bundle.assetBundle==null) {
			_assetBundleProgressLabel.text = string.Format(Localization.Get("MainMenu_GameAssetBundle_Failed"), Localization.Get(UserDataManager.instance.gameData[_currentGameId].name));
			_assetBundleProgressLabel.transform.localPosition = Vector3.zero;
			_assetBundleProgressBar.backgroundWidget.gameObject.SetActive(false);
			_assetBundleProgressBar.collider.enabled = true;
			_assetBundleProgressBar.value = 0.0f;
			yield break;
		}
		
		// Unload the bundle.
		if(bundle.assetBundle!=null)
			bundle.assetBundle.Unload(true);
		
		// Delay a tad.
		yield return 0;
		
		// Configure the launch button.
		if(_state==State.LoadingAssetBundle && gameId==_currentGameId) {
			_assetBundleProgressLabel.transform.localPosition = Vector3.zero;
			_assetBundleProgressBar.gameObject.SetActive(false);
			ConfigureLaunchButton();
			_state = State.Launch;
		}
	}
	
	public void ShowScience() {
		// The science view can only be entered from Launch, and HideScience only leaves it from
		// Science, so repeated calls do nothing.
		if (_state != State.Launch) return;
		string groupName = UserDataManager.instance.gameTypeString;
		Analytics.LogEvent("Game " + groupName + " Intro_Science_Enter " + _currentGameId);
		
		_state = State.Science;
	}
	
	public void HideScience() {
		if(_state != State.Science) return;
		
		Analytics.LogEvent(
			"Game " +
			UserDataManager.instance.gameTypeString +
			" Intro_Science_Exit " +
			_currentGameId);
		// Replays the button fade when the launch view returns.
		_buttonsTween.PlayForward();
		
		_state = State.Launch;
	}
	
	public void Launch() {
		// In Games mode a locked game does nothing here; an unlocked one loads its scene and calls
		// Transition with null.
		if(_mode==Mode.Games) {
			bool isLocked = !UserDataManager.instance.GameIsUnlocked(_currentGameId);
			if(isLocked) {
			}
			else {
				// Load the level.
				OpenScene.LoadLevel(_currentGameId);
				_panelManager.Transition(null);
			}
		}
		else if(_mode==Mode.Training) {
			bool isLocked = !UserDataManager.instance.GameIsUnlocked(_currentGameId);
			// A locked training game is skipped: the panel returns to daily training, which is
			// told to skip, and Dismiss logs and turns the panel off if it was in Launch.
			if(isLocked) {
				_panelManager.TransitionToPanel(_dailyTrainingPanel);
				_dailyTraining.onSkipGame();
				Dismiss();
			}
			else {
				// Start the game
				UserDataManager.instance.inTraining = true;
				OpenScene.LoadLevel(_currentGameId);
			}
		}
	}
	
	public void SelectNewGame() {
		// Open game select screen
		_gamesPanel.gameObject.SetActive(true);
		_gamesPanel.DisplayAvailableTrainingGames();
		_gamesPanelPanel.ChangeTitle(gameSelectionTitle);
	}
	

	// Called by Fading panel.
	public void onFadeFinished() {
		// Once Dismiss has set Off, a finished fade does not bring the buttons back.
		if(_state == State.Off) return;
		_buttonsTween.gameObject.SetActive(true);
	}
	
	public void Dismiss() {
		if (_state != State.Launch) return;
		
		Analytics.LogEvent(
			"Game " +
			UserDataManager.instance.gameTypeString +
			" Intro_Back " +
			_currentGameId);
		_state = State.Off;
	}
	
	public void OnUnlocked() {
		// Training mode ignores unlock events and keeps its training buttons.
		if(_mode==Mode.Training)
			return;
		
		// Configure launch button.
		ConfigureLaunchButton();
	}
	
	public void ConfigureLaunchButton() {
		bool isLocked = !UserDataManager.instance.GameIsUnlocked(_currentGameId);
		
		// Show posible lock cover
		_lockTween.gameObject.SetActive(isLocked);
		if(isLocked) {
			_lockTween.ResetToBeginning();
			_lockTween.PlayForward();
		}

		// Both colliders are re-enabled each time, whichever button ends up shown.
		_playButton.collider.enabled = true;
		_subscribeButton.collider.enabled = true;
		
		switch(_mode) {
			case Mode.Training: {
				// The label key is built from parts, e.g. locked with completed games on the first
				// day gives "MainMenu_PlayTrainingLocked_DayOne", and unlocked with completed
				// games gives "MainMenu_ContinueTraining".
				if (UserDataManager.instance.todaysCompletedGames.Count > 0) {
					_buttonLabel.text = Localization.Get((isLocked ? "MainMenu_PlayTrainingLocked" : "MainMenu_ContinueTraining") + (UserDataManager.instance.firstTrainingDay ? "_DayOne" : string.Empty));
				} else {
					_buttonLabel.text = Localization.Get((isLocked ? "MainMenu_PlayTrainingLocked" : "MainMenu_PlayTraining") + (UserDataManager.instance.firstTrainingDay ? "_DayOne" : string.Empty));
				}

				_playButton.gameObject.SetActive(true);
				_subscribeButton.gameObject.SetActive(false);
				break;
			}
			case Mode.Games:
			default: {
				// Outside training, a locked game shows the subscribe button in place of play.
				_playButton.gameObject.SetActive(!isLocked);
				_subscribeButton.gameObject.SetActive(isLocked);
				
				_buttonLabel.text = Localization.Get("MainMenu_PlayButton");
				break;
			}
		}
	}
}
