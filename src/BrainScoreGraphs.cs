/*
 * Drives a ring of domain gauges. Each BrainDomainGauge draws one arc of a filled circular sprite,
 * with a pin and a label. On the welcome-data event, BrainScoreGauge sizes the arcs from each
 * domain's daily score so they tile the circle end to end. It also shows the overall brain score.
 */
using System.Linq;
using UnityEngine;

public class BrainDomainGauge : MonoBehaviour {
	
	public UIWidget _pin;
	public UILabel _text;
	private UISprite _sprite;
	
	public DomainCategory _category;
	
	public void mainmenuSetGauge(float min, float max, string domain = "", float level = 0, string textFormat = "", string tag = "") {
		if(_pin != null){
			_pin.alpha = level > 0 ? 1 : 0;
			// min and max are fractions of a full turn, and the pin points at the arc's middle:
			// min 0.25 and max 0.5 rotate the sprite 90 degrees, fill 0.25 and set the pin at 135.
			_pin.transform.localRotation = Quaternion.AngleAxis(180f * (max - min) + min * 360f, Vector3.back);
		}
		if(_text != null){
			_text.alpha = level > 0 ? 1 : 0;
			_text.text = string.Format(textFormat, domain, level, tag);
		}
		if(_sprite != null){
			_sprite.transform.localRotation = Quaternion.AngleAxis(min * 360f, Vector3.back);
			_sprite.fillAmount = max - min;
		}
	}
	
	/// <summary>
	/// Here max alone sets the fill, and the text gets level, xp and tag.
	/// </summary>
	public void setGauge(float min, float max, int level, int xp, string textFormat, string tag) {
		if(_pin != null){
			_pin.alpha = xp > 0 ? 1 : 0;
			_pin.transform.localRotation = Quaternion.AngleAxis(180f * (max - min) + min * 360f, Vector3.back);
		}
		if(_text != null){
			_text.alpha = xp > 0 ? 1 : 0;
			_text.text = string.Format(textFormat, level, xp, tag);
		}
		if(_sprite != null){
			_sprite.fillAmount = max;
		}
	}
	
	void Start () {
		_sprite = GetComponent<UISprite>();
		setGauge(0, 0, 0, 0, string.Empty, string.Empty);
	}
}

public class BrainScoreGauge : MonoBehaviour {
	
	[Multiline]
	private string _domainScoreLabelFormat;
	
	public UILabel _brainScoreLabel;
	public UILabel _brainScoreHeading;
	public UISprite _domainGaugeBackground;
	public TweenAlpha _domainGaugeTween;
	public BrainDomainGauge[] _domainGauges;

	void Start () {
		// Puts the domain name on the first line and the score, without decimals, on the second.
		_domainScoreLabelFormat = "{0}\n{1:N0}";
		_brainScoreLabel.text = string.Empty;
		_domainGaugeTween.ResetToBeginning();
		
		MenuUserDataTracker userDataTracker = FindObjectOfType<MenuUserDataTracker>();
		userDataTracker.onWelcomeDataReceieved += updateGauges;	
	}
	
	private void updateGauges(){
		_domainGaugeTween.PlayForward();
		float fullTotal = 0;
		float total = 0;
		float[] rawScores = new float[_domainGauges.Length];
		float[] domainScores = new float[_domainGauges.Length];
		for (int i = 0; i < rawScores.Length; i++) {
			rawScores[i] = UserDataManager.instance.calculateDailyBrainFactor(_domainGauges[i]._category, 0, null) * 400;
			//Use a minimum of half a point on the spinner for scores that are 0, -1
			if(rawScores[i] > 0){
				fullTotal += rawScores[i];
			}
		}
		for (int i = 0; i < rawScores.Length; i++) {
			// Every arc gets at least half the mean positive score. Raw scores 200, 100, 0 and
			// -400 give fullTotal 300 and a floor of 37.5, so the arcs are 200, 100, 37.5 and 37.5
			// out of a total of 375. Only the positive ones show their pin and text.
			domainScores[i] = Mathf.Max(0.5f, fullTotal / _domainGauges.Length*0.5f, rawScores[i]);
			total += domainScores[i];
		}
		
		float start = 0;
		int zeroed = 0;
		for (int i = 0; i < _domainGauges.Length; i++) {
			// With no positive score the circle is split evenly, gauge i covering i/n to (i+1)/n.
			if(fullTotal == 0){
				_domainGauges[i].mainmenuSetGauge((float)zeroed / _domainGauges.Length, (float)(++zeroed) / _domainGauges.Length, string.Empty, 0,  string.Empty, string.Empty);
			}else{
				if(domainScores[i] < 0){
					_domainGauges[i].mainmenuSetGauge(0, 0, string.Empty, 0,  string.Empty, string.Empty);
				}else{
					_domainGauges[i].mainmenuSetGauge(start / total, (start + domainScores[i]) / total, Localization.Get("Gauge_" + _domainGauges[i]._category), rawScores[i], _domainScoreLabelFormat, string.Empty);
					start += domainScores[i];
				}
			}
		}
		float brainScore = UserDataManager.instance.calculateOverallBrainFactor(0) * 400;
		_brainScoreLabel.text = brainScore < 0 ? "???" : brainScore.ToString("N0");
	}
	
}
