/*
 * A house card in the grid that can flip to show a dog, switch between card back and front, flash
 * a paw or a coloured frame, and report taps. Each effect is a coroutine that plays a tween
 * forward, changes what is shown at that point, then plays the tween back, so it lasts twice the
 * given duration. Input is gated by the collider through allowInput, and taps reach the owner
 * through the onPressed delegate.
 */
using UnityEngine;
using System.Collections;

public class PetDetectiveTile : MonoBehaviour {
    public delegate void OnTilePressed(PetDetectiveTile tile);
    /// <summary>
    /// Subscribed by PetDetective.startGame and invoked by OnPressed.
    /// </summary>
    public OnTilePressed onPressed;

    private UISprite _houseSprite;
    private string _houseName;
    private TweenRotation _flipTween;

    private UIWidget _pawWidget;
    private UIWidget _frameWidget;

    /// <summary>
    /// The collider's enabled flag is the input switch that OnPressed checks.
    /// </summary>
    public bool allowInput
    {
        get { return _collider.enabled; }
        set { _collider.enabled = value; }
    }
    private BoxCollider _collider;

    public string house
    {
        get { return _houseName; }
        // flip restores _houseName after showing a dog, so house changes must go through this
        // setter to stick.
        set { _houseName = value; _houseSprite.spriteName = value; }
    }

    /// <summary>
    /// Caches the children named HouseSprite, Paw and Frame. The paw and frame fades are played in
    /// reverse so they rest at their start value until shown.
    /// </summary>
    private void Start()
    {
        _collider = GetComponent<BoxCollider>();

        _houseSprite = transform.FindChild("HouseSprite").GetComponent<UISprite>();
        _houseName = _houseSprite.spriteName;

        _flipTween = GetComponent<TweenRotation>();

        _pawWidget = transform.FindChild("Paw").GetComponent<UIWidget>();
        _pawWidget.GetComponent<TweenAlpha>().PlayReverse();

        _frameWidget = transform.FindChild("Frame").GetComponent<UIWidget>();
        _frameWidget.GetComponent<TweenAlpha>().PlayReverse();
    }

    /// <summary>
    /// While the card is edge-on, the face becomes dogName, or the stored house name when dogName
    /// is empty.
    /// </summary>
    public IEnumerator flip(float duration, string dogName="")
    {
        _flipTween.duration = duration;
        _flipTween.PlayForward(); 
        yield return new WaitForSeconds(_flipTween.duration);

        if (dogName != string.Empty)
        {
            _houseSprite.spriteName = dogName;
        }
        else
        {
            _houseSprite.spriteName = _houseName;
        }
        _flipTween.PlayReverse();
        yield return new WaitForSeconds(_flipTween.duration);
    }

    public IEnumerator flipFaceDown(float duration=0.1f)
    {
        if (duration < 0)
            duration = 0;

        // The card back and front sprite names come from the PetDetective found in the scene.
        PetDetective pd = Object.FindObjectOfType<PetDetective>();
        
        _flipTween.duration = duration;
        _flipTween.PlayForward();
        yield return new WaitForSeconds(_flipTween.duration);

        GetComponent<UISprite>().spriteName = pd._cardBack;
        // The house sprite is hidden so a face-down card shows only its back.
        _houseSprite.alpha = 0.0f;
        _flipTween.PlayReverse();
        yield return new WaitForSeconds(_flipTween.duration);
    }

    public IEnumerator flipFaceUp(float duration=0.1f)
    {
        if (duration < 0)
            duration = 0;

        PetDetective pd = Object.FindObjectOfType<PetDetective>();

        _flipTween.duration = duration;
        _flipTween.PlayForward();
        yield return new WaitForSeconds(_flipTween.duration);

        GetComponent<UISprite>().spriteName = pd._cardFront;
        _houseSprite.alpha = 1.0f;
        _flipTween.PlayReverse();
        yield return new WaitForSeconds(_flipTween.duration);
    }

    public IEnumerator showPaw(float duration=0.3f)
    {
        if (duration < 0)
            duration = 0;

        TweenAlpha _alphaTween = _pawWidget.GetComponent<TweenAlpha>();
        _alphaTween.duration = duration;
        _alphaTween.PlayForward();
        yield return new WaitForSeconds(_alphaTween.duration);

        // The value is pinned to 1 before reversing, so the fade-out always starts from full.
        _alphaTween.value = 1.0f;
        _alphaTween.PlayReverse();
        yield return new WaitForSeconds(_alphaTween.duration);
    }

    public IEnumerator showFrame(float duration = 0.3f, bool correct=true)
    {
        if (duration < 0)
            duration = 0;

        if (correct)
        {
            _frameWidget.GetComponent<UISprite>().color = new Color(0, 255, 0);
        }
        else
        {
            _frameWidget.GetComponent<UISprite>().color = new Color(255, 0, 0);
        }

        TweenAlpha _alphaTween = _frameWidget.GetComponent<TweenAlpha>();
        _alphaTween.duration = duration;
        _alphaTween.PlayForward();
        yield return new WaitForSeconds(_alphaTween.duration);

        _alphaTween.value = 1.0f;
        _alphaTween.PlayReverse();
        yield return new WaitForSeconds(_alphaTween.duration);
    }

    public void OnPressed()
    {
        // Taps are ignored while input is off.
        if (!allowInput)
            return;

        if (onPressed != null)
            onPressed(this);
    }

    // Update is called once per frame
    void Update () {
	
	}
}
