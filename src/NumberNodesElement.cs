/*
 * Each tile picks a label in the current difficulty's range whenever it is enabled. During a drag
 * on it, the tile passes the tile currently under the touch to the controller's OnButtonDrag, as
 * long as that is a different tile.
 */
using UnityEngine;

public class NumberNodesElement : MonoBehaviour 
{
    public NumberNodes _controller;

    public UILabel _label;

    void OnEnable()
    {
        this._controller = FindObjectOfType<NumberNodes>();
        _label.text = string.Empty + Random.Range(_controller._currentDifficulty.value.min, _controller._currentDifficulty.value.max);
    }

    void OnDrag(Vector2 delta)
    {
        if (UICamera.currentTouch.current != null && UICamera.currentTouch.current.GetComponent<NumberNodesElement>() != null)
        if (UICamera.currentTouch.current != this.gameObject)
        {
            this._controller.OnButtonDrag(UICamera.currentTouch.current);
        }
    }
}
