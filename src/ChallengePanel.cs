/*
 * Loads the player's pending challenges and recent challenge results and shows each one as a
 * pooled tile in two scrolling grids. refreshChallenges fetches the app requests and parses each
 * into ChallengeData. It deletes requests with no payload, and it also deletes duplicates for the
 * same game and sender while keeping the highest score. It then fills the outstanding grid and
 * raises onChallengesUpdated. refreshResults rebuilds the results grid from the tracker's news
 * items, and tiles from both grids share one unused pool. The viewing methods stamp last-viewed
 * dates in UserDataManager and raise the viewed events that the count badge listens to.
 */
using UnityEngine;
using System.Collections.Generic;
using Facebook;
using Facebook.MiniJSON;
using SimpleJSON;

/// <summary>
/// One challenge, built either from a Graph API app-request dictionary or field by field from a
/// news item.
/// </summary>
public class ChallengeData {
	public ChallengeData() {
		id = null;
		sender = null;
		senderId = null;
		message = null;
		action = null;
		// The timestamp keeps this current local time only when the request has no created_time
		// key.
		timestamp = System.DateTime.Now;
	}

	public ChallengeData(Dictionary<string, object> data) : this() {
		if(data.ContainsKey("id")) {
			id = data["id"].ToString();
		}

		// The sender id and name come from the nested from object.
		if(data.ContainsKey("from")) {
			Dictionary<string, object> parts = data["from"] as Dictionary<string, object>;
			if(parts.ContainsKey("id")) senderId = parts["id"].ToString();
			if(parts.ContainsKey("name")) sender = parts["name"].ToString();
		}

		if(data.ContainsKey("message")) {
			message = data["message"].ToString();
		}

		if(data.ContainsKey("action_type")) {
			action = data["action_type"].ToString();
		}

		// The payload arrives either as a nested dictionary or as a JSON string. The string form
		// is parsed with SimpleJSON, and the dictionary form is read key by key.
		if(data.ContainsKey("data")) {
			Dictionary<string, object> dataParts = data["data"] as Dictionary<string, object>;
			if(dataParts == null) {
				JSONNode parts = JSON.Parse(data["data"].ToString());
				if(parts["game"] != null) game = parts["game"].Value;
				if(parts["score"] != null) score = parts["score"].AsInt;
				if(parts["level"] != null) level = parts["level"].AsInt;
				if(parts["xp"] != null) result = parts["xp"].Value;
			}
			if(dataParts != null && dataParts.ContainsKey("game")) {
				game = dataParts["game"].ToString();
			}
			if(dataParts != null && dataParts.ContainsKey("score")) {
				// For a non-numeric value, TryParse sets score, or level below, to 0.
				int.TryParse(dataParts["score"].ToString(), out score);
			}
			if(dataParts != null && dataParts.ContainsKey("level")) {
				int.TryParse(dataParts["level"].ToString(), out level);
			}
			if(dataParts != null && dataParts.ContainsKey("xp")) {
				result = dataParts["xp"].ToString();
			}
		}

		if(data.ContainsKey("created_time")) {
			// A parsed time is converted to UTC, and readers call ToLocalTime before comparing it
			// with the last-viewed dates. A failed parse leaves DateTime.MinValue, because
			// TryParse assigns its out argument either way.
			if(System.DateTime.TryParse(data["created_time"].ToString(), out timestamp)) {
				timestamp = timestamp.ToUniversalTime();
			}
		}
	}

	public string id;
	public string sender;
	public string senderId;
	public string message;
	public string action;
	public string game;
	public string result;
	public int score;
	public int level;
	public System.DateTime timestamp;
}

public class ChallengePanel : MonoBehaviour {
	public delegate void OnChallengesUpdated(List<ChallengeData> outstandingChallenges);
	public delegate void OnChallengeResultsViewed();

	/// <summary>
	/// Raised with the deduplicated outstanding list after each successful fetch.
	/// </summary>
	public OnChallengesUpdated onChallengesUpdated;
	/// <summary>
	/// Raised from onIncomingChallengesViewed with the same list, after the incoming date has been
	/// stamped.
	/// </summary>
	public OnChallengesUpdated onChallengesViewed;
	/// <summary>
	/// Raised after the result-viewed date has been stamped.
	/// </summary>
	public OnChallengeResultsViewed onChallengesViewedFromPanel;

