/*
 * Sets the UILabel on this object to a random localized string chosen from keys numbered 1, 2, 3…
 * after _keyPrefix. It runs at Start and again whenever MenuBar pauses.
 */
using UnityEngine;

public class RandomStringLocalizer : MonoBehaviour {

    public string _keyPrefix = "RandString_";

	// Use this for initialization
	void Start () {
        Apply();
	}
	

    public void Apply() {
        var label = GetComponent<UILabel>();
        if (label == null) {
            return;
        }
        bool found = true;
        int i = 1;
        do {
            string key = _keyPrefix + i;
            if (!Localization.Exists(key)) {
                found = false;
            }
            i++;
        } while (found);

        // The search stops at the first missing key, with i one past it, and the integer
        // Random.Range excludes its maximum. With keys 1 to 3, i ends at 5 and Range(1, 4) picks 1
        // to 3.
        int random = Random.Range(1, i - 1);
        string chosenKey = _keyPrefix + random;
        label.text = Localization.Get(chosenKey);
	}
}
