using UnityEngine;

/// <summary>
/// Behvaiour for a possible cube answer.
/// </summary>
public class CubeCountAnswer : MonoBehaviour
{
	private UILabel _label;
	private int _answer;
	
	public int answer
	{
		get
		{
			return _answer;
		}
		set
		{
			// The label is set from Start, so a value assigned before Start runs fetches the
			// label here.
			_answer = value;
			if (_label == null)
				_label = GetComponentInChildren<UILabel>();
			_label.text = value.ToString();
		}
	}

	// Use this for initialization
	void Start ()
	{
		_label = GetComponentInChildren<UILabel>();
	}	
}
