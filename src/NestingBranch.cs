/*
 * Caches this branch's child NestingNest components at Start for setupTest and the nest callbacks.
 */
using UnityEngine;

public class NestingBranch : MonoBehaviour
{
	private NestingNest[] _nests;
	public NestingNest[] nests { get { return _nests; } }

	private void Start()
	{
		_nests = GetComponentsInChildren<NestingNest>();
	}
}
