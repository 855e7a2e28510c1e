/*
 * Opens the _link URL through Application.OpenURL whenever OnLink is invoked.
 */
using UnityEngine;

public class HyperlinkButton : MonoBehaviour {
	
	public string _link;
	
	public void OnLink() {
		Application.OpenURL(_link);
	}
}
