/*
 * Feeds a ChartGraph with daily brain scores for one domain category, or the overall score for
 * Brain. Start tints the graph's lines and points with the domain colour, sets the domain name and
 * sprites, and subscribes updateCharts to the welcome-data event. updateCharts then computes
 * scores, date labels and y bounds, and plots them oldest first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI.Extensions;
using Random = UnityEngine.Random;

public class BrainScoreChart : MonoBehaviour {

	public DomainCategory _category;
	public int _sampleDays;
	
	
	public UISprite _domainSpriteLarge;
	public UISprite _domainSpriteSmall;
	public UILabel _domainLabel;
	
	private ChartGraph _domainGraph;
	
	void Start () {
		_domainGraph = GetComponentInChildren<ChartGraph>();
		//if not overall
		if(_category != DomainCategory.Brain){
			foreach (var graph in _domainGraph.GetComponentsInChildren<UILineRenderer>()) {
				graph.color = DomainColorizer.domainColors[_category];
			}
			foreach (var point in _domainGraph.GetComponentsInChildren<ChartPoint>(true)) {
				foreach (var sprite in point.GetComponentsInChildren<UISprite>(true)) {
					sprite.color = DomainColorizer.domainColors[_category];
				}
			}
			
			_domainLabel.text = Localization.Get(_category.ToString());
			if(_domainSpriteLarge != null){
				_domainSpriteLarge.spriteName = _category.ToString() + "_large";
			}
			if(_domainSpriteSmall != null){
				_domainSpriteSmall.spriteName = _category.ToString() + "_small";
			}
		}
		
		//on welcome data received update charts
		MenuUserDataTracker userDataTracker = FindObjectOfType<MenuUserDataTracker>();
		userDataTracker.onWelcomeDataReceieved += updateCharts;	
	}
	
	public void updateCharts(){
		// Drops the year and trims separators at either end: M/d/yyyy becomes M/d/ and then M/d.
		string shortDateFormat = CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern.Replace("yyyy",string.Empty).Trim(new char[]{'/', ',', '.', '-', ' '});
		List<float> scores = new List<float>(_sampleDays);
		List<string> labels = new List<string>(_sampleDays);
		for (int sampleDay = 0; sampleDay < _sampleDays; sampleDay++) {
			if(_category == DomainCategory.Brain){
				scores.Add(Mathf.RoundToInt(UserDataManager.instance.calculateOverallBrainFactor(sampleDay) * 400));
			}else{
				scores.Add(Mathf.RoundToInt(UserDataManager.instance.calculateDailyBrainFactor(_category, sampleDay) * 400));
			}
			// Only today, the middle day and the oldest day get dates; with 7 days those are days
			// 0, 3 and 6.
			string label = sampleDay == 0 || sampleDay == _sampleDays / 2 || sampleDay == _sampleDays - 1 ? DateTime.Now.Date.AddDays(-sampleDay).ToString(shortDateFormat) : string.Empty;
			// Blank labels are kept only when the graph's _ticksX is 0 or one less than
			// _sampleDays; otherwise only dated labels are passed on.
			if(_domainGraph._ticksX == 0 || _domainGraph._ticksX == _sampleDays - 1 || !string.IsNullOrEmpty(label)){
				labels.Add(label);
			}
		}
		
		
		scores.Reverse();
		labels.Reverse();
		
		// Bounds snap outward to multiples of 25 within 0 to 800, so scores from 112 to 263 give a
		// range of 100 to 275.
		_domainGraph._maxY = Mathf.Min(800, Mathf.CeilToInt(Mathf.Max(scores.ToArray())/25f)*25f);
		_domainGraph._minY = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(scores.ToArray())/25f)*25f);
		
		if(_domainGraph._maxY < 50){
			_domainGraph._maxY = 50;
		}
		
		// Together with the check above, this keeps the range at least 50 wide.
		if(_domainGraph._minY > _domainGraph._maxY-50){
			_domainGraph._minY = _domainGraph._maxY-50;
		}
		List<string> _domainGraphYLabels = new List<string>();
		_domainGraphYLabels.Add(_domainGraph._maxY.ToString("N0"));
		_domainGraphYLabels.Add(Mathf.RoundToInt((_domainGraph._maxY - _domainGraph._minY)*0.5f+_domainGraph._minY).ToString("N0"));
		_domainGraphYLabels.Add(_domainGraph._minY.ToString("N0"));
		
		_domainGraph.plot(scores,labels,_domainGraphYLabels);
		
	}
	
}
