/*
 * Controls one grid tile: a face sprite, a background whose colour signals right or wrong, and
 * tweens for position, scale, alpha, rotation and colour. The game sets spriteName, slides the
 * tile in with OnStart, then marks the answer with OnCorrectChoice, OnIncorrectChoice, Highlight
 * and ResetColor. It sends the tile off with OnEndRound or OnEndGame. collidable gates hover
 * effects and whether a press counts.
 */
using UnityEngine;

public class Person : MonoBehaviour 
{
	private const float kTimeToScaleOut = 0.4f;
	private const float kScaleToHover = 1.15f;
	private const float kTimeToHover = 0.15f;
	private const float kTimeToRevertBadState = 0.5f;
	private UISprite _sprite;
	private UISprite _background;
	private float _timeToRevertColor;
	private bool _collidable;
	
	private TweenRotation _rotationTweener;
	private TweenScale _scaleTweener;
	private TweenPosition _positionTweener;
	private TweenAlpha _alphaTweener;
	private TweenColor _colorTweener;
	
	private Vector3 _onPos;
	private Vector3 _offPos;
	
	private BoxCollider _collider;
	
	/// <summary>
	/// Set by a correct choice so that OnEndRound leaves this tile in place.
	/// </summary>
	private bool _correct;
	
	private Color _backgroundColor;
	
	/// <summary>
	/// Sign of the horizontal scale: 1 normal, -1 mirrored.
	/// </summary>
	private float _flip;
	
	public bool active
	{
		get
		{
			return gameObject.activeSelf;
		}
		set
		{
			gameObject.SetActive(value);
		}
	}
	
	/// <summary>
	/// For names over six characters, the last character sets mirroring and is removed: "2001001"
	/// sets _flip to -1 and shows "200100". Shorter names keep the previous _flip.
	/// </summary>
	public string spriteName
	{
		set
		{
			string spriteName = value;
			if(spriteName.Length > 6)
			{
				if(spriteName.EndsWith("0"))
					_flip = 1;
				else
					_flip = -1;
				
				spriteName = spriteName.Substring(0,6);
			}

			_sprite.spriteName = spriteName;
		}
	}
	
	public UISprite sprite
	{
		get
		{
			return _sprite;
		}
	}
	
	public bool collidable
	{
		get
		{
			return _collidable;
		}
		set
		{
			_collidable = value;
		}
	}
	
	public void SetTargetScale(float target, float time)
	{
		TweenScale.Begin(gameObject, time, new Vector3(target, target, 1.0f));
	}

	/// <summary>
	/// Slides in from twice the x at the same y over 0.5 s, applies mirroring and fades in by
	/// reversing the alpha tween. The current position becomes the destination, so the grid must
	/// already be laid out.
	/// </summary>
	public void OnStart()
	{
		_onPos = transform.localPosition;
		_offPos = _onPos;
		
		_offPos.x *= 2.0f;
		
		_positionTweener.from = _offPos;
		_positionTweener.to = _onPos;
		
		_positionTweener.from.y = _onPos.y;
		
		_positionTweener.duration = 0.5f;
					
		_positionTweener.ResetToBeginning();
		_positionTweener.PlayForward();
							

		gameObject.transform.localScale = new Vector3(1.0f * _flip, 1.0f, 1.0f);
		
		_sprite.alpha = 0;
		
		_alphaTweener.delay = 0;
		_alphaTweener.PlayReverse();
		
		// When the slide ends the tile takes presses again; being one-shot, the callback does not
		// fire on later plays of this tween.
		EventDelegate callback = new EventDelegate( delegate() {
			_collider.enabled = true;
			this.collidable = true;
		});
		
		callback.oneShot = true;
		_positionTweener.AddOnFinished(callback);
		
		_timeToRevertColor = 0;
		_correct = false;
	}
	
	/// <summary>
	/// Turns the background green, grows the tile to 1.25 while keeping its mirroring, and moves it
	/// to (0, 52) in half the duration. It fades out after 0.75 s.
	/// </summary>
	public void OnCorrectChoice(float tweenDuration = 1.0f)
	{
		OnHoverEnd();
		
		_timeToRevertColor = 0;
		_correct = true;
		
		_colorTweener.to = Color.green;
		_colorTweener.duration = tweenDuration;
		
		_colorTweener.ResetToBeginning();
		_colorTweener.PlayForward();
		
		_scaleTweener.from = new Vector3(1.0f * _flip, 1.0f, 1.0f);
		_scaleTweener.to = new Vector3(1.25f * _flip, 1.25f, 1.25f);
		
		_scaleTweener.ResetToBeginning();
		_scaleTweener.PlayForward();
		
		_alphaTweener.delay = 0.75f;
		_alphaTweener.PlayForward();
		
		_positionTweener.from = transform.localPosition;
		_positionTweener.to = new Vector3(0, 52, 0);
		
		_positionTweener.duration = tweenDuration * 0.5f;
		
		_positionTweener.ResetToBeginning();
		_positionTweener.PlayForward();
	}
	
