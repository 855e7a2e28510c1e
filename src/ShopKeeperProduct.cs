/*
 * A draggable product sprite that can be placed on shelf slots, either by dragging or by clicking.
 * With cloneOnDrag set, a drag or click spawns a copy, and the copy is what moves while the
 * original hides. Without it, a product already on a slot drags itself out. While a drag is under
 * way every product is locked. On release a 0.25 s movement tween carries the product to the slot
 * or back to its source, and the tween's finish handler unlocks all products and raises
 * onProductDropped.
 */
using UnityEngine;
using AnimationCurve = UnityEngine.AnimationCurve;

public class ShopKeeperProduct : UIDragDropItem
{
	/// <summary>
	/// The handler picks a target slot through the out parameter; if it leaves it null, OnClick
	/// places nothing.
	/// </summary>
	public delegate void OnProductClick(ShopKeeperProduct letter, out ShopKeeperShelfSlot slot);

	public delegate void OnProductDragged(ShopKeeperProduct product, ShopKeeperShelfSlot slot);

	public delegate void OnProductDropped(ShopKeeperProduct product, ShopKeeperShelfSlot slot, bool snapBack);

	private UISprite _sprite;

	private TweenAlpha _alphaTween;

	private TweenPosition _bounceTween;

	private TweenPosition _shakeTween;

	private TweenPosition _movementTween;

	private TweenScale _scaleTween;

	private ShopKeeperShelfSlot _container;

	private bool _scored;

	private bool _draggingSelf;

	private bool _draggable = true;

	/// <summary>
	/// Slot hovered during the current drag, kept so Exit is called once when the touch leaves it
	/// or moves to another slot.
	/// </summary>
	private ShopKeeperShelfSlot _lastSlot;

	public ShopKeeperProduct.OnProductDragged onProductDragged;

	public ShopKeeperProduct.OnProductDropped onProductDropped;

	public ShopKeeperProduct.OnProductClick onProductClicked;

	public ShopKeeperShelfSlot Container
	{
		get
		{
			return _container;
		}
		set
		{
			_container = value;
		}
	}

	public bool scored
	{
		get
		{
			return _scored;
		}
		set
		{
			_scored = value;
		}
	}

	public string productName
	{
		get
		{
			return _sprite.spriteName;
		}
		set
		{
			_sprite.spriteName = value;
		}
	}

	public bool allowInput
	{
		set
		{
			base.collider.enabled = value;
		}
	}

	public bool visible
	{
		// True as soon as alpha is above zero, so a product that is halfway through fading out
		// still counts as visible.
		get
		{
			return _alphaTween.value > 0f;
		}
		set
		{
			_alphaTween.Play(value);
		}
	}

	public bool hidden
	{
		get
		{
			return !visible;
		}
		set
		{
			// Sets alpha instantly without tweening: true gives 0, false gives 1.
			_alphaTween.value = ((!value) ? 1 : 0);
		}
	}

	public float width
	{
		set
		{
			_sprite.width = (int)value;
		}
	}

	/// <summary>
	/// Set only on copies made in StartDragging or OnClick; a non-null value marks this product as
	/// a dragged copy and names the product it came from.
	/// </summary>
	public ShopKeeperProduct cloneSource
	{
		get;
		set;
	}

	public bool draggable
	{
		get
		{
			return _draggable;
		}
		set
		{
			_draggable = value;
		}
	}

	/// <summary>
	/// Picks the bounce and shake tweens by tweenGroup (0 and 1) and adds a third, disabled tween
	/// (group 2) for movement. The copy calls this directly so its fields exist before it is
	/// dragged.
	/// </summary>
	private void Start()
	{
		base.Start();
		_sprite = GetComponent<UISprite>();
		_alphaTween = GetComponent<TweenAlpha>();
		_scaleTween = GetComponent<TweenScale>();
		TweenPosition[] components = GetComponents<TweenPosition>();
		foreach (TweenPosition tweenPosition in components)
		{
			if (tweenPosition.tweenGroup == 0)
			{
				_bounceTween = tweenPosition;
			}
			else if (tweenPosition.tweenGroup == 1)
			{
				_shakeTween = tweenPosition;
			}
		}
		_scored = false;
		_movementTween = base.gameObject.AddComponent<TweenPosition>();
		_movementTween.animationCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
		_movementTween.ignoreTimeScale = true;
		_movementTween.tweenGroup = 2;
		_movementTween.duration = 0.25f;
		_movementTween.enabled = false;
	}

