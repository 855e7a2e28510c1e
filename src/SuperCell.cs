using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class SuperCell : MonoBehaviour
{
	// background color
	private UISprite _background;
	public Color backgroundColor
	{
		get { return _background.color; }
		set { _background.color = value; }
	}
	
	// shape color
	private UISprite _shape;
	
	public string shapeName
	{
		get { return _shape.spriteName; }
		set { _shape.spriteName = value; }
	}

	private TweenAlpha _alphaTween;
	
	// visible ?
	public bool visible
	{
		// Counts as visible as soon as the fade-in has started, even while it is still partly
		// transparent.
		get { return _alphaTween.value > 0; }
		set
		{
			_alphaTween.Play(value);
		}
	}
	
	public bool allowInput
	{
		set { collider.enabled = value; }
	}

	//cell edges are horizontal or vertical
	public bool vertical { get; set; }
	public string correctShape { get; set; }
	public string incorrectShape { get; set; }
	public bool locked { get; set; }
	//length of words that can overlap this cell
	public List<int> words { get; set; }

	// Awake, not Start: SuperConnector.Start reads the first cell's background colour before the cells have started.
	void Awake ()
	{
		_background = GetComponent<UISprite>();
		
		var shapes = GetComponentsInChildren<UISprite>();
		
		// The last child sprite that is not the background becomes the shape.
		foreach (UISprite s in shapes) {
			if (_background != s) {
				_shape = s;
			}
		}
		
		_alphaTween = _background.GetComponent<TweenAlpha>();
		_alphaTween.ResetToBeginning();
	}
	
	private void OnDragOver (GameObject other)
	{
		var startWord = other.GetComponent<SuperWord>();
		if (startWord == null)
			return;

		//is the word the correct length for the slot its in?
		if(!locked && words.Contains(startWord.shapes.Count))
		{
			if (startWord.shapes.Contains(this))
			{
				//change orientation of the word
				Vector3 wordDirection = 
					(startWord.shapes[startWord.shapes.Count - 1].transform.localPosition -
					 startWord.shapes[0].transform.localPosition).normalized;
				// A word laid out along the y axis, with x change 0, is treated as rotated when
				// over one of its own cells.
				startWord.rotated = wordDirection.x == 0.0f;
			}
			else
			{
				startWord.rotated = vertical;
			}
		}
	}
}