	public void OnIncorrectChoice(float tweenDuration = 1.0f)
	{
		// Blocks presses and hover for 0.5 s until Update lifts the block.
		_timeToRevertColor = Time.time + kTimeToRevertBadState;
		
		collidable = false;
		
		_colorTweener.to = Color.red;
		_colorTweener.duration = tweenDuration;
		
		_colorTweener.ResetToBeginning();
		_colorTweener.PlayForward();
		
		// The negation stays on the tween, so later shakes keep the new direction until the next
		// flip.
		if(Random.value < 0.5f)
		{
			_rotationTweener.from = -_rotationTweener.from;
			_rotationTweener.to = -_rotationTweener.to;
		}
		
		_rotationTweener.ResetToBeginning();
		_rotationTweener.PlayForward();
	}
	
	public void Highlight(float tweenDuration = 1.0f)
	{
		_colorTweener.to = Color.green;
		_colorTweener.duration = tweenDuration;
		
		_colorTweener.ResetToBeginning();
		_colorTweener.PlayForward();
	}
	
	public void ResetColor(float tweenDuration = 1.0f)
	{
		_colorTweener.duration = tweenDuration;
		_colorTweener.PlayReverse();
	}
	
	/// <summary>
	/// Tiles other than the correct one fade and fly out to 2.5 times their position, e.g. from
	/// (100, -40) to (250, -100).
	/// </summary>
	public void OnEndRound()
	{	
		if(!_correct)
		{
			_alphaTweener.delay = 0;
			_alphaTweener.PlayForward();
			
			collidable = false;
			
			_offPos = _onPos;
			_offPos.x *= 2.5f;
			_offPos.y *= 2.5f;
			
			_positionTweener.@from = _onPos;
			_positionTweener.to = _offPos;
				
			_positionTweener.duration = 1.0f;
			
			_positionTweener.ResetToBeginning();
			_positionTweener.PlayForward();
		}
	}
	
	public void OnEndGame()
	{
		TweenAlpha.Begin(gameObject, 0.3f, 0);
		collidable = false;
	}
	
	public void OnHoverStart()
	{
		if(collidable)
		{
			TweenColor.Begin(_background.gameObject, 0.2f, new Color(0.9f, 0.9f, 0.9f));
		}
	}
	
	public void OnHoverEnd()
	{
		if(collidable)
		{
			TweenColor.Begin(_background.gameObject, 0.2f, _backgroundColor);
		}
	}
	
	// Use this for initialization
	void Start () 
	{
		// Expects the face sprite first and the background second among the child sprites.
		var sprites = GetComponentsInChildren<UISprite>();
		
		_sprite = sprites[0];
		_background = sprites[1];
		
		_backgroundColor = _background.color;
		
		_collider = gameObject.GetComponentInChildren<BoxCollider>();
		
		// Zero scale keeps the tile invisible until OnStart sets its scale.
		gameObject.transform.localScale = new Vector3(0.0f, 0.0f, 1.0f);
		
		_rotationTweener = GetComponentInChildren<TweenRotation>();
		_scaleTweener = GetComponentInChildren<TweenScale>();
		_positionTweener = GetComponentInChildren<TweenPosition>();
		_alphaTweener = GetComponentInChildren<TweenAlpha>();
		_colorTweener = _background.GetComponent<TweenColor>();
		
		// ResetColor plays this tween in reverse, back to this starting colour.
		_colorTweener.@from = _backgroundColor;
		
		_onPos = _positionTweener.from;
		_offPos = _positionTweener.to;
	}
	
	// Update is called once per frame
	void Update () 
	{
		// Clears the timer set by OnIncorrectChoice once it passes, making the tile collidable
		// again.
		if(_timeToRevertColor > 0 && Time.time >= _timeToRevertColor)
		{
			_timeToRevertColor = 0;
			collidable = true;
		}
	}
}
