using UnityEngine;

/// <summary>
/// This component has no behaviour of its own; both methods are empty.
/// </summary>
public class DejaVuSlide : MonoBehaviour {

	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
	
	}
}
