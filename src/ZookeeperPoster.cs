/*
 * Shows the prompted animals on a poster that unrolls and rolls up through four tweens played
 * together, with a separate fade for its content. Zookeeper calls Unravel, then Show after a
 * pause, and at round end Hide, then Ravel.
 */
using UnityEngine;

public class ZookeeperPoster : MonoBehaviour
{
    public UISprite _poster;
    public UISprite[] _animals;
    public UILabel[] _labels;
    private TweenAlpha _alpha;
    public TweenHeight _posterHeight;
    public TweenHeight _rollHeight;
    public TweenAlpha _rollAlpha;
    public TweenPosition _rollPosition;

    public void Start()
    {
        _alpha = GetComponent<TweenAlpha>();

        _alpha.ResetToBeginning();
        _posterHeight.ResetToBeginning();
        _rollHeight.ResetToBeginning();
        _rollAlpha.ResetToBeginning();
        _rollPosition.ResetToBeginning();
    }

    public void Unravel()
    {
        _posterHeight.PlayForward();
        _rollHeight.PlayForward();
        _rollAlpha.PlayForward();
        _rollPosition.PlayForward();
    }

    public void Ravel()
    {
        _posterHeight.PlayReverse();
        _rollHeight.PlayReverse();
        _rollAlpha.PlayReverse();
        _rollPosition.PlayReverse();
    }

    /// <summary>
    /// One type fills sprite slot 0 and hides label 1; two types fill slots 1 and 2 and show label
    /// 1, so at least three sprites and two labels are required.
    /// </summary>
    public void Show(System.Collections.Generic.List<string> _animalStrings)
    {
        foreach(UISprite animal in _animals)
        {
            animal.alpha = 0f;
        }
        
        if(_animalStrings.Count == 1)
        {
            _animals[0].alpha = 1f;
            _animals[0].spriteName = "animal_" + _animalStrings[0];
            _labels[1].alpha = 0f;
        }
        else
        {
            _animals[1].alpha = 1f;
            _animals[1].spriteName = "animal_" + _animalStrings[0];
            _animals[2].alpha = 1f;
            _animals[2].spriteName = "animal_" + _animalStrings[1];
            _labels[1].alpha = 1f;
        }

        _alpha.PlayForward();
    }

    public void Hide()
    {
        _alpha.PlayReverse();
    }
}
