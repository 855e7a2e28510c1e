/*
 * Fades this object in and out by driving one TweenAlpha between 1 (shown) and 0 (hidden). Start
 * picks that tween, and every other member reads or replays it. The hidden property tweens from
 * the current alpha. Hide, Display and HideThenDisplay tween from fixed endpoints and return early
 * when already at their target. Display waits through a coroutine, and HideThenDisplay chains a
 * fade-in onto the end of a fade-out.
 */
using UnityEngine;
using System.Linq;
using System.Collections;

[RequireComponent(typeof(TweenAlpha))]
public class ToggleButton : MonoBehaviour
{
    public TweenAlpha fadeTween;
    public TweenAlpha alphaTween;

    private bool _overrideDisplay;

    public bool NoDisplay
    {
        get { return _overrideDisplay; }
        set { _overrideDisplay = value; }
    }
    public bool hidden
    {
        get { return alphaTween.value == 0f; }
        set
        {
            // Starting from the current alpha lets a change made mid-fade carry on smoothly
            // instead of jumping.
            alphaTween.from = alphaTween.value;
            alphaTween.to = value ? 0f : 1f;
            alphaTween.ResetToBeginning();
            alphaTween.PlayForward();
        }
    }

    void Start()
    {
        // Picks the first TweenAlpha on this object whose tweenGroup is not 5, replacing any
        // Inspector value. First throws if none qualifies.
        alphaTween = GetComponents<TweenAlpha>().First((tween) => { return tween.tweenGroup != 5; });
        alphaTween.duration = 0.25f;
        _overrideDisplay = false;
    }

    public void HideThenDisplay()
    {
        if (alphaTween.value == 0f)
            return;
        var FadeInDelegate = new EventDelegate(() =>
        {
            alphaTween.to = 1f;
            alphaTween.from = 0f;
            alphaTween.ResetToBeginning();
            alphaTween.PlayForward();
        });
        // With oneShot set, the fade-in runs after this fade-out only, so later finishes of the
        // same tween do not bring the button back.
        FadeInDelegate.oneShot = true;
        alphaTween.from = 1f;
        alphaTween.to = 0f;
        alphaTween.AddOnFinished(FadeInDelegate);
        alphaTween.ResetToBeginning();
        alphaTween.PlayForward();
    }

    public void Display(float delay = 0f)
    {
        if (alphaTween.value == 1f)
            return;
        // The coroutine fades in after delay seconds. Because of the early return above, an
        // already fully visible button starts no wait.
        StartCoroutine(WaitThenDisplay(delay));
    }

    public void Hide()
    {
        if (alphaTween.value == 0f)
            return;
        alphaTween.from = 1f;
        alphaTween.to = 0f;
        alphaTween.ResetToBeginning();
        alphaTween.PlayForward();
    }

    private IEnumerator WaitThenDisplay(float delay)
    {
        yield return new WaitForSeconds(delay);
        alphaTween.from = 0f;
        alphaTween.to = 1f;
        alphaTween.ResetToBeginning();
        alphaTween.PlayForward();
    }
}
