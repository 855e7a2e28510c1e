/*
 * Sets analytics logging and starts a session with the Android ID field when this object wakes.
 */
using UnityEngine;

public class FlurryAccount : MonoBehaviour {

    public string _AndroidID;
    public string _iOSID;
    public bool _logEnabled;

	// Use this for initialization
	void Awake () {
        Analytics.SetLogEnabled(_logEnabled);
        
        Analytics.StartSession(_AndroidID);

        Analytics.SetLogEnabled(_logEnabled);
	}
}
