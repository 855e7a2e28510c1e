/*
 * Shows a prompt label and a clue for one answer, with a sprite whose width tween plays when
 * strike() marks the prompt answered and rewinds on reset(). Start finds child labels named
 * "Label" and "Clue". Enlarge and Shrink play the clue's scale tween forward or back.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

public class PufferPrompt : MonoBehaviour {
	UILabel _label;
	UILabel _clue;
	UIWidget _widget;
	TweenWidth _width;
	TweenScale _clueScaleTween;

	string _answer;
	bool _answered;
	
	public List<string> chunks {
		get; set;
	}
	
	public int chunksUsed {
		get; set;
	}
	
	public bool answered {
		get {
			return _answered;
		}
	}
	
	public string text {
		set {
			_label.text = value;
		}
	}

	public string answer {
		get {
			return _answer;
		}
		set {
			_answer = value;
		}
	}
	
	public string clue {
		get {
			return _clue.text;
		}
		set {
			_clue.text = value;
		}
	}
	
	public UILabel clueLabel {
		get {
			return _clue;
		}
	}

	public int size {
		set {
			_label.fontSize = value;
		}
	}

	public void reset() {
		// Hiding the sprite and rewinding its width tween undoes strike(), so the prompt can be
		// reused.
		_width.GetComponent<UISprite>().alpha = 0f;
		_width.ResetToBeginning();		
		_answered = false;
	}

	public void strike() {
		_width.GetComponent<UISprite>().alpha = 1f;
		_width.PlayForward();
		
		_answered = true;
	}

	// Use this for initialization
	void Start () {
		UILabel[] labels = GetComponentsInChildren<UILabel>();
		_widget = GetComponent<UIWidget>();
		// Single throws unless exactly one child label has each name.
		_label = labels.Single(label => label.name == "Label");
		_clue = labels.Single(label => label.name == "Clue");
		_width = GetComponentInChildren<TweenWidth>();
		_clueScaleTween = _clue.GetComponent<TweenScale>();
		
		_answered = false;
	}
	
	public void Enlarge() {
		_clueScaleTween.PlayForward();
	}
	
	public void Shrink() {
		_clueScaleTween.PlayReverse();
	}
}
