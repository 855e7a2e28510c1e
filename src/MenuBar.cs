/*
 * Runs the in-game top bar. It shows a score that rolls toward a rounded total, a countdown timer
 * with tick sounds and colour and scale tweens, a round counter, and optional FPS and difficulty
 * labels. It also handles the pause, resume, restart, quit, skip-round and reset-round controls.
 * Game code connects through the public delegate fields and feeds data through maxTime, time,
 * round, maxRound and AddScore. Start caches components and wires the popup and panel callbacks,
 * and Update advances the timer, the score roll and the skip and reset button visibility each
 * frame. Pausing freezes Time.timeScale, and OnDestroy sets it back to 1.
 */
using System.Linq;
using UnityEngine;

public class MenuBar : MonoBehaviour {

    public delegate void RestartGame();
    public delegate void PausedOrResumed(bool paused);
    /// <summary>
    /// OnRoundEvent serves both as a query (onRoundResettable, onRoundSkippable) and as an action
    /// (onDoRoundReset, onDoRoundSkip); the action calls ignore the returned bool.
    /// </summary>
    public delegate bool OnRoundEvent();
    public delegate void QuitGame();
    public delegate void WindowVisible(bool visible);

    public RestartGame onRestartGame;
    public PausedOrResumed onPauseOrResume;
    public QuitGame onQuitGame;
    public OnRoundEvent onRoundResettable;
    public OnRoundEvent onRoundSkippable;
    public OnRoundEvent onDoRoundReset;
    public OnRoundEvent onDoRoundSkip;

    public WindowVisible onSkipWindowToggled;
    public WindowVisible onResetWindowToggled;

    /// <summary>
    /// Number of remaining seconds at which the timer starts turning colour and ticking; maxTime
    /// copies it into _countdownSecond.
    /// </summary>
    public int _countdownStartTime = 10;

    public UILabel _score;
    private TweenColor _scoreColor;
    private TweenScale _scoreScale;    
    public string _scorePrefix;
    /// <summary>
    /// Step for roundedScore: the raw score is rounded to the nearest multiple of this value.
    /// </summary>
    private int _scoreRounder = 10;
    public UIWidget _timeWidget;
    public UILabel _time;
    public string _timePrefix;
    private TweenColor _timeColor;
    private TweenScale _timeScale;
    public UIWidget _roundWidget;
    public UIWidget _resetButton;
    public TweenAlpha _resetPopup;
    public UIWidget _skipButton;
    public TweenAlpha _skipPopup;
    public UILabel _round;
    private int _currentRound;
    private int _maxRound;
    public bool _showFps;
    public UILabel _fps;
    public bool _bumpedTime;
    public bool _showDifficulty;
    public UILabel _difficulty;
    public UIWidget _currentDifficultyWidget;
    private GameFramework _game;
    public TweenPosition _tweenPosition;
    public TweenAlpha _lastRound;
    private float _scoreRollDuration = 0.5f;
    /// <summary>
    /// The next whole second that triggers a tick in Update; it is decremented after each tick, so
    /// it ends at -1 once the zero tick has played.
    /// </summary>
    private int _countdownSecond = -1;
    private InfoPanel _pauseInfoPanel;
    public UIGrid _buttonsGrid;
    public UISprite _homeButton;
    public TweenAlpha _homePopup;
    public UISprite _restartButton;
    public TweenAlpha _restartPopup;
    public GameObject _pauseButton;
    private UIKeyBinding _pauseKeyBinding;
    public GameObject _resumeButton;
    private UIKeyBinding _resumeKeyBinding;
    private bool _pauseGameTime = false;

    private int _currentScore;
    private int _displayScore;
    private float _currentTime;
    /// <summary>
    /// Value passed to the last maxTime; "Time Elapsed" in analytics is this minus the remaining
    /// time.
    /// </summary>
    private float _timeAtStart;
    private float _fpsTime;
    private int _frames;
    private bool _rolling = false;
    public Color _correctScoreColor;
    public Color _incorrectScoreColor;
    public UIWidget _hiddenDifficultyWidget;
    private int _difficultyCounter;
    private float _difficultyTime;
    public UILabel _scienceLabel;
    private int _timerHitCounter;
    private float _timerHitTime;
    private AudioSource _audioPlayer;
    public AudioClip _timerTick;
    public AudioClip _timerFinish;
    private System.Collections.Generic.List<GameObject> _bottomButtons;
    private BackButton _homeBackButton;
    /// <summary>
    /// Taken from realtimeSinceStartup because Time.time stops advancing while timeScale is 0;
    /// onUnpause uses it to report how long the pause lasted.
    /// </summary>
    private float _pausedTime;

