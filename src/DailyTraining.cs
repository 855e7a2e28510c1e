using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using com.adjust.sdk;
using UnityEngine;
using UnityEngine.UI;

public class DailyTraining : MonoBehaviour
{
  public TweenAlpha     _progressFader;
  public TweenAlpha     _previewStartFader;
  public UILabel        _previewStartLabel;
  public TweenAlpha     _previewEndFader;
  public UILabel        _previewEndLabel;
  public TweenAlpha     _previewNagFader;
  public UILabel        _previewNagLabel;
  private DailyTrainingStar  _trainingStar                  = null;
  
  public DailyTrainingStar DailyTrainingStar
  {
    get
    {
      return _trainingStar;
    }
  }
  
  private int           _maxDailyGames                      = 0;

  public RectTransform[] _dayOneInactiveMenuButtons;
  public float           _dayOneBrainFactorDelay;
  public AudioClip       _dayOneBrainFactorClip;

  public MenuToggleButton  _menuToggleButton;
  public CalendarToggleButton   _calendarToggleButton;

  public GameLaunchPanel        _gameLaunchPanel;

  public Button _gamesButton;
  public Button _performanceButton;
  
  private bool          _seenUpsell                         = false;
  public  GameObject    _spinner;
  
  private bool          _fadedIn                            = false;
  private bool          _populatedGames                     = false;
  private bool          _dayOneUpsellShown                  = false;
  
  public TweenAlpha     _calculatingButtonsTween;
  public TweenRotation  _calculatingDotsTween;
  public TweenAlpha     _calculatingTween;
  
  public List<string> PersonalizedGames
  {
    get
    {
      return generateGameSequence();
    }
  }
  
  static System.Random _rng = new System.Random ();

  Dictionary<string, float> _relativeWeightIndex;
  float                     _relativeWeightIndexTotal;
  float                     _relativeWeightIndexBest;
  Dictionary<string, float> _gamePercentileRankings;
  Dictionary<DomainCategory, float> _domainPercentileRankings;
  Dictionary<DomainCategory, float> _otherRecommendedDomains;
  Dictionary<DomainCategory, float> _domainExposure;
  Dictionary<string, float> _recentlyPlayedWeights;
  Dictionary<string, float> _gameProbability;
  
  private void Start()
  {
    _gamesLaunchPanel = _gameLaunchPanel.GetComponent<Panel>();

    _panelManager = FindObjectOfType<PanelManager>();
    _popupDialog = FindObjectOfType<PopupDialog>();

    _buttons = new List<PanelButton>();

    var goCalendar = Resources.Load<GameObject>("mainMenu/dailyTraining/calendar");
    _trainingCalendar = NGUITools.AddChild(_progressFader.gameObject, goCalendar.gameObject).GetComponent<DailyTrainingCalendar>();
    _trainingCalendar.GetComponent<UIPanel>().leftAnchor.Set(transform, 0, 0);
    _trainingCalendar.GetComponent<UIPanel>().rightAnchor.Set(transform, 0, 0);
    _trainingCalendar.transform.localPosition = goCalendar.transform.localPosition;
    _trainingCalendar.name = "daily training calendar";

    _calendarToggleButton.calendar = _trainingCalendar;

    UserDataManager.instance.inTraining = false;

    _dayOneUpsellShown = UserDataManager.instance.upsellDismissedBefore && UserDataManager.instance.firstTrainingDay;

    var tracker = FindObjectOfType<MenuUserDataTracker>();
    tracker.onWelcomeDataReceievedEarlyUpdate += PopulateTodaysGames;
    tracker.onWelcomeDataReceievedLateUpdate += () =>
    {
      if (UserDataManager.instance.showLockedUpsell)
      {
        return;
      }

      ShowProgress();
    };

    _progressFader.ResetToBeginning();

    _spinner.gameObject.SetActive(true);

    var localize = _spinner.GetComponentInChildren<UILocalize>();

    int numberOfCompletedOrGeneratedTrainingGames = UserDataManager.instance.todaysCompletedGames.Count + UserDataManager.instance.todaysGames.Count;

    _trainingPanel = GetComponent<Panel>();

    FindObjectOfType<MenuUserDataTracker>().onWelcomeDataReceieved += () =>
    {
      UserDataManager.instance.viewingResults = false;

      if (UserDataManager.instance.firstTrainingDay)
      {
        if (UserDataManager.instance.todaysGames.Count == 0 && !UserDataManager.instance.upsellDismissedBefore)
          _menuToggleButton.NoDisplay = true;

        if (!UserDataManager.instance.upsellDismissedBefore && !UserDataManager.instance.calendarAnimationCompletedToday)
          _calendarToggleButton.NoDisplay = true;
      }

      if (!UserDataManager.instance.firstTrainingDay)
        UserDataManager.instance.upsellDismissedBefore = true;

      if (_panelManager.CurrentPanel == _trainingPanel)
      {
        _trainingCalendar.UpdateCalendar();

        if (UserDataManager.instance.todaysGames.Count == 0 && !UserDataManager.instance.calendarAnimationCompletedToday)
        {
          CompletionSequence();
        }
      }

      _trainingPanel.onDisplayed += () =>
      {
        _trainingCalendar.UpdateCalendar();
        if (UserDataManager.instance.todaysGames.Count == 0 && !UserDataManager.instance.calendarAnimationCompletedToday)
        {
          CompletionSequence();
        }
      };
    };

    _scheduler = FindObjectOfType<NotificationScheduler>();
  }

