/*
 * Drives a paged questionnaire in which each page is one domain from _config, centred in a scroll
 * view, with the current page index read back from the scroll bar. Start sorts the pages by name,
 * gives them domains and colours, restores progress from UserDataManager and starts gameRunner,
 * which activates the visible page every frame and turns Escape into back or popup dismissal.
 * Moving past either end fades the scroll view out and leads to onFinishedCalculating. That method
 * returns to the main menu, submits answers for a retake, or opens the next panel. _pageIndex,
 * _inPopUp and _saveData are shared state among these handlers.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

public class Questionnaire : MonoBehaviour {

	private QuestionnairePopup _popup;
	private QuestionnairePage _page;

	/// <summary>
	/// These settings map to pages by index after the name sort in Start.
	/// </summary>
	[Serializable]
	public class QuestionnaireConfig {
		public DomainCategory category;
		public Color backgroundColor;
		public Color infoColor;
		public string game;
	}

	private QuestionnairePage[] _pages;
	public QuestionnaireConfig[] _config;
	public UIScrollBar _scrollBar;
	public UICenterOnChild _childCenterer;
	private UIScrollView _scrollView;
	public TweenAlpha _scrollViewTween;
	public TweenAlpha _createAccountTween;
	public TweenAlpha _calculatingTween;
	public TweenRotation _calculatingDotsTween;
	public TweenAlpha _firstPanelTween;
	public string _questionnaireSubmitURL;

	/// <summary>
	/// -1 marks a finished questionnaire and is written to nextQuestionnaire when the questionnaire
	/// completes.
	/// </summary>
	private int _pageIndex = -1;
	private bool _forceCompletion;
	private bool _inPopUp;
	private bool _calculatingResults;
	private OpenScene _sceneLoader;
	private bool _saveData;

	public void OnPopupDismiss() {
		OnPageForward();
		_inPopUp = false;
	}

	public void OnPageForward() {
		AdvancePage(1);
	}

	public void OnPageBack() {
		AdvancePage(-1);
	}

	public void OnContinueButton() {
		if (_childCenterer == null) {
			_page.allowInput = false;
		}
		OnPageForward();
	}
	
	public void OnTestPopup() {
		// The default of -1 means this domain's test game has never been launched; OnGameLaunch
		// stores 1.
		int testPlayed = PlayerPrefs.GetInt("questionnaire." + _config[_pageIndex].category + ".TestPlayed", -1);
		if(testPlayed < 0 && UserDataManager.instance.useQuestionnaireGames) {
			_popup.show(_config[_pageIndex].category);
			_inPopUp = true;
		} else {
			OnPageForward();
			_inPopUp = false;
		}
	}

	private void AdvancePage(int delta) {
		if (_childCenterer != null) {
			// The page comes from the scroll position. With 5 steps and a value of 0.5, the index
			// is (int)(0.5 * 4) = 2.
			_pageIndex = (int) (_scrollBar.value * (_scrollBar.numberOfSteps - 1));

			if(_pageIndex + delta >= 0 && _pageIndex + delta < _pages.Length) {
				_childCenterer.CenterOn(_pages[_pageIndex + delta].transform);
			} else {
				// when we finish the questionnaire (for any reason)
				if(_pageIndex + delta < 0) {
					// When completion is forced, going back from the first page does nothing;
					// otherwise the questionnaire exits without saving.
					if(_forceCompletion) {
						return;
					}
					_saveData = false;
					_scrollViewTween.SetOnFinished(onFinishedCalculating);
				} else {
					Analytics.EndTimedEvent("Questionnaire " + UserDataManager.instance.accountTypeString + " Completed");
                    com.adjust.sdk.Adjust.trackEvent(AdjustEventManager.Create("Questionnaire_Complete"));
					_saveData = true;
					_scrollViewTween.SetOnFinished(onFinishedCalculating);
				}
				// With zero delay the fade-out starts at once, and its finish calls
				// onFinishedCalculating.
				_scrollViewTween.delay = 0.0f;
				_scrollViewTween.PlayReverse();
			}
		}

		if(_pageIndex > UserDataManager.instance.nextQuestionnaire) {
			PlayerPrefs.Save();
		}
	}
	
	public void onLaunchQuestionnaire(bool forceCompletion = false) {
		foreach(QuestionnairePage page in _pages) {
			if(UserDataManager.instance.retakingQuestionnaire) {
				page.onLoadAnswers();
			} else {
				page.onFreshStart();
			}
		}
		
		_scrollViewTween.onFinished.Clear();
		_calculatingTween.onFinished.Clear();
		// Playing forward and then resetting and disabling leaves the calculating tween idle at
		// its start.
		_calculatingTween.PlayForward();
		_calculatingTween.ResetToBeginning();
		_calculatingTween.enabled = false;

		_forceCompletion = forceCompletion;
		_pageIndex = 0;
		_scrollBar.value = 0;
		_scrollView.ResetPosition();
		
        com.adjust.sdk.Adjust.trackEvent(AdjustEventManager.Create("Questionnaire_Begin"));
	}

	public void OnGameLaunch() {
		_sceneLoader._levelToLoad = _config[_pageIndex].game;
		PlayerPrefs.SetInt("questionnaire." + _config[_pageIndex].category + ".TestPlayed", 1);
		UserDataManager.instance.saveQuestionnaireAnswers();
		_sceneLoader.LoadLevel();
	}

	void Start() {
		// This reuses an existing OpenScene component or adds one.
		_sceneLoader = NGUITools.AddMissingComponent<OpenScene>(gameObject);
		_popup = FindObjectOfType<QuestionnairePopup>();
		_page = FindObjectOfType<QuestionnairePage>();

		if (_childCenterer != null) {
			_pages = FindObjectsOfType<QuestionnairePage>();
			// The name sort fixes the page order regardless of lookup order. _config[i] then goes
			// to the i-th page, so there must be at least _config.Length pages.
			Array.Sort(_pages, (left, right) => left.name.CompareTo(right.name));

			for (int i = 0; i < _config.Length; i++) {
				_pages[i].domain = _config[i].category;
				_pages[i]._headingBackground.color = _config[i].backgroundColor;
			}

			// Every time centring ends, the page under the scroll position is activated.
			_childCenterer.onFinished = delegate {
				_pageIndex = (int)(_scrollBar.value * (_scrollBar.numberOfSteps - 1));
				_pages[_pageIndex].OnActivate(_pageIndex);
			};
		}
		
		_pageIndex = UserDataManager.instance.nextQuestionnaire;
		UserDataManager.instance.loadQuestionnaireAnswers();
		
		// A pending reset is applied only when starting at the first page, and the flag is then
		// consumed.
		if(_pageIndex == 0 && UserDataManager.instance.resetOnQuestionnaire) {
			ResetSaveData();
			UserDataManager.instance.resetOnQuestionnaire = false;
		}
		
		// Without a centerer there is no scroll view, and AdvancePage then only saves.
		_scrollView = _childCenterer != null ? _childCenterer.GetComponent<UIScrollView>() : null;
		_calculatingTween.ResetToBeginning();
		_calculatingResults = false;
		StartCoroutine(gameRunner());
	}

	public void ResetSaveData() {
		UserDataManager.instance.Reset();
		foreach(var config in _config) {
			PlayerPrefs.DeleteKey("questionnaire." + config.category + ".TestPlayed");
		}
		PlayerPrefs.Save();
	}

	public void onFinishedCalculating() {
		// Backing out of a retake discards the changes and goes straight to the main menu.
		if(UserDataManager.instance.retakingQuestionnaire && !_saveData) {
			_sceneLoader._levelToLoad = "mainMenu";
			_sceneLoader.LoadLevel();
			return;
		}

		_scrollViewTween.onFinished.Clear();
		// The index is kept before _pageIndex becomes -1. Index 0 means the user left from the
		// first page, which chooses the first panel below.
		int index = _pageIndex;

		_pageIndex = -1;
		UserDataManager.instance.nextQuestionnaire = _pageIndex;
		UserDataManager.instance.completedQuestionnaire = true;
		PlayerPrefs.Save();

		_calculatingResults = false;

		if(UserDataManager.instance.retakingQuestionnaire) {
			StartCoroutine(saveResultsRunner());
		} else {
			UserDataManager.instance.nextLoginScreen = 0;
			PlayerPrefs.Save();
			
			// if first question, direct to clever bird explanation
			if (index == 0) {
				_firstPanelTween.ResetToBeginning();
				_firstPanelTween.PlayForward();
				
				// otherwise, go to create account front page
			} else if(!UserDataManager.instance.needsQuestionnaire) {
				Analytics.LogEvent("UI Navigate_" + UserDataManager.instance.loginTypeString + " Create_Account_Choice");
				_createAccountTween.ResetToBeginning();
				_createAccountTween.PlayForward();
				// if this is the last domain, calculate the results; the calculating panel's intro
				// page then goes on through LoginManager.onFinishedCalculating
			} else {
				FindObjectOfType<CalculatePanel>().Play();
			}
		}
	}

	/// <summary>
	/// Posts every category's answers as array fields named from domainStringMap plus "_s2[]",
	/// together with fixed questionnaire and step fields. It then sets lastSyncTime and, for a
	/// retake, reloads the main menu.
	/// </summary>
	private IEnumerator saveResultsRunner() {
		// package all questionnaire data
		var form = UserDataManager.defaultFormData;

		var categories = UserDataManager.domainStringMap.categories;
		foreach(var category in categories) {
			foreach(var term in UserDataManager.instance.domainData[category].answers) {
				form.AddField(UserDataManager.domainStringMap[category] + "_s2[]", term);
			}
		}
		form.AddField("mc_questionnaire", "1");
		form.AddField("step", 3);
		WWW downloader = new WWW(UserDataManager.sessionURL(_questionnaireSubmitURL), form.data, UserDataManager.defaultFormHeadersWithCookies);
		yield return downloader;

		if(!string.IsNullOrEmpty(downloader.error)) {
		}
		
		UserDataManager.instance.lastSyncTime = GameData.unixEpoch;
		PlayerPrefs.Save();

		if(UserDataManager.instance.retakingQuestionnaire) {	
			// start over
			Application.LoadLevel("mainMenu");
		}
	}

	private IEnumerator gameRunner() {
		// wait a frame for all the pages to load
		yield return 0;
		while(true) {
			// While the scroll view is at all visible, the page under the scroll bar is activated
			// every frame; the page itself limits what repeats.
			if (_scrollViewTween.value > 0) {
				_pageIndex = (int)(_scrollBar.value * (_scrollBar.numberOfSteps - 1));
				_pages[_pageIndex].OnActivate(_pageIndex);
			}

			// Escape counts only once the view is fully faded in and while results are not being
			// calculated.
			if (_scrollViewTween.value == 1.0f && Input.GetKeyDown(KeyCode.Escape)) {
				if (!_calculatingResults) {
					if (!_inPopUp) {
						OnPageBack();
					} else {
						OnPopupDismiss();
					}
				}
			}
			yield return 0;
		}
	}
}
