/*
 * Drag-and-drop vial for an NGUI puzzle that shows its fill and capacity through localized labels
 * and a water sprite, and slides on and off screen with a TweenPosition. While dragged it draws
 * above its siblings and lets touches pass through it. On release it reports a drop on a bottle or
 * cauldron through onVialDropped, springs back to the slide tween's rest position and then raises
 * onVialReturned. The slide tween must be cached, by reset(), slideOff() or a subclass, before a
 * release, because the spring target is read from it.
 */
using UnityEngine;

public class AlchemistsVialsBottle : UIDragDropItem {
	public delegate void OnVialDragged(AlchemistsVialsBottle bottle);
	public OnVialDragged onVialDragged = null;

	public delegate void OnVialDropped(AlchemistsVialsBottle bottle, AlchemistsVialsBottle target);
	public OnVialDropped onVialDropped = null;

	public OnVialDragged onVialReturned = null;
	
	public UILabel _fillText = null;
	private string _fillTextFormat = null;
	public UILabel _capacityText = null;
	private string _capacityTextFormat = null;
	
	public UISprite _vialSprite = null;
	
	public int _maxWaterHeight = 0;
	public UISprite _waterFill = null;
	public TweenColor _waterTopColor = null;
	
	protected Vector3 _slideDistance;
	protected TweenPosition _slideTween = null;
	
	private AlchemistsVialsBottle _container = null;
	private AlchemistsVialsBottle _lastCell = null;

	private int _capacity = 0;
	private float _fill = 0.0f;

	public int capacity {
		get {
			return _capacity;
		}
		set {
			_capacity = value;
			
			if (_capacityText != null) {
				// The format string is read once from the label's localization key and cached, so
				// later sets only reformat it.
				if (string.IsNullOrEmpty(_capacityTextFormat)) {
					_capacityTextFormat = Localization.Get(_capacityText.GetComponent<UILocalize>().key);
				}
				
				_capacityText.text = string.Format(_capacityTextFormat, value);
			}
		}
	}
	public float fill {
		get {
			return _fill;
		}
		set {
			_fill = value;
			
			if (_fillText != null) {
				if (string.IsNullOrEmpty(_fillTextFormat)) {
					_fillTextFormat = Localization.Get(_fillText.GetComponent<UILocalize>().key);
				}
				
				_fillText.text = string.Format(_fillTextFormat, Mathf.RoundToInt(value));
			}
			
			if (_waterTopColor != null) {
				_waterTopColor.Play(value > 0.0f);
			}
			
			if (_waterFill != null) {
				// Height scales with fill over the current capacity, so set capacity before fill.
				// For example, max height 200, fill 3 and capacity 8 give a height of 75.
				_waterFill.height = Mathf.RoundToInt(_maxWaterHeight * (value / _capacity));
			}
		}
	}
	public bool draggable { get; set; }
	
	public AlchemistsVialsBottle cloneSource { get; set; }
	
	protected bool _draggingSelf = false;
	
	protected override void OnDragStart () {
		// Because && binds tighter than ||, this refuses a disabled or non-draggable item, or a
		// vial with positive capacity and no fill. An item with capacity 0 can still be dragged
		// while empty.
		if (!enabled || fill == 0 && capacity > 0 || !draggable)
			return;
		
		base.OnDragStart();
	}
	
	protected override void OnDragDropStart () {
		_draggingSelf = true;
		
		// Raising every child widget by 100 makes the dragged vial draw over the others. The
		// release handler subtracts the same amount.
		foreach (UIWidget w in GetComponentsInChildren<UIWidget>()) {
			w.depth += 100;
		}
		
		mParent = mTrans.parent;
		mRoot = NGUITools.FindInParents<UIRoot>(mParent);
		
		// With the collider off, the touch reports whatever lies under the pointer, which the move
		// and release handlers read.
		mCollider.enabled = false;
	}
	
	protected override void OnDragDropMove (Vector2 delta) {
		base.OnDragDropMove(delta);
		
		AlchemistsVialsBottle cell = UICamera.currentTouch.current ? UICamera.currentTouch.current.GetComponent<AlchemistsVialsBottle>() : null;
		
		if (cell != null) {
			_lastCell = cell;
		} else if (_lastCell != null) {
			_lastCell = null;
		}
	}
	
	protected override void OnDragDropRelease (GameObject surface) {
		_draggingSelf = false;
		
		foreach (UIWidget w in GetComponentsInChildren<UIWidget>()) {
			w.depth -= 100;
		}
		
		SpringPosition spring = GetComponent<SpringPosition>();
		if (spring != null) {
			NGUITools.Destroy(spring);
		}
		
		AlchemistsVialsCauldron cauldron = surface ? surface.GetComponent<AlchemistsVialsCauldron>() : null;
		AlchemistsVialsBottle target = surface ? surface.GetComponent<AlchemistsVialsBottle>() : null;
		if (target != null || cauldron != null) {
			if (onVialDropped != null) {
				onVialDropped(this, target);
			}
		}
		
		mCollider.enabled = true;
		
		// A fresh spring returns the vial to the slide tween's rest position and calls
		// onSpringBack when it arrives.
		SpringPosition spring2 = gameObject.AddComponent<SpringPosition>();
		spring2.target = _slideTween.to;
		spring2.strength = 20.0f;
		spring2.worldSpace = false;
		spring2.onFinished += onSpringBack;
	}
	protected virtual void onSpringBack() {
		if (onVialReturned != null) {
	        onVialReturned(this);
		}
	}
	
	public void reset() {
		if (_slideTween == null) {
			_slideTween = GetComponent<TweenPosition>();
			_slideDistance = _slideTween.from;
		}
		
		SpringPosition spring = GetComponent<SpringPosition>();
		if (spring != null) {
			NGUITools.Destroy(spring);
		}
		
		// With an authored offset of (0,-500,0) and a vial at (100,0,0), the tween runs from
		// (100,-500,0) to (100,0,0), and slideOff later leaves toward (100,500,0).
		_slideTween.from = transform.localPosition + _slideDistance;
		_slideTween.to = transform.localPosition;
		
		_slideTween.ResetToBeginning();
	}
	
	public float slideOn(float delay) {
		_slideTween.delay = delay;
		_slideTween.PlayForward();
		// Returns when the slide ends so calls can be chained, e.g. delay 0.2 plus duration 0.5
		// gives 0.7.
		return delay + _slideTween.duration;
	}
	public float slideOff(float delay) {
		if (_slideTween == null) {
			_slideTween = GetComponent<TweenPosition>();
			_slideDistance = _slideTween.from;
		}
		
		SpringPosition spring = GetComponent<SpringPosition>();
		if (spring != null) {
			NGUITools.Destroy(spring);
		}
		
		_slideTween.from = transform.localPosition;
		_slideTween.to = transform.localPosition - _slideDistance;
		
		_slideTween.ResetToBeginning();
		_slideTween.delay = delay;
		_slideTween.PlayForward();
		
		return delay + _slideTween.duration;
	}
}