  private void CompletionSequence()
  {
    _menuToggleButton.NoDisplay = true;
    _calendarToggleButton.NoDisplay = true;


    _trainingCalendar.CompletedDayAnimation();
    
    _panelManager.CurrentPanel.DisableInput();

    _trainingCalendar.onAnimationCompelte += () =>
    {
      _panelManager.CurrentPanel.EnableInput();

      UserDataManager.instance.calendarAnimationCompletedToday = true;

      _trainingStatus.onShowPerformanceClicked();

      var results = FindObjectOfType<DailyTrainingResultsContents>();

      if (results == null)
      {

        foreach (var button in _buttons)
        {
          button.gameObject.SetActive(true);
          var tween = button.GetComponent<TweenAlpha>();
          if (!tween)
            tween = button.gameObject.AddComponent<TweenAlpha>();

          tween.from = 0;
          tween.to = 1;
          tween.duration = 0.5f;

          var final = new EventDelegate(() => { button.GetComponent<BoxCollider>().enabled = true; });

          final.oneShot = true;

          tween.AddOnFinished(final);
          tween.PlayForward();

        }

        if (!UserDataManager.instance.firstTrainingDay || UserDataManager.instance.upsellDismissedBefore)
        {
          _menuToggleButton.NoDisplay = false;
          _menuToggleButton.Display(0);
        }
        
        _calendarToggleButton.NoDisplay = false;
        _calendarToggleButton.Display(0);

      }
      else
      {
        results.onDailyTrainingResultsComplete += () =>
        {
          if (!UserDataManager.instance.rateAppDialogShown) {
            TimeSpan diff = GameData.midnight - UserDataManager.instance.memberSince;
            if (diff.TotalDays > 2) {
              UserDataManager.instance.rateAppDialogShown = true;
              PlayerPrefs.Save();
              _popupDialog.showDialog(
                Localization.Get("MainMenu_RateAppDialog_Heading"),
                Localization.Get("MainMenu_RateAppDialog_Message"),
                Localization.Get("MainMenu_RateAppDialog_Yes"),
                Localization.Get("MainMenu_RateAppDialog_No"),
                null,
                () => {
                  if (UserDataManager.isAmazonBuild) {
                    Application.OpenURL(Localization.Get("MainMenu_RateAppDialog_Amazon"));
                  } else {
                    Application.OpenURL(Localization.Get("MainMenu_RateAppDialog_GooglePlay"));
                  }
                },
                () => { return; },
                null
              );
            }
          }

          _panelManager.CurrentPanel.EnableInput();

          foreach (var button in _buttons)
          {
            if (button == null)
              continue;

            button.gameObject.SetActive(true);
            var tween = button.GetComponent<TweenAlpha>();
            if (!tween)
              tween = button.gameObject.AddComponent<TweenAlpha>();

            tween.from = 0;
            tween.to = 1;
            tween.duration = 0.5f;

            var final = new EventDelegate(() => { button.GetComponent<BoxCollider>().enabled = true; });

            final.oneShot = true;

            tween.AddOnFinished(final);
            tween.PlayForward();

          }

          if (!UserDataManager.instance.firstTrainingDay || UserDataManager.instance.upsellDismissedBefore)
          {
            _menuToggleButton.NoDisplay = false;
            _menuToggleButton.Display(0);
          }
          _calendarToggleButton.NoDisplay = false;
          _calendarToggleButton.Display(0);

          results.GetComponent<BoxCollider>().enabled = true;
        };
      }
    };
  }

  private void skipCurrentGame()
  {
    var backupPool = new List<string>();

    foreach (var gameId in UserDataManager.instance.gameData.Keys)
    {
      if (UserDataManager.instance.todaysGames.Contains(gameId) || UserDataManager.instance.todaysCompletedGames.Contains(gameId))
        continue;

      backupPool.Add(gameId);
    }

    shuffle(backupPool);

    var todaysGameList = new List<string>();
    todaysGameList.AddRange(UserDataManager.instance.todaysGames);
    todaysGameList.AddRange(UserDataManager.instance.todaysCompletedGames);
    todaysGameList.AddRange(UserDataManager.instance.todaysSkippedGames);
    var gameToSkipCategory = DomainCategory.None;

    if (backupPool.Count > todaysGameList.Count)
    {
      for (var i = 0; i < backupPool.Count; i++)
      {
        if (todaysGameList.Contains(backupPool[i]))
        {
          backupPool.RemoveAt(i);
          i--;
        }
      }

      gameToSkipCategory = UserDataManager.instance.gameData[UserDataManager.instance.todaysGames[0]].primaryDomain;
    }
    else
    {
      UserDataManager.instance.todaysSkippedGames.Clear();
    }

    var replacementGame = string.Empty;
    foreach (var gameId in backupPool)
    {
      if (UserDataManager.instance.gameData[gameId].primaryDomain == gameToSkipCategory)
      {
        replacementGame = gameId;
        break;
      }
    }

    if (UserDataManager.instance.isSignedIn)
      StartCoroutine(skipGameRunner(UserDataManager.instance.todaysGames[0]));

    if (replacementGame == string.Empty)
    {
      replacementGame = backupPool[UnityEngine.Random.Range(0, backupPool.Count)];
    }

    UserDataManager.instance.todaysSkippedGames.Add(UserDataManager.instance.todaysGames[0]);
    UserDataManager.instance.todaysGames[0] = replacementGame;

    UserDataManager.instance.saveOfflineData();
  }
  
