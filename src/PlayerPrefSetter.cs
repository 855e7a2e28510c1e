/*
 * Writes _value to PlayerPrefs under _key, prefixed with the current user name and a dot when
 * _userSpecific is set, then saves.
 */
using UnityEngine;

public class PlayerPrefSetter : MonoBehaviour {
	public string _key;
	public string _value;
	public bool _userSpecific = false;

	public void apply() {
		if(_userSpecific) {
			PlayerPrefs.SetString(UserDataManager.instance.userName + "." + _key, _value);
		} else {
			PlayerPrefs.SetString(_key, _value);
		}
		PlayerPrefs.Save();
	}
}
