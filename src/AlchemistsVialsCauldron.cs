using System; using System.Collections.Generic; using System.IO; using System.Linq;
using UnityEngine;

public class AlchemistsVialsCauldron : MonoBehaviour {
	private AlchemistsVialsDroplet _droplet = null;
	private UILabel _targetLabel = null;
	private string _targetFormat = null;
	
	public int target {
		set {
			if (string.IsNullOrEmpty(_targetFormat)) {
				// The localized text for the key is used as the format string, like the vials,
				// which look the key up.
				_targetFormat = Localization.Get(_targetLabel.GetComponent<UILocalize>().key);
			}
			
			_targetLabel.text = string.Format(_targetFormat, value);
		}
	}
	
	void Start () {
		_targetLabel = GetComponentInChildren<UILabel>();
		
		_droplet = GetComponentInChildren<AlchemistsVialsDroplet>();
		
		// The droplet is always draggable, and its zero capacity also lets it pass the empty-vial
		// check.
		_droplet.enabled = true;
		_droplet.draggable = true;
	}
}