  private IEnumerator skipGameRunner(string gameId)
  {
    var formData = UserDataManager.defaultFormData;
    formData.AddField("title_internal", gameId);

    var skipRequest = new WWW(UserDataManager.instance.serverURL + "userdata-post.php?jsonp=skip", formData.data, UserDataManager.defaultFormHeadersWithCookies);

    yield return skipRequest;

    if (!string.IsNullOrEmpty(skipRequest.error))
    {
    }
    else if (!string.IsNullOrEmpty(skipRequest.text))
    {
      var stats = SimpleJSON.JSON.Parse(skipRequest.text);
      if (stats != null && gameId == stats["title_internal"])
      {
        UserDataManager.instance.gameData[gameId].user.trainingGamesBack = stats["T_g"].AsInt;
        UserDataManager.instance.gameData[gameId].user.skipCount = stats["skip_count"].AsInt;
        UserDataManager.instance.gameData[gameId].user.consecutiveSkips = stats["consecutive_skips"].AsInt;
        UserDataManager.instance.gameData[gameId].user.playCount = stats["play_count"].AsInt;

        UserDataManager.instance.saveGameData(gameId);
      }
    }
  }

  private void GenerateTodaysGames()
  {
    _scheduler.cancelNotifications();

    if (UserDataManager.instance.todaysGames.Count != 0)
    {
    }

    UserDataManager.instance.todaysCompletedGames.Clear();
    UserDataManager.instance.todaysSkippedGames.Clear();
    UserDataManager.instance.todaysFreeGames.Clear();
    UserDataManager.instance.todaysGames.Clear();

    if (!UserDataManager.instance.isUnlocked && UserDataManager.instance.tomorrowsGames.Count > 0)
      UserDataManager.instance.todaysGames.AddRange(UserDataManager.instance.tomorrowsGames);
    else
      UserDataManager.instance.todaysGames.AddRange(generateGameSequence());

    UserDataManager.instance.tomorrowsGames.Clear();
    
    if (!UserDataManager.instance.isUnlocked)
    {
      UserDataManager.instance.todaysFreeGames.Clear();
      UserDataManager.instance.todaysFreeGames.AddRange(UserDataManager.instance.todaysGames);

      var lockedGames = new List<string>();

      foreach (var gameId in UserDataManager.instance.gameData.Keys)
      {
        if (UserDataManager.instance.gameData[gameId].user.locked && !UserDataManager.instance.todaysGames.Contains(gameId))
          lockedGames.Add(gameId);
      }

      if (lockedGames.Count == 0)
      {
        return;
      }

      shuffle(lockedGames);
      if (lockedGames.Count > 3)
        lockedGames.RemoveRange(3, lockedGames.Count - 3);
      UserDataManager.instance.FillInFreeTrainingDay(lockedGames);
    }

    UserDataManager.instance.saveOfflineData();
  }

