/*
 * A single grid square that shows its int value as a fruit sprite, takes its grid index from its
 * GameObject name and forwards input to the NPuzzle unless active is false. An animated swap runs
 * in two steps: MoveTo flies a sprite copy, then Swap schedules the value exchange.
 */
using UnityEngine;

public class NPuzzleSquare : MonoBehaviour 
{
	private int _value;
	private int _newValue;
	public bool active = true;
	
	public int Value
	{
		get{ return _value; }
		set
		{
			_value = value;
			if(sprite)
				sprite.spriteName = "fruit" + _value;
		}
	}
	
	public int ID
	{
		get{ return int.Parse(gameObject.name); }
	}

	
	UISprite _sprite;
	UISprite _spriteCopy;
	/// <summary>
	/// Cached on first use; Awake reads it early so Value can update the sprite.
	/// </summary>
	public UISprite sprite
	{
		get
		{
			if(_sprite == null)
			{
				_sprite = transform.GetChild(0).GetComponent<UISprite>();
			}
			return _sprite;
		}
	}

	void Awake()
	{
		UISprite sp = sprite;
	}
	
	/// <summary>
	/// Needs _spriteCopy from an earlier MoveTo, which ProcessPair calls before Swap.
	/// </summary>
	public void InvokeNewValue(int newValue, float time = 0.299f)
	{
		iTween.Stop(sprite.gameObject);
		OnResetScale();
		_spriteCopy.transform.localScale = new Vector3(1f, 1f, 1f);
		
		
		_newValue = newValue;
		Invoke("SetNewValue", time);
	}
	
	private void SetNewValue()
	{
		Value = _newValue;
	}
	
	private void OnResetScale()
	{
		TweenScale scaleTween = GetComponent<TweenScale>();
		scaleTween.ResetToBeginning();
		scaleTween.enabled = false;
		sprite.transform.localScale = new Vector3(1f, 1f, 1f);
	}

	
	public void Swap(NPuzzleSquare newSquare)
	{
		iTween.Stop(sprite.gameObject);
		
		// last swap did not complete and the scale tween got interrupted
		OnResetScale();
		sprite.transform.localScale = new Vector3(1f, 1f, 1f);
		
		// Commits, then cancels, a pending value from an unfinished earlier swap so it cannot overwrite this one.
		if(IsInvoking("SetNewValue"))
			_value = _newValue;
		CancelInvoke("SetNewValue");
		if(newSquare.IsInvoking("SetNewValue"))
			newSquare._value = newSquare._newValue;
		newSquare.CancelInvoke("SetNewValue");
		// Both values are read before either changes, because the new values land only when
		// SetNewValue runs after the delay.
		newSquare.InvokeNewValue(Value);
		InvokeNewValue(newSquare.Value);
	}

	public void InstantSwap(NPuzzleSquare newSquare)
	{
		int temp = newSquare.Value;
		newSquare.Value = Value;
		Value = temp;
	}
	
	public void MoveTo(Vector3 pos)
	{
		// The copy draws 300 depth above the original, moves in 0.299 s and is destroyed at 0.3 s.
		// The original sprite stays blank until SetNewValue restores it through Value.
		_spriteCopy = (Instantiate(sprite.gameObject) as GameObject).GetComponent<UISprite>();

		_spriteCopy.transform.parent = transform;
		_spriteCopy.transform.localScale = new Vector3(1f, 1f, 1f);
		_spriteCopy.transform.position = sprite.transform.position;
		_spriteCopy.depth += 300;
		
		_spriteCopy.gameObject.AddComponent<NPuzzleAutodestroy>().Activate(0.3f);
		iTween.MoveTo(_spriteCopy.gameObject, pos, 0.299f);
		sprite.spriteName = string.Empty;
	}
	
	void OnDrag(Vector2 delta)
	{
		if(!active)
		{
			return;
		}
		if(UICamera.currentTouch.current != null && UICamera.currentTouch.current != gameObject)
		{
			FindObjectOfType<NPuzzle>().OnSquareDrag(UICamera.currentTouch.current);
		}
	}
	public void OnDown()
	{
		if(!active)
		{
			return;
		}
		FindObjectOfType<NPuzzle>().onSquarePressed(gameObject);
	}
	
	public void OnRelease()
	{
		if(!active)
		{
			return;
		}
		FindObjectOfType<NPuzzle>().onSquareReleased(gameObject);
	}
}
