/*
 * One answer wheel: a wrap-around scroll list of number labels whose centered label's name becomes
 * the wheel's value. Reset limits the labels to a value range and picks a random start. Two
 * position tweens slide the wheel in from 400 units to the left and out 400 units to the right.
 */
using System.Xml.Schema;
using UnityEngine;

public class SlotMachineWheel : MonoBehaviour
{
    public SlotMachineFruit _fruit;
    private UILabel[] _labels;

    private UIWrapContent _wrapContents;

    private UICenterOnChild _childCenterer;
    private UIScrollView _scrollView;

    private TweenPosition _enterTween;
    private TweenPosition _exitTween;

    private int _value;
    public int value
    {
        get
        {
            return (_value);
        }
    }

    // Use this for initialization
    private void Start()
    {
        _scrollView = GetComponentInChildren<UIScrollView>();
        _wrapContents = GetComponentInChildren<UIWrapContent>();
        _childCenterer = GetComponentInChildren<UICenterOnChild>();
        // The value updates only when centering finishes; a name that is not a number makes
        // TryParse set it to 0.
        _childCenterer.onFinished += () =>
        {
            int.TryParse(_childCenterer.centeredObject.name, out _value);
        };

        _labels = _wrapContents.GetComponentsInChildren<UILabel>(true);
        // Sorting by name fixes the array order that reset indexes into with min and max.
        System.Array.Sort(_labels, (left, right) => left.name.CompareTo(right.name));

        // Tween group 0 is taken as the entrance slide and any other group as the exit.
        var tweens = GetComponents<TweenPosition>();
        foreach (var tween in tweens)
        {
            if (tween.tweenGroup == 0)
            {
                _enterTween = tween;
            }
            else
            {
                _exitTween = tween;
            }
        }

        _enterTween.ResetToBeginning();
    }

    /// <summary>
    /// Rebuilds both slides around the wheel's current spot, parks it at the entrance start, and
    /// keeps only labels min..max inside the wrap content.
    /// </summary>
    public void reset(int min, int max)
    {
        _exitTween.from.x = transform.localPosition.x;
        _exitTween.to.x = transform.localPosition.x + 400;

        _enterTween.to.x = transform.localPosition.x;
        _enterTween.from.x = transform.localPosition.x - 400;

        _enterTween.ResetToBeginning();
        _exitTween.ResetToBeginning();

        transform.localPosition = _enterTween.from;

        // Keeps max within the label count.
        max = Mathf.Min(max, _labels.Length);
        for (var i = 0; i < _labels.Length; ++i)
        {
            // Labels outside the range are moved out from under the wrap content and turned off,
            // so the wheel cycles only through the allowed labels.
            _labels[i].transform.parent = (i >= min && i <= max) ? _wrapContents.transform : transform;
            _labels[i].gameObject.SetActive(i >= min && i <= max);
        }

        _wrapContents.SortAlphabetically();
        // Random start, so the wheel does not begin on the answer in a predictable way.
        _childCenterer.CenterOn(_labels[UnityEngine.Random.Range(min, max)].transform);

        _wrapContents.WrapContent();
    }

    /// <summary>
    /// Returns the end time of the slide, which the caller uses to time the fruit spin.
    /// </summary>
    public float show(float delay)
    {
        _enterTween.ResetToBeginning();
        _enterTween.delay = delay;
        _enterTween.PlayForward();
        return _enterTween.delay + _enterTween.duration;
    }

    public float hide(float delay)
    {
        _exitTween.ResetToBeginning();
        _exitTween.delay = delay;
        _exitTween.PlayForward();
        return _exitTween.delay + _exitTween.duration;
    }
}
