/*
 * Maze tile that, while being dragged, passes each other object under the current touch to the
 * scene's AMaze controller, found once in Start; setting size resizes the sprite's width.
 */
using UnityEngine;

public class AMazeTile : MonoBehaviour {
	private AMaze _controller;
	private int _size = 96;

	public int size {
		set {
			if (this._size != value) {
				this._size = value;
				this.GetComponent<UISprite>().width = this._size;
			}
		}
	}

	private void Start() {
		_controller = GameObject.FindObjectOfType<AMaze>();
	}
	
	private void OnDrag(Vector2 delta) {
		if (UICamera.currentTouch.current != null) {
			if (UICamera.currentTouch.current != this.gameObject) {
				_controller.OnDragOver(UICamera.currentTouch.current);
			}
		}
	}
}
