/*
 * Empty marker component: the horse treats any trigger carrying it as the finish line.
 */
using UnityEngine;


public class JockeyFinishLine : MonoBehaviour
{
	void Start()
	{
	}
	
	void Update()
	{
	}
}
