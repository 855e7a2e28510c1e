/*
 * Logs a navigation analytics event naming the login type and _eventName.
 */
using UnityEngine;

public class ButtonLogger : MonoBehaviour {
	
	public string _eventName;
	
	public void onClick()
	{
		Analytics.LogEvent("UI Navigate_"+UserDataManager.instance.loginTypeString+" "+_eventName);
	}
	
}
