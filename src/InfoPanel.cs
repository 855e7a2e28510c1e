/*
 * Builds and runs a how-to-play popup from a prefab atlas chosen by the loaded level's name. Start
 * spawns one slide and one dot per atlas sprite, then picks the tweens by their group. resetTweens
 * randomly chooses an entrance and exit animation. onFadeFinished alternates on _onScreen: one
 * call plays the slides in, the next call closes the panel and raises onContinue for the intro or
 * onPauseClose for the pause popup. In pause mode every tween ignores time scale, so it still
 * animates while the game is paused.
 */
using UnityEngine;

public class InfoPanel : MonoBehaviour {

	public delegate void OnContinue();
	public OnContinue onContinue;
	public OnContinue onPauseClose;

	public TweenAlpha _fadeTween;
	TweenPosition _offscreenTween;

	TweenPosition _positionTween1;
	TweenPosition _positionTween2;

	TweenPosition _positionTween3;
	TweenPosition _positionTween4;
	TweenScale _scaleTween1;

	TweenScale _questionnaireScale;

	/// <summary>
	/// 0 animates with position tweens 1 and 2; 1 animates with position tweens 3 and 4 plus the
	/// scale tween.
	/// </summary>
	int _tweenMode;

	/// <summary>
	/// False means the next onFadeFinished call brings the slides in; true means that call closes
	/// the panel.
	/// </summary>
	bool _onScreen = false;
	public bool shown { get; set; }

	public AudioClip _inClip;
	public AudioClip _outClip;
	public AudioClip _cycleClip;

	public UISprite _tutorialSlide;
	public string _tutorialSuffixFormat;
	string _tutorialTextFormat;
	float _tutorialShowTime;
	public UIGrid _tutorialGrid;
	UICenterOnChild _tutorialCenterer;
	UIScrollView _tutorialScrollView;
	public UIGrid _dotGrid;
	public UIScrollBar _dotScrollBar;
	public UISprite _leftButton;
	public UISprite _rightButton;
	public UISprite _playButton;

	CountdownPanel _countdownPanel;

	GameObject _firstDot;

	void Start(){
		_countdownPanel = FindObjectOfType<CountdownPanel>();

		_fadeTween.GetComponent<UISprite>().enabled = false;

		_fadeTween.ignoreTimeScale = false;

		// Capitalises only the first letter for localization keys: copying index 0 of the
		// uppercased name over the array turns "forest" into "Forest".
		string lvlName = Application.loadedLevelName;
		char[] arr = lvlName.ToCharArray();
		string charsAtLevel = lvlName.ToUpper();
		charsAtLevel.CopyTo(0,arr,0,1);
		lvlName = new string(arr);

		//! Load the tutorial atlas from a prefab
		GameObject panel = Resources.Load <GameObject>("howToPlay/howToPlay_" + Application.loadedLevelName);

		if(panel != null){
			_tutorialSlide.atlas = panel.GetComponent<UIAtlas>();
			
			// One scroll step per atlas sprite. With no prefab this keeps its inspector value, and
			// the dot loop below still spawns that many dots.
			_dotScrollBar.numberOfSteps = _tutorialSlide.atlas.GetListOfSprites().size;
		
			for(int i=0;i<_dotScrollBar.numberOfSteps;i++){
				GameObject slideSpawned = NGUITools.AddChild(_tutorialGrid.gameObject,_tutorialSlide.gameObject);
				slideSpawned.name = "slide " + i.ToString("D2");
				UISprite sprite = slideSpawned.GetComponent<UISprite>();
				sprite.spriteName = _tutorialSlide.atlas.GetListOfSprites()[i];
				UILabel text = slideSpawned.GetComponentInChildren<UILabel>();
				// For example "Intro_Forest_1" for the first slide. The key itself is shown when
				// no translation exists.
				string title = "Intro_" + lvlName + "_" + (i+1).ToString();
				text.text = Localization.Exists(title) ? Localization.Get(title) : title;
			}
	
			// Hidden after cloning so only the spawned slides stay visible.
			_tutorialSlide.gameObject.SetActive(false);
		}

		_tutorialGrid.Reposition();

		//Spawn just dot objects
		UISprite dotSpriteTemplate = _dotGrid.GetComponentInChildren<UISprite>();
		for(int i=0;i<_dotScrollBar.numberOfSteps;i++){
			GameObject spawnedDot = NGUITools.AddChild(_dotGrid.gameObject, dotSpriteTemplate.gameObject);
			if(i==0){
				_firstDot = spawnedDot;
			}
		}
		dotSpriteTemplate.gameObject.SetActive(false);
		
		_dotGrid.Reposition();
		UIWidget dotWidget = _dotGrid.GetComponent<UIWidget>();
		// The width spans the first to the last dot centre. With 5 dots and cellWidth 30 it is
		// 30*4 = 120. The int cast applies to cellWidth before the multiply.
		dotWidget.width = (int)_dotGrid.cellWidth * (_dotScrollBar.numberOfSteps-1);


		_playButton.gameObject.SetActive(false); 



		_tutorialScrollView = _tutorialGrid.GetComponent<UIScrollView>();
		_tutorialCenterer = _tutorialGrid.GetComponent<UICenterOnChild>();

		// Set the tutorial slide in the center.
		_tutorialCenterer.CenterOn(_tutorialGrid.transform.GetChild(0));
		_tutorialScrollView.ResetPosition();


		 
		GetComponent<UIPanel>().enabled = true;

		_fadeTween.ResetToBeginning();
		_offscreenTween = _fadeTween.GetComponent<TweenPosition>();

		// Groups 0 to 3 fill tweens 1 to 4 and other groups are ignored. A later tween with a
		// repeated group overwrites the earlier one.
		foreach(TweenPosition tp in GetComponentsInChildren<TweenPosition>()){
			if(tp.tweenGroup==0){
				_positionTween1 = tp;
			}else if(tp.tweenGroup==1){
				_positionTween2 = tp;
			}else if(tp.tweenGroup==2){
				_positionTween3 = tp;
			}else if(tp.tweenGroup==3){
				_positionTween4 = tp;
			}
		}

		_scaleTween1 = GetComponentInChildren<TweenScale>();

		resetTweens();

		// True only when this level's panel was already flagged and no questionnaire is running.
		// The flag is then set, so later loads of the level see it.
		shown = UserDataManager.instance.gameInfoPanelShown[Application.loadedLevelName] && !UserDataManager.instance.inQuestionnaire;

		UserDataManager.instance.gameInfoPanelShown[Application.loadedLevelName] = true;

		if(shown){
			_fadeTween.value = 0;
			_fadeTween.enabled = false;
		} else{
			_offscreenTween.PlayForward();
			_fadeTween.collider.enabled=true;
		}
	}

