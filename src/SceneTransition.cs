/*
 * Fades a black overlay: from opaque to clear when the scene starts, and back to opaque before
 * loading another scene. onTweenFinished loads the requested scene or, if no fade-out is pending,
 * stops the activity indicator.
 */
using UnityEngine;

public class SceneTransition : MonoBehaviour {
	private string _nextScene;
	private bool _active;
	
	public UIPanel        _blackPanel;
	TweenAlpha  _alphaTween;
	
	// Use this for initialization
	void Start () {
		_alphaTween = _blackPanel.GetComponent<TweenAlpha>();
		_alphaTween.ignoreTimeScale = false;
		// Starting the factor at 1 and reversing fades the overlay out from fully black.
		_alphaTween.tweenFactor = 1f;
		_alphaTween.PlayReverse();
		_active = false;
	}
	
	public void fadeToScene(string scene) {
		// Later requests are ignored while a fade to a scene is already under way.
		if (_active)
			return;

		if (!_alphaTween.gameObject.activeSelf)
			_alphaTween.gameObject.SetActive(true);
		
		// Ignoring time scale lets the fade run even when the game is paused.
		_alphaTween.ignoreTimeScale = true;
		_alphaTween.tweenFactor = 0f;
		_alphaTween.PlayForward();
		_nextScene = scene;
		_active = true;
		Handheld.StartActivityIndicator();
	}

	
	public void onTweenFinished() {
		if (_active) {
			Application.LoadLevel(_nextScene);
		} else {
			Handheld.StopActivityIndicator();
		}
	}
}
