/*
 * Fills the attached label at start from PlayerPrefs; when _isUserSetting is set, the key is
 * prefixed with the stored account username and a dot.
 */
using UnityEngine;

public class AccountDetail : MonoBehaviour {
  public bool _isUserSetting;
  public string _accountSetting;
  void Start() {
    GetComponent<UILabel>().text = _isUserSetting ? PlayerPrefs.GetString(PlayerPrefs.GetString("account username") + "." + _accountSetting) : PlayerPrefs.GetString(_accountSetting);
  }
}