    void Start() {
        _countdownSecond = 5;
        _round.text = string.Empty;
        _maxRound = 0;
        _score.text = "0";
        _time.text = string.Empty;
        _timeColor = _time.GetComponent<TweenColor>();
        _timeScale = _time.GetComponent<TweenScale>();
        _fps.text = string.Empty;
        _difficulty.text = string.Empty;
        _scoreColor = _score.GetComponent<TweenColor>();
        _scoreColor.duration = _scoreRollDuration;
        _scoreScale = _score.GetComponent<TweenScale>();
        _scoreScale.duration = _scoreRollDuration;
        // Adds an AudioSource only if the object lacks one, so the tick and finish clips always
        // have a player.
        _audioPlayer = NGUITools.AddMissingComponent<AudioSource>(gameObject);
        _game = FindObjectOfType<GameFramework>();
        _timeWidget.gameObject.SetActive(false);
        _roundWidget.gameObject.SetActive(false);
        _pauseInfoPanel = FindObjectOfType<InfoPanel>();
        // Once the pause panel closes, onPauseFaded re-enables whichever key binding matches the
        // current pause state.
        _pauseInfoPanel.onPauseClose += onPauseFaded;
        
        _scienceLabel.width = _tweenPosition.GetComponent<UIWidget>().width - 60;

        _pauseKeyBinding = _pauseButton.GetComponent<UIKeyBinding>();
        _resumeKeyBinding = _resumeButton.GetComponent<UIKeyBinding>();
        // Without a GameFramework the pause key works at once; with one, it stays off until the
        // countdown-finished handler below enables it.
        _pauseKeyBinding.enabled = _game == null;
        _resumeKeyBinding.enabled = false;

        // Restart reloads whichever scene is currently loaded.
        _restartButton.GetComponent<OpenScene>()._levelToLoad = Application.loadedLevelName;

        _homeBackButton = _homeButton.GetComponent<BackButton>();
        // The home back button is only live while paused; onPause enables it and onUnpause
        // disables it again.
        _homeBackButton.enabled = false;
        
        _currentDifficultyWidget.gameObject.SetActive(false);
        
        displayScore = 0;
        _fpsTime = RealTime.time;
        // With the questionnaire pause lock on, the pause button is dimmed and loses its collider,
        // and onPause also returns early.
        if (UserDataManager.instance.disablePauseDuringQuestionnaireGames &&
            UserDataManager.instance.inQuestionnaire) {
            _pauseButton.GetComponent<UISprite>().alpha = 0.2f;
            _pauseButton.GetComponent<BoxCollider>().enabled = false;
        } else if (_game != null) {
            FindObjectOfType<CountdownPanel>().onCountdownFinished += delegate () {
                _pauseButton.SetActive (true);
                _pauseKeyBinding.enabled = true;
            };
        }


        // The resume key becomes active again only after the home popup has faded fully out (value
        // 0); the restart popup below follows the same rule.
        _homePopup.AddOnFinished(delegate () {
            _resumeKeyBinding.enabled = _homePopup.value == 0f;
        });
        _homePopup.ResetToBeginning();

        _restartPopup.AddOnFinished(delegate () {
            _resumeKeyBinding.enabled = _restartPopup.value == 0f;
        });
        _restartPopup.ResetToBeginning();

        // When the skip popup tween finishes, the popup stays active only if it ended fully shown
        // (value 1). The resume key is off while it is visible, and listeners learn the new
        // visibility. The reset popup below works the same way.
        _skipPopup.AddOnFinished(delegate () {
            var value = _skipPopup.value == 1f;
            _skipPopup.gameObject.SetActive(value);
            _resumeKeyBinding.enabled = !value;
            if (onSkipWindowToggled != null) {
                onSkipWindowToggled(value);
            }
        });
        _skipPopup.ResetToBeginning();

        _resetPopup.AddOnFinished(delegate () {
            var value = _resetPopup.value == 1f;
            _resetPopup.gameObject.SetActive(value);
            _resumeKeyBinding.enabled = !value;
            if (onResetWindowToggled != null) {
                onResetWindowToggled(value);
            }
        });
        _resetPopup.ResetToBeginning();

        // Every child with a UIButtonScale counts as a bottom button; onPause and onUnpause switch
        // their colliders on and off.
        _bottomButtons = (from button in _buttonsGrid.GetComponentsInChildren<UIButtonScale>() select button.gameObject).ToList();
        if (_game != null) {
            _pauseButton.SetActive(false);
        }

        // onShowInfo turns these colliders off; they come back here once the info popup is hidden.
        _pauseInfoPanel.onPauseInfoHidden += delegate() {
            _pauseButton.GetComponent<Collider>().enabled = true;
            _resumeButton.GetComponent<Collider>().enabled = true;
        };
    }

