/*
 * Balance scale with two baskets that drops in with a bounce, stays level while its brace is
 * locked, and tilts toward the heavier side when unlocked. resetBaskets clears both baskets and
 * rebuilds the fall tween from the current position, and fallOff then plays it and returns the
 * time at which it ends.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq;
using UnityEngine;

public class ArbitraryScale : MonoBehaviour {
	public ArbitraryBasket _leftBasket = null;
	public ArbitraryBasket _rightBasket = null;
	
	private TweenScale _bounceTween = null;
	private TweenRotation _pivotRotation = null;
	private TweenPosition _fallTween = null;
	
	private Vector3 _defaultFallOff;
	
	private ArbitraryBrace _brace = null;
	
	public bool visible {
		get {
			return _bounceTween.tweenFactor > 0;
		}
		set {
			_bounceTween.Play(value);
		}
	}
	public float maxScaleRotation { get; set; }
	
	public bool rotationLocked {
		get {
			return _brace.locked;
		} set {
			if (_brace.locked && !value) {
				//animate to the correct rotation
				collider.enabled = false;
				
				// Each side gets its share of the total: left 3 and right 1 give 0.75 and 0.25, so
				// the pivot turns to 0.75 times maxScaleRotation. Equal shares leave the pivot
				// still, and two empty baskets give NaN shares that match neither branch.
				float left = (float)_leftBasket.totalWeight / (float)(_leftBasket.totalWeight + _rightBasket.totalWeight);
				float right = (float)_rightBasket.totalWeight / (float)(_leftBasket.totalWeight + _rightBasket.totalWeight);
				
				if (left > right) {
					rotation = left * maxScaleRotation;
				} else if (right > left) {
					rotation = -right * maxScaleRotation;
				}
			}
			
			_brace.locked = value;
		}
	}
	public float rotation {
		get {
			return _pivotRotation.value.z;
		} set {
			// The rotation tween restarts from the current angle, so a new target blends from
			// wherever the pivot is.
			_pivotRotation.SetStartToCurrentValue();
			_pivotRotation.to.z = value;
			_pivotRotation.PlayForward();
		}
	}
	
	public float tweenDelayOffset {
		set {
			_bounceTween.delay = value;
			_fallTween.delay = value;
		}
	}
	
	public float rotateTweenDelay {
		get {
			return _pivotRotation.delay;
		}
		set {
			_pivotRotation.delay = value;
		}
	}
	
	void Start () {
		_fallTween = GetComponent<TweenPosition>();
		_defaultFallOff = _fallTween.to - _fallTween.from;
		
		_bounceTween = GetComponent<TweenScale>();
		_bounceTween.ResetToBeginning();
		
		_pivotRotation = GetComponentInChildren<TweenRotation>();
		
		_brace = GetComponentInChildren<ArbitraryBrace>();
	}
	
	public void resetBaskets() {
		_leftBasket.removeWeights();
		_rightBasket.removeWeights();
		
		_pivotRotation.from = Vector3.zero;
		_pivotRotation.ResetToBeginning();
		
		_fallTween.from = transform.localPosition;
		_fallTween.to = _fallTween.from + _defaultFallOff;
		_fallTween.ResetToBeginning();
		
		_bounceTween.ResetToBeginning();
	}

	public float fallOff() {
		_fallTween.PlayForward();
		
		return _fallTween.duration + _fallTween.delay;
	}
}
