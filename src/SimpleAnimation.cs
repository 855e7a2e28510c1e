/*
 * Plays a looping sprite flipbook by swapping the sprite name on a timer from a coroutine started
 * in Start.
 */
using UnityEngine;
using System.Collections;

public class SimpleAnimation : MonoBehaviour {

	UISprite	_sprite;
	
	public string	_prefix;
	public int		_startFrame;
	public int		_numFrames;
	public string	_frameFormat = "D2";
	public float	_framesPerSecond;
	public float	_repeatDelay;
	public bool		_playOnce;
	
	
	// Use this for initialization
	void Start () {
		if (_frameFormat == string.Empty)
			_frameFormat = "D2";

		if( _framesPerSecond <= 0 ) {
			_framesPerSecond = 1;
		}
		
		_sprite			= GetComponent<UISprite>();
		
		StartCoroutine( animRunner() );
	}

	IEnumerator animRunner() {
		int frame = 0;
		while( true ) {
			// The name is the prefix plus a wrapped frame number in the given format. For example,
			// with "D2", start 3 and 4 frames, the names end 03, 00, 01, 02.
			_sprite.spriteName = _prefix + ((_startFrame + frame) % _numFrames).ToString(_frameFormat);
			yield return new WaitForSeconds( 1.0f/_framesPerSecond );
			// After the last frame, either the coroutine stops or it waits the repeat delay and
			// starts again.
			if ( ++frame >= _numFrames ) {
				if ( _playOnce ) {
					yield break;
				} else {
					yield return new WaitForSeconds(_repeatDelay);
					frame = 0;
				}
			}
		}
	}
}