    void Update() {

        // Time.deltaTime is 0 while timeScale is 0, so a pause stops the countdown as well as
        // pauseGameTime. The value is clamped at 0 so the zero tick below can fire in the frame
        // the time runs out.
        if (!_pauseGameTime && _currentTime > 0) {
            _currentTime -= Time.deltaTime;

            if (_currentTime < 0) {
                _currentTime = 0;
            }

            // This fires once per countdown, on the first frame the rounded-up time equals the
            // start second. It starts a black-to-warning colour tween that lasts as many seconds
            // as remain. With 10, a value of 9.97 rounds up to 10 and starts the tween; the tick
            // block then decrements _countdownSecond to 9, so this block does not fire again.
            if (Mathf.CeilToInt(_currentTime) == _countdownStartTime && _countdownSecond == _countdownStartTime) {
                _timeColor.ResetToBeginning();
                _timeColor.duration = _countdownStartTime;
                _timeColor.from = Color.black;
                _timeColor.to = _incorrectScoreColor;
                _timeColor.PlayForward();
            }

            
            // One tick plays each time the rounded-up time reaches the next expected second. At 0
            // the finish clip plays instead, and the label pulses through the scale tween.
            if (Mathf.CeilToInt(_currentTime) == _countdownSecond) {
                if (_countdownSecond == 0) {
                    _audioPlayer.PlayOneShot(_timerFinish);
                } else {
                    _audioPlayer.PlayOneShot(_timerTick);
                }
                _timeScale.ResetToBeginning();
                _timeScale.PlayForward();
                _countdownSecond--;
            }
            time = _currentTime;
        }

        if (_showFps) {
            // Counts frames over one real-time second, independent of timeScale, then shows the
            // count and starts a new window.
            if (RealTime.time - _fpsTime >= 1f) {
                _fps.text = _frames.ToString();
                _fpsTime = RealTime.time;
                _frames = 0;
            } else {
                _frames++;
            }
        }

        if (_showDifficulty) {
            _difficulty.text = string.Empty + _game._currentLevel;
        } else if (Time.time - _difficultyTime < 1f) {
            if (_difficultyCounter >= 5) {
                ShowDifficulty();
            }
        } else {
            _difficultyCounter = 0;
        }

        // Five timer hits within one second, while more than 5 s remain, cut the remaining time to
        // 5 s.
        if (_time.enabled && Time.time - _timerHitTime < 1f && _currentTime > 5f) {
            if (_timerHitCounter >= 5) {
                _currentTime = 5;
            }
        } else {
        	_timerHitCounter = 0;
        }
        
        if (roundedScore != displayScore) {
        	int difference = roundedScore - displayScore;
        	// Each frame closes the gap by deltaTime × gap × 10, which is roughly the whole gap
        	// within a tenth of a second, and always by at least 1. For example, a gap of 200 at
        	// deltaTime 0.016 moves 32 points.
        	int adjustment = (int)(Time.deltaTime * difference * 10f);
        	if (adjustment == 0) {
        		adjustment = difference > 0 ? 1 : -1;
        	}
        	var oldDisplayScore = displayScore;
        	displayScore += adjustment;
	        // If this step crosses the target in either direction, the display snaps to score.
	        // score equals roundedScore, so the roll never overshoots.
	        if (displayScore >= score && oldDisplayScore <= roundedScore) {
    	    	displayScore = score;
        	}
        	
			if (displayScore <= score && oldDisplayScore >= roundedScore) {
			    displayScore = score;
			}
		}

        // Reset and skip are shown only while the game runs, both of their delegates are set and
        // the query returns true; this is re-evaluated every frame.
        _resetButton.gameObject.SetActive(Time.timeScale > 0f && onDoRoundReset != null && onRoundResettable != null && onRoundResettable());
        _skipButton.gameObject.SetActive(Time.timeScale > 0f && onDoRoundSkip != null && onRoundSkippable != null && onRoundSkippable());
    }

