/*
 * Holds one answer label on the dragon. word stores and shows a value, text only changes what is
 * shown, and visible sets the label's alpha. correctAnswer and lures are kept for other code. The
 * label is found in Start, so the setters need Start to have run.
 */
using UnityEngine;
using System.Collections.Generic;

public class OpposingDragonTarget : MonoBehaviour 
{
	private string _word;
	
	private UILabel _text;
	
	private string _correctAnswer;
	
	private List<string> _lures;
	
	public string word
	{
		set
		{
			_word = value;
			text = value;
		}
	}
	public string text
	{
		set
		{
			_text.text = value;
		}
	}
	
	public bool visible
	{
		set
		{
			_text.alpha = (value? 1:0);
		}
	}
	
	public string correctAnswer
	{
		get
		{
			return _correctAnswer;
		}
		set
		{
			_correctAnswer = value;
		}
	}
	
	public List<string> lures
	{
		get
		{
			return _lures;
		}
		set
		{
			_lures = value;
		}
	}
	
	// Use this for initialization
	void Start () 
	{
		_text = GetComponentInChildren<UILabel>();
	}
}
