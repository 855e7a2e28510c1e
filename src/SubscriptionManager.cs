/*
 * Two UI components. One is a product button that holds store data and shows or hides a
 * recommended banner. The other is a launch button that, when clicked, asks the scene's
 * SubscriptionPage to show an upsell for its enclosing Panel's name.
 */
using UnityEngine;

public class SubscriptionButton : MonoBehaviour {
	public UILabel _description;
	public UILabel _price;
	public UILabel _discountPrice;
	public UILabel _periodicPrice;
	public UIWidget _recommendedBanner;

	public string productId { get; set; }
	public bool oneTimeUse { get; set; }
	public float price { get; set; }
	public string currency { get; set; }
	public bool recommended {
		// With no banner, recommended reads false and setting it is ignored.
		get { return _recommendedBanner != null && _recommendedBanner.gameObject.activeSelf; }
		set { if(_recommendedBanner != null) { _recommendedBanner.gameObject.SetActive(value); } }
	}
}

public class SubscriptionLaunchButton : MonoBehaviour {
	private string _panelName;
	public bool _shortVersion = false;

	// Use this for initialization
	void Start () {
		// The panel name is captured once here and later passed to showUpsell.
		_panelName = NGUITools.FindInParents<Panel>(gameObject).name;
			var button = GetComponent<UIButton>();
			var tween = GetComponent<UIPlayTween>();
			var trigger = GetComponent<UIEventTrigger>();
			if(trigger == null) {
				trigger = NGUITools.AddMissingComponent<UIEventTrigger>(gameObject);
			}
			// A missing trigger is added just above, so the UIButton and UIPlayTween branches run
			// only if that call returns null.
			if(trigger != null) {
				trigger.onClick.Add(new EventDelegate(onShowUpsell));
			} else if (button != null) {
				button.onClick.Add(new EventDelegate(onShowUpsell));
			} else if (tween != null) {
				tween.onFinished.Add(new EventDelegate(onShowUpsell));
			}
	}

	private void onShowUpsell() {
		var manager = FindObjectOfType<SubscriptionPage>();
		// If the scene has no SubscriptionPage, the click does nothing.
		if(manager != null) {
			manager.showUpsell(_panelName, _shortVersion);
		}
	}
}
