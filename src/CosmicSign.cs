using UnityEngine;
using System.Collections;

/// <summary>
/// A simple object that will scale as it changes text to give the appearance 
/// of a transition going from one sign to another.
/// </summary>
public class CosmicSign : MonoBehaviour 
{
	TweenPosition positionTween;
	TweenScale scaleTween;
	UILabel label;

	/// <summary>
	/// Setting the text it already holds does nothing, so a repeated sign does not animate.
	/// </summary>
	public string text { get{ return label.text; } set{ if( label.text != value ) StartCoroutine (switchSign(value));  } }
	public string simpleText { set{ label.text = value; } }

	IEnumerator switchSign( string newSign )
	{
		positionTween.ResetToBeginning();
		positionTween.PlayForward();
		scaleTween.PlayForward();
		// The label changes once the sign has shrunk, then it grows back with the new sign.
		yield return new WaitForSeconds( scaleTween.duration );
		label.text = newSign;
		scaleTween.PlayReverse();
	}
	// Use this for initialization
	void Start () 
	{
		positionTween = GetComponent<TweenPosition>();
		scaleTween = GetComponent<TweenScale>();
		label = GetComponent<UILabel>();
		positionTween.ResetToBeginning();
		scaleTween.ResetToBeginning();
	}
}