	void resetTweens(){
		// The int overload excludes the max, so this gives 0 or 1, and the direction below gives 0
		// to 3.
		_tweenMode = Random.Range(0,2);
		
		if(_tweenMode==0){
			int direction = Random.Range(0,4);
			switch(direction){
			case 0:
				// The slide enters from one edge and leaves through the opposite one. Case 0 comes
				// up from y = -700 and exits to y = +700.
				_positionTween1.from = new Vector3(0,-700,0);
				_positionTween2.to = new Vector3(0,700,0);	
				break;
			case 1:
				_positionTween1.from = new Vector3(-600,0,0);
				_positionTween2.to = new Vector3(600,0,0);
				break;
			case 2:
				_positionTween1.from = new Vector3(0,700,0);
				_positionTween2.to = new Vector3(0,-700,0);
				break;
			case 3:
				_positionTween1.from = new Vector3(600,0,0);
				_positionTween2.to = new Vector3(-600,0,0);				
				break;
			}
			// Rewinding tween 2 to 0 is what lets onPlayPressed start the exit.
			_positionTween2.tweenFactor = 0;
			_positionTween1.ResetToBeginning();
			_scaleTween1.value = _scaleTween1.to;
		}else if(_tweenMode==1){
			int direction = Random.Range(0,4);
			switch(direction){
			case 0:
				_positionTween3.from = new Vector3(400,0,0);				
				break;
			case 1:
				_positionTween3.from = new Vector3(-400,0,0);
				break;
			case 2:
				_positionTween3.from = new Vector3(0,400,0);
				break;
			case 3:
				_positionTween3.from = new Vector3(0,-400,0);
				break;
			}
			// Tween 4 sends the slide back to the edge where tween 3 brought it in.
			_positionTween4.to = _positionTween3.from;
			_positionTween4.ResetToBeginning();
			_positionTween3.ResetToBeginning();
			// Playing forward and then disabling and rewinding leaves the scale parked at its
			// start value without running.
			_scaleTween1.PlayForward();
			_scaleTween1.enabled = false; 
			_scaleTween1.ResetToBeginning();
		}

		// In Start this runs before _infoMode is ever set, so it uses the default IntroPopup.
		_positionTween1.ignoreTimeScale = _infoMode == DisplayMode.PausePopup;
		_positionTween2.ignoreTimeScale = _infoMode == DisplayMode.PausePopup;
		
		_positionTween3.ignoreTimeScale = _infoMode == DisplayMode.PausePopup;
		_positionTween4.ignoreTimeScale = _infoMode == DisplayMode.PausePopup;

		_scaleTween1.ignoreTimeScale = _infoMode == DisplayMode.PausePopup;

	}

