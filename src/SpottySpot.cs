/*
 * One dot of the game: a sprite and number label plus tweens for appearing, fading, fading away
 * and flying off. It records its layout position on Awake and forwards its half-fade, fade and
 * press callbacks to SpottyRecall.Instance, which drives the round.
 */
using UnityEngine;

public class SpottySpot : MonoBehaviour {
	
	[SerializeField]
	private UILabel label;
	[SerializeField]
	private UISprite sprite;
	
	public TweenAlpha startAlphaTween;
	public TweenScale startScaleTween;
	
	public TweenAlpha[] fadeTween;
	
	public TweenPosition flyAwayTween;
	public TweenAlpha fadeAwayTween;
	
	[HideInInspector]
	public string colorKey;
	[HideInInspector]
	public string text;
	
	/// <summary>
	/// (-1, -1, -1) marks a position not yet recorded by Awake; Activate skips restoring it then.
	/// </summary>
	private Vector3 localPosition = new Vector3(-1, -1, -1);
	
	public UISprite displaySprite{
		get{
			return sprite;
		}
	}
	
	void Awake(){
		localPosition = transform.localPosition;
	}
	
	/// <summary>
	/// text holds the remembered answer; with setString false only the visible label changes.
	/// </summary>
	public void SetText(string text, bool setString = true){
		label.text = text;
		if(setString){
			this.text = text;
		}
	}
	
	public string GetText(){
		return label.text;
	}
	
	public void SetTextActive(bool active){
		label.enabled = active;
	}
	
	public void SetTextColor(Color color){
		label.color = color;
	}
	
	/// <summary>
	/// An empty key keeps the previous colorKey, so turning a spot white for answering keeps its
	/// colour name.
	/// </summary>
	public void SetColor(Color color, string colorKey = ""){
		sprite.color = color;
		if(colorKey != ""){
			this.colorKey = colorKey;
		}
	}
	
	/// <summary>
	/// Restores the recorded position unless randPos keeps the one set by the pattern, then replays
	/// the appear and fade tweens with presses disabled and a fresh 0.1–0.3 s fly-away delay.
	/// </summary>
	public void Activate(bool randPos = false){
		if(localPosition != new Vector3(-1, -1, -1) && !randPos){
			transform.localPosition = localPosition;
		}
		gameObject.SetActive(true);
		collider.enabled = false;
		flyAwayTween.enabled = false;
		fadeAwayTween.enabled = false;
		
		flyAwayTween.delay = Random.Range(0.1f, 0.3f);
		
		startAlphaTween.enabled = true;
		startScaleTween.enabled = true;
		
		startAlphaTween.ResetToBeginning();
		startScaleTween.ResetToBeginning();
		
		fadeTween[0].enabled = true;
		fadeTween[1].enabled = true;
		fadeTween[0].ResetToBeginning();
		fadeTween[1].ResetToBeginning();
		SetTextActive(true);
	}
	
	public void FlyAway(bool fromThisPosition = false){
		collider.enabled = false;
		
		flyAwayTween.from = transform.localPosition;
		// Moves 1000 units straight down from wherever the spot is now.
		flyAwayTween.to = transform.localPosition - new Vector3(0, 1000, 0);
		flyAwayTween.enabled = true;
		flyAwayTween.ResetToBeginning();
	}
	
	public void FadeAway(){
		collider.enabled = false;
		fadeAwayTween.enabled = true;
		fadeAwayTween.ResetToBeginning();
	}
	
	public void SetButtonActive(bool active){
		collider.enabled = active;
	}
	
	public void OnHalfFade(){
		SpottyRecall.Instance.OnSpotHalfFade();
	}
	
	public void OnFade(){
		SpottyRecall.Instance.OnSpotFade();
	}
	
	public void OnButtonPressed(){
		SpottyRecall.Instance.OnSpotPressed(this);
	}
	
	public void SetAlpha(float alpha){
		sprite.alpha = alpha;
	}
}