	protected override void StartDragging()
	{
		if (!draggable)
		{
			return;
		}
		if (!base.enabled)
		{
			return;
		}
		// Refuses to start a drag that runs against the restriction. For example, a Horizontal
		// drag with totalDelta (3, 10) returns here.
		if (restriction != Restriction.None)
		{
			if (restriction == Restriction.Horizontal)
			{
				Vector2 totalDelta = UICamera.currentTouch.totalDelta;
				if (Mathf.Abs(totalDelta.x) < Mathf.Abs(totalDelta.y))
				{
					return;
				}
			}
			else if (restriction == Restriction.Vertical)
			{
				Vector2 totalDelta2 = UICamera.currentTouch.totalDelta;
				if (Mathf.Abs(totalDelta2.x) > Mathf.Abs(totalDelta2.y))
				{
					return;
				}
			}
		}
		// Locks every product so only one drag can run at a time; onSpringToContainer or
		// onSpringBack unlocks them again.
		foreach (ShopKeeperProduct shopKeeperProduct in Object.FindObjectsOfType<ShopKeeperProduct>())
		{
			shopKeeperProduct.draggable = false;
			shopKeeperProduct.allowInput = false;
		}
		if (cloneOnDrag)
		{
			mPressed = false;
			GameObject clone = NGUITools.AddChild(base.transform.parent.transform.parent.gameObject, base.gameObject);
			clone.transform.localPosition = base.transform.localPosition;
			clone.transform.localRotation = base.transform.localRotation;
			clone.transform.localScale = base.transform.localScale;
			UISprite cloneSprite = clone.GetComponentInChildren<UISprite>();
			cloneSprite.UpdateAnchors();
			// Hands the active touch over to the copy so the rest of the drag drives the copy
			// instead of the original.
			if (mTouch != null && mTouch.pressed == base.gameObject)
			{
				mTouch.current = clone;
				mTouch.pressed = clone;
				mTouch.dragged = clone;
				mTouch.last = clone;
			}
			ShopKeeperProduct cloneProduct = clone.GetComponent<ShopKeeperProduct>();
			cloneProduct.cloneSource = this;
			cloneProduct.mTouch = mTouch;
			cloneProduct.mPressed = true;
			cloneProduct.mDragging = true;
			cloneProduct.Start();
			cloneProduct.onProductDropped = onProductDropped;
			cloneProduct.onProductDragged = onProductDragged;
			cloneProduct.OnDragDropStart();
			if (UICamera.currentTouch == null)
			{
				UICamera.currentTouch = mTouch;
			}
			UICamera.Notify(base.gameObject, "OnPress", false);
			UICamera.Notify(base.gameObject, "OnHover", false);
			// The original stays in place but invisible, and the copy shows instead.
			hidden = true;
			cloneProduct.hidden = false;
			cloneProduct._draggingSelf = true;
		}
		else
		{
			// Dragging a placed product out reopens and shows its slot; this path needs Container
			// to be set.
			Container.allowDrop = true;
			Container.visible = true;
			if (onProductDragged != null)
			{
				onProductDragged(this, _container);
			}
			mDragging = true;
			OnDragDropStart();
		}
	}

