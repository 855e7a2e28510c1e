/*
 * Runs the account settings panel: it mirrors stored user preferences into toggles, writes changes
 * back to UserDataManager, and rebuilds the subscription rows. Start wires the toggles and buttons
 * once, and subscribes EvaluateUnlock to the welcome data event so the subscription text refreshes
 * when that data arrives. The color-blind and English toggles also swap games out of today's and
 * tomorrow's training lists, saving after each swap. showError and showConfirmConnect are
 * overridden to show their messages in the shared PopupDialog, which also carries the logout and
 * recalibration confirmations.
 */
using System.Collections.Generic;
using UnityEngine;

public class AccountPanel : FacebookAccountLinker {
  public UIWidget _subscribeButtonRow;
  public UILabel _subscribeButtonLabel;
  public UILabel _subscriptionStatus;
  public UIWidget _restoreButtonRow;
  public UILabel _trainingReminderLabel;

  public UIWidget _facebookRow;
  public UIWidget _recalibrateRow;
  public UIWidget _updateDemograhpicInfoRow;

  private PopupDialog _popupDialog;

  //OPTIONS CONTROL
  public UIToggle _muteToggle;
  public UIToggle _vibrationToggle;
  public UIToggle _colorBlindToggle;
  public UIToggle _englishGamesToggle;
  public UIWidget _languageSelectorButton;

  //LAYOUT ADJUSTMENT
  public PaddedGrid _grid;

  private DailyTraining _dailyTraining;

