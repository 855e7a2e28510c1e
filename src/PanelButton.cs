using UnityEngine;

/// <summary>
/// A button that leads to a panel: a click asks the PanelManager for the transition to
/// <c>transition</c>, or back to the previous panel when goToPrevious is set.
/// </summary>
public class PanelButton : MonoBehaviour {
	public Panel transition;
	public bool goToPrevious;
	// Set when the button should not fade in with its title (MenuTitle skips it).
	public bool ignoreDisplay;

	void OnClick () {
		FindObjectOfType<PanelManager>().Transition(this);
	}

	/// <summary>
	/// Gives input back to the current panel, e.g. once an overlay opened from this button closes.
	/// </summary>
	public void ResumePanelInput() {
		FindObjectOfType<PanelManager>().CurrentPanel.EnableInput();
	}
}
