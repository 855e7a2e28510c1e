/*
 * Keeps a badge showing how many challenge items are new since the user last looked at them. Start
 * subscribes to the news tracker and the challenge panel. Result notifications recount news items
 * newer than the last-viewed result date, and incoming-challenge lists are recounted against the
 * last-viewed incoming date. Each recount stores its own half and calls updateLabels, which adds
 * up only the halves enabled by the two public flags.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;

public class ChallengeCountBadge : MonoBehaviour {

	Text _text;
	UILabel _label;
	// Use this for initialization
	void Start () {
		_label = GetComponentInChildren<UILabel>();
		_text = GetComponentInChildren<Text>();
		// The tweens are rewound here, and updateLabels later plays them forward or back.
		_tweens = GetComponents<UITweener>();
		foreach(UITweener tween in _tweens) {
			tween.ResetToBeginning();
		}

		MenuUserDataTracker dataTracker = GameObject.FindObjectOfType<MenuUserDataTracker>();
		dataTracker.onNewsItemsReceived += onChallengeResultsReceived;

		ChallengePanel panel = GameObject.FindObjectOfType<ChallengePanel>();
		panel.onChallengesUpdated += onChallengesUpdated;
		panel.onChallengesViewed += onChallengesUpdated;
		panel.onChallengesViewedFromPanel += onChallengeResultsReceived;
	}

	void onChallengeResultsReceived() {
		MenuUserDataTracker dataTracker = GameObject.FindObjectOfType<MenuUserDataTracker>();
		// The news list reference is captured on the first call and reused on later calls.
		if(_challengeResults == null) {
			_challengeResults = dataTracker.newsItemsChallenges;
		}
		int newCount = 0;
			
		foreach(NewsFeedItem data in _challengeResults) {
			if(data.timestamp.ToLocalTime() > UserDataManager.instance.lastViewedChallengeResultDate) { 
				newCount++;
			}
		}
		
		_completedCount = newCount;
		updateLabels();
	}
	
	void onChallengesUpdated(List<ChallengeData> challenges) {
		int newCount = 0;
			
		foreach(ChallengeData data in challenges) {
			if(data.timestamp.ToLocalTime() > UserDataManager.instance.lastViewedChallengeIncomingDate) { 
				newCount++;
			}
		}
		
		_incomingCount = newCount;
		updateLabels();
	}

	void updateLabels() {
		int totalCount = 0;
		if(_showCompleted) totalCount += _completedCount;
		if(_showIncoming) totalCount += _incomingCount;
		
		if(_label != null) _label.text = totalCount.ToString();
		if(_text != null) _text.text = totalCount.ToString();
		foreach(UITweener tween in _tweens) {
			// Play(true) runs the tweens forward and Play(false) runs them in reverse, so a total
			// of 3 plays forward and a total of 0 plays back.
			tween.Play(totalCount > 0);
		}

		// The uGUI variant is hidden through its CanvasGroup, which must exist on this object;
		// alpha is set back to one when the count rises again.
		if(_text != null) {
			GetComponent<CanvasGroup>().alpha = totalCount == 0 ? 0 : 1;
		}
	}

	UITweener[] _tweens;
	int _incomingCount;
	int _completedCount;
	/// <summary>
	/// With both flags set, 2 new results and 1 new incoming challenge give a badge of 3.
	/// </summary>
	public bool _showIncoming;
	public bool _showCompleted;
	List<NewsFeedItem> _challengeResults;
}
