using UnityEngine;

/// <summary>
/// Button that can be used to toggle the active state of game objects.
/// </summary>

[AddComponentMenu("NGUI/Interaction/Button Activate")]
public class UIButtonActivate : MonoBehaviour
{
	/// <summary>
	/// Game object that will have its active state toggled.
	/// </summary>

	public GameObject target;

	/// <summary>
	/// State that the target object will be set to.
	/// </summary>

	public bool state = true;

	void OnClick ()
	{
		// With no target set, a click does nothing.
		if (target != null)
			NGUITools.SetActive(target, state);
	}
}