	protected override void OnDragDropMove(Vector2 delta)
	{
		base.OnDragDropMove(delta);
		// The slot under the touch, or null when the touch is over nothing or over something that
		// is not a slot.
		ShopKeeperShelfSlot shopKeeperShelfSlot = ((!UICamera.currentTouch.current) ? null : UICamera.currentTouch.current.GetComponent<ShopKeeperShelfSlot>());
		if (shopKeeperShelfSlot != null)
		{
			if (_lastSlot != null && _lastSlot != shopKeeperShelfSlot)
			{
				_lastSlot.Exit();
			}
			shopKeeperShelfSlot.Hover();
			_lastSlot = shopKeeperShelfSlot;
		}
		else if (_lastSlot != null)
		{
			_lastSlot.Exit();
			_lastSlot = null;
		}
	}

	protected override void OnDragDropRelease(GameObject surface)
	{
		_draggingSelf = false;
		if (mCollider != null)
		{
			mCollider.enabled = true;
		}
		// Input stays off until the movement tween finishes and its handler turns it back on.
		allowInput = false;
		ShopKeeperShelfSlot shopKeeperShelfSlot = ((!surface) ? null : surface.GetComponent<ShopKeeperShelfSlot>());
		if (shopKeeperShelfSlot != null)
		{
			_container = shopKeeperShelfSlot;
			_container.Product = this;
			// A product placed on a slot drags itself from then on instead of spawning further
			// copies.
			cloneOnDrag = false;
			_sprite.width = shopKeeperShelfSlot.GetComponent<UIWidget>().width;
			_sprite.height = shopKeeperShelfSlot.GetComponent<UIWidget>().height;
			// Target y is built in this product's parent space by adding the local y of the slot's
			// parent and grandparent to the offset between the shelf root and this product's
			// parent. For example, with root y 100, parent y 40, slot parent y -20 and grandparent
			// y 10, slotY is -20 + 10 + 60 = 50.
			Transform shelfRoot = shopKeeperShelfSlot.transform.parent.parent.parent;
			Vector3 localPosition = base.transform.parent.localPosition;
			float rootToParentY = shelfRoot.localPosition.y - localPosition.y;
			float slotY = 0f;
			Transform ancestor = shopKeeperShelfSlot.transform;
			while (ancestor.parent != shelfRoot)
			{
				ancestor = ancestor.parent;
				slotY += ancestor.localPosition.y;
			}
			slotY += rootToParentY;
			_movementTween.from = base.transform.localPosition;
			_movementTween.to = new Vector2(shopKeeperShelfSlot.transform.localPosition.x, slotY);
			_movementTween.ResetToBeginning();
			_movementTween.PlayForward();
			// AddOnFinished accumulates handlers, so the finish handlers clear the list
			// afterwards.
			_movementTween.AddOnFinished(onSpringToContainer);
		}
		else
		{
			if (_container != null)
			{
				// Clearing the slot's product resets its label and scale.
				_container.Product = null;
			}
			// A product that is not a copy and is dropped off any slot is removed. onSpringBack
			// only unlocks the other products, because cloneSource is null.
			if (cloneSource == null)
			{
				onSpringBack();
				NGUITools.Destroy(base.gameObject);
				return;
			}
			_movementTween.from = base.transform.localPosition;
			// Copies return to 20 units above their source before being destroyed.
			_movementTween.to = new Vector2(cloneSource.transform.localPosition.x, cloneSource.transform.localPosition.y + 20f);
			_movementTween.ResetToBeginning();
			_movementTween.PlayForward();
			_movementTween.AddOnFinished(onSpringBack);
		}
	}