	/// <summary>
	/// When already shown, _onScreen is set true first, so onFadeFinished skips the intro and
	/// raises onContinue at once.
	/// </summary>
	public void show(){
		_infoMode = DisplayMode.IntroPopup;

		_onScreen = false;
		if(!shown){
			resetTweens();
			_fadeTween.collider.enabled=true;
			onFadeFinished();
			_tutorialScrollView.ResetPosition();
		}else{
			_onScreen = true;
			onFadeFinished();
		}
		
		// Moves the scrollbar thumb onto the first dot and onto its centre.
		_dotScrollBar.thumb.transform.parent = _firstDot.transform;
		_dotScrollBar.thumb.transform.localPosition = Vector3.zero;

		shown = true;
	}

	public void showPausePopup(){
		_playButton.gameObject.SetActive(false);

		_fadeTween.GetComponent<UISprite>().enabled = true;

		_fadeTween.ignoreTimeScale = true;

		_infoMode = DisplayMode.PausePopup;

		resetTweens();
		GetComponent<UIPanel>().enabled = true;

		_offscreenTween.ResetToBeginning();
		_offscreenTween.PlayForward();
		_fadeTween.collider.enabled=true;

		// Leaves the panel marked off screen, so the next onFadeFinished plays the slides in.
		_onScreen = false;
		_fadeTween.PlayReverse();
	}

	public void onFadeFinished(){
		if(!_onScreen){
				FindObjectOfType<AudioSource>().PlayOneShot(_inClip);	
				_onScreen = true;
				if(_tweenMode==0){
					_positionTween1.PlayForward();
				} else{
					_scaleTween1.PlayForward();
					_positionTween3.PlayForward();
				}
		}else{
			_fadeTween.collider.enabled=false;

			// onContinue is only raised in intro mode when a handler exists. Otherwise the
			// offscreen tween is rewound and onPauseClose is raised if set.
			if(_infoMode==DisplayMode.IntroPopup && onContinue!=null){
				onContinue();
			} else{
				_offscreenTween.ResetToBeginning();
				if(onPauseClose!=null){
					onPauseClose();
				}
			}
			_onScreen = false;
			
		}
	}

	//This is for the clicking of the play button.
	public void onTransitionComplete(){
		_playButton.gameObject.SetActive(true);
		// The label reads Close for the pause popup and Play for the intro.
		_playButton.gameObject.GetComponentInChildren<UILabel>().text = Localization.Get(_infoMode==DisplayMode.PausePopup?"Info_HowToPlay_Close":"Info_HowToPlay_Play");
	}

	public void onDismissFinished(){

		_fadeTween.PlayForward();
		_playButton.gameObject.SetActive(false);

		// onPauseInfoHidden is only raised in pause mode.
		if(_infoMode==DisplayMode.PausePopup && onPauseInfoHidden!=null){
			onPauseInfoHidden();
		}		
	}

	public void onPlayPressed(){
		if(_tweenMode==0){
			// Exits only once the entrance has fully finished and the exit has not started, so
			// repeated presses do nothing. The button is hidden in every case.
			if(_positionTween1.tweenFactor==1 && _positionTween2.tweenFactor==0){
				FindObjectOfType<AudioSource>().PlayOneShot(_outClip);
				_positionTween2.PlayForward();
			}
		} else{
			if(_positionTween3.tweenFactor==1 && _positionTween4.tweenFactor==0){
				FindObjectOfType<AudioSource>().PlayOneShot(_outClip);

				_positionTween4.PlayForward();
				_scaleTween1.PlayReverse();
			}
		}
		_playButton.gameObject.SetActive(false);
	}
	/// <summary>
	/// Defaults to IntroPopup (0) until show or showPausePopup sets it.
	/// </summary>
	DisplayMode _infoMode;
	enum DisplayMode{
		IntroPopup=0,
		PausePopup=1,
	}

	public delegate void OnPauseInfoHidden();
	public OnPauseInfoHidden onPauseInfoHidden;
}
