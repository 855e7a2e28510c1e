using UnityEngine;

/// <summary>
/// Component with no behaviour yet; Start and Update do nothing.
/// </summary>
public class WildRecallSlide : MonoBehaviour {

	// Use this for initialization
	void Start () {
	}

	// Update is called once per frame
	void Update () {
	
	}
}