  private List<string> generateGameSequence()
  {
    var domains = new List<DomainCategory>();
    var games = new List<string>();

    foreach (var gameId in UserDataManager.instance.gameData.Keys)
    {

      DomainCategory currCategory = UserDataManager.instance.gameData[gameId].primaryDomain;
      if (!domains.Contains(currCategory) && currCategory != 0)
      {
        domains.Add(currCategory);
      }

      
      if (UserDataManager.instance.isColorBlind && UserDataManager.instance.gameData[gameId].isColorBlind) //if user is colorblind, no color game on the list
        continue;

      if (!UserDataManager.instance.isFluentInEnglish && UserDataManager.instance.gameData[gameId].primaryDomain == DomainCategory.Language)
        continue;

      if ((UserDataManager.instance.firstTrainingDay || !UserDataManager.instance.isUnlocked) && UserDataManager.instance.gameData[gameId].trainingPriority < 1)
        continue;

      if (UserDataManager.instance.firstTrainingDay && UserDataManager.instance.gameData[gameId].trainingPriority > 6 && !UserDataManager.instance.isColorBlind)
        continue;

      if (UserDataManager.instance.gameData[gameId].isTrainingGame)
        games.Add(gameId);
    }

    domains.Sort((left, right) =>
    {
      return UserDataManager.instance.domainData[right].pScore.CompareTo(UserDataManager.instance.domainData[left].pScore);
    });
    string str = "";
    foreach (var d in domains)
    {
      str += d + "," + UserDataManager.instance.domainData[d].pScore + "\n";
    }

    if (UserDataManager.instance.firstTrainingDay)
    {
      games.Sort((left, right) =>
      {
        return UserDataManager.instance.gameData[left].trainingPriority.CompareTo(UserDataManager.instance.gameData[right].trainingPriority);
      });
    }
    else
    {
      shuffle(games);
    }

    //DAILY TRAINING ALGORITHM
    _relativeWeightIndex = new Dictionary<string, float>();
    _gamePercentileRankings = new Dictionary<string, float>();
    _domainPercentileRankings = new Dictionary<DomainCategory, float>();
    _otherRecommendedDomains = new Dictionary<DomainCategory, float>();
    _domainExposure = new Dictionary<DomainCategory, float>();
    foreach (var domain in UserDataManager.domainStringMap.categories)
    {
      _domainPercentileRankings.Add(domain, 0);
      _otherRecommendedDomains.Add(domain, 0);
      _domainExposure.Add(domain, 0);
    }

    foreach (var gameId in games)
    {
      _relativeWeightIndex.Add(gameId, 0);
      _gamePercentileRankings.Add(gameId, 0);

      var game = UserDataManager.instance.gameData[gameId];
      foreach (var domain in UserDataManager.domainStringMap.categories)
      {
        _relativeWeightIndex[gameId] += game.domainWeights[domain] * UserDataManager.instance.domainData[domain].pScore;
        _domainExposure[domain] += game.domainWeights[domain] * game.user.playCount;
      }

      _relativeWeightIndex[gameId] *= Mathf.Pow(0.95f, UserDataManager.instance.gameData[gameId].user.skipCount);

      float work = 0;
      float recentSum = 0;
      float geometricFactor = 1;
      float recentCount = 0;
      var recent = game.user.recentScores();
      int recentGamesToWeight = game.user.playCount >= 20 ? 5 : game.user.playCount >= 13 ? 4 : game.user.playCount >= 9 ? 3 : game.user.playCount >= 4 ? 2 : 1;
      for (var i = 0; i < recentGamesToWeight && i < recent.Count; i++)
      {
        work += geometricFactor*recent[i].score;
        recentSum += recent[i].score;
        recentCount += geometricFactor;
        geometricFactor *= .75f;
      } 
      var recentMean = (recentSum>0) ? work / recentCount : 0;
      _gamePercentileRankings[gameId] = game.demographics[(int)UserDataManager.instance.demographics.yearsOld].calculatePercentile(Mathf.RoundToInt(recentMean));
    }

    var domainsWithExposure = 0;
    foreach (var domain in UserDataManager.domainStringMap.categories)
    {
      if (_domainExposure[domain] >= 300)
        domainsWithExposure++;
    }

    foreach (var domain in UserDataManager.domainStringMap.categories)
    {
      var domainPercentile = 0f;
      var totalPScore = 0f;
      foreach (var gameId in games)
      {
        var game = UserDataManager.instance.gameData[gameId];
        if (game.user.playCount==0) { continue; }
        domainPercentile += UserDataManager.instance.domainData[domain].pScore * _gamePercentileRankings[gameId];
        totalPScore += UserDataManager.instance.domainData[domain].pScore;
      }

      _domainPercentileRankings[domain] = (totalPScore>0) ? domainPercentile / totalPScore : 0;
    }

    foreach (var domain in UserDataManager.domainStringMap.categories)
    {

      var avgOddsAgainstOthers = 0f;
      var sharedDomainRelativeStrength = 0f;
      foreach (var otherDomain in UserDataManager.domainStringMap.categories)
      {
        if (otherDomain == domain)
          continue;

        avgOddsAgainstOthers += _domainPercentileRankings[otherDomain] / Mathf.Max(3, domainsWithExposure);
      }

      sharedDomainRelativeStrength = (avgOddsAgainstOthers>0) ? (avgOddsAgainstOthers / (1f-avgOddsAgainstOthers)) : 0;
      _otherRecommendedDomains[domain] = (sharedDomainRelativeStrength > 0) ?  (_domainPercentileRankings[domain] / (1-_domainPercentileRankings[domain])) : 0;
    }

    _relativeWeightIndexTotal = 0;
    _relativeWeightIndexBest = 0;
    foreach (var pair in _relativeWeightIndex)
    {
      _relativeWeightIndexTotal += pair.Value;
      _relativeWeightIndexBest = Mathf.Max(_relativeWeightIndexBest, pair.Value);
    }


    _recentlyPlayedWeights = new Dictionary<string, float>();

    foreach (var gameId in games)
    {
      var game = UserDataManager.instance.gameData[gameId];
      var avgSeqLength = games.Count / 6f;

      if (game.user.trainingGamesBack > (avgSeqLength+5) || game.user.trainingGamesBack >= Mathf.Floor(7f+avgSeqLength-1f))
      {
        _recentlyPlayedWeights[gameId] = 1;
      }
      else
      {
        float x = 7f+avgSeqLength-game.user.trainingGamesBack;

        var floating = gamma(x);

        var scalar = Mathf.Max(0.01f, Mathf.Min(1f, Mathf.Sqrt(1f / floating)));

        _recentlyPlayedWeights[gameId] = scalar;
      }
    }

    _gameProbability = new Dictionary<string, float>();
    foreach (var pair in _recentlyPlayedWeights)
    {
      _gameProbability[pair.Key] = pair.Value * _relativeWeightIndex[pair.Key] / _relativeWeightIndexTotal;
    }
    
    var topThreeOptimal = new List<string>();
    foreach (var pair in _relativeWeightIndex)
    {
      if (pair.Value / _relativeWeightIndexBest >= .88f)
      {
        topThreeOptimal.Add(pair.Key);
      }
    }

    var sortedGames = new List<string>(_gameProbability.Keys);
    sortedGames.Sort((left, right) =>
    {
      return _relativeWeightIndex[right].CompareTo(_relativeWeightIndex[left]);
    });

    foreach (var g in sortedGames)
    {
      
      {
        if (topThreeOptimal.Count >= 2 || topThreeOptimal.Contains(g))
          continue;
        topThreeOptimal.Add(g);
      }
    }


    str = "game,RWI,percentile,probability,primary,top\n";
    foreach (var g in sortedGames)
    {
      str += (g + "," +
      _relativeWeightIndex[g] + "," +
      _gamePercentileRankings[g] + "," +
      _gameProbability[g] + "," +
      UserDataManager.instance.gameData[g].primaryDomain + "," +
      topThreeOptimal.Contains(g) + '\n');
    }
    //END 


    var result = new List<string>();

    var dayOne = UserDataManager.instance.firstTrainingDay && UserDataManager.instance.trainingScheduleCompletedHistory.Count == 0; 
    if (dayOne)
    {
        string[] dayOneGames = {"redHerring", "brickLayer", "oddManOut"};
        result.AddRange(dayOneGames);
    }
    else
    {
        shuffle(topThreeOptimal);
        result.Add(topThreeOptimal[0]);
        result.Add(topThreeOptimal[1]);
        sortedGames.Remove(topThreeOptimal[0]);
        sortedGames.Remove(topThreeOptimal[1]);

        var rng = new System.Random();

        for (var i = result.Count; i < (UserDataManager.instance.isUnlocked ? UserDataManager.instance.todaysGamesMax : 3); i++)
        {
            var probabilityTotal = 0f;
            foreach (var g in sortedGames)
            {
                probabilityTotal += _gameProbability[g];
            }

            var targetOdds = (float)rng.NextDouble() * probabilityTotal;

            string winner = null;
            while (winner == null && targetOdds > 0)
            {
                foreach (var g in sortedGames)
                {
                    if (targetOdds < _gameProbability[g])
                    {
                        winner = g;
                        break;
                    }
                    targetOdds -= _gameProbability[g];
                }
            }

            if (winner == null)
            {
                winner = sortedGames[(int)UnityEngine.Random.Range(0, sortedGames.Count - 1)];
            }

            sortedGames.Remove(winner);

            result.Add(winner);
        }
    }

    return result;
  }