	/// <summary>
	/// Click placement asks onProductClicked for a slot, then runs the same copy steps as
	/// StartDragging and releases the copy straight onto that slot.
	/// </summary>
	private void OnClick()
	{
		if (!draggable)
		{
			return;
		}
		ShopKeeperShelfSlot slot = null;
		if (onProductClicked != null)
		{
			onProductClicked(this, out slot);
		}
		if (slot != null)
		{
			mPressed = false;
			GameObject clone = NGUITools.AddChild(base.transform.parent.transform.parent.gameObject, base.gameObject);
			clone.transform.localPosition = base.transform.localPosition;
			clone.transform.localRotation = base.transform.localRotation;
			clone.transform.localScale = base.transform.localScale;
			UISprite cloneSprite = clone.GetComponentInChildren<UISprite>();
			cloneSprite.UpdateAnchors();
			if (mTouch != null && mTouch.pressed == base.gameObject)
			{
				mTouch.current = clone;
				mTouch.pressed = clone;
				mTouch.dragged = clone;
				mTouch.last = clone;
			}
			ShopKeeperProduct cloneProduct = clone.GetComponent<ShopKeeperProduct>();
			cloneProduct.cloneSource = this;
			cloneProduct.mTouch = mTouch;
			cloneProduct.mPressed = true;
			cloneProduct.mDragging = true;
			cloneProduct.Start();
			cloneProduct.onProductDropped = onProductDropped;
			cloneProduct.onProductDragged = onProductDragged;
			cloneProduct.OnDragDropStart();
			if (UICamera.currentTouch == null)
			{
				UICamera.currentTouch = mTouch;
			}
			UICamera.Notify(base.gameObject, "OnPress", false);
			UICamera.Notify(base.gameObject, "OnHover", false);
			hidden = true;
			cloneProduct.hidden = false;
			cloneProduct._draggingSelf = true;
			cloneProduct.OnDragDropRelease(slot.gameObject);
		}
		// Clicking a copy releases it onto its source's object, which takes the spring-back path
		// unless that object carries a slot.
		if ((bool)cloneSource)
		{
			OnDragDropRelease(cloneSource.gameObject);
		}
	}

	protected override void OnPress(bool down)
	{
		base.OnPress(down);
		// Ends the drag of a copy when the press is lifted, because the copy was started by hand
		// rather than by the base drag start.
		if (!down && _draggingSelf)
		{
			OnDragDropRelease(null);
		}
	}

	public void reset()
	{
		draggable = true;
		allowInput = true;
		if (cloneSource != null)
		{
			// A copy goes through the spring-back release, which destroys it.
			OnDragDropRelease(null);
		}
	}

	public void bounce()
	{
		Vector3 localPosition = base.transform.localPosition;
		_bounceTween.from = localPosition;
		// Rises 40 units from where the product currently is, together with the scale tween.
		_bounceTween.to = new Vector3(localPosition.x, localPosition.y + 40f, localPosition.z);
		_bounceTween.ResetToBeginning();
		_bounceTween.PlayForward();
		_scaleTween.ResetToBeginning();
		_scaleTween.PlayForward();
	}

	public void shake()
	{
		Vector3 localPosition = base.transform.localPosition;
		// Shakes 15 units to either side of the current x.
		_shakeTween.from = new Vector3(localPosition.x - 15f, localPosition.y, localPosition.z);
		_shakeTween.to = new Vector3(localPosition.x + 15f, localPosition.y, localPosition.z);
		_shakeTween.PlayForward();
	}

	private void onSpringToContainer()
	{
		foreach (ShopKeeperProduct shopKeeperProduct in Object.FindObjectsOfType<ShopKeeperProduct>())
		{
			shopKeeperProduct.draggable = true;
			shopKeeperProduct.allowInput = true;
		}
		if (onProductDropped != null)
		{
			// Reports the placement with snapBack false.
			onProductDropped(this, _container, false);
		}
		_scaleTween.ResetToBeginning();
		_movementTween.onFinished.Clear();
	}

	private void onSpringBack()
	{
		foreach (ShopKeeperProduct shopKeeperProduct in Object.FindObjectsOfType<ShopKeeperProduct>())
		{
			shopKeeperProduct.draggable = true;
			shopKeeperProduct.allowInput = true;
		}
		if (cloneSource != null)
		{
			if (_container != null)
			{
				_container.allowDrop = true;
			}
			if (onProductDropped != null)
			{
				// Reports against the source product with snapBack true, then destroys the copy.
				onProductDropped(cloneSource, _container, true);
			}
			NGUITools.Destroy(base.gameObject);
		}
		_movementTween.onFinished.Clear();
	}
}
