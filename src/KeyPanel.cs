using UnityEngine;

/// <summary>
/// Shows one icon per bag type for the types currently wanted, and slides the panel in or out with
/// a position tween.
/// </summary>
public class KeyPanel : MonoBehaviour
{
	public UIGrid	_grid;
	private	UISprite[]	_bags;
	private TweenPosition _tween;

    public void SetActiveTypes(bool[] types)
    {
        
		int index = 0;
		foreach(bool active in types )
		{
			// Icon i stands for type i, so the grid needs at least as many sprites as there are
			// types.
			_bags[index++].gameObject.SetActive(active);
		}

		// The grid is repositioned so that the visible icons close up the gaps left by hidden
		// ones.
		_grid.Reposition();
    }

    public bool show
    {
        set
        {
            if (value)
            {
                _tween.PlayForward();
            }
            else
            {
                _tween.PlayReverse();
            }
        }
    }

	// Use this for initialization
	void Start () {
		_bags = _grid.GetComponentsInChildren<UISprite>();
		_grid.Reposition();

		_tween = GetComponentInChildren<TweenPosition>();
		// The tween is reset to its start so the panel begins hidden until show is set to true.
		_tween.ResetToBeginning();
	}
}
