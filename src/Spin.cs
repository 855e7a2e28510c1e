using UnityEngine;

/// <summary>
/// Turns its object about its local axes, rotationsPerSecond full turns each second.
/// </summary>
public class Spin : MonoBehaviour {
	public Vector3 rotationsPerSecond = new Vector3(0f, 0.1f, 0f);

	void Update () {
		transform.rotation = transform.rotation * Quaternion.Euler(rotationsPerSecond * (Time.deltaTime * 360f));
	}
}
