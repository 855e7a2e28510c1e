using UnityEngine;

/// <summary>
/// Code derived from UITouchSpin
/// 
/// Attach to an object to have it rotate.
/// If the game is touch-enabled, it will rotate the object in its local xz axis plane when dragged by one touch.
/// </summary>

public class CubeCountSpin : MonoBehaviour
{
	public bool canRotate
	{
		get; set;
	}

	public bool ignoreTimeScale = false;

	public float xSpeed = 750.0f;
	public Vector3 rotationsPerSecond = new Vector3(0f, 0.1f, 0f);

	Transform mTrans;
	float x;

	void Start ()
	{
		Vector3 angles = transform.eulerAngles;
		x = angles.y;
		mTrans = transform;
	}

	void Update ()
	{
		// While rotation is allowed and the button is held, the angle follows horizontal touch
		// drag. Otherwise the object turns on its own at rotationsPerSecond.
		if (canRotate && Input.GetButton("Fire1"))
		{
			if (Input.touchCount > 0)
			{
				var touch = Input.GetTouch(0);
				if (touch.phase == TouchPhase.Moved) {
					x += Input.touches[0].deltaPosition.x;
				}
			}
			var rot = Quaternion.Euler(0.0f, x, 0.0f);
			mTrans.rotation = rot;
		}
		else
		{
			ApplyDelta(ignoreTimeScale ? RealTime.deltaTime : Time.deltaTime);
		}
	}

	public void ApplyDelta (float delta)
	{
		delta *= 360;
		Quaternion rot = Quaternion.Euler(rotationsPerSecond * delta);
		mTrans.rotation = mTrans.rotation * rot;
		// The yaw is read back each frame so that a later drag continues from the current
		// automatic angle without a jump.
		x = mTrans.eulerAngles.y;
	}
}
