/*
 * Vial-like droplet that caches its slide tween in Start, fades out on release and fades back in
 * after springing home.
 */
using UnityEngine;

public class AlchemistsVialsDroplet : AlchemistsVialsBottle {
	public TweenAlpha _fadeTween = null;
	
	void Start () {
		_slideTween = GetComponent<TweenPosition>();
		base.Start();
	}
	
	protected override void OnDragDropRelease (GameObject surface) {
		_fadeTween.PlayReverse();
		
		base.OnDragDropRelease(surface);
	}
	protected override void onSpringBack ()  {
		base.onSpringBack();
		
		_fadeTween.PlayForward();
	}
}