  private float gamma(float x)
  {
    float xc = x;
    int numTimesToModFactorial = 0;
    bool xLessThanOne = xc < 1;
    if (xLessThanOne)
    {
      xc += 1;
    }
    else
    {
      numTimesToModFactorial = (int)Mathf.Floor(xc)-1;
      xc -= numTimesToModFactorial;
    }

    float[] p = new float[] { -1.7161851f, 24.765652f, -379.80426f, 629.3312f, 866.9662f, -31451.273f, -36144.414f, 66456.14f };
    float[] q = new float[] { -30.84023f, 315.35062f, -1015.1564f, -3107.7717f, 22538.12f, 4755.846f, -134659.95f, -115132.26f };

    float numerator = 0;
    float denominator = 1;
    float z = xc - 1;
    for (int i = 0; i < 8; i++)
    {
      numerator = (numerator + p[i]) * z;
      denominator = denominator * z + q[i];
    }
    float gamma = numerator / denominator + 1;

    // Mod factorial
    if (xLessThanOne)
    {
      gamma /= (xc - 1);
    }
    else
    {
      for (int i = 0; i < numTimesToModFactorial; i++)
      {
        gamma *= xc++;
      }
    }

    return gamma;
  }

  private void adjustDomainPScore(DomainCategory category, float pScore)
  {
  }

  Panel _trainingPanel;
  Panel _gamesLaunchPanel;
  NotificationScheduler _scheduler;
  PopupDialog _popupDialog;
  PanelManager _panelManager;
  List<PanelButton> _buttons;