	// Use this for initialization
	void Start () {
		// Start wires refreshResults to news arrivals and refreshChallenges to the late
		// welcome-data event, and it creates the tile lists that both methods use.
		_dataTracker = GameObject.FindObjectOfType<MenuUserDataTracker>();
		_dataTracker.onNewsItemsReceived += refreshResults;
		_dataTracker.onWelcomeDataReceievedLateUpdate += refreshChallenges;

		_inspector = GameObject.FindObjectOfType<ChallengeInspector>();

		_activeTilesOutstanding = new List<ChallengeTile>();
		_activeTilesResults = new List<ChallengeTile>();
		_unusedTiles = new List<ChallengeTile>();
	}

	public void showChallenges() {
		// The fetch is skipped while one is in flight (spinner visible) or when the last sync is
		// younger than _syncInterval. With an interval of 60 and a last sync at 100 s, calls
		// before 160 s return. A _lastSyncTime of 0 means no sync has happened yet.
		if(_spinner.gameObject.activeSelf) return;
		if(Time.realtimeSinceStartup < _lastSyncTime+_syncInterval && _lastSyncTime > 0) return;
		refreshChallenges();
	}

	public void refreshResults() {
		// clear out old stuff
		_unusedTiles.AddRange(_activeTilesResults);
		foreach(ChallengeTile tile in _activeTilesResults) {
			tile.gameObject.SetActive(false);
		}
		_activeTilesResults.Clear();
		
		foreach(NewsFeedItem item in _dataTracker.newsItemsChallenges) {
			// Only items no more than seven days older than the last results visit are shown; an
			// item eight days older than that visit is skipped.
			if(item.timestamp.ToLocalTime() < UserDataManager.instance.lastViewedChallengeResultDate.AddDays(-7)) {
				continue;
			}

			ChallengeTile tile = null;
		
			// A pooled tile is taken from the front of the pool when one is available; otherwise a
			// new one is cloned from the template under the results grid.
			if(_unusedTiles.Count > 0) {
				tile = _unusedTiles[0];
				_unusedTiles.RemoveAt(0);
			} else {
				GameObject o = NGUITools.AddChild(_resultsTilesGrid.gameObject, _defaultTile.gameObject);
				tile = o.GetComponent<ChallengeTile>();
			}
			
			// Reparenting is needed because a pooled tile may have come from the outstanding grid.
			tile.transform.parent = _resultsTilesGrid.transform;
			tile.GetComponent<UIDragScrollView>().scrollView = _resultsTilesScrollView;
			tile.gameObject.SetActive(true);
			// The news item is turned into ChallengeData so the tile setter can render it. Its
			// token becomes the action, which decides the tile's message branch.
			ChallengeData cd = new ChallengeData();
			cd.action = item.token;
			cd.sender = item.sender;
			cd.senderId = item.senderId;
			cd.message = item.message;
			cd.timestamp = item.timestamp;
			if(item.data.ContainsKey("xp")) {
				cd.result = item.data["xp"];
			}
			if(item.data.ContainsKey("game")) {
				cd.game = item.data["game"];
			}
			
			_activeTilesResults.Add(tile);
			tile.data = cd;
			// When the lookup succeeds, the callback writes the sender's first and last name into
			// this iteration's tile data.
			FB.API("/"+tile.data.senderId+"?fields=first_name,last_name", Facebook.HttpMethod.GET, delegate(FBResult nameResult) {
				if(nameResult.Error == null) {
					Dictionary<string, object> profile = Json.Deserialize(nameResult.Text) as Dictionary<string, object>;
					tile.data.sender = (profile ["first_name"] as string) + " " + (profile ["last_name"] as string);

				}
			}, null);
		}
		
		// The grid is laid out now and again on its next update, and the scroll view returns to
		// its start.
		_resultsTilesGrid.Reposition();
		_resultsTilesGrid.repositionNow = true;
		_resultsTilesScrollView.ResetPosition();

		if(FB.IsInitialized && FB.IsLoggedIn) {
			FB.GetDeepLink(delegate(FBResult deepResult) {
				if(!string.IsNullOrEmpty(deepResult.Text) && !Application.isEditor) {
					System.Uri uri = new System.Uri(deepResult.Text);
					string query = uri.Query;
					if(string.IsNullOrEmpty(query)) {
						return;
					}
					if(query.IndexOf("request_ids") != -1) return;
				}
			});
		}
	}

