/*
 * Exposes a grid reference for the help panel; Start is empty.
 */
using UnityEngine;

public class HelpPanel : MonoBehaviour {
    public UIGrid _grid;

    private void Start() {
        
    }
}