  private void PopulateTodaysGames()
  {
    if (!UserDataManager.instance.isSubscriber)
    {
      int todayGamesCount = UserDataManager.instance.todaysGames.Count;
      int completedTodayGamesCount = UserDataManager.instance.todaysCompletedGames.Count + todayGamesCount;

      bool isInitialTraining = UserDataManager.instance.firstTrainingDay && completedTodayGamesCount == 0;
      bool isPreviewBegin = false;

      if (UserDataManager.instance.isPreview && !isInitialTraining && todayGamesCount == 0)
      {
        int previewDaysRemaining = UserDataManager.instance.previewDaysLeft;
        string daysRemainingString = string.Format(Localization.Get("MainMenu_Preview_StartInfo"), previewDaysRemaining + 1);
                    #if UNITY_EDITOR
        daysRemainingString = "days remaining: " + (previewDaysRemaining);
                    #endif
        _previewStartLabel.text = daysRemainingString;
        _previewStartFader.PlayForward();
        UserDataManager.instance.shownPreviewPopup = true;
                    #if !UNITY_EDITOR
        Analytics.LogEvent("Account Show_Preview_Welcome");
                    #endif
        isPreviewBegin = true;
      }

      if (UserDataManager.instance.wasPreview != UserDataManager.instance.isPreview)
      {
        if (UserDataManager.instance.isPreview)
        {
          UserDataManager.instance.nextPreviewNagDay = 3;

          var accountPanel = FindObjectOfType<AccountPanel>();
          if (accountPanel != null)
          {
            accountPanel.OnUnlocked();
          }
                        #if !UNITY_EDITOR
          Analytics.LogEvent("Account Upgrade_To_Preview");
                        #endif
        }
        else
        {
          _previewEndLabel.text = string.Format(Localization.Get("MainMenu_Preview_EndInfo"), UserDataManager.instance.firstName);
          _previewEndFader.PlayForward();
                        #if !UNITY_EDITOR
          Analytics.LogEvent("Account Downgrade_From_Preview");
                        #endif
        }
      }
      else if (!isPreviewBegin && UserDataManager.instance.isPreview)
      {
        int previewDaysRemaining = UserDataManager.instance.previewDaysLeft;
        if (previewDaysRemaining < UserDataManager.instance.nextPreviewNagDay)
        {
          string onlyDayOrDaysRemaining = string.Format(Localization.Get("MainMenu_Preview_NagInfo_LastDay"), UserDataManager.instance.firstName);
          if (previewDaysRemaining > 0)
          {
            onlyDayOrDaysRemaining = string.Format(Localization.Get("MainMenu_Preview_NagInfo_DaysLeft"), UserDataManager.instance.firstName, previewDaysRemaining + 1);
          }
          string daysRemainingString = string.Format(Localization.Get("MainMenu_Preview_NagInfo"), onlyDayOrDaysRemaining);
                        #if UNITY_EDITOR
          daysRemainingString = "days remaining: " + (previewDaysRemaining);
                        #endif
          _previewNagLabel.text = daysRemainingString;
          _previewNagFader.PlayForward();
          UserDataManager.instance.nextPreviewNagDay = previewDaysRemaining - 1;
                        #if !UNITY_EDITOR
          var dict = new Dictionary<string, string>();
          dict.Add("Score", (previewDaysRemaining + 1).ToString());
          Analytics.LogEventWithParameters("Account Nag_Preview_DaysLeft", dict);
                        #endif
        }
      }
    }
    if (UserDataManager.instance.wasSubscriber != UserDataManager.instance.isSubscriber && !UserDataManager.instance.isSubscriber)
    {
      UserDataManager.instance.todaysGames.Clear();
      UserDataManager.instance.todaysSkippedGames.Clear();
      UserDataManager.instance.todaysCompletedGames.Clear();
    }

    int numberOfCompletedTodayGames = UserDataManager.instance.todaysCompletedGames.Count;
    int numberOfTodayGames = UserDataManager.instance.todaysGames.Count;
    bool generateGames = false;

    if (numberOfCompletedTodayGames + numberOfTodayGames == 0) // first day ever training, no completed games, no todayGames
    {
      UserDataManager.instance.firstTrainingDay = UserDataManager.instance.gameData.totalPlayCount == 0; // Hack to fix HF, logically not correct.
                    #if UNITY_EDITOR
      Debug.LogWarning("resetting training games because we never played before");
                    #endif
      generateGames = true;
    }
    else if (UserDataManager.instance.resetDailyTraining)
    {
      UserDataManager.instance.trainingScheduleIndex++;
      UserDataManager.instance.firstTrainingDay = false;
      UserDataManager.instance.calendarAnimationCompletedToday = false;
      generateGames = true;
                    #if UNITY_EDITOR
      Debug.LogWarning("FirstTraining=" + UserDataManager.instance.firstTrainingDay + " because we are resetting training games");
                    #endif
    }
    else
    {
    }

    if (generateGames)
    {
      GenerateTodaysGames();
    }

    foreach (var button in _dayOneInactiveMenuButtons)
    {
      button.gameObject.SetActive(UserDataManager.instance.firstTrainingDay == false || UserDataManager.instance.todaysCompletedGames.Count >= 3);
    }

    if (UserDataManager.instance.todaysGames.Count > 0)
    {
      string str = "Todays sequence - {";
      foreach (var g in UserDataManager.instance.todaysGames)
      {
        str += " " + g;
      }
      str += " }";
                #if UNITY_EDITOR
      Debug.Log(str);
                #endif
    }

    if (UserDataManager.instance.firstTrainingDay)
    {
      UserDataManager.instance.todaysFreeGames.AddRange(new string[] { "runawayReef", "tourist" });
    }

    _populatedGames = true;
  }

