/*
 * Remembers which main menu panel and games filter each user last chose, in PlayerPrefs keys
 * prefixed with the user name, and restores them at startup. Start picks the starting panel and
 * queues callbacks for when welcome data arrives. Update transitions to that panel once and then
 * disables itself. Menu clicks end and start analytics timed events, and OnDestroy purges the open
 * event and saves the prefs.
 */
using UnityEngine;
using System.Linq;

public class MenuSaveData : MonoBehaviour {
	public TweenAlpha _mainMenuFader;
	public TweenAlpha _mainMenuNewUserFader;
	public GameObject _defaultMenuButton;

	private PanelManager _manager;
	private Panel _defaultStartingPanel;
	private bool _firstTime = true;

	public string gamesFilter {
		get {
			return PlayerPrefs.GetString(UserDataManager.instance.userName + ".gamesFilter", string.Empty);
		}
		set {
			PlayerPrefs.SetString(UserDataManager.instance.userName + ".gamesFilter", value);
		}
	}

	public string currentMenu {
		get {
			return PlayerPrefs.GetString(UserDataManager.instance.userName + ".currentMenu", "Training Panel");
		}
		set {
			PlayerPrefs.SetString(UserDataManager.instance.userName + ".currentMenu", value);
		}
	}

	public void onMenuButtonClicked(GameObject source) {
		// Events change only when a different menu is picked; the first change only starts an
		// event, because nothing was started for the initial menu.
		if(currentMenu != source.name) {
			if(_firstTime) {
				_firstTime = false;
			} else {
				// if this is not the first time then it means that we changed menu from initialized
				Analytics.EndTimedEvent("UI Navigate_" + UserDataManager.instance.accountTypeString + " Main " + currentMenu.Replace(" ", "_"));
			}
			Analytics.LogTimedEvent("UI Navigate_" + UserDataManager.instance.accountTypeString + " Main " + source.name.Replace(" ", "_"));
		}

		var panelButton = source.GetComponent<PanelButton>();
		if(panelButton) {
			// Stores the name of the panel the button transitions to, which Start compares with
			// "Games Panel" on the next launch.
			currentMenu = panelButton.transition.name;
		}
	}

	void Update () {
		// if this is the first time then emulate button click
		_manager.TransitionToPanel(_defaultStartingPanel);
		// Disabling the component limits this transition to the first frame after Start.
		enabled = false;
	}

	void Start() {
		_manager = FindObjectOfType<PanelManager>();
		_defaultStartingPanel = _manager._trainingPanel;
		if(currentMenu == "Games Panel") {
			// SingleOrDefault gives null when no main panel has that name, leaving the training
			// panel as the default; two panels sharing the name would make it throw.
			_defaultStartingPanel = _manager._mainPanels.ToList().SingleOrDefault(panel => panel.name == currentMenu) ?? _defaultStartingPanel;
		}

		FindObjectOfType<MenuUserDataTracker>().onWelcomeDataReceievedLateUpdate += () => {
			if(UserDataManager.instance.showLockedUpsell) {
				var gamesPanel = _manager.FindPanel("panel");
				if(gamesPanel != null) {
					var page = gamesPanel.transform.parent.gameObject.GetComponent<SubscriptionPage>();
					if(page != null) {
						page.showUpsell("Start", false);
					} else {
						_manager.TransitionToPanel(_defaultStartingPanel);
					}
				} else {
					_manager.TransitionToPanel(_defaultStartingPanel);
				}
			} else {
				_manager.TransitionToPanel(_defaultStartingPanel);
			}
		};
		// The saved filter is a scene object's name. Once welcome data arrives, that object's
		// OnClick is replayed with its UIPlaySound switched off, so restoring the filter plays no
		// click sound.
		if(gamesFilter != string.Empty) {
			var obj = GameObject.Find(gamesFilter);
			if(obj != null) {
				FindObjectOfType<MenuUserDataTracker>().onWelcomeDataReceievedLateUpdate += () => {
					var sound = obj.GetComponent<UIPlaySound>();
					if(sound != null) {
						sound.enabled = false;
					}
					obj.SendMessage("OnClick");
					if(sound != null) {
						sound.enabled = true;
					}
				};
			}
		}
	}

	void OnDestroy() {
		Analytics.PurgeTimedEvent("UI Navigate_" + UserDataManager.instance.accountTypeString + " Main " + currentMenu.Replace(" ", "_"));
		PlayerPrefs.Save();
	}
}
