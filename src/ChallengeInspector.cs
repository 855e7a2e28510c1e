/*
 * Fills a detail view for one challenge picked from a tile and carries out the user's accept or
 * decline. onShowDetails has to run first: it pulls the ChallengeData from the clicked object,
 * fills the labels and stores the data in _currentData, which the accept and decline handlers
 * read. Both handlers delete the app request through the Graph API and log an analytics event.
 * After the delete returns, decline refreshes the panel, while accept loads the game's scene;
 * accept also records the challenge as the current one.
 */
using UnityEngine;
using System.Collections.Generic;
using Facebook;

public class ChallengeInspector : MonoBehaviour {
	// Use this for initialization
	void Start () {
		_challengePanel = GameObject.FindObjectOfType<ChallengePanel>();
		_levelLoader = NGUITools.AddMissingComponent<OpenScene>(gameObject);
	}

	public void onDismissed() {
	}

	/// <summary>
	/// Either tile type is accepted; if neither one carries data, the view is left unchanged.
	/// </summary>
	public void onShowDetails(GameObject obj) {
		ChallengeTile tile = obj.GetComponent<ChallengeTile>();
		FriendGameTile tile2 = obj.GetComponent<FriendGameTile>();
		ChallengeData data = null;
		if(tile != null) {
			data = tile.data;
		} else if(tile2 != null) {
			data = tile2._data;
		}
		if(data == null) {
			return;
		}

		// On first use the label's own text is kept as the format, so later calls format from the
		// template and not from text that was already substituted.
		if(string.IsNullOrEmpty(_declineTextFormat)) {
			_declineTextFormat = _declineText.text;
		}

		_declineText.text = string.Format(_declineTextFormat, data.sender);
		_opponentName.avatar = GameObject.FindObjectOfType<FacebookAvatarCache>()[data.senderId];
		_opponentName.fullName = data.sender;

		_gameSprite.spriteName = data.game;

		if(string.IsNullOrEmpty(data.game)) {
			_gameNameLabel.text = "???";
		} else {
			// When the raw game name is not a localization key, the name with its first letter
			// capitalised is tried, so "memory" looks up "Memory".
			_gameNameLabel.text = Localization.Exists(data.game) ? Localization.Get(data.game) : Localization.Get(char.ToUpper(data.game[0])+data.game.Substring(1));
		}

		// Domain label and strip are only updated for a real domain; with NONE they keep whatever
		// the previous challenge set.
		DomainCategory primaryDomain = UserDataManager.instance.gameData[data.game].primaryDomain;
		if(primaryDomain != DomainCategory.NONE) {
			_gameDomainLabel.text = Localization.Get(primaryDomain.ToString());
			_gameDomainStrip.color = DomainColorizer.domainColors[primaryDomain];
		}

		string outerFormat = Localization.Get("Facebook_ChallengeFriends_Message");

		string msgPart1 = string.Format(_scoreMessageTokenFormat, data.score);
		string msgPart2 = string.Format(_gameMessageTokenFormat, NGUIText.EncodeColor(DomainColorizer.domainColors[primaryDomain]), _gameNameLabel.text);
		// The localized outer message takes two tokens: the formatted score and the game name
		// wrapped in the domain colour code.
		_messageLabel.text = string.Format(outerFormat, msgPart1, msgPart2);
		_timestampLabel.text = UserDataManager.relativeTime(data.timestamp);
		_currentData = data;
	}

	public void onDeclineChallenge(UILabel text) {
		// The label is formatted again from its localization key each time, so the current
		// opponent name is filled into the untouched template.
		string key = text.GetComponent<UILocalize>().key;
		string fmt = Localization.Get(key);
		text.text = string.Format(fmt, _opponentName.fullName);
	}

	public void onChallengeFriend(GameObject obj) {

	}

	public void onConfirmDeclineChallenge() {
		// The panel reloads only inside the delete callback, whatever its result, so the reload
		// runs after the delete has answered.
		FB.API("/"+_currentData.id, Facebook.HttpMethod.DELETE, delegate (FBResult result) {
			_challengePanel.refreshChallenges();
		}, null);
		
		Dictionary<string,string> metrics = new Dictionary<string,string>();
		metrics.Add("Level", _currentData.level.ToString());
		metrics.Add("Score", _currentData.score.ToString());
		metrics.Add("Challenger", _currentData.sender);
		string decorator = UserDataManager.instance.gameTypeString;
		Analytics.LogEventWithParameters("Game "+decorator+" Challenge_Decline "+_currentData.game, metrics);
	}

	public void onCancelDeclineChallenge() {

	}

	public void onAcceptChallenge() {
		// The challenge is stored before the request is sent; the scene itself loads only in the
		// delete callback.
		UserDataManager.instance.currentChallenge = _currentData;

		FB.API("/"+_currentData.id, Facebook.HttpMethod.DELETE, delegate (FBResult result) {
			_levelLoader._levelToLoad = _currentData.game;
			_levelLoader.LoadLevel();
		}, null);
		
		Dictionary<string,string> metrics = new Dictionary<string,string>();
		metrics.Add("Level", _currentData.level.ToString());
		metrics.Add("Score", _currentData.score.ToString());
		metrics.Add("Challenger", _currentData.sender);
		string decorator = UserDataManager.instance.gameTypeString;
		Analytics.LogEventWithParameters("Game "+decorator+" Challenge_Accept "+_currentData.game, metrics);
	}

	public UILabel _declineText;
	string _declineTextFormat;
	public FacebookName _opponentName;
	public UILabel _messageLabel;
	public UILabel _timestampLabel;
	public UISprite _gameSprite;
	public UILabel _gameNameLabel;
	public UILabel _gameDomainLabel;
	public UISprite _gameDomainStrip;
	public string _gameMessageTokenFormat;
	public string _scoreMessageTokenFormat;
	ChallengePanel _challengePanel;
	ChallengeData _currentData;
	OpenScene _levelLoader;
}
