/*
 * Moves one pyramid row with its TweenPosition and highlights it with its TweenColor;
 * PyramidProblems calls show to slide the row into a slot and fallOff to drop it away.
 */
using UnityEngine;

public class PyramidRow : MonoBehaviour 
{

    private TweenPosition _fallOffTween;
    private Vector3 _defaultFallOff;
    private Vector3 _fallOffStart;
    private TweenColor _highlight;

	/// <summary>
	/// The tween's authored from is kept as a fall distance. The row starts that far from where it
	/// was placed and tweens back, so to holds the placed position.
	/// </summary>
	void Start ()
    {
        _highlight = GetComponent<TweenColor>();

        _fallOffTween = GetComponent<TweenPosition>();
        _defaultFallOff = _fallOffTween.from;
        _fallOffTween.from = transform.localPosition - _defaultFallOff;
        _fallOffTween.to = transform.localPosition;
        transform.localPosition = _fallOffTween.from;
        _fallOffTween.value = _fallOffTween.from;
        _fallOffStart = _fallOffTween.to;
	}
	
    public void Hover()
    {
        _highlight.PlayForward();
    }

    public void Exit()
    {
        _highlight.PlayReverse();
    }

    /// <summary>
    /// Drops the row by the stored distance from wherever it is now.
    /// </summary>
    public void fallOff(float delay)
    {
        _fallOffTween.delay = delay;
        _fallOffTween.from = transform.localPosition;
        _fallOffTween.to = _fallOffTween.from - _defaultFallOff;
        _fallOffTween.ResetToBeginning();
        _fallOffTween.PlayForward();
    }

    public void show(Vector3 targetPos)
    {
        _fallOffTween.delay = 0;
        _fallOffTween.from = transform.localPosition;
        _fallOffTween.to = targetPos;
        transform.localPosition = _fallOffTween.from;
        _fallOffTween.ResetToBeginning();
        _fallOffTween.PlayForward();
    }

    public bool allowDrop
    {
        set
        {
            collider.enabled = value;
        }
    }

    /// <summary>
    /// Reads the name's last character as a 1-based digit: a name ending in 3 gives 2, and one not
    /// ending in a digit gives -1.
    /// </summary>
    public int pIndex
    {
        get
        {
            int res;
            if (int.TryParse(string.Empty + gameObject.name[gameObject.name.Length - 1], out res))
            {
                return res - 1;
            }
            return -1;
        }
    }
}