  void Start() {
    _popupDialog = FindObjectOfType<PopupDialog>();
    _dailyTraining = FindObjectOfType<DailyTraining>();

    // The Facebook row stays visible unless a Facebook device id is stored and the SDK is both
    // initialized and logged in.
    _facebookRow.gameObject.SetActive( !(!string.IsNullOrEmpty( UserDataManager.instance.facebookDeviceId ) && FB.IsInitialized && FB.IsLoggedIn) );

    FindObjectOfType<MenuUserDataTracker>().onWelcomeDataReceieved += delegate { EvaluateUnlock(); };

    //QUIET
    _muteToggle.activeSprite.GetComponent<UIToggle>().Set( !UserDataManager.instance.allowSounds );
    _muteToggle.Set( UserDataManager.instance.allowSounds );

    // Writes every later change of the toggle straight back to the stored preference.
    _muteToggle.onChange.Add( new EventDelegate( () => { UserDataManager.instance.allowSounds = _muteToggle.value; } ) );

    PanelManager manager = FindObjectOfType<PanelManager>();
    DemographicsPanel demographicPanel = FindObjectOfType<DemographicsPanel>();
    // Clicking the demographic row moves to the demographics panel and then configures it.
    _updateDemograhpicInfoRow.GetComponentInChildren<UIEventTrigger>().onClick.Add( new EventDelegate( () => { manager.TransitionToPanel( demographicPanel.GetComponent<Panel>() ); demographicPanel.configurePanel(); } ) );

    // VIBRATION
    _vibrationToggle.activeSprite.GetComponent<UIToggle>().Set( !UserDataManager.instance.allowVibration );
    _vibrationToggle.Set( UserDataManager.instance.allowVibration );
    _vibrationToggle.onChange.Add( new EventDelegate( () => { UserDataManager.instance.allowVibration = _vibrationToggle.value; } ) );

    // COLORBLIND
    _colorBlindToggle.activeSprite.GetComponent<UIToggle>().Set( !UserDataManager.instance.isColorBlind );
    _colorBlindToggle.Set( UserDataManager.instance.isColorBlind );
    // Switching color-blind mode on replaces color-blind games in the schedule; switching it off
    // changes only the flag.
    _colorBlindToggle.onChange.Add( new EventDelegate( () => {
      UserDataManager.instance.isColorBlind = _colorBlindToggle.value;

      if (UserDataManager.instance.isColorBlind) {
        List<string> personalizedGames = _dailyTraining.PersonalizedGames;

        // On the first training day only tomorrow's list is changed, and only once today's
        // training is complete and tomorrow's list is not empty.
        if (UserDataManager.instance.firstTrainingDay) {
          if (UserDataManager.instance.trainingDayComplete && UserDataManager.instance.tomorrowsGames.Count > 0) {
            for (int i = 0; i < UserDataManager.instance.tomorrowsGames.Count; i++) {
              string gameName = UserDataManager.instance.tomorrowsGames[i];

              if (!UserDataManager.instance.gameData[gameName].isColorBlind)
                continue;

              bool replaced = false;
              int loop = 0;

              // Tries up to three passes for each game, fetching PersonalizedGames again after a
              // pass with no candidate; if all three passes fail the game stays.
              while (!replaced && loop < 3) {
                loop++;
                foreach (string f in personalizedGames) {
                  // A replacement must not already be in tomorrow's list and must not itself be
                  // color-blind.
                  if (!UserDataManager.instance.tomorrowsGames.Contains( f ) && !UserDataManager.instance.gameData[f].isColorBlind) {
                    replaced = true;
                    UserDataManager.instance.tomorrowsGames[i] = f;
                    UserDataManager.instance.saveOfflineData();
                    break;
                  }
                }

                if (!replaced) {
                  personalizedGames = _dailyTraining.PersonalizedGames;
                }
              }
            }
          }
        }
        else {
          for (int i = 0; i < UserDataManager.instance.todaysGames.Count; i++) {
            string gameName = UserDataManager.instance.todaysGames[i];

            if (!UserDataManager.instance.gameData[gameName].isColorBlind) {
              continue;
            }

            bool replaced = false;
            int loop = 0;

            while (!replaced && loop < 3) {
              loop++;
              foreach (string f in personalizedGames) {
                // For today's list a candidate must also not be among today's completed games.
                if (!UserDataManager.instance.todaysGames.Contains( f )
                    && !UserDataManager.instance.todaysCompletedGames.Contains( f )
                    && !UserDataManager.instance.gameData[f].isColorBlind) {
                  // Keeps todaysFreeGames in step by putting the replacement at the index the old
                  // game held there, when the old game was in that list.
                  int freeIndex = UserDataManager.instance.todaysFreeGames.IndexOf( gameName );
                  if (freeIndex != -1) {
                    UserDataManager.instance.todaysFreeGames.RemoveAt( freeIndex );
                    UserDataManager.instance.todaysFreeGames.Insert( freeIndex, f );
                  }

                  replaced = true;
                  UserDataManager.instance.todaysGames[i] = f;
                  UserDataManager.instance.saveOfflineData();

                  // Refreshes the daily training star so its segments show the new list.
                  _dailyTraining.DailyTrainingStar.updateSegments();
                  break;
                }
              }

              if (!replaced) {
                personalizedGames = _dailyTraining.PersonalizedGames;
              }
            }
          }
        }
      }
    } ) );

    //ENGLISH
    _englishGamesToggle.activeSprite.GetComponent<UIToggle>().Set( !UserDataManager.instance.isFluentInEnglish );
    _englishGamesToggle.Set( UserDataManager.instance.isFluentInEnglish );
    // Turning English fluency off replaces every game whose primary domain is Language, first in
    // today's list and then in tomorrow's, with the same three-pass search as the color-blind
    // toggle.
    _englishGamesToggle.onChange.Add( new EventDelegate( () => {
      UserDataManager.instance.isFluentInEnglish = _englishGamesToggle.value;
      if (!UserDataManager.instance.isFluentInEnglish) {
        List<string> personalizedGames = _dailyTraining.PersonalizedGames;

        for (int i = 0; i < UserDataManager.instance.todaysGames.Count; i++) {
          string gameName = UserDataManager.instance.todaysGames[i];
          if (UserDataManager.instance.gameData[gameName].primaryDomain != DomainCategory.Language) {
            continue;
          }

          bool replaced = false;
          int loop = 0;

          while (!replaced && loop < 3) {
            loop++;
            foreach (string f in personalizedGames) {
              if (!UserDataManager.instance.todaysGames.Contains( f )
                  && !UserDataManager.instance.todaysCompletedGames.Contains( f )
                  && UserDataManager.instance.gameData[f].primaryDomain != DomainCategory.Language) {
                int freeIndex = UserDataManager.instance.todaysFreeGames.IndexOf( gameName );
                if (freeIndex != -1) {
                  UserDataManager.instance.todaysFreeGames.RemoveAt( freeIndex );
                  UserDataManager.instance.todaysFreeGames.Insert( freeIndex, f );
                }

                replaced = true;
                UserDataManager.instance.todaysGames[i] = f;
                UserDataManager.instance.saveOfflineData();

                _dailyTraining.DailyTrainingStar.updateSegments();
                break;
              }
            }

            if (!replaced) {
              personalizedGames = _dailyTraining.PersonalizedGames;
            }
          }
        }

        // Unlike the color-blind path, tomorrow's list is changed here on any day, and completed
        // games are not checked.
        if (UserDataManager.instance.tomorrowsGames.Count > 0) {
          for (int i = 0; i < UserDataManager.instance.tomorrowsGames.Count; i++) {
            string gameName = UserDataManager.instance.tomorrowsGames[i];
            if (UserDataManager.instance.gameData[gameName].primaryDomain != DomainCategory.Language) {
              continue;
            }

            bool replaced = false;
            int loop = 0;

            while (!replaced && loop < 3) {
              loop++;
              foreach (string f in personalizedGames) {
                if (!UserDataManager.instance.tomorrowsGames.Contains( f )
                    && UserDataManager.instance.gameData[f].primaryDomain != DomainCategory.Language) {
                  replaced = true;
                  UserDataManager.instance.tomorrowsGames[i] = f;
                  UserDataManager.instance.saveOfflineData();
                  break;
                }
              }

              if (!replaced) {
                personalizedGames = _dailyTraining.PersonalizedGames;
              }
            }
          }
        }
      }
    } ) );

    if (_languageSelectorButton != null) {
      // Builds the language popup under the popup dialog's parent, with all four anchors at zero
      // offset so it fills that parent, and keeps it hidden until the selector button is
      // double-clicked, which shows it and plays its fade.
      GameObject clone = NGUITools.AddChild( _popupDialog.transform.parent.gameObject, Resources.Load<GameObject>( "mainMenu/language selector" ) );
      UIWidget w = clone.GetComponent<UIWidget>();
      w.leftAnchor.target = _popupDialog.transform.parent;
      w.leftAnchor.absolute = 0;
      w.topAnchor.target = _popupDialog.transform.parent;
      w.topAnchor.absolute = 0;
      w.rightAnchor.target = _popupDialog.transform.parent;
      w.rightAnchor.absolute = 0;
      w.bottomAnchor.target = _popupDialog.transform.parent;
      w.bottomAnchor.absolute = 0;
      clone.name = "Language Popup";
      clone.gameObject.SetActive( false );
      NGUITools.AddMissingComponent<UIEventListener>( _languageSelectorButton.gameObject ).onDoubleClick += delegate { clone.gameObject.SetActive( true ); clone.GetComponent<TweenAlpha>().PlayForward(); };
    }
  }

