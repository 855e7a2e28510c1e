/*
 * A row of slots laid out by a UIGrid. The columns setter hides the third slot and widens cells
 * for two columns, and visible fades only the first _columns slots. Start must run before columns
 * is set.
 */
using UnityEngine;

public class ShopKeeperShelf : MonoBehaviour
{
	private UISprite _sprite;

	private UIGrid _grid;

	private ShopKeeperShelfSlot[] _slots;

	private bool _visible;

	private float _defaultGridHeight;

	private float _defaultGridWidth;

	private int _columns;

	public ShopKeeperShelfSlot[] Slots
	{
		get
		{
			return _slots;
		}
	}

	public ShopKeeperShelfSlot this[int index]
	{
		get
		{
			return _slots[index];
		}
	}

	public int columns
	{
		set
		{
			_columns = value;
			if (_columns == 2)
			{
				_slots[2].gameObject.SetActive(false);
				// For example, a default cellWidth of 100 becomes 150.
				_grid.cellWidth = _defaultGridWidth * 1.5f;
			}
			else
			{
				_slots[2].gameObject.SetActive(true);
				_grid.cellWidth = _defaultGridWidth;
			}
			_grid.Reposition();
		}
	}

	public bool visible
	{
		get
		{
			return _visible;
		}
		set
		{
			// Until columns is set, _columns is 0 and no slot fades.
			for (int i = 0; i < _columns; i++)
			{
				_slots[i].visible = value;
			}
			_visible = value;
		}
	}

	public int height
	{
		get
		{
			return _sprite.height;
		}
		set
		{
			_sprite.height = value;
		}
	}

	private void Start()
	{
		_sprite = GetComponent<UISprite>();
		_slots = GetComponentsInChildren<ShopKeeperShelfSlot>();
		_grid = GetComponent<UIGrid>();
		_defaultGridWidth = _grid.cellWidth;
	}
}