	public void onResultsViewed() {
		// The tracker's own delegate is invoked, so every subscriber, including refreshResults and
		// the badge, reacts as if news had arrived.
		if(_dataTracker.onNewsItemsReceived != null) {
			_dataTracker.onNewsItemsReceived();
		}
	}

	public void onChallengeResultsViewed() {
		// The date is stamped before the event is raised, so the badge recount compares against
		// the new time.
		UserDataManager.instance.lastViewedChallengeResultDate = System.DateTime.Now;

		if(onChallengesViewedFromPanel != null) {
			onChallengesViewedFromPanel();
		}
	}
	
	public void refreshChallenges() {
		// The sync time is recorded at the start, so showChallenges throttles even while the
		// request is pending.
		_lastSyncTime = Time.realtimeSinceStartup;

		_spinner.gameObject.SetActive(true);
		// clear out old stuff
		_unusedTiles.AddRange(_activeTilesOutstanding);
		foreach(ChallengeTile tile in _activeTilesOutstanding) {
			tile._spinner.gameObject.SetActive(false);
			tile.gameObject.SetActive(false);
		}
		_activeTilesOutstanding.Clear();
		_outstandingTilesGrid.Reposition();
		_outstandingTilesScrollView.ResetPosition();

		_outstandingChallenges = new List<ChallengeData>();

		// When the user is not logged in, the empty label is shown and the spinner stops without
		// any request being made.
		if(FB.IsLoggedIn) {
			_noChallengesLabel.gameObject.SetActive(false);

			FacebookAvatarCache cache = GameObject.FindObjectOfType<FacebookAvatarCache>();
			if(cache == null) {
				// An avatar cache is made sure to exist; if none is found, one is added to this
				// object.
				_avatarCache = NGUITools.AddMissingComponent<FacebookAvatarCache>(this.gameObject);
			} else {
				_avatarCache = cache;
			}

			Dictionary<string, string> requestFields = new Dictionary<string, string>();
			// The requested fields match the keys the ChallengeData constructor reads.
			requestFields.Add("fields", "id,from,to,message,action_type,created_time,data");

			FB.API("/me/apprequests", Facebook.HttpMethod.GET, delegate (FBResult result) {
				// On an error the empty state is shown and the spinner stops; the list stays empty
				// and onChallengesUpdated is not raised.
				if(!string.IsNullOrEmpty(result.Error)) {
					_outstandingTilesGrid.Reposition();
					_noChallengesLabel.gameObject.SetActive(true);
					_spinner.gameObject.SetActive(false);
					return;
				}
				Dictionary<string, object> outerDict = Json.Deserialize(result.Text) as Dictionary<string, object>;
				object requests = null;
				
				if (outerDict != null) outerDict.TryGetValue("data", out requests);
				List<object> scoresList = requests as List<object>;

				_noChallengesLabel.gameObject.SetActive(scoresList.Count == 0);
				
				// Requests without an id are skipped. Requests without a data payload are sent a
				// DELETE and never become challenges.
				foreach (Dictionary<string, object> challenge in scoresList) {
					if(!challenge.ContainsKey("id")) {
						continue;
					}
					if(!challenge.ContainsKey("data")) {
						FB.API("/"+challenge["id"], Facebook.HttpMethod.DELETE, delegate(FBResult deleteResult) {
						}, null);
					} else {
						ChallengeData data = new ChallengeData(challenge);
						_outstandingChallenges.Add(data);
					}
				}

				// Challenges are grouped by the key "game@senderId", so two "memory" challenges
				// from sender 42 share "memory@42".
				Dictionary<string, List<ChallengeData>> dataLookup = new Dictionary<string, List<ChallengeData>>();
				foreach(ChallengeData data in _outstandingChallenges) {
					if(!dataLookup.ContainsKey(data.game+"@"+data.senderId)) {
						dataLookup[data.game+"@"+data.senderId] = new List<ChallengeData>();
					}
					dataLookup[data.game+"@"+data.senderId].Add(data);
				}
				foreach(string key in dataLookup.Keys) {
					// Each group is sorted by descending score, so index 0 is kept. Scores 300,
					// 500 and 200 sort to 500, 300, 200, and the 300 and 200 entries are removed
					// from the list and deleted through the API.
					dataLookup[key].Sort(delegate(ChallengeData left, ChallengeData right) {
						return right.score.CompareTo(left.score);
					});
					if(dataLookup[key].Count > 1) {		// remove entries for the same game from the same sender, keep the one w/ max score. defined by sorted list.
						for(int i = 1;i < dataLookup[key].Count;i++) {
							ChallengeData staleChallenge = dataLookup[key][i];
							_outstandingChallenges.Remove(staleChallenge);

							FB.API("/"+dataLookup[key][i].id, Facebook.HttpMethod.DELETE, delegate(FBResult deleteResult) {
							}, null);
						}
					}
				}
				// Outstanding tiles are filled from the same pool, or cloned under the outstanding
				// grid when the pool is empty.
				foreach(ChallengeData data in _outstandingChallenges) {
					ChallengeTile tile = null;
					
					if(_unusedTiles.Count > 0) {
						tile = _unusedTiles[0];
						_unusedTiles.RemoveAt(0);
					} else {
						GameObject o = NGUITools.AddChild(_outstandingTilesGrid.gameObject, _defaultTile.gameObject);
						tile = o.GetComponent<ChallengeTile>();
					}

					tile.gameObject.SetActive(true);
					tile.transform.parent = _outstandingTilesGrid.transform;

					_activeTilesOutstanding.Add(tile);
					tile.data = data;
					tile.GetComponent<UIDragScrollView>().scrollView = _outstandingTilesScrollView;
				
					FB.API ("/" + data.senderId+"?fields=first_name,last_name", Facebook.HttpMethod.GET, delegate(FBResult nameResult) {
						Dictionary<string,object> profile = Json.Deserialize(nameResult.Text) as Dictionary<string,object>;
						tile.data.sender = (profile["first_name"] as string) + " " + (profile["last_name"] as string);
					}, null);
				}

				_spinner.gameObject.SetActive(false);
				_outstandingTilesGrid.Reposition();
				_outstandingTilesGrid.repositionNow = true;
				_outstandingTilesScrollView.ResetPosition();

				// Listeners receive the list only after the duplicates have been removed.
				if(onChallengesUpdated != null) onChallengesUpdated(_outstandingChallenges);
			}, requestFields);
		} else {
			_outstandingTilesGrid.Reposition();
			_noChallengesLabel.gameObject.SetActive(true);
			_spinner.gameObject.SetActive(false);
		}
	}