    public bool pauseGameTime {
        get{
            return _pauseGameTime;
        }
        set{
            _pauseGameTime = value;
        }
    }

    /// <summary>
    /// Keeps the next scene from starting frozen if this object is destroyed while paused.
    /// </summary>
    private void OnDestroy() {
        Time.timeScale = 1.0f;
    }

    /// <summary>
    /// Calls the quit listener, then logs the raw score, the start and end levels when a
    /// GameFramework exists, and the whole seconds used. For example, maxTime 60 with 42.7 s left
    /// logs 17.
    /// </summary>
    public void onPauseQuit(){
        GameFramework framework = FindObjectOfType<GameFramework>();
        if(onQuitGame != null){
            onQuitGame();
        }

        string type = UserDataManager.instance.gameTypeString;
        string eventName = "Game " + type + " Pause_Quit " + Application.loadedLevelName;
        var parameters = new System.Collections.Generic.Dictionary<string,string>();
        parameters.Add("Score", _currentScore.ToString());
        if (framework != null) {
            parameters.Add("Start Level", framework.startLevel.ToString());
            parameters.Add("End Level", framework._currentLevel.ToString());
        }
        parameters.Add("Time Elapsed", ((int)(_timeAtStart - time)).ToString());
        Analytics.LogEventWithParameters(eventName, parameters);
    }

    /// <summary>
    /// Write-only: starts a new countdown without touching the label text, which Update refreshes
    /// on the next running frame.
    /// </summary>
    public float maxTime {
        set {
            _countdownSecond = _countdownStartTime;
            _time.color = Color.black;
            _currentTime = value;
            _timeAtStart = value;
        }
    }

    public float time {
        get {
            return _currentTime;
        }
        // The setter only redraws the label and does not change the countdown. The first call
        // reveals the time widget and shows reset and skip if their query delegates exist. The
        // value is rounded up, so 75.2 becomes 76 and displays as "1:16".
        set {
            if (_time != null) {
                if (_timeWidget.gameObject.activeSelf == false) {
                    _timeWidget.gameObject.SetActive(true);
                    _resetButton.gameObject.SetActive(onRoundResettable != null);
                    _skipButton.gameObject.SetActive(onRoundSkippable != null);
                }

                var span = System.TimeSpan.FromSeconds(Mathf.CeilToInt(value));
                _time.text = _timePrefix + string.Format("{0:D1}:{1:D2}", (int)span.TotalMinutes, span.Seconds);
            }
        }
    }

    /// <summary>
    /// Set this before round, since the round setter builds its label from the current maximum.
    /// </summary>
    public int maxRound {
        get {
            return _maxRound;
        }

        set {
            _maxRound = value;
        }
    }

    public int round {
        get {
            return _currentRound;
        }
        set {
            _currentRound = value;
            if (_round != null) {
                if (_roundWidget.gameObject.activeSelf == false) {
                    _roundWidget.gameObject.SetActive(true);
                    _resetButton.gameObject.SetActive(onRoundResettable != null);
                    _skipButton.gameObject.SetActive(onRoundSkippable != null);
                }

                // The localized format receives the current round as {0} and the maximum as {1}.
                _round.text = string.Format(Localization.Get("MenuBar_Round"), _currentRound, _maxRound);
            }
        }
    }

    private int roundedScore {
        get {
            // Integer division makes this round half up for positive scores: 14 gives 10 and 15
            // gives 20. For negative totals division truncates toward zero, so -14 gives 0 and -16
            // gives -10.
            return ((_currentScore + _scoreRounder/2) / _scoreRounder) * _scoreRounder;
        }
    }

