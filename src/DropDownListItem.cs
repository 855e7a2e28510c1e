using UnityEngine;
using System;

/// <summary>
/// One choice of a DropDownList: its caption, the value it stands for, an optional image, and
/// what to do when it is chosen.
/// </summary>
public class DropDownListItem {
	public string Caption;
	public object ID;
	public Sprite Image;
	public bool IsDisabled;
	public Action OnSelect;

	public DropDownListItem(string caption, object id, Sprite image, bool disabled, Action onSelect) {
		Caption = caption;
		ID = id;
		Image = image;
		IsDisabled = disabled;
		OnSelect = onSelect;
	}
}