	public void onIncomingChallengesViewed() {
		// The date is stamped before counting, so newCount compares against the time that was just
		// set.
		UserDataManager.instance.lastViewedChallengeIncomingDate = System.DateTime.Now;
		// Before any fetch has filled the list it is null, so only the navigation event is logged
		// and no listener is notified.
		if(_outstandingChallenges == null) { 
			Analytics.LogEvent("UI Navigate_"+UserDataManager.instance.accountTypeString+" Main Social_Challenges_Incoming");
			return;
		}

		System.Collections.Generic.Dictionary<string, string> viewedMetrics = new Dictionary<string,string>();
		int totalCount = 0;
		int newCount = 0;
			
		foreach(ChallengeData data in _outstandingChallenges) {
			if(data.timestamp.ToLocalTime() > UserDataManager.instance.lastViewedChallengeIncomingDate) { 
				newCount++;
			}
			totalCount++;
		}
		
		viewedMetrics.Add("Total", totalCount.ToString());
		viewedMetrics.Add("New", newCount.ToString());

		Analytics.LogEvent("UI Navigate_"+UserDataManager.instance.accountTypeString+" Main Social_Challenges_Incoming");
		// Raising the event makes the badge recount the incoming challenges against the new date.
		if(onChallengesViewed != null) onChallengesViewed(_outstandingChallenges);
	}