  private void ShowProgress()
  {
    _maxDailyGames = UserDataManager.instance.todaysGames.Count + UserDataManager.instance.todaysCompletedGames.Count;

    if (_trainingStatus == null)
    {
      string todayStatus = string.Empty;

      if (UserDataManager.instance.firstTrainingDay)
      {
        todayStatus += "day one ";

        if (UserDataManager.instance.todaysGames.Count == 0)
        {
          todayStatus += "complete";
          if (UserDataManager.instance.upsellDismissedBefore)
            todayStatus += (UserDataManager.instance.isSubscriber ? " unlocked" : " locked");
        }
        else
        {
          todayStatus += "in progress ";
          todayStatus += UserDataManager.instance.isSubscriber ? "unlocked" : "locked";
        }
      }
      else
      {
        todayStatus += UserDataManager.instance.todaysGames.Count == 0 ? "complete " : "in progress ";
        todayStatus += UserDataManager.instance.isSubscriber ? "unlocked" : "locked";
      }

      var go = Resources.Load<GameObject>("mainMenu/dailyTraining/" + todayStatus);
      _trainingStatus = NGUITools.AddChild(_progressFader.gameObject, go.gameObject).GetComponent<DailyTrainingContents>();
      _trainingStatus.transform.localPosition = go.transform.localPosition;
      _trainingStatus.name = "contents " + todayStatus;

      _trainingStatus.GetComponent<UIWidget>().leftAnchor.Set(transform, 0, 0);
      _trainingStatus.GetComponent<UIWidget>().rightAnchor.Set(transform, 1, 0);
    }

    if (_trainingStar == null)
    {
      var go = Resources.Load<GameObject>("mainMenu/dailyTraining/" + _maxDailyGames + " star");
      if (_trainingStatus._trainingStarContainer != null)
      {
        _trainingStar = NGUITools.AddChild(_trainingStatus._trainingStarContainer.gameObject, go.gameObject).GetComponent<DailyTrainingStar>();
      }
      else
      {
        _trainingStar = NGUITools.AddChild(_progressFader.gameObject, go.gameObject).GetComponent<DailyTrainingStar>();
      }

      _trainingStar.transform.localPosition = Vector3.zero;
      _trainingStar.name = "daily training stars " + _maxDailyGames;
    }
    else
    {
      var newParent = _trainingStatus._trainingStarContainer != null ? _trainingStatus._trainingStarContainer.gameObject.transform : _progressFader.gameObject.transform;
      _trainingStar.transform.parent = newParent;
      _trainingStar.transform.localPosition = Vector3.zero;
    }

    _trainingStar.updateSegments();

    _spinner.gameObject.SetActive(false);

    int gamesRemaining = UserDataManager.instance.todaysGames.Count;
    int numberOfCompletedGames = (_maxDailyGames - gamesRemaining);

    int completedGames = _maxDailyGames - numberOfCompletedGames;

    _progressFader.PlayForward();
    string dayOneText = UserDataManager.instance.firstTrainingDay ? "_DayOne" : string.Empty;

    _trainingStatus.onPlayMoreGames = (() => { _gamesButton.onClick.Invoke(); });

    if (UserDataManager.instance.todaysGames.Count > 0)
    {
      int completedGameCount = (_maxDailyGames - numberOfCompletedGames);
      string firstChunk = string.Format(Localization.Get("DailyTraining_Intro_Welcome_First"), UserDataManager.instance.displayFirstName);
      string secondChunk = string.Format(Localization.Get("DailyTraining_Intro_Welcome_Second"), completedGameCount.ToString());

      if (completedGameCount != _maxDailyGames)
      {

        _trainingStatus._startButtonLabel.text = Localization.Get("MainMenu_ContinueTraining" + dayOneText);


        if (completedGameCount == 1)
        {
          firstChunk = Localization.Get("DailyTraining_Intro_OneGame_First");
          secondChunk = Localization.Get("DailyTraining_Intro_OneGame_Second");
        }
        else
        {
          firstChunk = Localization.Get("DailyTraining_Intro_First");
          secondChunk = string.Format(Localization.Get("DailyTraining_Intro_Second"), completedGameCount.ToString());
        }
      }
      else
      {
        _trainingStatus._startButtonLabel.text = Localization.Get("MainMenu_BeginTraining" + dayOneText);
      }

      _trainingStatus.onStartTraining = () =>
      {
        var further = new EventDelegate(this.onBeginTraining);
        further.oneShot = true;

        GetComponent<TweenAlpha>().AddOnFinished(further);

        _panelManager.TransitionToPanel(_gamesLaunchPanel);
      };

      if (UserDataManager.instance.firstTrainingDay)
      {
        int completedTodayCount = (UserDataManager.instance.todaysCompletedGames.Count);
        string lastGame = completedTodayCount > 0 ? UserDataManager.instance.todaysCompletedGames[completedTodayCount - 1] : string.Empty;

        if (lastGame.Length > 0 && !Localization.Exists(lastGame))
        {
          lastGame = char.ToUpper(lastGame[0]) + lastGame.Substring(1);
        }
        if (lastGame.Length > 0)
          lastGame = Localization.Get(lastGame);

        string firstGame = UserDataManager.instance.todaysGames[0];
        if (firstGame.Length > 0 && !Localization.Exists(firstGame))
        {
          firstGame = char.ToUpper(firstGame[0]) + firstGame.Substring(1);
        }
        if (firstGame.Length > 0)
          firstGame = Localization.Get(firstGame);

        var primaryCategory = UserDataManager.instance.gameData[UserDataManager.instance.todaysGames[0]].primaryDomain;
        _trainingStatus._contentText.text = string.Format(Localization.Get("DailyTraining_Intro" + dayOneText + "_Step_" + (numberOfCompletedGames + 1)), firstGame);
      }
      else
      {
        _trainingStatus._contentText.text = string.Format(Localization.Get("DailyTraining_Intro"), firstChunk, secondChunk);
        _trainingStatus._startButtonLabel.parent.gameObject.SetActive(!UserDataManager.instance.gamesLocked);
      }

      if (!UserDataManager.instance.isSubscriber)
      {
        _trainingStatus.onSubscribe = (() => { FindObjectOfType<SubscriptionPage>().showUpsell(name, true); });
      }
    }
    else
    {
      if (!UserDataManager.instance.isSubscriber)
      {
        _trainingStatus.onSubscribe = (() => { FindObjectOfType<SubscriptionPage>().showUpsell(name, false); });
      }
      foreach (var result in GetComponentsInChildren<PerformanceItemDailyResults>())
      {
      }

      if (!UserDataManager.instance.isUnlocked && _dayOneUpsellShown)
      {
        // Show day 1 (prev day 2) popup prior to game locking.
        if (UserDataManager.instance.isUnlocked)
        {
          _trainingStatus._contentText.text = Localization.Get("MainMenu_FirstDay_Subscriber_Popup");
        }
        else
        {
          string lockedString = UserDataManager.instance.gamesLocked ? "_Locked" : string.Empty;
          _trainingStatus._contentText.text = Localization.Get("MainMenu_Upsell_FreeContinue_Popup" + lockedString);
        }
      }
      else
      {
        _trainingStatus._contentText.text = Localization.Get((UserDataManager.instance.isUnlocked ? "DailyTraining_Complete" : "DailyTraining_Complete_Subscribe") + dayOneText);

        _trainingStatus.onViewResults = (() =>
        {
          var final = new EventDelegate(() =>
          {
            Destroy(_trainingStatus.gameObject);
            _trainingStatus = null;
          });

          final.oneShot = true;

          GetComponent<TweenAlpha>().AddOnFinished(final);

          UserDataManager.instance.tomorrowsGames.Clear();
          UserDataManager.instance.tomorrowsGames.AddRange(generateGameSequence());
          _panelManager.TransitionToPanel(fitnessResultsPanel);
        });
      }
      _scheduler.scheduleNotification();

      if (!UserDataManager.instance.calendarAnimationCompletedToday)
      {
        _panelManager.CurrentPanel.DisableInput();
        _buttons.Clear();

        gameObject.SetActive(true);

        _buttons = GetComponentsInChildren<PanelButton>().ToList();

        foreach (var button in _buttons)
        {
          button.GetComponent<BoxCollider>().enabled = false;
          button.gameObject.SetActive(false);

        }

        GetComponentsInChildren<BoxCollider>().ToList().ForEach((BoxCollider col) =>
        {
          col.enabled = false;
        });

        _menuToggleButton.NoDisplay = true;
        _calendarToggleButton.NoDisplay = true;
      }
    }
  }

