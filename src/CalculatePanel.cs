/*
 * Plays the animated questionnaire-scoring sequence. Play resets the tweens and audio source
 * through OnStart, then starts the Calculate coroutine with one count per domain read from
 * PlayerPrefs. Calculate walks each domain in turn with pulses, background tints and a status
 * label, then plays a reward sound and moves on to the questionnaire or the intro page.
 * StopCalculation sets _cancelled, which adjustVolume and the audio steps of Calculate check; the
 * animations carry on.
 */
using UnityEngine;
using System.Collections;

public class CalculatePanel : MonoBehaviour {
	private UIWidget _panel;
	
	public UIWidget _domainWidget;
	public UISprite[] _domains;
	
	public UIWidget _textWidget;
	public UILabel[] _domainsText;
	
	public UIWidget _calcPage;
	public UIWidget _introPage;
	public UISprite _domainCheck;
	
	public TweenColor _backgroundTween;
	
	public AudioClip _ambientLoop;
	public AudioClip _rewardClip;
	private AudioSource _audioPlayer;
	
	private bool _cancelled;
	
	private void OnStart(){
		_audioPlayer = gameObject.AddMissingComponent<AudioSource>();
		_panel = GetComponent<UIWidget>();
		_textWidget.GetComponent<TweenAlpha>().ResetToBeginning();
		_domainWidget.GetComponent<TweenAlpha>().ResetToBeginning();
		foreach (UILabel label in _domainsText) {
			label.GetComponent<TweenPosition>().ResetToBeginning();
		}
		_cancelled = false;
	}
	
	public void Play () {
		OnStart();
		gameObject.GetComponent<TweenAlpha>().ResetToBeginning();
		
		StartCoroutine(Calculate(countPlayedDomainTests()));
	}
	
	/// <summary>
	/// Reads six entries by index, so _domains needs at least six sprites in the same order as the
	/// category map; each count is 1 when the stored flag is 1, else 0.
	/// </summary>
	private int[] countPlayedDomainTests(){
		int[] domainCounts = new int[6];
		for (int i = 0; i < 6; i++) {
			string domainName = _domains[i].name;
			int num = 0;
			DomainCategory domainCategory = UserDataManager.domainStringMap.categories[i];
				if(PlayerPrefs.GetInt("questionnaire." + domainCategory + ".TestPlayed", -1) == 1){
					num++;
				}
			domainCounts[i] = num;
		}
		return domainCounts;
	}
	
	public void StopCalculation(){
		_cancelled = true;
		StartCoroutine(adjustVolume(false, 0.3f));
		GetComponent<TweenAlpha>().PlayForward();
	}
	
	private IEnumerator Calculate (int[] calculation) {
		
		if(!_cancelled){
			_audioPlayer.clip = _ambientLoop;
			_audioPlayer.loop = true;
			_audioPlayer.Play();
			StartCoroutine(adjustVolume(true, 0.5f));
		}
		
		yield return new WaitForSeconds(0.5f);
		
		if(!_cancelled){
			_audioPlayer.PlayOneShot(_ambientLoop);
		}
		
		_domainWidget.GetComponent<TweenRotation>().PlayForward();
		_domainWidget.GetComponent<TweenAlpha>().PlayForward();
		
		yield return new WaitForSeconds(0.2f);
		
		_textWidget.GetComponent<TweenAlpha>().PlayForward();
		
		yield return new WaitForSeconds(0.5f);
		
		
		Color backgroundColor = _backgroundTween.from;
		
		for (int i = 0; i < _domains.Length; i++) {
			_domains[i].GetComponent<TweenPosition>().PlayForward();
			// A lerp factor of 0.9 keeps the tint mostly the starting background colour.
			_backgroundTween.to = Color.Lerp(_domains[i].color, backgroundColor, 0.9f);
			_backgroundTween.PlayForward();
			float delay = 0.5f;
			// Each counted test adds a pulse, shortens the wait by 0.05 s and grows the scale
			// target by 10% on the component, so the growth carries into later plays; a count of 1
			// gives waits of 0.5 and 0.45 s.
			for (int j = 0; j < calculation[i]; j++) {
				yield return new WaitForSeconds(delay);
				_domains[i].GetComponent<TweenScale>().ResetToBeginning();
				_domains[i].GetComponent<TweenScale>().PlayForward();
				_domains[i].GetComponent<TweenScale>().to *= 1.1f;
				delay-=0.05f;
			}
			yield return new WaitForSeconds(delay);
			_domains[i].GetComponent<TweenScale>().ResetToBeginning();
			_domains[i].GetComponent<TweenScale>().PlayForward();
			
			_domainsText[i].text = Localization.Get("Questionnaire_"+_domains[i].name) + " " + (calculation[i]==-1 ? Localization.Get("Questionnaire_skipped"): Localization.Get("Questionnaire_complete"));
			_domainsText[i].GetComponent<TweenPosition>().PlayForward();
			yield return new WaitForSeconds(0.2f);
			_domains[i].GetComponent<TweenPosition>().PlayReverse();
			yield return new WaitForSeconds(0.4f);
			
			// Chains the tint so the next domain starts from this one's colour.
			_backgroundTween.from = _backgroundTween.to;
			_backgroundTween.ResetToBeginning();
		}
		yield return new WaitForSeconds(0.5f);
		
		_backgroundTween.to = backgroundColor;
		_backgroundTween.PlayForward();
		
		for (int i = 0; i < _domains.Length; i++) {
			_domains[i].GetComponent<TweenPosition>().duration = 1.5f;
			_domains[i].GetComponent<TweenPosition>().PlayForward();
		}
		
		// The 0.5 s fade-out starts here and ends about when the 0.51 s wait elapses, so Stop cuts
		// near silence.
		yield return new WaitForSeconds(0.49f);
		
		if(!_cancelled){
			StartCoroutine(adjustVolume(false, 0.5f));
		}
		
		yield return new WaitForSeconds(0.51f);
		
		_audioPlayer.Stop();
		if(!_cancelled){
			_audioPlayer.volume = 1;
		}
		_audioPlayer.PlayOneShot(_rewardClip);
		
		_domainCheck.GetComponent<TweenScale>().PlayForward();
		_domainCheck.GetComponent<TweenAlpha>().PlayForward();
		
		yield return new WaitForSeconds(1f);
		
		//switch to main menu
		foreach (UISprite domain in _domains) {
			domain.alpha = 0;
		}
		_calcPage.GetComponent<TweenAlpha>().PlayForward();
		
		yield return new WaitForSeconds(0.2f);
		
		// A retake hands control back to the Questionnaire instead of showing the intro page.
		if (UserDataManager.instance.retakingQuestionnaire) {
			_calcPage.GetComponent<TweenAlpha>().PlayForward();
			FindObjectOfType<Questionnaire>().onFinishedCalculating();
		} else {
			_introPage.GetComponent<TweenAlpha>().PlayForward();
		}
	}
	
	private IEnumerator adjustVolume(bool fadeIn, float dur){
		float duration = dur;
		float time = 0;
		// Ramps the volume linearly over dur seconds, one frame per step. Cancelling jumps to the
		// end value, and a cancelled fade-in then starts a fade-out that likewise snaps to zero on
		// its next frame.
		while(time < duration){
			_audioPlayer.volume = fadeIn ? time/dur : 1 - time/dur;
			time += Time.deltaTime;
			if(_cancelled){
				time = duration;
			}
			yield return 0;
		}
		_audioPlayer.volume = fadeIn ? 1 : 0;
		if(_cancelled && _audioPlayer.volume > 0){
			StartCoroutine(adjustVolume(false, 0.3f));
		}
	}
}
