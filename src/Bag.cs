/*
 * Moves one bag along its conveyor's spline, using a 0 to 1 progress value that grows with the
 * conveyor's current speed, and turns the bag to face along the path. It tracks which Handler zone
 * it is inside, so choices and destruction can notify that handler. When the bag passes the end of
 * the track, it reports back through the conveyor to the game.
 */
using UnityEngine;

public class Bag : MonoBehaviour {

    public Conveyor    conveyor
    {
        get
        {
            return _conveyor;
        }
        set
        {
            _conveyor = value;
        }
    }

    public float       life
    {
        get
        {
            return _life;
        }
    }

    public int          type
    {
        get
        {
            return _type;
        }
        set
        {
            _type = value;
        }
    }

    /// <summary>
    /// Resets a bag made from a prefab and parks it far off screen at y = -1000 until its first
    /// Update places it on the path.
    /// </summary>
    public void OnStart()
    {
        _life = 0;

        _lastTime = Time.time;

        _handler = null;

        gameObject.transform.position = new Vector3(0, -1000, 0);
        gameObject.transform.localScale = Vector3.one;
    }

    public void OnEnterHandler(Handler handler)
    {
        _handler = handler;
    }

    public void OnExitHandler(Handler handler)
    {
        _handler = null;
    }

    /// <summary>
    /// Leaving the handler first removes this bag from the handler's set, so a later press cannot
    /// score a bag that is gone.
    /// </summary>
    public void OnDestroy()
    {
        if (_handler != null)
        {
            _handler.OnBagExit(this);
        }

        NGUITools.Destroy(gameObject);
    }

    public void OnEndTrack()
    {
        _conveyor.BagHitTrackEnd(this);
    }

    public void OnCorrectChoice()
    {
        if (_handler)
        {
            _handler.OnCorrectChoice();
        }
    }

    public void OnIncorrectChoice()
    {
        // Drops to half alpha, then tweens back to full over 0.25 s as a brief flash.
        _sprite.alpha = kWrongAlpha;

        TweenAlpha.Begin(gameObject, kWrongBagFlashTime, 1);

        if (_handler)
        {
            _handler.OnIncorrectChoice();
        }
    }

    public void OnMissed()
    {
    }

    public void OnOutOfRange()
    {
    }

    private void Start()
    {
        _sprite = GetComponentInChildren<UISprite>();

        _life = 0;
    }

    private void Update()
    {
        // The sprite follows the type on every frame, so a type set after spawning still shows:
        // type 0 gives "Bag_01".
        _sprite.spriteName = "Bag_0" + (_type + 1);

        if (_conveyor != null)
        {
            if (!_conveyor.gameObject.activeSelf)
            {
                OnDestroy();
                return;
            }

            // While the conveyor reports zero seconds, for example while it fades out, progress
            // freezes, and _lastTime keeps moving so no jump is added when motion resumes.
            if (_conveyor.secondsToEnd <= 0)
            {
                _lastTime = Time.time;
                return;
            }

            float       time = Time.time;
            float       delta = time - _lastTime;
            _lastTime = time;

            // Each second adds 1/secondsToEnd of the track: at 10 seconds to end, a bag gains 0.1
            // per second and reaches the end after 10 s.
            _life += delta * 1 / _conveyor.secondsToEnd;

            if (_life > 1)
            {
                OnEndTrack();

                gameObject.SetActive(false);
            }

            gameObject.transform.position = _conveyor.GetPoint(_life);

            // Sampling the path 0.02 before and after the bag gives the local direction, and the
            // extra 90 degrees turns the sprite to match it.
            Vector3     a = _conveyor.GetPoint(_life - 0.02f);
            Vector3     b = _conveyor.GetPoint(_life + 0.02f);
            Vector3     d = b - a;

            d.Normalize();

            float       fAngle = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;

            gameObject.transform.localRotation = Quaternion.AngleAxis(fAngle + 90, Vector3.forward);
        }
    }

    private UISprite        _sprite;
    private Conveyor        _conveyor;
    private int             _type;
    private Handler         _handler;

    private float           _lastTime;
    private float           _life;

    private const float     kWrongAlpha = 0.5f;
    private const float     kWrongBagFlashTime = 0.25f;
    private const float     kHoverScaleTime = 0.2f;
    private const float     kHoverScaleFactor = 1.1f;
}