  /// <summary>
  /// Shows the localized text under the Facebook connect heading with no callbacks.
  /// </summary>
  protected override void showError(string text, string buttonText = null) {
    _popupDialog.showDialog( Localization.Get( "Facebook_ConfirmConnectAccount_Heading" ), Localization.Get( text ), null, null, null, null, null, null );
  }

  /// <summary>
  /// Offers accept and decline callbacks that hand back to onAcceptConnectToFacebook and
  /// onDeclineConnectToFacebook.
  /// </summary>
  protected override void showConfirmConnect() {
    _popupDialog.showDialog( Localization.Get( "Facebook_ConfirmConnectAccount_Heading" ), Localization.Get( "Facebook_ConfirmConnectAccount_Message" ), null, null, null, () => onAcceptConnectToFacebook(), () => onDeclineConnectToFacebook(), null );
  }

  /// <summary>
  /// Shows the offline error when there is no network. Otherwise it initializes the SDK if needed
  /// and logs in with email and friends permissions, starting linkAccountRunner only when a usable
  /// access token came back. If the SDK is initialized and already logged in, nothing happens.
  /// </summary>
  public void onConnectToFacebook() {
    if (Application.internetReachability == NetworkReachability.NotReachable) {
      showError( _networkOfflineMessage );
    }
    else {
      if (!FB.IsInitialized) {
        FB.Init( delegate {
          FB.Login( "email,user_friends", delegate( FBResult loginResult ) {
            // A login counts as failed when not logged in, when the token is empty, or when it
            // equals the literal value checked here.
            if (!FB.IsLoggedIn || string.IsNullOrEmpty( FB.AccessToken ) || FB.AccessToken == "NOT_USED_ON_IOS_FACEBOOK") {
              showFacebookError( loginResult );
            }
            else {
              StartCoroutine( linkAccountRunner() );
            }
          } );
        } );
      }
      else {
        if (!FB.IsLoggedIn) {
          FB.Login( "email,user_friends", delegate( FBResult loginResult ) {
            if (!FB.IsLoggedIn || string.IsNullOrEmpty( FB.AccessToken ) || FB.AccessToken == "NOT_USED_ON_IOS_FACEBOOK") {
              showFacebookError( loginResult );
            }
            else {
              StartCoroutine( linkAccountRunner() );
            }
          } );
        }
      }
    }
  }

  public void OnLogout() {
    _popupDialog.showDialog( Localization.Get( "MainMenu_LogoutHeading" ), Localization.Get( "MainMenu_LogoutConfirmation" ), null, null, null, () => { FindObjectOfType<MenuUserDataTracker>().signOut(); }, null, null );
  }

