/*
 * Animates one fish by driving tweens on a child UISprite: position for travel, width for a
 * wiggle, rotation to face the heading, and scale to mirror it. moveTo works out the heading with
 * Atan2 and assigns it to rotation, which also sets the flip state. It then starts the move and
 * wiggle tweens together. onMoveTweenFinished stops the wiggle and raises onMoveFinished. The
 * sprite name is built as type_color; Start reads both parts from the current name.
 */
using UnityEngine;

public class RunawayFish : MonoBehaviour
{
	public delegate void FishEvent(RunawayFish fish);
	public FishEvent onMoveFinished;

	private UISprite _sprite;
	private TweenWidth _wiggleTween;
	private TweenPosition _moveTween;
	private TweenRotation _rotateTween;
	private TweenScale _flipTween;
	private float _moveDelay;

	private string _typePrefix;
	private string _colorSuffix;

	public bool debug;

	public string type
	{
		get
		{
			return _typePrefix;
		}
		set
		{
			_typePrefix = value;
			// Rebuilds the sprite name from both parts, e.g. type "a" and color "b" give "a_b".
			_sprite.spriteName = _typePrefix + "_" + _colorSuffix;
		}
	}
	public string color
	{
		get
		{
			return _colorSuffix;
		}
		set
		{
			_colorSuffix = value;
			_sprite.spriteName = _typePrefix + "_" + _colorSuffix;
		}
	}

	public float rotation
	{
		get
		{
			return transform.localRotation.eulerAngles.z;
		}
		set
		{
			if (flipped)
			{
				if(Mathf.Approximately(value, rotation) && Mathf.Approximately(value, 0f))
				{
					flipped = false;
				}
			}

			// Headings pointing left, such as 90 to 270 or -270 to -90, set flipped.
			flipped = (value >= 90 && value <= 270) || (value >= -270 && value <= -90);

			//this line is here because if I call to rotate to a magnitude-equal,
			//but directionally opposite vector, tween rotation will break
			if ((int)value == (int)transform.localRotation.eulerAngles.z)
			{
				// The casts truncate, so with current 90 and value 90.4 the target becomes 450.4.
				value += 360;
			}

			_rotateTween.from = transform.localRotation.eulerAngles;
			_rotateTween.to = new Vector3(_rotateTween.from.x, _rotateTween.from.y, value);

            _rotateTween.ResetToBeginning();
            _rotateTween.PlayForward();
		}
	}

	public bool flipped
	{
		get
		{
			// Flip state is read from the live tween value: a negative x scale means mirrored.
			return _flipTween.value.x < 0f;
		}
		set
		{
			if(value)
			{
				_flipTween.PlayForward();
			}
			else
			{
				_flipTween.PlayReverse();
			}
		}
	}

	public int size
	{
		get
		{
			return _sprite.width;
		}
		set
		{
			_sprite.width = value;
			_sprite.height = value;

			// Keeps the wiggle proportional, e.g. from 100 and to 80 give ratio 0.8, so size 50
			// gives from 50 and to 40. This needs a nonzero from.
			float ratio = (float)_wiggleTween.to / (float)_wiggleTween.from;
			_wiggleTween.from = value;
			_wiggleTween.to = (int)(value * ratio);
		}
	}
	public float moveDelay
	{
		get
		{
			return _moveDelay;
		}
		set
		{
			_moveDelay = value;
			// The move, wiggle and rotate tweens share one delay so they start together; the flip
			// tween is not delayed.
			_moveTween.delay = value;
			_wiggleTween.delay = value;
			_rotateTween.delay = value;
		}
	}
	public float moveTime
	{
		get
		{
			return _moveTween.duration;
		}
		set
		{
			_moveTween.duration  = value;
		}
	}

	/// <summary>
	/// Moves by a relative offset with a fixed 0.25 s delay and leaves rotation unchanged.
	/// </summary>
	public void simpleMove(Vector3 target)
	{
		_moveTween.from = transform.localPosition;
		_moveTween.to = transform.localPosition + target;
		_moveTween.delay = .25f;
        _moveTween.ResetToBeginning();
        _moveTween.PlayForward();

		_wiggleTween.delay = .25f;
        _wiggleTween.PlayForward();
	}

	public void moveTo(Vector3 target)
	{
		moveTo(target, moveDelay);
	}

	public void moveTo(Vector3 target, float delay)
	{
		float myCurrentRotation = transform.localRotation.eulerAngles.z;
		// Heading in degrees, in the range -180 to 180, e.g. a target straight below gives -90.
		float targetRotation = Mathf.Atan2(target.y - transform.localPosition.y, target.x - transform.localPosition.x) * Mathf.Rad2Deg;

		// eulerAngles.z lies in 0 to 360, so a negative heading that matches the current angle is
		// mapped to it, e.g. current 270 and target -90 give 270.
		if(!Mathf.Approximately(targetRotation, -180) && !Mathf.Approximately(targetRotation, 180)
			&& myCurrentRotation > 180 && targetRotation < 0 && Mathf.Approximately(360 + targetRotation, myCurrentRotation))
		{
			targetRotation = myCurrentRotation;
		}

		rotation = targetRotation;

        _moveTween.delay = delay;
		_moveTween.from = transform.localPosition;
        _moveTween.to = target;
        _moveTween.ResetToBeginning();
        _moveTween.PlayForward();

        _wiggleTween.delay = delay;
        // Short wiggle cycles while swimming; wiggle() uses 0.5 s instead.
        _wiggleTween.duration = 0.0625f;
        _wiggleTween.PlayForward();
	}

    public void onMoveTweenFinished()
    {
		_wiggleTween.enabled = false;
        if (onMoveFinished != null)
            onMoveFinished(this);
    }

	void Start()
	{
		_sprite = GetComponentInChildren<UISprite>();
		_wiggleTween = _sprite.GetComponent<TweenWidth>();
		_rotateTween = _sprite.GetComponent<TweenRotation>();
		_moveTween = _sprite.GetComponent<TweenPosition>();
		_flipTween = _sprite.GetComponent<TweenScale>();
		_typePrefix = _sprite.spriteName.Split('_')[0];
		// The sprite name must contain '_'; otherwise index 1 throws IndexOutOfRangeException.
		_colorSuffix = _sprite.spriteName.Split('_')[1];
	}

    public void wiggle()
    {
        _wiggleTween.duration = 0.5f;
        _wiggleTween.PlayForward();
    }

	public void reset()
	{
		if(_sprite == null)
		{
			// Lets reset work on a fish that was just activated, before Unity has called Start.
			Start();
		}
		_flipTween.ResetToBeginning();
		_flipTween.value = Vector3.one;
		_rotateTween.ResetToBeginning();
		_rotateTween.from = Vector3.zero;
		_rotateTween.to = Vector3.zero;
		_rotateTween.value = Quaternion.identity;
	}
}
