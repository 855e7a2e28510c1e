/*
 * Scroll bar with one dot per step. The first sprite under the background's grid is the template,
 * and ForceUpdate clones it until there are numberOfSteps dots, hides extras and repositions the
 * grid.
 */
using UnityEngine;
using System.Collections.Generic;

public class DottedScrollBar : UIScrollBar
{
	private UIGrid 						_dotGrid;
	private UISprite 					_firstDot;
	private List<UISprite> 				_allDots;
	
	protected override void OnStart()
	{
		_dotGrid = backgroundWidget.GetComponentInChildren<UIGrid>();
		_firstDot = _dotGrid.GetComponentInChildren<UISprite>();
		_allDots = new List<UISprite>();
		_allDots.Add(_firstDot);
		
		base.OnStart();
	}
	
	public override void ForceUpdate ()
	{
		base.ForceUpdate ();
		if (_dotGrid == null || _firstDot == null)
			return;
		for (int i = _allDots.Count; i < numberOfSteps; i ++)
		{
			_allDots.Add(NGUITools.AddChild(_dotGrid.gameObject, _firstDot.gameObject).GetComponent<UISprite> ());
		}
		for (int i = 0; i < _allDots.Count; i ++)
		{
			_allDots[i].gameObject.SetActive(i < numberOfSteps);
		}
		_dotGrid.Reposition();
		
		UIWidget gridWidget = _dotGrid.GetComponent<UIWidget>();
		// The width runs from the first dot's centre to the last. For example, cellWidth 20 with 5
		// steps gives 80.
		gridWidget.width = (int)_dotGrid.cellWidth * (numberOfSteps - 1);
	}
}
