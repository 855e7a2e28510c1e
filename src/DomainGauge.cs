/*
 * Shows one domain's result as a fill bar and a label. score stores an int and formats it with
 * _scoreFormat, while factor writes raw text to the same label.
 */
using UnityEngine;

public class DomainGauge : MonoBehaviour {

	public DomainCategory	_category;
	public UISprite			_bar;
	public UILabel			_score;
	public string			_scoreFormat;
	
	private int _currentScore;
	
	public float fillAmount
	{
		get {return _bar.fillAmount;}
		set {_bar.fillAmount = value;}
	}
	
	public string factor
	{
		set {_score.text = value;}
	}

	public int score
	{
		get {return _currentScore;}
		set 
		{
			_currentScore = value; 
			_score.text = value.ToString(_scoreFormat);
		}
	}
	
	// Use this for initialization
	void Start () {
		fillAmount = 0f;
		if (_score)
		{
			_score.text = string.Empty;
		}
	}
}