    /// <summary>
    /// Returns the rounded value, not the raw total kept in _currentScore.
    /// </summary>
    public int score {
        get {
        	return roundedScore;
        }
    }

	public int displayScore {
		get {
			return _displayScore;
		}

		set {
			_displayScore = value;
			if (_score != null) {
				// "N0" uses the current culture's digit grouping and no decimals.
				_score.text = value.ToString("N0");
			}
		}
	}

    /// <summary>
    /// Clears only the raw total; Update then rolls the displayed score down to zero.
    /// </summary>
    public void scoreReset() {
        _currentScore = 0;
    }

    public void SlideOn() {
        // Hiding these widgets lets the next time or round assignment reveal them again.
        _timeWidget.gameObject.SetActive(false);
        _roundWidget.gameObject.SetActive(false);
        _tweenPosition.ResetToBeginning();
        _tweenPosition.PlayForward();
    }

    public void SlideOff() {
        _tweenPosition.PlayReverse();
    }

    public void ResetSlide() {
        _tweenPosition.ResetToBeginning();
    }

    /// <summary>
    /// Freezes play by setting timeScale to 0, makes the bottom buttons and home back button
    /// usable, and turns both key bindings off until onPauseFaded runs. It also picks new random
    /// strings for every RandomStringLocalizer under this bar.
    /// </summary>
    public void onPause() {
        if (UserDataManager.instance.disablePauseDuringQuestionnaireGames &&
            UserDataManager.instance.inQuestionnaire) {
            return;
        }
        Analytics.LogEvent("Game " + UserDataManager.instance.gameTypeString + " Pause " + Application.loadedLevelName);

        _bottomButtons.ForEach (button => {
            button.collider.enabled = true;
        });
        _homeBackButton.enabled = true;

        _pausedTime = Time.realtimeSinceStartup;
        Time.timeScale = 0;
        if (onPauseOrResume != null) {
            onPauseOrResume(true);
        }
        
        _pauseKeyBinding.enabled = false;
        _resumeKeyBinding.enabled = false;

        var localizers = GetComponentsInChildren<RandomStringLocalizer>();
        foreach (var localizer in localizers) {
            localizer.Apply();
        }
    }

    /// <summary>
    /// Reports real seconds spent paused, disables the pause-menu controls, restores normal speed
    /// and notifies listeners. Both key bindings stay off here as well.
    /// </summary>
    public void onUnpause() {
        var parameters = new System.Collections.Generic.Dictionary<string,string>();
        parameters["SecondsElapsed"] = (Time.realtimeSinceStartup - _pausedTime).ToString();
        Analytics.LogEventWithParameters("Game " + UserDataManager.instance.gameTypeString + " Resume " + Application.loadedLevelName, parameters);
        _bottomButtons.ForEach (button => {
            button.collider.enabled = false;
        });
        _homeBackButton.enabled = false;

        Time.timeScale = 1;
        
        _pauseKeyBinding.enabled = false;
        _resumeKeyBinding.enabled = false;

        if (onPauseOrResume != null) {
            onPauseOrResume(false);
        }
    }

    public void onPauseFaded() {
        // Pause is bound while the game runs and resume while it is frozen.
        _pauseKeyBinding.enabled = Time.timeScale != 0;
        _resumeKeyBinding.enabled = Time.timeScale == 0;
        _homeBackButton.enabled = true;
    }

    public void onRestart() {
        // The restart event is logged only when a restart listener is attached.
        if (onRestartGame != null) {
            onRestartGame();

            string type = UserDataManager.instance.gameTypeString;
            string eventName = "Game " + type + " Pause_Restart " + Application.loadedLevelName;
            var parameters = new System.Collections.Generic.Dictionary<string,string>();
            parameters.Add("Score", _currentScore.ToString());
            if (_game != null) {
                parameters.Add("Start Level", _game.startLevel.ToString());
                parameters.Add("End Level", _game._currentLevel.ToString());
            }
            parameters.Add("Time Elapsed", ((int)(_timeAtStart - time)).ToString());
            Analytics.LogEventWithParameters(eventName, parameters);           
        }
    }

