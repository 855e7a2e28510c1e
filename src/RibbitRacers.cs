/*
 * A timed race in which the player picks the button that matches a colored word while two computer
 * frogs jump at fixed intervals taken from the current difficulty. Start caches tween distances
 * and lays out the button grid, then startGame derives the difficulty from the level, resets stats
 * and launches gameRunner. gameRunner drives a state machine held in _currentState, which it
 * shares with onButtonClicked, onBubbleTweenFinished and the aiFrog coroutines. A click moves the
 * state to CorrectAnswer or IncorrectAnswer, and gameRunner then scores it, records the response
 * time and returns to Idle so the next test is set up. When the menu bar timer runs out, places
 * are read from frog positions, the level shifts by the player's place and results are shown;
 * RestartGame rewinds the tweens and calls startGame again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class RibbitRacers : GameFramework
{
	[System.Serializable]
	public class Config : XmlConfig
	{
        [System.Serializable]
        public class Difficulty
        {
            [System.Serializable]
            public class Scoring
            {
				/// <summary>
				/// Order matters: answers scan this array in order and take the first entry whose
				/// stimuliTime exceeds the time taken, so faster thresholds must come before slower
				/// ones, as in the config, or they are never reached.
				/// </summary>
				[Tooltip("The expected time to answer\nZero is assumed to be an incorect answer\nSubsequent elements are decreasing response times")]
				public float stimuliTime;
                [Tooltip("The score granted if answered before the @stimuliTime is reached")]
                public int score;
			}

			[Tooltip("The faster than average response time")]
            public float averageResponseTimeFast;
            [Tooltip("The slower than average response time")]
            public float averageResponseTimeSlow;

			[TooltipRange("The chances of the mode changing during the race", 0f, 1f)]
			public float modeChangeRate;
			[Tooltip("The total time at the current difficulty level")]
            public float levelTime;

			/// <summary>
			/// A correct answer takes the first entry whose stimuliTime exceeds the time taken, and
			/// an incorrect one takes the first entry whose stimuliTime is exactly zero; a zero
			/// entry is never reached by a correct answer because the time taken is never below
			/// zero.
			/// </summary>
			public Scoring[] scoring;
			public int restartRankOffset;
		}

		/// <summary>
		/// Mirrors Difficulty field by field with one curve per value, and is passed with the two
		/// Difficulty ends to DifficultyHelper.AverageFields.
		/// </summary>
		[System.Serializable]
        public class Weights
        {
            [System.Serializable]
            public class Scoring
            {
                public AnimationCurve stimuliTime;
                public AnimationCurve score;
            }

			public AnimationCurve averageResponseTimeFast;
            public AnimationCurve averageResponseTimeSlow;

            public AnimationCurve modeChangeRate;
            public AnimationCurve levelTime;

			public Scoring[] scoring;
			public AnimationCurve restartRankOffset;
		}

		/// <summary>
		/// At most one of these is added to _currentLevel per race, for the place the player frog
		/// is written into, and the level is then clamped to 0..maxLevel; for example, level 4 with
		/// second = 1 becomes 5.
		/// </summary>
		[System.Serializable]
		public class RankAdjustment
		{
			[Tooltip("Rank will be adjusted by this amount for first place")]
			public int first;
			[Tooltip("Rank will be adjusted by this amount for second place")]
			public int second;
			[Tooltip("Rank will be adjusted by this amount for third place")]
			public int third;
		}

		/// <summary>
		/// calculateCurrentDifficulty blends these two ends with difficultyWeights at the level's
		/// fraction of maxLevel.
		/// </summary>
		[Difficulty(DifficultyAttribute.Difficulty.Lowest)]
		public Difficulty lowestDifficulty;
		[Difficulty(DifficultyAttribute.Difficulty.Highest)]
		public Difficulty highestDifficulty;
		[Difficulty(DifficultyAttribute.Difficulty.Weights)]
		public Weights difficultyWeights;

		[Tooltip("The maximum difficulty level")]
		public int maxLevel;

		[TooltipRange("Round the averaged time to N seconds", 1f, 120f)]
		public float levelTimeRounding = 5;
		[TooltipRange("Round the current scoring to multiples of N", 1, 10000)]
		public int levelScoreRounding = 10;

		public RankAdjustment rankAdjustment;

		/// <summary>
		/// Indexed by (int)GameMode; the long text is shown until that mode is first answered
		/// correctly, then the short one; its length also sizes _modeAnsweredCorrectly.
		/// </summary>
		[Tooltip("Long description of question text")]
		public string[] modeHelperText;
		[Tooltip("Short description of question text")]
		public string[] modeHelperTextShort;
	}

	/// <summary>
	/// Per-race counters, replaced with a new instance on every startGame; responseTimes feeds the
	/// average shown in results.
	/// </summary>
	private class Stats
	{
		public int currentCorrect;
		public int currentIncorrect;

		public int correct;
		public int incorrect;
		public int total;

		public List<float> responseTimes;
	}

    /// <summary>
    /// These values index modeHelperText, modeHelperTextShort and _modeAnsweredCorrectly, so they
    /// must stay 0 and 1.
    /// </summary>
    public enum GameMode
    {
        MatchWordToColor = 0,
        MatchColorToWord = 1,
    }

    /// <summary>
    /// Usual cycle is Starting or Idle, ShowingTest, AwaitingInput, CorrectAnswer or
    /// IncorrectAnswer, Transitioning, then Idle again, until the timer forces GameComplete;
    /// ShowingInfo holds while the intro panel is up.
    /// </summary>
    private enum TestState
    {
        Starting = 0,
        Idle,
        ShowingInfo,
        ShowingTest,
        AwaitingInput,
        CorrectAnswer,
        IncorrectAnswer,
        Transitioning,
        GameComplete,
    }

    [HideInInspector]
	public Config _config;
	public Config.Difficulty _currentDifficulty;

    public GameMode _currentMode;

    private List<bool> _modeAnsweredCorrectly;

	/// <summary>
	/// Start position for restart, and the distance added on every correct answer.
	/// </summary>
	private Vector3 _trackStart;
	private Vector3 _trackAdvance;
	public TweenPosition _trackTween;

	public Frog _playerFrog;
	public Frog _easyFrog;
	public Frog _hardFrog;

	public UIProgressBar _progressBar;
	public UISprite _playerFrogProgress;
	public UISprite _easyFrogProgress;
	public UISprite _hardFrogProgress;

	public GameObject _playerFrogLabel;
	private TweenAlpha _playerFrogLabelTween;

    public TweenPosition[] _backgroundTweens;
    private Vector3[] _backgroundTweensStart;
    private Vector3[] _backgroundTweensAdvance;

	/// <summary>
	/// Index i of _buttons, _colorNames and _colorTints must name the same color, since one random
	/// index picks the answer button, the word and the ink.
	/// </summary>
	public UIButton[] _buttons;

	/// <summary>
	/// Filled with localization keys in the scene; startGame overwrites each entry in place with
	/// its localized text.
	/// </summary>
	public string[] _colorNames;
    public Color[] _colorTints;

	public UILabel _bubbleText;
	public UITweener _bubbleTween;
	public UILabel _modeText;

	/// <summary>
	/// Zero is TestState.Starting.
	/// </summary>
	private TestState _currentState = 0;

	private Stats _stats;

	public UIGrid _buttonsGrid;
	private TweenAlpha _buttonsFadeTween;

	/// <summary>
	/// Holds the name of the answer button, compared with the clicked object's name.
	/// </summary>
	private string _correctAnswer;
	/// <summary>
	/// Holds the Time.time at which input was opened, so the response time is Time.time minus this
	/// value.
	/// </summary>
	private float _timeToAnswer;

	public AudioClip _correctClip;
	public AudioClip _incorrectClip;
	public AudioClip _gameCompleteClip;
	public AudioClip _easyFrogClip;
	public AudioClip _hardFrogClip;

	private RibbitRacersPodium _podium;
	public TweenAlpha[] _fanfareTweens;
	public float _fanfareDuration;

	public TweenAlpha[] _resultsTweens;

	[ContextMenu("Save Config Now")]
	protected override void SaveConfig()
	{
		_config.Save<Config>("ribbitRacersConfig.xml");
	}

	[ContextMenu("Load Config Now")]
	protected override void LoadConfig()
	{
		// A null result leaves the current config in place.
		Config load = _config.Load<Config>("ribbitRacersConfig.xml", "lowestDifficulty", "highestDifficulty", "difficultyWeights");
		if (load != null) {
			_config = load;
		}
	}

	// Use this for initialization
	void Start()
	{
		_buttonsFadeTween = _buttonsGrid.GetComponent<TweenAlpha>();
		foreach(UIButtonOffset child in _buttonsGrid.GetComponentsInChildren<UIButtonOffset>())
		{
			child.enabled = false;
		}
		_podium = FindObjectOfType<RibbitRacersPodium>();

		_trackAdvance = _trackTween.to - _trackTween.from; // Store how far we should advance the frogs to
		_trackStart = _trackTween.transform.localPosition;
		_playerFrogLabelTween = _playerFrogLabel.GetComponent<TweenAlpha>();

        // Store frog background positions and calculate the distance they should advance
        _backgroundTweensAdvance = new Vector3[_backgroundTweens.Length];
        _backgroundTweensStart = new Vector3[_backgroundTweens.Length];
        for (int i = 0; i < _backgroundTweens.Length; i++)
        {
            _backgroundTweensStart[i] = _backgroundTweens[i].transform.localPosition;
            _backgroundTweensAdvance[i] = _backgroundTweens[i].to - _backgroundTweens[i].from;
		}

		// Setup a two column grid in landscape orientations, otherwise a single line
		if (Screen.orientation == ScreenOrientation.LandscapeLeft || Screen.orientation == ScreenOrientation.LandscapeRight)
		{
			_buttonsGrid.maxPerLine = 2;
		}
		else
		{
			_buttonsGrid.maxPerLine = 0;
		}

		_buttonsGrid.Reposition(); // NGUI only reorders the children in Start() so if we want to be able to restart we have to force the setup again

		// If we're 2 columns, and we're not a perfect rectangle then we need to center the last element
		if (_buttonsGrid.transform.childCount % 2 == 1 && _buttonsGrid.maxPerLine == 2)
		{
			// With an odd count in two columns the lowest row holds one button; for 5 buttons laid
			// out as 2, 2, 1 the child with the smallest y is moved to x = 0. An odd count means
			// at least one child, so lastChild is always set.
			float lowestY = Single.MaxValue;
			Transform lastChild = null;
			foreach(Transform child in _buttonsGrid.transform)
			{
				if (child.transform.localPosition.y < lowestY)
				{
					lastChild = child;
					lowestY = child.transform.localPosition.y; 
				}
			} 
			lastChild.localPosition = new Vector3(0, lastChild.localPosition.y);
		}

		foreach(UIButtonOffset child in _buttonsGrid.GetComponentsInChildren<UIButtonOffset>())
		{
			child.enabled = true;
		}

		foreach(TweenAlpha child in _resultsTweens)
		{ 
			// Hides the results widgets so a fresh game starts without them.
			child.PlayReverse();
        }

		_buttonsFadeTween.ResetToBeginning();
		_bubbleTween.ResetToBeginning();
        _modeText.text = string.Empty;

		_promptBar.text = Localization.Get("Prompt_RibbitRacers");
		startGame();
	}

	protected override void OnDismissIntro()
	{
		base.OnDismissIntro();
		// Only acts while the intro is up; Starting lets gameRunner set up the first test, and
		// aiFrog keeps waiting until that test is shown.
		if (_currentState == TestState.ShowingInfo)
		{
			_menuBar.maxTime = _currentDifficulty.levelTime;
			_currentState = TestState.Starting;
		}
	}

	private void startGame()
	{
		// Computed first because restartRankOffset comes from the current difficulty; it is
		// computed again once the level has changed.
		calculateCurrentDifficulty();
		_currentLevel = ApplyRestartOffset(_currentLevel, _currentDifficulty.restartRankOffset, _config.maxLevel);

		if (_currentSession != null)
		{
			_currentSession.startGame();
		}

        _stats = new Stats();
		_stats.responseTimes = new List<float>();

        _modeAnsweredCorrectly = new List<bool>();
        // One flag per helper text, all false so the long text shows first.
        for (int i = 0; i < _config.modeHelperText.Length; i++)
		{
            _modeAnsweredCorrectly.Add(false);
        }

		for (int i = 0; i < _colorNames.Length; i++)
		{
			// Turns a localized "red" into "Red"; each localized name must be non-empty, since its
			// first character is indexed.
			_colorNames[i] = char.ToUpper(Localization.Get(_colorNames[i])[0]) + Localization.Get(_colorNames[i]).Substring(1);
		}

		_playerFrogLabelTween.ResetToBeginning();
		_menuBar.scoreReset();
		_currentState = TestState.Starting;
		calculateCurrentDifficulty();
		StartCoroutine(gameRunner());
	}

	IEnumerator aiFrog(Frog frog)
	{
		// Both Starting and ShowingInfo hold the AI frogs still, covering the frame before
		// gameRunner shows the intro and the intro itself.
		while(_currentState == TestState.Starting || _currentState == TestState.ShowingInfo) {
			// Wait until we start the game
			yield return 0;
		}

		while(_currentState != TestState.GameComplete) {
			// Wait for frog to be ready
			if (frog.isIdle == false || _currentState == TestState.ShowingTest || _currentState == TestState.Transitioning) {
				yield return 0;
			}

			if (frog == _easyFrog) {
				// The easy frog jumps about every averageResponseTimeSlow seconds and the hard
				// frog every averageResponseTimeFast seconds, whatever the player is doing.
				yield return new WaitForSeconds(_currentDifficulty.averageResponseTimeSlow);
				_audioPlayer.PlayOneShot(_easyFrogClip);
			}
			else if (frog == _hardFrog) {
				yield return new WaitForSeconds(_currentDifficulty.averageResponseTimeFast);
				_audioPlayer.PlayOneShot(_hardFrogClip);
			}
			else {
				// The player frog only jumps from onButtonClicked.
				yield break; // We're not an ai frog
			}
			frog.jump();
		}
	}
	
	IEnumerator gameRunner()
	{
		// We need to wait a frame so that _menuBar.maxTime is not overwritten if the player is slow to dismiss the intro
		yield return 0;

		calculateCurrentDifficulty();
		_menuBar.scoreReset();
		_menuBar.time = _currentDifficulty.levelTime;

		StartCoroutine(aiFrog(_easyFrog));
		StartCoroutine(aiFrog(_hardFrog));
		// OnDismissIntro moves this to Starting, which the loop below treats as the signal to set
		// up the first test.
		_currentState = TestState.ShowingInfo;
		_infoPanel.show();

		while (_currentState != TestState.GameComplete)
		{
			if (_currentState == TestState.Idle || _currentState == TestState.Starting)
			{
                // setupTest reads _currentState to choose an instant color change on Starting, so
                // it must run before the state becomes ShowingTest.
                setupTest();
				_currentState = TestState.ShowingTest;
			}
			else if (_currentState == TestState.ShowingTest) {
				_playerFrogLabelTween.PlayForward();
				_promptBar.enter();
				_buttonsFadeTween.PlayForward();
				_currentState = TestState.AwaitingInput;
				_timeToAnswer = Time.time;
			}
			else if (_currentState == TestState.CorrectAnswer) {
				float timeTaken = Time.time - _timeToAnswer;
				foreach(Config.Difficulty.Scoring score in _currentDifficulty.scoring) {
					if (timeTaken < score.stimuliTime) {
						_stats.total = _stats.total + 1;
						_stats.correct = _stats.correct + 1;
						_stats.currentCorrect = _stats.currentCorrect + 1;
						onScoreEvent(_playerFrog.gameObject, score.score, true);
						break;
					}
				}
                _stats.responseTimes.Add(timeTaken);
                _currentState = TestState.Transitioning;
				// Toggling plays the bubble back out; after its duration the state returns to
				// Idle, as onBubbleTweenFinished may also do.
				_bubbleTween.Toggle();
				yield return new WaitForSeconds(_bubbleTween.duration);
				_currentState = TestState.Idle;
			}
			else if (_currentState == TestState.IncorrectAnswer) {
				float timeTaken = Time.time - _timeToAnswer;
				_stats.responseTimes.Add(timeTaken);
				_stats.total = _stats.total + 1;
				_stats.incorrect = _stats.incorrect + 1;
				_stats.currentIncorrect = _stats.currentIncorrect + 1;
				_currentState = TestState.Transitioning;
				_bubbleTween.Toggle();
				yield return new WaitForSeconds(_bubbleTween.duration);
				_currentState = TestState.Idle;
			}
			else if (_currentState == TestState.Transitioning || _currentState == TestState.AwaitingInput) {
				// The timeout is only checked in these states, so a round already being scored
				// finishes first.
				if (_menuBar.time <= 0.0f)
				{
					_currentState = TestState.GameComplete;
				}
			}

			// Fraction of level time used: levelTime 60 with 45 left gives 0.25; at or below zero
			// left it is 0.
			float percentElapsed = _menuBar.time > 0 ? (_currentDifficulty.levelTime - _menuBar.time) / _currentDifficulty.levelTime : 0;

			_progressBar.value = percentElapsed;
			float progressStartX = _progressBar.backgroundWidget.transform.localPosition.x;
			// The bar's background is taken as centered, so a start x of -200 gives a width of
			// 400.
			float progressWidth = progressStartX * -2;

			float playerFrogProgressX = _playerFrog.transform.parent.localPosition.x;
			float easyFrogProgressX = _easyFrog.transform.parent.localPosition.x;
			float hardFrogProgressX = _hardFrog.transform.parent.localPosition.x;
			float furthestAhead = Mathf.Max(playerFrogProgressX, easyFrogProgressX, hardFrogProgressX);
			// Avoids dividing by zero while every frog is still at x = 0.
			if (furthestAhead == 0)
			{
				furthestAhead = 1;
			}
			
			// The leading frog's marker sits at the elapsed fraction and the others in proportion;
			// with x values 300, 150 and 300 at 0.5 elapsed, the markers land at 0.5, 0.25 and 0.5
			// of the width.
			float playerFrogRelativeProgress = (playerFrogProgressX / furthestAhead) * percentElapsed;
			float easyFrogRelativeProgress = (easyFrogProgressX / furthestAhead) * percentElapsed;
			float hardFrogRelativeProgress = (hardFrogProgressX / furthestAhead) * percentElapsed;

			// Smooth bar progress by setting the sprite positions
			float localY = _playerFrogProgress.transform.localPosition.y;
			_playerFrogProgress.transform.localPosition = new Vector3(progressStartX + (progressWidth * playerFrogRelativeProgress), localY);
			_easyFrogProgress.transform.localPosition = new Vector3(progressStartX + (progressWidth * easyFrogRelativeProgress), localY);
			_hardFrogProgress.transform.localPosition = new Vector3(progressStartX + (progressWidth * hardFrogRelativeProgress), localY);

			if (_currentState != TestState.GameComplete)
			{
				yield return 0;
			}
			else
			{
				_modeText.text = string.Empty;
				// Player has finished
				foreach(TweenAlpha tween in _fanfareTweens)
				{
					tween.PlayForward();
				} 

				_buttonsFadeTween.PlayReverse();

				string firstPlace = String.Empty;
				string secondPlace = string.Empty;
				string thirdPlace = string.Empty;
				// Places compare the player's x against each AI frog, and a rank adjustment is
				// added only in a branch that writes the player into that place.
				if (hardFrogProgressX > playerFrogProgressX)
				{
					firstPlace = _hardFrog.name;
				}
				else if (playerFrogProgressX > easyFrogProgressX)
				{
					firstPlace = _playerFrog.name;
					_currentLevel = _currentLevel + _config.rankAdjustment.first;
				}
                else
				{
					firstPlace = _easyFrog.name;
                }

                if (playerFrogProgressX >= hardFrogProgressX)
				{
                    secondPlace = _hardFrog.name;
				}
                else if (playerFrogProgressX >= easyFrogProgressX)
				{
					secondPlace = _playerFrog.name;
					_currentLevel = _currentLevel + _config.rankAdjustment.second;
				}
                else
				{
					secondPlace = _easyFrog.name;
                }

				if (easyFrogProgressX > playerFrogProgressX)
				{
                    thirdPlace = _playerFrog.name;
					_currentLevel = _currentLevel + _config.rankAdjustment.third;
				}
                else
				{
					thirdPlace = _easyFrog.name;
                }
				_currentLevel = Mathf.Clamp(_currentLevel, 0, _config.maxLevel);

				_podium.showPodium(firstPlace, secondPlace, thirdPlace);
				_promptBar.exit();
				_bubbleTween.PlayReverse();

                _resultsPanel.resetStats();
				_resultsPanel.addStat("Score", _menuBar.score.ToString("N0"));
				_resultsPanel.addStat("Correct", _stats.correct.ToString("N0"));
				float responseSum = 0;
				foreach(float time in _stats.responseTimes)
				{
					responseSum += time;
				}
				if (_stats.responseTimes.Count > 0)
				{
					responseSum /= _stats.responseTimes.Count;
				}
				// Trimming leading zeros turns "0.85" into ".85", and with no responses "0.00"
				// becomes ".00".
				_resultsPanel.addStat("Avg Response", responseSum.ToString("N2").TrimStart(new char[] { '0' }));
				_resultsPanel.addStat("Position", (firstPlace == _playerFrog.name ? "1st" : (secondPlace == _playerFrog.name ? "2nd" : "3rd")));

				_audioPlayer.PlayOneShot(_gameCompleteClip);

				// The fanfare plays in full before the results appear; once this branch ends, the
				// outer loop exits because the state is GameComplete.
				yield return new WaitForSeconds(_fanfareDuration);

				foreach(UITweener tween in _resultsTweens)
				{
					tween.PlayForward();
				} 

				_resultsPanel.showResults();

				if (_currentSession != null) {
					_currentSession.finishGame(_currentLevel, _menuBar.score);
				}
			}
		}
	}

	void setupTest()
    {
		// With modeChangeRate 0.2, each new test has a 20% chance to flip the mode and replay the
		// mode text's slide.
		if (UnityEngine.Random.value < _currentDifficulty.modeChangeRate) {
            if (_currentMode == GameMode.MatchColorToWord) {
                _currentMode = GameMode.MatchWordToColor;
            }
            else {
                _currentMode = GameMode.MatchColorToWord;
            }            
            _modeText.GetComponent<TweenPosition>().ResetToBeginning();
            _modeText.GetComponent<TweenPosition>().PlayForward();
        }
        if (_modeAnsweredCorrectly[(int)_currentMode]) {
            _modeText.text = Localization.Get(_config.modeHelperTextShort[(int)_currentMode]);
        }
        else {
            _modeText.text = Localization.Get(_config.modeHelperText[(int)_currentMode]);
        }

        // every time the test changes, rearrange the colors
        for (int i = 0; i < _buttons.Length; i++)
        {
			UIButton button = _buttons[i];
			UILabel buttonText = button.gameObject.GetComponentInChildren<UILabel>();
            // MatchColorToWord shows white buttons with visible words; MatchWordToColor shows
            // tinted buttons with hidden labels, so _colorTints needs an entry for every button.
            if (_currentMode == GameMode.MatchColorToWord) {
                button.defaultColor = Color.white;
				buttonText.alpha = 1.0f;
            }
            else {
				button.defaultColor = _colorTints[i];
				buttonText.alpha = 0.0f;
            }
            // Make sure we're doing a quick flip on initial setup,
            // otherwise use a small duration
            if (_currentState == TestState.Starting) {
				button.tweenTarget.GetComponent<UISprite>().color = button.defaultColor;
            }
            else {
				TweenColor.Begin(button.tweenTarget, button.duration, button.defaultColor);
            }
        }

		// This index also selects from _buttons, so there must be a button for every color name,
		// and at least two names so the list of other colors is not empty.
		int index = UnityEngine.Random.Range(0, _colorNames.Length);

		// We have to make sure our indexes to color tints and color name strings are always in the same order
		List<int> possibleOtherColors = new List<int>();
		for (int i = 0; i < _colorNames.Length; i++)
		{
			if (i != index)
			{
				possibleOtherColors.Add(i);
			}
		}
		
        _correctAnswer = _buttons[index].name;
		
        // our string doesn't change this round, only our color
        // pick from any color except the string's color
        if (_currentMode == GameMode.MatchColorToWord) {
            _bubbleText.color = _colorTints[index];
            _bubbleText.text = _colorNames[possibleOtherColors[UnityEngine.Random.Range(0, possibleOtherColors.Count)]];
        }
        // our color doesnt change this round, only our strings
        // pick any string except the color's string
        else {
			_bubbleText.color = _colorTints[possibleOtherColors[UnityEngine.Random.Range(0, possibleOtherColors.Count)]];
			_bubbleText.text = _colorNames[index];
        }

        // Toggle our game window
		_bubbleTween.Toggle();
	}

	public void onBubbleTweenFinished()
	{
		// Makes the same moves gameRunner makes, so whichever runs first advances the state.
		if (_currentState == TestState.ShowingTest) {
			_currentState = TestState.AwaitingInput;
		} else if (_currentState == TestState.Transitioning) {
			_currentState = TestState.Idle;
		}
	}

	public void onButtonClicked(UnityEngine.Object source)
	{
		if (_currentState == TestState.AwaitingInput) {
			// Clicks during a jump are ignored, so one jump cannot be queued over another.
			if (_playerFrog.isIdle == false) {
				return;
			}

			if (_correctAnswer == source.name) {
				// Retargeting from the current position lets advances add up even when a tween is
				// cut short.
				_trackTween.from = _trackTween.gameObject.transform.localPosition;
				_trackTween.to = _trackTween.from + _trackAdvance;
				_trackTween.ResetToBeginning();
				_trackTween.PlayForward();

                // repeat for the grass background tweens
                for (int i = 0; i < _backgroundTweens.Length; i++) {
                    _backgroundTweens[i].from = _backgroundTweens[i].transform.localPosition;
                    _backgroundTweens[i].to = _backgroundTweens[i].from + _backgroundTweensAdvance[i];
                    _backgroundTweens[i].ResetToBeginning();
                    _backgroundTweens[i].PlayForward();
                }
                _modeAnsweredCorrectly[(int)_currentMode] = true;
				_playerFrog.jump();
				_currentState = TestState.CorrectAnswer;
				_audioPlayer.PlayOneShot(_correctClip);
			} else {
				_currentState = TestState.IncorrectAnswer;
				// A wrong answer scores the first entry whose stimuliTime is zero, if there is
				// one.
				foreach(Config.Difficulty.Scoring score in _currentDifficulty.scoring) {
					if (score.stimuliTime == 0.0f) {
						onScoreEvent(_playerFrog.gameObject, score.score, true);
						break;
					}
				}
				_audioPlayer.PlayOneShot(_incorrectClip);
			}
		}
	}

	public override void RestartGame()
	{
		// Only acts after the race ends; the tweens head back to the stored start positions before
		// startGame begins a new race.
		if (_currentState == TestState.GameComplete)
		{
			_podium.hidePodium();
			foreach(TweenAlpha tween in _fanfareTweens)
			{
				tween.PlayReverse();
			}
			foreach(TweenAlpha tween in _resultsTweens)
			{
				tween.PlayReverse();
			}

			_trackTween.to = _trackStart;
			_trackTween.PlayForward();
			_easyFrog.reset();
			_playerFrog.reset();
			_hardFrog.reset();

            for (int i = 0; i < _backgroundTweens.Length; i++) {
				_backgroundTweens[i].to = _backgroundTweensStart[i];
				_backgroundTweens[i].PlayForward();
			}

			startGame(); // Start us up again, starting with a question
		}
	}

	private void calculateCurrentDifficulty()
	{
		_currentLevel = Mathf.Clamp(_currentLevel, 0, _config.maxLevel);
		// Level 3 with maxLevel 10 gives 0.3; maxLevel must be above zero, or the rank is NaN.
		float normalizedRank = _currentLevel / (float)_config.maxLevel;
		_currentDifficulty = DifficultyHelper.AverageFields<Config.Difficulty, Config.Weights>(_config.lowestDifficulty, _config.highestDifficulty, _config.difficultyWeights, normalizedRank);
		
		DifficultyHelper.RoundUp(ref _currentDifficulty.levelTime, _config.levelTimeRounding);
	}
}
