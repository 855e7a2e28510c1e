/*
 * Renders one challenge or result as a tile. Assigning data fills the name, the message and the
 * background colour, and decides whether the tile can be clicked. Update polls the shared avatar
 * cache each frame until the sender's picture is available, then assigns it and hides the spinner.
 */
using UnityEngine;
using Facebook;
using SimpleJSON;

public class ChallengeTile : MonoBehaviour {
	// Use this for initialization
	void Start () {
		// Each tile gets its own material copy, so assigning one sender's avatar leaves other
		// tiles' materials unchanged.
		_friendAvatar.material = Object.Instantiate(_friendAvatar.material) as Material;
	}

	// Update is called once per frame
	void Update () {
		// Polling stops once a texture is set, and it is skipped when the data has no sender id.
		if(_friendAvatar.mainTexture == null && !string.IsNullOrEmpty(_data.senderId)) {
			if(_avatarCache == null) {
				_avatarCache = GameObject.FindObjectOfType<FacebookAvatarCache>();
			}

			if(_avatarCache != null && _avatarCache[_data.senderId] != null) {
				_friendAvatar.mainTexture = null;
				_friendAvatar.mainTexture = _avatarCache[_data.senderId];
				_friendAvatar.material.mainTexture = _avatarCache[_data.senderId];
			}
			_spinner.gameObject.SetActive(_friendAvatar.mainTexture == null);
		}
	}
	
	public ChallengeData data {
		get {
			return _data;
		}
		set {
			_data = value;
			_friendNameLabel.text = value.sender;

			string localGame = null;
			if(!string.IsNullOrEmpty(value.game)) {
				localGame = Localization.Exists(value.game) ? Localization.Get(value.game) : Localization.Get(char.ToUpper(value.game[0])+value.game.Substring(1));
			} else {
				// With no game name the collider is disabled.
				collider.enabled = false;
			}

			DomainCategory primaryDomain = UserDataManager.instance.gameData[value.game].primaryDomain;

			if(primaryDomain != DomainCategory.NONE) {
				// Empty, "turn" or "inspect" actions are incoming challenges formatted from score
				// and game, and only these are made clickable. Actions starting with "feed_item"
				// and containing "challenge" become result lines from sender, game, relative time
				// and XP. Anything else shows the raw message.
				if(string.IsNullOrEmpty(value.action) || value.action == "turn" || value.action == "inspect") {
					string outerFormat = Localization.Get(value.action == "inspect" ? _messageInspectorChallenge : _messageIncomingChallenge);

					// "N0" groups thousands, so 12345 shows as "12,345" under an English culture.
					string msgPart1 = string.Format(_messageScoreTokenFormat, value.score.ToString("N0"));
					string msgPart2 = string.Format(_messageGameTokenFormat, NGUIText.EncodeColor(DomainColorizer.domainColors[primaryDomain]), localGame);
					_message.text = string.Format(outerFormat, msgPart1, msgPart2);
					collider.enabled = true;
				} else if(value.action.StartsWith("feed_item") && value.action.Contains("challenge")) {
					string fmt = Localization.Get(value.action);
					string timeStamp = UserDataManager.relativeTime(value.timestamp);
					string msgPart2 = string.Format(_messageGameTokenFormat, NGUIText.EncodeColor(DomainColorizer.domainColors[primaryDomain]), localGame);
					_message.text = string.Format(fmt, value.sender, msgPart2, timeStamp, value.result);
					collider.enabled = false;
				} else {
					_message.text = value.message;
					collider.enabled = false;
				}

				// The alpha is saved and restored because assigning color would also overwrite it.
				float originalAlpha = _background.alpha;
				_background.color = DomainColorizer.domainColorsDark[primaryDomain];
				_background.alpha = originalAlpha;
			} else {
				// With no domain the raw message is shown and the collider keeps its earlier
				// state.
				_message.text = value.message;
			}
		}
	}
	
	FacebookAvatarCache _avatarCache;
	ChallengeData _data;
	public UILabel _friendNameLabel;
	public UITexture _friendAvatar;
	public UISprite _background;
	public UILabel _message;

	public string _messageIncomingChallenge;
	public string _messageInspectorChallenge;
	public string _messageScoreTokenFormat;
	public string _messageGameTokenFormat;

	public GameObject _spinner;
}