    /// <summary>
    /// Blocks pause, resume and back input while the info popup is open; onPauseInfoHidden restores
    /// only the two colliders.
    /// </summary>
    public void onShowInfo() {
        if (_pauseInfoPanel != null) {
            _pauseInfoPanel.showPausePopup();

            _resumeButton.GetComponent<Collider>().enabled = false;
            _pauseButton.GetComponent<Collider>().enabled = false;
            _pauseKeyBinding.enabled = false;
            _resumeKeyBinding.enabled = false;
            _homeBackButton.enabled = false;
        }
    }

    /// <summary>
    /// Opens the skip confirmation only when a skippable listener says yes. The pause key stays off
    /// until onSkipRoundDismissed, and the popup's finish callback manages the resume key.
    /// </summary>
    public void skipRound() {
        if (onRoundSkippable != null && onRoundSkippable()) {
            _pauseKeyBinding.enabled = false;
            _skipPopup.gameObject.SetActive(true);
            _skipPopup.PlayForward();
        }
    }

    public void onSkipRoundConfirmed() {
        if (onDoRoundSkip != null) {
            onDoRoundSkip();
        }
    }

    public void onSkipRoundDismissed() {
        _pauseKeyBinding.enabled = true;
    }

    /// <summary>
    /// Same flow as skipRound, using the reset popup and the resettable listener.
    /// </summary>
    public void resetRound() {
        if (onRoundResettable != null && onRoundResettable()) {
            _pauseKeyBinding.enabled = false;
            _resetPopup.gameObject.SetActive(true);
            _resetPopup.PlayForward();
        }
    }

    public void onResetRoundConfirmed() {
        if (onDoRoundReset != null) {
            onDoRoundReset();
        }
    }

    public void onResetRoundDismissed() {
        _pauseKeyBinding.enabled = true;
    }

    private void ShowDifficulty() {
        // Without a GameFramework there is no level to show, so the label stays hidden.
        if(_game != null){
            _showDifficulty = true;
            _hiddenDifficultyWidget.collider.enabled = false;
            _currentDifficultyWidget.gameObject.SetActive(true);
        }
    }

    public void HitDifficulty() {
    }

    public void HitTimer() {
    }

    /// <summary>
    /// Any adjustment that is not positive, including 0, flashes the incorrect colour. The total
    /// shown follows later through the roll in Update.
    /// </summary>
    public void AddScore(int adjustment) {
        _currentScore += adjustment;
        if (adjustment > 0) {
            _scoreColor.from = _correctScoreColor;
        } else {
            _scoreColor.from = _incorrectScoreColor;
        }
        _scoreColor.ResetToBeginning();
        _scoreColor.PlayForward();
        
        _scoreScale.ResetToBeginning();
        _scoreScale.PlayForward();
    }

    /// <summary>
    /// Restarts the countdown from bumpTo, which also resets tick tracking, then pulses the label
    /// from the correct colour back to black over 1 s. The last-round notice starts fading 1 s
    /// later.
    /// </summary>
    public void BumpTime(float bumpTo) {
        _bumpedTime = true;
        maxTime = bumpTo;

        _timeScale.ResetToBeginning();
        _timeScale.PlayForward();

        _timeColor.ResetToBeginning();
        _timeColor.duration = 1f;
        _timeColor.from = _correctScoreColor;
        _timeColor.to = Color.black;
        _timeColor.PlayForward();

        _lastRound.ResetToBeginning();
        _lastRound.delay = 1f;
        _lastRound.PlayForward();
    }
    
    /// <summary>
    /// Steps up by 5 below 95 and by 1 from 95 to 99, and wraps 100 to 0. For example, 93 becomes
    /// 98, then 99, then 100, then 0.
    /// </summary>
    public void IncreaseDifficulty() {
        if (_game._currentLevel < 95) {
            _game._currentLevel += 5; 
        } else if (_game._currentLevel < 100) {
            _game._currentLevel += 1;
        } else {
            _game._currentLevel = 0;
        }
    }

    /// <summary>
    /// Mirror of IncreaseDifficulty: 7 becomes 2, then 1, then 0, and 0 wraps to 100.
    /// </summary>
    public void DecreaseDifficulty() {
        if (_game._currentLevel > 5) {
            _game._currentLevel -= 5; 
        } else if (_game._currentLevel > 0) {
            _game._currentLevel -= 1;
        } else {
            _game._currentLevel = 100;
        }
    }
}
