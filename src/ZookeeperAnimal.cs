/*
 * Moves one animal sprite between a lane anchor and its spot in the zoo on a single position
 * tween, and reports whether it is still walking. enter and exit set the tween's ends, timing and
 * facing, then restart it. isMoving stays true until OnFinished runs, which also hides the sprite.
 */
using UnityEngine;

public class ZookeeperAnimal : MonoBehaviour
{
    private UISprite _sprite;
    private bool _isMoving;

    public bool visible
    {
        get
        {
            return _sprite.alpha > 0f;
        }
        
        set 
        { 
            _sprite.alpha = value ? 1 : 0;
        }
    }

    public bool isMoving
    {
        get
        {
            return _isMoving;
        }
    }

    private TweenPosition _moveTween;

    /// <summary>
    /// The local origin, used as the zoo end of every walk: the target of each entry and the start
    /// of each exit.
    /// </summary>
    private Vector3 _initialPosition;
    public Transform _leftAnchor;
    public Transform _rightAnchor;

    private string _type;
    public string type
    {
        get
        {
            return _type;
        }
        set
        {
            _type = value;
            _sprite.spriteName = "animal_" + value;
        }
    }

    public void Awake()
    {
        _type = string.Empty;
        _sprite = GetComponent<UISprite>();
        _moveTween = GetComponent<TweenPosition>();

        _initialPosition = new Vector3(0, 0, 0);
    }

    public void enter(float duration, float delay, int lane)
    {
        this.visible = true;
        _isMoving = true;

        _moveTween.duration = duration;
        _moveTween.delay = delay;
        if(lane == 0)
        {
            _moveTween.from = _leftAnchor.localPosition;
            // The sign of the x scale mirrors the sprite: walking right, whether entering from the
            // left or exiting to the right, uses -1, and walking left uses 1.
            this.transform.localScale = new Vector3(-1, 1, 1);
        }
        else if(lane == 1)
        {
            _moveTween.from = _rightAnchor.localPosition;
            this.transform.localScale = new Vector3(1, 1, 1);
        }
        _moveTween.to = _initialPosition;
        // Resetting before playing makes the tween start again from its from value, even if it was
        // mid-play.
        _moveTween.ResetToBeginning();
        _moveTween.PlayForward();
    }

    public void exit(float duration, float delay, int lane)
    {
        this.visible = true;
        _isMoving = true;
        _moveTween.duration = duration;
        _moveTween.delay = delay;
        _moveTween.from = _initialPosition;
        if(lane == 0)
        {
            _moveTween.to = _leftAnchor.localPosition;
            this.transform.localScale = new Vector3(1, 1, 1);
        }
        else if(lane == 1)
        {
            _moveTween.to = _rightAnchor.localPosition;
            this.transform.localScale = new Vector3(-1, 1, 1);
        }
        _moveTween.ResetToBeginning();
        _moveTween.PlayForward();
    }

    public void OnFinished()
    {
        this.visible = false;
        _isMoving = false;
    }
}
