using UnityEngine;

/// <summary>
/// Holds the name of a scene and opens it, fading out through the SceneTransition when the scene
/// has one.
/// </summary>
public class OpenScene : MonoBehaviour {
	public string _levelToLoad;

	public void LoadLevel() {
		LoadLevel(_levelToLoad);
	}

	public static void LoadLevel(string level) {
		SceneTransition transition = FindObjectOfType<SceneTransition>();
		if(transition != null) {
			transition.fadeToScene(level);
		} else {
			Application.LoadLevel(level);
		}
	}
}
