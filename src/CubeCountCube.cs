/*
 * Reports a cube's physics to listeners: a hit when a collision starts, a bounce when it ends, and
 * a stop when the cube drops below a squared speed of 0.1 after a collision. OnEnable marks the
 * cube as resting, so a newly shown cube reports no stop until something touches it.
 */
using UnityEngine;

public class CubeCountCube : MonoBehaviour
{
	public delegate void CubeEvent(CubeCountCube cube, CubeCountCube other, Vector3 force);

	public Texture texture
	{
		get
		{
			return renderer.material.mainTexture;
		}
		set
		{
			renderer.material.mainTexture = value;
		}
	}

	public CubeEvent onCubeHit;
	public CubeEvent onCubeBounced;
	public CubeEvent onCubeStopped;

	private bool _sleeping;

	void OnEnable()
	{
		_sleeping = true;
	}

	void OnCollisionEnter(Collision col)
	{
		if (onCubeHit != null)
		{
			onCubeHit(this, col.rigidbody != null ? col.rigidbody.GetComponent<CubeCountCube>() : null, col.relativeVelocity);
		}

		_sleeping = false;
	}

	void OnCollisionExit(Collision col)
	{
		if (onCubeBounced != null)
		{
			onCubeBounced(this, col.rigidbody != null ? col.rigidbody.GetComponent<CubeCountCube>() : null, col.relativeVelocity);
		}

		_sleeping = false;
	}

	void FixedUpdate()
	{
		if (!_sleeping && rigidbody.velocity.sqrMagnitude < 0.1f)
		{
			_sleeping = true;
			if (onCubeStopped != null)
			{
				onCubeStopped(this, null, Vector3.zero);		
			}
		}
		else if (rigidbody.velocity.y < -5)
		{
			rigidbody.AddForce(-rigidbody.velocity * 0.25f, ForceMode.Acceleration);
		}
	}	
}
