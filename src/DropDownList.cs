using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

/// <summary>
/// A list of choices under a main button. rebuildPanel puts one button per item under the list;
/// clicking one makes it the selectedItem and runs its OnSelect.
/// </summary>
public class DropDownList : MonoBehaviour {
	public DropDownListButton _mainButton;

	public List<DropDownListItem> items = new List<DropDownListItem>();
	public DropDownListItem selectedItem { get; private set; }

	private List<GameObject> _itemButtons = new List<GameObject>();

	public void rebuildPanel() {
		foreach (var button in _itemButtons) {
			Destroy(button);
		}
		_itemButtons.Clear();

		foreach (var item in items) {
			var go = new GameObject(item.Caption);
			go.transform.SetParent(transform, false);
			go.AddComponent<Text>().text = item.Caption;
			if (!item.IsDisabled) {
				var chosen = item;
				go.AddComponent<Button>().onClick.AddListener(() => onItemClicked(chosen));
			}
			_itemButtons.Add(go);
		}
	}

	private void onItemClicked(DropDownListItem item) {
		selectedItem = item;
		if (item.OnSelect != null) {
			item.OnSelect();
		}
	}
}
