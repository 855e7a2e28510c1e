/*
 * Clones a template toggle under the grid once per known localization language, naming each clone
 * and its sprite after the language, then destroys the template. Turning a toggle on sets
 * Localization.language to that toggle's name.
 */
using UnityEngine;
using System.Collections.Generic;

public class LanguageSelector : MonoBehaviour {
	
	public UIGrid _langaugeGrid;
	
	private List<UIToggle> _toggles;

	void Start() {
		UIToggle langToggle = _langaugeGrid.GetComponentInChildren<UIToggle>();
		
		// The selector is hidden when there are no known languages, or when the only language
		// equals the template sprite's object name.
		if(Localization.knownLanguages == null || 
			((Localization.knownLanguages.Length == 1) && (Localization.knownLanguages[0] == langToggle.GetComponent<UISprite>().name))) {
			gameObject.SetActive(false);
			return;
		}
		
		_toggles = new List<UIToggle>();
		
		foreach(string language in Localization.knownLanguages) {
			GameObject newToggle = NGUITools.AddChild(_langaugeGrid.gameObject, langToggle.gameObject);
			newToggle.name = language;
			newToggle.GetComponent<UISprite>().spriteName = language;
			
			UIToggle toggle = newToggle.GetComponent<UIToggle>();
			
			_toggles.Add(toggle);
			
			if(language == Localization.language) {
				toggle.value = true;
			}
				
			toggle.onChange.Add(new EventDelegate(onToggleChanged));
		}
		
		Destroy(langToggle.gameObject);
	}
	
	private void onToggleChanged() {
		foreach(UIToggle toggle in _toggles) {
			if(toggle.value) {
				Localization.language = toggle.name;
			}
		}
	}
}
