/*
 * Animates the number tile the player chose: it flies to the centre, bobs as each animal is
 * counted out, flashes a colour, shakes or drops away. Each motion sets a tween's start from the
 * tile's current local position and restarts the tween, so calls can follow one another without
 * resetting the tile.
 */
using UnityEngine;

public class ZookeeperTile : MonoBehaviour
{
    private UISprite _sprite;
    private TweenPosition _tweenPosition;
    private TweenPosition _tweenPop;
    private TweenPosition _tweenShake;
    private TweenScale _tweenScale;
    private TweenColor _tweenColor;
    private UILabel _text;

    public bool visible
    {
        get
        {
            // True only at full alpha.
            return _sprite.alpha == 1;
        }
        
        set 
        { 
            _sprite.alpha = value ? 1 : 0;
        }
    }

    public string text
    {
        set
        {
            _text.text = value;
        }
    }

    public void Awake()
    {
        _sprite = GetComponent<UISprite>();
        _tweenPosition = GetComponent<TweenPosition>();
        // pop and shake use the second and third TweenPosition in component order, so reordering
        // the components on the object swaps their roles.
        _tweenPop = GetComponents<TweenPosition>()[1];
        _tweenShake = GetComponents<TweenPosition>()[2];
        _tweenScale = GetComponent<TweenScale>();
        _tweenColor = GetComponent<TweenColor>();
        _text = GetComponentInChildren<UILabel>();
    }

    public void moveToCenter()
    {
        _tweenScale.ResetToBeginning();
        _tweenScale.PlayForward();
        _tweenPosition.from = transform.localPosition;
        _tweenPosition.to = new Vector3(0, 120, 0);
        _tweenPosition.ResetToBeginning();
        _tweenPosition.PlayForward();
    }

    public void pop(float duration)
    {
        _tweenPop.duration = duration;
        _tweenPop.from = transform.localPosition;
        // Each bob rises 20 units from wherever the tile currently is, over the given time.
        _tweenPop.to = _tweenPop.from + new Vector3(0, 20);
        _tweenPop.ResetToBeginning();
        _tweenPop.PlayForward();
    }

    public void finalPop(Color color, float duration)
    {
        // The colour tween starts at the given colour and lasts twice as long as the bob.
        _tweenColor.from = color;
        _tweenColor.duration = duration * 2;
        _tweenColor.ResetToBeginning();
        _tweenColor.Play();
        this.pop(duration);
    }

    public void shake(Color color)
    {
        _tweenColor.from = color;
        _tweenColor.duration = 0.25f;
        _tweenColor.ResetToBeginning();
        _tweenColor.Play();
        _tweenShake.from = transform.localPosition;
        // The shake moves 20 units sideways from the tile's current position.
        _tweenShake.to = _tweenShake.from + new Vector3(20, 0);
        _tweenShake.ResetToBeginning();
        _tweenShake.PlayForward();
    }

    public void fallOff()
    {
        _tweenPosition.duration = 0.5f;
        _tweenPosition.from = transform.localPosition;
        _tweenPosition.to = new Vector3(0, -200, 0);
        _tweenPosition.ResetToBeginning();
        _tweenPosition.PlayForward();
    }
}