  /// <summary>
  /// After confirmation, flags the questionnaire to be retaken from the first one with a reset,
  /// then loads the scene set on this object's OpenScene.
  /// </summary>
  public void OnRecalibrate() {
    _popupDialog.showDialog( Localization.Get( "MainMenu_RecalibrateHeading" ), Localization.Get( "MainMenu_RecalibrateConfirmation" ), null, null, null, () => { UserDataManager.instance.resetOnQuestionnaire = true; UserDataManager.instance.nextQuestionnaire = 0; UserDataManager.instance.retakingQuestionnaire = true; GetComponent<OpenScene>().LoadLevel(); }, null, null );
  }

  /// <summary>
  /// Does nothing when no SubscriptionPage exists in the scene.
  /// </summary>
  public void onRestoreButtonClicked() {
    SubscriptionPage subPage = FindObjectOfType<SubscriptionPage>();
    if (subPage) {
      subPage.onRestoreButtonClicked( _popupDialog.transform.parent );
    }
  }

  public void OnUnlocked() {
    EvaluateUnlock();
  }

  /// <summary>
  /// Refreshes the subscription text and row visibility from UserDataManager, then repositions the
  /// grid; it returns early when there is no status label.
  /// </summary>
  public void EvaluateUnlock() {
    bool subscribed = UserDataManager.instance.isSubscriber;
    bool preview = UserDataManager.instance.isPreview;

    if (_subscriptionStatus == null) {
      return;
    }

    if (subscribed) {
      if (UserDataManager.instance.hasFullUnlock) {
        _subscriptionStatus.text = Localization.Get( "MainMenu_LifetimeSubscription" );
      }
      else {
        _subscriptionStatus.text = string.Format( Localization.Get( "MainMenu_SubscriptionDate" ), UserDataManager.instance.subscriptionEndDate );
      }
      _subscribeButtonLabel.text = Localization.Get( "MainMenu_ManageSubscription" );
    }
    else {
      if (preview) {
        int daysLeft = UserDataManager.instance.previewDaysLeft;
        // A preview account with fewer than two days left shows the last-day text; otherwise it
        // shows daysLeft plus one, so 4 days left reads as 5.
        if (daysLeft < 2) {
          _subscriptionStatus.text = Localization.Get( "MainMenu_PreviewAccount_LastDay" );
        }
        else {
          _subscriptionStatus.text = string.Format( Localization.Get( "MainMenu_PreviewAccount" ), daysLeft + 1 );
        }
      }
      else {
        _subscriptionStatus.text = Localization.Get( "MainMenu_NoSubscription" );
        _subscribeButtonLabel.text = Localization.Get( "MainMenu_Subscription_SubscribeButton" );
      }
    }
    // The subscribe row shows only for non-subscribers and is hidden again below when a locked
    // upsell exists or the fitness test is not complete; the restore row is always hidden here.
    _subscribeButtonRow.gameObject.SetActive( !subscribed );
    _restoreButtonRow.gameObject.SetActive( false );

    if (UserDataManager.instance.hasLockedUpsell || !UserDataManager.instance.fitnessTestComplete) {
      _subscribeButtonRow.gameObject.SetActive( false );
    }

    _trainingReminderLabel.text = Localization.Get( "MainMenu_TrainingRemindersTitle" );
    _grid.Reposition();
  }

  /// <summary>
  /// Activates the panel and resets the scroll view before repositioning the grid.
  /// </summary>
  public void ConfigurePanel() {
    gameObject.SetActive( true );
    _grid.GetComponent<UIScrollView>().ResetPosition();
    _grid.Reposition();
  }

  /// <summary>
  /// Only rows that are currently active have their button colliders switched;
  /// enableSubscriptionButtons mirrors this.
  /// </summary>
  public void disableSubscriptionButtons() {
    if (_subscribeButtonRow.gameObject.activeSelf) {
      _subscribeButtonRow.GetComponentInChildren<BoxCollider>().enabled = false;
    }

    if (_restoreButtonRow.gameObject.activeSelf) {
      _restoreButtonRow.GetComponentInChildren<BoxCollider>().enabled = false;
    }
  }

  public void enableSubscriptionButtons() {
    if (_subscribeButtonRow.gameObject.activeSelf) {
      _subscribeButtonRow.GetComponentInChildren<BoxCollider>().enabled = true;
    }

    if (_restoreButtonRow.gameObject.activeSelf) {
      _restoreButtonRow.GetComponentInChildren<BoxCollider>().enabled = true;
    }
  }
}