  public void onSkipGame()
  {
    if (UserDataManager.instance.isUnlocked && UserDataManager.instance.todaysGames.Count > 0)
    {
      skipCurrentGame();

      var currentCategory = UserDataManager.instance.gameData[UserDataManager.instance.todaysGames[0]].primaryDomain;
      _trainingStar.updateSegments();
    }

                #if UNITY_EDITOR
    Debug.LogWarning("todays games" + UserDataManager.instance.todaysGames.Count);
                #endif
    if (!UserDataManager.instance.isUnlocked && !UserDataManager.instance.GameIsUnlocked(UserDataManager.instance.nextTrainingGame))
    {
      UserDataManager.instance.todaysCompletedGames.Add(UserDataManager.instance.nextTrainingGame);
      UserDataManager.instance.todaysGames.Remove(UserDataManager.instance.nextTrainingGame);
    }

    if (UserDataManager.instance.todaysGames.Count <= 0)
    {
                    #if !UNITY_EDITOR
      Analytics.LogEvent("Game Training_" + UserDataManager.instance.accountTypeString + " Training_Complete");
      Adjust.trackEvent(AdjustEventManager.Create("Training_Complete"));
                    #endif
      UserDataManager.instance.trainingDayLastCompleted = DateTime.UtcNow;
      UserDataManager.instance.trainingScheduleCompletedHistory.Add(DateTime.Now.Date);
      Destroy (_trainingStatus.gameObject);
      _trainingStatus = null;
    }
      
    UserDataManager.instance.saveOfflineData();
    ShowProgress();
  }

  public void onDayOneResultsFinished()
  {
    #if !UNITY_EDITOR
    Analytics.LogEvent("UI Navigate_" + UserDataManager.instance.loginTypeString + " Preparing_Program");
    #endif
    _menuToggleButton.NoDisplay = false;
    _dayOneUpsellShown = true;
    ShowProgress();
    UserDataManager.instance.viewingResults = false;

    UserDataManager.instance.upsellDismissedBefore = true;
    UserDataManager.instance.trainingDayOneCompleted = DateTime.UtcNow;
    UserDataManager.instance.saveOfflineData();
  }

  private IEnumerator animateDayOneResultGauge(float delay, PerformanceItemDailyResults result, float max)
  {

    float targetFactor = result.brainFactor;
    float currentFactor = 0;
    string format = Localization.Get(result._statBrainFactorLabel.GetComponent<UILocalize>().key);

    result._statBrainFactorLabel.text = string.Empty;

    yield return new WaitForSeconds(delay);

    result._statBrainFactorLabel.gameObject.SetActive(true);
    result._statBrainFactorLabel.text = string.Format(format, currentFactor * 100);

    yield return new WaitForSeconds(_dayOneBrainFactorDelay);

    float et = 0;

    while (currentFactor < targetFactor)
    {
      currentFactor = Mathf.SmoothStep(0, max, et);
      result._statBrainFactorLabel.text = string.Format(format, currentFactor * 100);

      float realTime = Time.realtimeSinceStartup;

      yield return 0;

      float deltaTime = Time.realtimeSinceStartup - realTime;

      if (deltaTime > Time.maximumDeltaTime)
        deltaTime = 0;

      et += deltaTime * 0.5f;
    }

    result._statBrainFactorLabel.text = string.Format(format, targetFactor * 100);
  }

  public void onBeginTraining()
  {
    // We started a game with an existing daily trianing plan, consider upsell system triggered.
    if (!UserDataManager.instance.isUnlocked && !_seenUpsell)
    {
      if (!UserDataManager.instance.gameData[UserDataManager.instance.nextTrainingGame].user.locked)
      {
        _seenUpsell = true;
      }
    }

    _gameLaunchPanel.TrainingPreview(UserDataManager.instance.nextTrainingGame);
  }

  private void shuffle<T>(IList<T> list)
  {
    int n = list.Count;
    while (n > 1)
    {
      int k = _rng.Next(n--); // decrements n by one so we don't have to do n-1 array accesses
      T value = list[k];
      list[k] = list[n];
      list[n] = value;
    }
  }

  DailyTrainingCalendar _trainingCalendar;
  public Panel subscribeShortPanel;
  public Panel subscribeLongPanel;
  public Panel fitnessResultsPanel;
  
  DailyTrainingContents _trainingStatus;
}
