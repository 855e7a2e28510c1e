/*
 * One equation slot: a base label that shows either a number or a symbol such as X or =, and a
 * small exponent label shown only for non-negative exponents.
 */
using UnityEngine;

public class CalculatedRiskElement : MonoBehaviour
{
	public UILabel _base;
	public UILabel _exponent;
	
	private int _baseNumber;

	void Start()
	{
		_baseNumber = -1;
	}
	
	/// <summary>
	/// Setting a symbol also hides the exponent, so symbols never carry one.
	/// </summary>
	public string baseElement {
		set {
			_exponent.alpha = 0f;
			_base.text = value;
		}
	}
	
	public int baseNumber {
		get {return _baseNumber;}
		set {
			_baseNumber = value;
			_base.text = string.Empty + value;
		}
	}
	
	public int exponentNumber {
		set {
			if(value < 0) {
				_exponent.alpha = 0f;
			} else {
				_exponent.alpha = 1f;
				_exponent.text = string.Empty + value;
			}
		}
	}
}
