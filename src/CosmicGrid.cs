/*
 * Lays out the CosmicCountNumber children as a width-by-height UIGrid. It shows only as many cells
 * as fit, sizes them, assigns depths, names and fall delays, and later sends every cell off screen
 * with staggered delays.
 */
using UnityEngine;

public class CosmicGrid : MonoBehaviour 
{
	public int _startingDepth;
	public int _size;
	public int _padding;
	public int _width;
	public int _height;
	public float _fallTweenDelay;

	public CosmicCountNumber this[int index] { get{ return _numbers[index]; } }

	CosmicCountNumber[] _numbers;
	
	// Use this for initialization
	void Start () 
	{
		_numbers = GetComponentsInChildren<CosmicCountNumber>();
	}

	[ContextMenu("Reposition")]
	void OnReposition()
	{
		_numbers = GetComponentsInChildren<CosmicCountNumber>();
		if( Application.isEditor && !Application.isPlaying ) 
		{
			Reposition( _width, _height );
		}
	}
	
	public void Reposition( int width, int height )
	{
		// The stored size is kept at least 1, but the loops below use the raw arguments.
		_width = Mathf.Max( width, 1 );
		_height = Mathf.Max( height, 1 );
		
		int padding = 0;
		foreach( CosmicCountNumber counter in _numbers )
		{
			// Only the first width*height children stay active.
			if( padding ++ >= width*height )
			{
				counter.gameObject.SetActive(false);
			}
			else
			{
				counter.gameObject.SetActive(true);
			}
		}

		UIGrid grid = GetComponent<UIGrid>();
		grid.maxPerLine = width;
		grid.cellWidth = _size + _padding;
		grid.cellHeight = _size + _padding;
		grid.Reposition();

		padding = 0;
		foreach( CosmicCountNumber counter in _numbers )
		{
			if( padding >= width*height ) continue;

			UISprite UISprite = counter.GetComponent<UISprite>();
			UISprite.width = _size;
			UISprite.height = _size;

			// Each cell takes two depth slots, its sprite and then its label just above it.
			UISprite.depth = padding*2 + _startingDepth;
			counter.GetComponentInChildren<UILabel>().depth = UISprite.depth + 1;

			counter.gameObject.name = "number " + padding++.ToString("D3");

			TweenPosition tween = counter.GetComponent<TweenPosition>();
			if( tween != null )
			{
				// The counter was already incremented in the name line, so in a 3x3 grid cell 0
				// waits 9 delays and the last cell waits one, and later cells fall in first.
				tween.delay = ( (width*height) - padding ) * _fallTweenDelay + _fallTweenDelay;
			}
		}
	}

	public void startFallOff() //transition this grid off the screen
	{
		float fallTime = 0;
		// Iterating from the last cell, the delay grows only for cells still in Appearing; the
		// other cells share the current delay.
		for( int i = _numbers.Length-1; i >= 0; i-- )
		{
			if( _numbers[i].state == CosmicCountNumber.State.Appearing )
			{
				fallTime += _fallTweenDelay;
			}
			_numbers[i].GetComponent<TweenPosition>().delay = fallTime;
			_numbers[i].state = CosmicCountNumber.State.Disappearing;
		}
	}
}
