/*
 * Moves a tread around its Conveyor path, one lap every secondsToEnd seconds, once Init has given
 * it a start position.
 */
using UnityEngine;

public class Tread : MonoBehaviour
{
	UISprite _sprite;

	public Conveyor _conveyor;
	float _lastTime;
	public void Init(float time)
	{
		_life = time;
		_lastTime = Time.time;
	}

	float _life;

	// Use this for initialization
	void Start () {
		_sprite = GetComponentInChildren<UISprite>();	
		_lastTime = Time.time;
		_life = -1.0f;

	}
	void Update()
	{

		if (_life >= 0)
		{
			if (_conveyor.secondsToEnd > 0)
			{
				float t = Time.time;
				float dt = t - _lastTime;
				_lastTime = t;
				// _life is the 0..1 position on the path and wraps at 1, while the -1 set in Start
				// keeps the tread idle. The rotation follows the path direction sampled 0.02
				// either side, turned 90 degrees.
				_life += dt * 1.0f / _conveyor.secondsToEnd;

				if (_life >= 1.0f)
					_life -= 1.0f;

				gameObject.transform.position = _conveyor.GetPoint(_life);
				Vector3 p = _conveyor.GetPoint(_life - 0.02f);
				Vector3 p2 = _conveyor.GetPoint(_life + 0.02f);

				Vector3 dp = p2 - p;
				dp.Normalize();

				float angle = Mathf.Atan2(dp.y, dp.x) * Mathf.Rad2Deg;
				gameObject.transform.localRotation = Quaternion.AngleAxis(angle + 90.0f, Vector3.forward);
			}
			else
			{
				_lastTime = Time.time;
			}
		}

	}
}