	/// <summary>
	/// Handles an app-request response the same way as the callback inside refreshChallenges. It
	/// appends to _outstandingChallenges, which has to exist already.
	/// </summary>
	void refreshChallengesResult(FBResult result) {
		if(!string.IsNullOrEmpty(result.Error)) {
			_outstandingTilesGrid.Reposition();
			_noChallengesLabel.gameObject.SetActive(true);
			_spinner.gameObject.SetActive(false);
			return;
		}
		Dictionary<string, object> outerDict = Json.Deserialize(result.Text) as Dictionary<string, object>;
		object requests = null;
		
		if (outerDict != null) outerDict.TryGetValue("data", out requests);
		List<object> scoresList = requests as List<object>;

		_noChallengesLabel.gameObject.SetActive(scoresList.Count == 0);
		
		foreach (Dictionary<string, object> challenge in scoresList) {
			if(!challenge.ContainsKey("id")) {
				continue;
			}
			if(!challenge.ContainsKey("data")) {
				FB.API("/"+challenge["id"], Facebook.HttpMethod.DELETE, delegate(FBResult deleteResult) {

				}, null);
			} else {
				ChallengeData data = new ChallengeData(challenge);
				_outstandingChallenges.Add(data);
			}
		}
		
		Dictionary<string, List<ChallengeData>> dataLookup = new Dictionary<string, List<ChallengeData>>();
		foreach(ChallengeData data in _outstandingChallenges) {
			if(!dataLookup.ContainsKey(data.game+"@"+data.senderId)) {
				dataLookup[data.game+"@"+data.senderId] = new List<ChallengeData>();
			}
			dataLookup[data.game+"@"+data.senderId].Add(data);
		}
		foreach(string key in dataLookup.Keys) {
			dataLookup[key].Sort(delegate(ChallengeData left, ChallengeData right) {
				return right.score.CompareTo(left.score);
			});
			// The tile loop below takes pooled tiles first, as in refreshChallenges.
			if(dataLookup[key].Count > 1) {		// remove entries for the same game from the same sender, keep the one w/ max score. defined by sorted list.
				for(int i = 1;i < dataLookup[key].Count;i++) {
					ChallengeData staleChallenge = dataLookup[key][i];
					_outstandingChallenges.Remove(staleChallenge);

							FB.API("/"+dataLookup[key][i].id, Facebook.HttpMethod.DELETE, delegate(FBResult deleteResult) {

							}, null);
				}
			}
		}
		foreach(ChallengeData data in _outstandingChallenges) {
			ChallengeTile tile = null;
					
			if(_unusedTiles.Count > 0) {
				tile = _unusedTiles[0];
				_unusedTiles.RemoveAt(0);
			} else {
				GameObject o = NGUITools.AddChild(_outstandingTilesGrid.gameObject, _defaultTile.gameObject);
				tile = o.GetComponent<ChallengeTile>();
			}

			tile.gameObject.SetActive(true);
			tile.transform.parent = _outstandingTilesGrid.transform;

			_activeTilesOutstanding.Add(tile);
			tile.data = data;
			tile.GetComponent<UIDragScrollView>().scrollView = _outstandingTilesScrollView;
				
			FB.API ("/" + data.senderId+"?fields=first_name,last_name", Facebook.HttpMethod.GET, delegate(FBResult nameResult) {
				Dictionary<string,object> profile = Json.Deserialize(nameResult.Text) as Dictionary<string,object>;
				tile.data.sender = (profile["first_name"] as string) + " " + (profile["last_name"] as string);
			}, null);
		}

		_spinner.gameObject.SetActive(false);
		_outstandingTilesGrid.Reposition();
		_outstandingTilesGrid.repositionNow = true;
		_outstandingTilesScrollView.ResetPosition();
		
		if(onChallengesUpdated != null) onChallengesUpdated(_outstandingChallenges);
	}
	
	public ChallengeTile _defaultTile;

	public UIGrid _outstandingTilesGrid;
	public UIScrollView _outstandingTilesScrollView;

	public UIGrid _resultsTilesGrid;
	public UIScrollView _resultsTilesScrollView;

	List<ChallengeTile> _activeTilesOutstanding;
	List<ChallengeTile> _activeTilesResults;
	/// <summary>
	/// A single pool is shared by both grids; tiles from either grid return here and can be reused
	/// for the other.
	/// </summary>
	List<ChallengeTile> _unusedTiles;
	public int _tilesCacheDefaultSize;
	ChallengeInspector _inspector;
	Coroutine _challengeProcessor;

	public GameObject _spinner;
	public UILabel _noChallengesLabel;
	List<ChallengeData> _outstandingChallenges;
	FacebookAvatarCache _avatarCache;

	MenuUserDataTracker _dataTracker;
	/// <summary>
	/// Holds Time.realtimeSinceStartup at the start of the last fetch; it stays 0 until the first
	/// refresh.
	/// </summary>
	float _lastSyncTime;
	public float _syncInterval;
}
