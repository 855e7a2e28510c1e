/*
 * Spins a ferris wheel with one TweenRotation. The tween's duration is the exposed speed, in
 * seconds per pass, so a lower value turns faster. The tween's enabled flag and play direction are
 * the exposed rotation. Starting or stopping rotation also turns wobble on or off for every cab
 * found in Awake, and those same cabs are handed out through a read-only wrapper over that array.
 */
using UnityEngine;
using System.Collections;

public class FerrisWheel : MonoBehaviour
{
	// Public Properties
	
	public float speed
	{
		get
		{
			return _rotationTween.duration;
		}
		set
		{
			// Durations below 1.5 are raised to 1.5, so repeated speed-ups can never go past that
			// floor.
			if(value < 1.5f)
			{
				value = 1.5f;
			}
			_rotationTween.duration = value;
			// Re-applies the current direction so the new duration takes effect at once. If the
			// wheel is stopped, this resets the tween to its start instead.
			rotation = rotation;
		}
	}
	
	
	public enum Rotation
	{
		Stopped,
		Clockwise,
		CounterClockwise
	}
	
	public Rotation rotation
	{
		get
		{
			if(!_rotationTween.enabled)
				return Rotation.Stopped;
			return _rotationTween.direction == AnimationOrTween.Direction.Forward ? Rotation.CounterClockwise : Rotation.Clockwise;
		}
		set
		{
			// Stopping an already stopped wheel also rewinds it to the starting angle.
			if(rotation == Rotation.Stopped && value == Rotation.Stopped)
			{
				_rotationTween.ResetToBeginning();
			}
			if(value == Rotation.Stopped)
			{
				_rotationTween.enabled = false;
				for(int i = 0; i < _cars.Length; ++i)
				{
					_cars[i].wobble = false;
				}
			}
			else
			{
				if(value == Rotation.CounterClockwise)
				{
					_rotationTween.PlayForward();
				}
				else
				{
					_rotationTween.PlayReverse();
				}
				
				for(int i = 0; i < _cars.Length; ++i)
				{
					_cars[i].wobble = true;
				}
			}
		}
	}

	/// <summary>
	/// Restarts the tween from its beginning in the direction it was last playing; a negative
	/// amountPerDelta means it was running in reverse.
	/// </summary>
	public void onRotationFinished()
	{
		_rotationTween.ResetToBeginning();
		if(_rotationTween.amountPerDelta < 0)
		{
			_rotationTween.PlayReverse();
		}
		else
		{
			_rotationTween.PlayForward();
		}
	}

	/// <summary>
	/// Exposes the cab array for foreach and indexing only, so callers cannot swap or resize it.
	/// </summary>
	public class CabArrayWrapper
	{
		private FerrisWheelCab[] _cabs;
			
		public CabArrayWrapper(FerrisWheelCab[] cabs)
		{
			_cabs = cabs;
		}
		
		public IEnumerator GetEnumerator()
		{
			return _cabs.GetEnumerator();
		}
		public FerrisWheelCab this[int index]
		{
			get
			{
				return _cabs[index];
			}
		}
	}
	
	public CabArrayWrapper cabs
	{
		get
		{
			return _cabArrayWrapper;
		}
	}
	
	// Private Data Members
	
	private FerrisWheelCab[] _cars;
	public	TweenRotation 	_rotationTween;
	private CabArrayWrapper _cabArrayWrapper;
	
	// Unity Method Overrides

	void Awake()
	{
		_cars = GetComponentsInChildren<FerrisWheelCab>();
		_cabArrayWrapper = new CabArrayWrapper(_cars);
	}
}
