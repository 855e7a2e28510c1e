/*
 * A drop target for products, with a label and a scale tween for hover feedback. The dragged
 * product calls Hover and Exit, and clearing Product resets the slot.
 */
using UnityEngine;

public class ShopKeeperShelfSlot : MonoBehaviour
{
	private UISprite _sprite;

	private UILabel _dropLabel;

	private TweenAlpha _alphaTween;

	private TweenScale _scaleTween;

	private ShopKeeperProduct _product;

	public ShopKeeperProduct Product
	{
		get
		{
			return _product;
		}
		set
		{
			_product = value;
			// Setting null returns the label and scale to their idle state.
			if (!value)
			{
				Reset();
			}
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

	public bool allowDrop
	{
		set
		{
			// Turns the collider and the drop label on or off together, so a slot that cannot take
			// drops shows no hint.
			base.collider.enabled = value;
			_dropLabel.enabled = value;
		}
	}

	public bool visible
	{
		get
		{
			return _alphaTween.value > 0f;
		}
		set
		{
			_alphaTween.Play(value);
		}
	}

	public float width
	{
		set
		{
			_sprite.width = (int)value;
		}
	}

	private void Start()
	{
		_dropLabel = GetComponentInChildren<UILabel>();
		_sprite = GetComponent<UISprite>();
		_alphaTween = GetComponent<TweenAlpha>();
		_alphaTween.ResetToBeginning();
		_scaleTween = GetComponent<TweenScale>();
		_scaleTween.ResetToBeginning();
		_product = null;
	}

	public void Reset()
	{
		_dropLabel.text = "Drag Here";
		_scaleTween.ResetToBeginning();
		// Scale is also forced to 1, which undoes any hover growth.
		base.transform.localScale = new Vector3(1f, 1f, 1f);
	}

	public void Hover()
	{
		_dropLabel.text = "Drop";
		_scaleTween.PlayForward();
	}

	public void Exit()
	{
		_dropLabel.text = "Drag Here";
		_scaleTween.PlayReverse();
	}
}
