using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// One menu panel. It registers itself with the PanelManager, fades itself and its title in and
/// out over PanelManager.TRANSITION_DURATION and calls onDisplayed or onHidden when the fade ends.
/// </summary>
public class Panel : MonoBehaviour {
	public delegate void OnPanelEvent();

	public MenuTitle title;
	public OnPanelEvent onHidden;
	public OnPanelEvent onDisplayed;

	private MenuTitle _currentTitle;
	private TweenAlpha _alphaTween;
	private bool _displaying;
	private bool _isDisabled;
	private List<Collider> _disabledColliders = new List<Collider>();

	/// <summary>
	/// The title shown with the panel: its own title unless ChangeTitle swapped in another.
	/// </summary>
	public MenuTitle CurrentTitle {
		get { return _currentTitle; }
	}

	public bool IsDisabled {
		get { return _isDisabled; }
	}

	void Awake () {
		_currentTitle = title;

		// The panel's own fade; DailyTraining adds its own finished callbacks to this same tween.
		_alphaTween = gameObject.AddMissingComponent<TweenAlpha>();
		_alphaTween.duration = PanelManager.TRANSITION_DURATION;
		_alphaTween.enabled = false;
		_alphaTween.AddOnFinished(new EventDelegate(onFadeFinished));
	}

	// Nothing else calls RegisterPanel: every panel of the scene registers itself here, so
	// FindPanel knows it and its fades reach the PanelManager.
	void Start () {
		FindObjectOfType<PanelManager>().RegisterPanel(this);
	}

	/// <summary>
	/// Fades the panel and its title in. delayButtons is passed on to the title, whose buttons
	/// then wait for the welcome data.
	/// </summary>
	public void Display(bool delayButtons) {
		_displaying = true;
		if(_currentTitle != null) {
			_currentTitle.gameObject.SetActive(true);
			_currentTitle.Display(delayButtons);
		}
		_alphaTween.from = 0;
		_alphaTween.to = 1;
		_alphaTween.ResetToBeginning();
		_alphaTween.PlayForward();
	}

	public void Hide() {
		_displaying = false;
		if(_currentTitle != null) {
			_currentTitle.Hide();
		}
		_alphaTween.from = 1;
		_alphaTween.to = 0;
		_alphaTween.ResetToBeginning();
		_alphaTween.PlayForward();
	}

	/// <summary>
	/// Shows another title with this panel. The titles are swapped on screen only while the panel
	/// is displayed; otherwise the new title appears with the next Display.
	/// </summary>
	public void ChangeTitle(MenuTitle newTitle) {
		if(newTitle == _currentTitle) {
			return;
		}
		var oldTitle = _currentTitle;
		_currentTitle = newTitle;
		if(_displaying) {
			if(oldTitle != null) {
				oldTitle.Hide();
			}
			_currentTitle.gameObject.SetActive(true);
			_currentTitle.Display();
		}
	}

	/// <summary>
	/// Turns off every enabled collider under the panel, remembering them so EnableInput turns
	/// back on only those.
	/// </summary>
	public void DisableInput() {
		foreach(var col in GetComponentsInChildren<Collider>()) {
			if(col.enabled) {
				col.enabled = false;
				_disabledColliders.Add(col);
			}
		}
		_isDisabled = true;
	}

	public void EnableInput() {
		foreach(var col in _disabledColliders) {
			if(col != null) {
				col.enabled = true;
			}
		}
		_disabledColliders.Clear();
		_isDisabled = false;
	}

	void onFadeFinished() {
		if(_displaying) {
			if(onDisplayed != null) {
				onDisplayed();
			}
		} else {
			if(onHidden != null) {
				onHidden();
			}
		}
	}
}
