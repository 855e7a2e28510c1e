/*
 * Pools fish: Start gathers child fish, clones the first up to _tankCapacity, hides them all and
 * measures the tank. Setting activeFishCount returns every fish to the pool and then activates the
 * requested number. Each gets a random size, color, delay and speed, starts just past the left or
 * right edge, and swims to a random point. onFishTweenFinished sends a fish to a new point while
 * any fish are active. scatter drives all fish out past the edges. fishColors must be set before
 * activeFishCount.
 */
using System.Collections.Generic;
using UnityEngine;

public class RunawayFishTank : MonoBehaviour
{
	private RunawayFish[] _allFishies;
	private List<RunawayFish> _activeFish;
	private List<RunawayFish> _inactiveFish;

	[TooltipRangeAttribute("ambient fish move delay min", 0f, 5f)]
	public float _moveDelayMin;
	[TooltipRangeAttribute("ambient fish move delay max", 0f, 5f)]
	public float _moveDelayMax;
	[TooltipRangeAttribute("ambient fish min speed", 0f, 5f)]
	public float _moveSpeedMin;
	[TooltipRangeAttribute("ambient fish max speed", 0f, 15f)]
	public float _moveSpeedMax;
	[TooltipRangeAttribute("ambient fish max move distance (screen space -1 to 1)", 0f, 5f)]
	public float _moveDistanceRange;
    [TooltipRangeAttribute("ambient fish min size", 10, 200)]
	public int _fishSizeMin;
    [TooltipRangeAttribute("ambient fish max size", 10, 200)]
	public int _fishSizeMax;
	private float _tankHalfWidth;
	private float _tankHalfHeight;

	//this is how many pooled fish are available to swim
	//about
	public int _tankCapacity;
	public int activeFishCount
	{
		get
		{
			return _activeFish.Count;
		}
		set
		{
			// Every fish is hidden first, so setting the same count again reshuffles the whole
			// school.
			foreach(RunawayFish fish in _activeFish)
			{
				fish.gameObject.SetActive(false);
			}
			_inactiveFish.AddRange(_activeFish);
			_activeFish.Clear();

			for(int i = 0; i < value; i++)
			{
				// Requests beyond the pool size are ignored.
				if(_inactiveFish.Count > 0)
				{
					RunawayFish fish = _inactiveFish[0];
					_inactiveFish.Remove(fish);
					_activeFish.Add(fish);
					fish.gameObject.SetActive(true);
					fish.reset();
					// The int overload excludes the maximum, e.g. 10 and 200 give 10 to 199.
					fish.size = Random.Range(_fishSizeMin, _fishSizeMax);
					fish.color = _fishColors[Random.Range(0, _fishColors.Count)];
					fish.moveDelay = Random.Range(_moveDelayMin, _moveDelayMax);
					fish.moveTime = Random.Range(_moveSpeedMin, _moveSpeedMax);

					if(Random.value >= .5f)
					{
						// Starts one fish-width beyond the left edge; y is scaled by
						// _moveDistanceRange.
						fish.transform.localPosition = new Vector3(
							-_tankHalfWidth - fish.size,
							Random.Range(-_tankHalfHeight, _tankHalfHeight) * _moveDistanceRange
							);

					}
					else
					{
						fish.transform.localPosition = new Vector3(
							_tankHalfWidth + fish.size,
							Random.Range(-_tankHalfHeight, _tankHalfHeight) * _moveDistanceRange
							);
					}

					fish.moveTo(
						new Vector3(
							Random.Range(-_tankHalfWidth, _tankHalfWidth) * _moveDistanceRange,
							Random.Range(-_tankHalfHeight, _tankHalfHeight) * _moveDistanceRange
							)
						);
				}
			}
		}
	}

	private List<string> _fishTypes;
	public List<string> fishTypes
	{
		set
		{
			_fishTypes = value;
		}
	}

	private List<string> _fishColors;
	public List<string> fishColors
	{
		set
		{
			_fishColors = value;
		}
	}

	void Start()
	{
		_allFishies = GetComponentsInChildren<RunawayFish>();
		_activeFish = new List<RunawayFish>();
		_inactiveFish = new List<RunawayFish>();
		_inactiveFish.AddRange(_allFishies);

		// With no child fish nothing is cloned, and the pool stays empty.
		if(_allFishies.Length > 0)
		{
			// Counting starts at the existing children, so none are added when there are already
			// _tankCapacity or more.
			for(int i = _inactiveFish.Count; i < _tankCapacity; i++)
			{
				GameObject o = NGUITools.AddChild(gameObject, _allFishies[0].gameObject);
				o.name = _allFishies[0].gameObject.name;
				_inactiveFish.Add(o.GetComponent<RunawayFish>());
			}

			foreach(RunawayFish fish in _inactiveFish)
			{
				fish.gameObject.SetActive(false);
			}
		}

		Bounds bounds = NGUIMath.CalculateRelativeWidgetBounds(transform);
        // Extents are half sizes, e.g. bounds 800 by 600 give 400 and 300.
        _tankHalfWidth = bounds.extents.x;
        _tankHalfHeight = bounds.extents.y;
	}

	public void scatter()
	{
		foreach(RunawayFish fish in _activeFish)
		{
			fish.moveDelay = 0;
			fish.moveTime = _moveSpeedMin * .5f;

			// Each branch draws a new value, so the edges are chosen as left 25%, right 18.75%,
			// top about 14.06% and bottom about 42.19%.
			if(Random.value > .75f)
			{
				fish.moveTo(new Vector3(-_tankHalfWidth - _fishSizeMax, Random.Range(-_tankHalfHeight, _tankHalfHeight)));
			}
			else if(Random.value > .75f)
			{
				fish.moveTo(new Vector3(_tankHalfWidth + _fishSizeMax, Random.Range(-_tankHalfHeight, _tankHalfHeight)));
			}
			else if(Random.value > .75f)
			{
				fish.moveTo(new Vector3(Random.Range(-_tankHalfWidth, _tankHalfWidth), _tankHalfHeight + _fishSizeMax));
			}
			else
			{
				fish.moveTo(new Vector3(Random.Range(-_tankHalfWidth, _tankHalfWidth), -_tankHalfHeight - _fishSizeMax));
			}
		}

		// The fish keep swimming off, but because the active list is now empty,
		// onFishTweenFinished gives them no new targets.
		_inactiveFish.AddRange(_activeFish);
		_activeFish.Clear();
	}

	public void onFishTweenFinished(GameObject source)
	{
		if(_activeFish.Count == 0)
		{
			return;
		}

		RunawayFish fish = source.GetComponent<RunawayFish>();
		fish.moveDelay = Random.Range(_moveDelayMin, _moveDelayMax);
		// Unlike activation, this move time is multiplied by _moveDistanceRange.
		fish.moveTime = Random.Range(_moveSpeedMin, _moveSpeedMax) * _moveDistanceRange;

		fish.moveTo(new Vector3(Random.Range(-_tankHalfWidth, _tankHalfWidth) * _moveDistanceRange, Random.Range(-_tankHalfHeight, _tankHalfHeight) * _moveDistanceRange));
	}
}
