/*
 * A grid slot that slides in and out with its TweenPosition. The tween's authored from value is
 * kept as an offset from the cell's resting position. Start captures this offset and calls reset,
 * so Start must run before show or fallOff.
 */
using UnityEngine;

/// <summary>
/// The container for a shape on the grid.
/// </summary>
public class TouristCell : UIDragDropContainer
{
	private UISprite _cellSprite;
    private TweenPosition _fallOffTween;

    private Vector3 _defaultFallOff;

    public char shape
    {
        get;
        set;
    }

	public Color color
	{
		get
		{
			return _cellSprite.color;
		}
		set
		{
			_cellSprite.color = value;
		}
	}


    void Start()
    {
        _cellSprite = GetComponent<UISprite>();
        _fallOffTween = GetComponent<TweenPosition>();
        _defaultFallOff = _fallOffTween.from;

        reset();
    }

    public void reset()
    {
        // Parks the cell at rest plus the offset, with the tween aimed back at rest.
        _fallOffTween.from = transform.localPosition + _defaultFallOff;
        _fallOffTween.to = transform.localPosition;

        transform.localPosition = _fallOffTween.from;
        
        _fallOffTween.ResetToBeginning();
        _fallOffTween.tweenFactor = 0f;
    }

    public void show(float delay)
    {
        _fallOffTween.delay = delay;
        _fallOffTween.PlayForward();
    }

    public float fallOff(float delay)
    {
        _fallOffTween.delay = delay;

        _fallOffTween.from = transform.localPosition;

        _fallOffTween.to = _fallOffTween.from - _defaultFallOff;

        _fallOffTween.ResetToBeginning();
        _fallOffTween.tweenFactor = 0f;

        _fallOffTween.PlayForward();

        // For example, delay 0.2 and duration 0.5 return 0.7.
        return delay + _fallOffTween.duration;
    }
}
