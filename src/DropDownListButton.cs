using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The button of a DropDownList that shows the current choice: a caption and an icon.
/// </summary>
public class DropDownListButton : MonoBehaviour {
	public Text _text;

	public string caption {
		get { return _text.text; }
		set { _text.text = value; }
	}

	public Sprite icon { get; set; }
}
