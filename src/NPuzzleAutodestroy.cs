/*
 * Destroys its GameObject after a delay, stopping any iTween animation first.
 */
using UnityEngine;

public class NPuzzleAutodestroy : MonoBehaviour 
{	
	public void Activate(float time)
	{
		Invoke("InstantDestroy", time);
	}
	
	void InstantDestroy()
	{
		iTween.Stop(gameObject);
		DestroyImmediate (gameObject);
	}
}
