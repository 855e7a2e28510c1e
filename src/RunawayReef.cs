/*
 * Runs one game of picking out a target fish from a swarm and answering with the direction it
 * faces. Start wires up input and UI and calls startGame, which resets the stats and launches the
 * gameRunner coroutine. That coroutine moves _currentState through TestState once per frame:
 * setupTest builds each swarm, and button, swipe or arrow-key input reaches checkAnswer, which
 * sets CorrectAnswer or IncorrectAnswer. Once the swarm has been sent away, onFishMoved sets Idle
 * after the last fish finishes moving. The level moves with runs of right or wrong answers, and
 * calculateCurrentDifficulty blends the two Config difficulty sets for that level. The game ends
 * when the menu timer and then the reserve time run out.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Serialization;

/// <summary>
/// The main script for the Runaway Reef game.
/// </summary>
public class RunawayReef : GameFramework {

	#region Configuration/Difficulty Data Structures

	/// <summary>
	/// The game's configuration.
	/// </summary>
	[HideInInspector]
	public Config _config;
	
	/// <summary>
	/// The current difficulty.
	/// </summary>
	public Config.Difficulty _currentDifficulty;
	/// <summary>
	/// The current test state.
	/// </summary>
	TestState _currentState; 

	
	//Current stats for end-game score
	Stats _stats;
	#endregion


	/// <summary>
	/// Fish type names; setupTest picks a random subset of _currentDifficulty.fishTypes of them for
	/// each swarm.
	/// </summary>
	public string[] _fishTypes;
	/// <summary>
	/// Color keys given to fish and the tank, also used as Localization keys when the color prompt
	/// is built.
	/// </summary>
	public string[] _colorNames;
	public string[] _colorTokenNames;

	public Color[] _colors;

	public UIWidget _answerFishContainer;
	public UIWidget _promptContainer;
	TweenAlpha _promptAlpha;
	TweenScale _promptScale;
	TweenPosition _promptPosition;
	public UILabel _promptLabel;
	/// <summary>
	/// Set by setupTest when the question mode changes mid-game; it gives the swarm a 1 second move
	/// and makes gameRunner wait 1 second before showing the answer buttons.
	/// </summary>
	bool _promptChanged;


	/// <summary>
	/// Compared against the squared length of the drag, so a threshold of 40 units is written as
	/// 1600.
	/// </summary>
	public float _swipeInputDistance;


	RunawayFishTank _fishTank;
	RunawayFish[] _fishies;
	List<RunawayFish> _activeFish;
	enum GameMode {
		Default,
		Smallest,
		Biggest,
		UniqueColor
	}
	/// <summary>
	/// Question type for the current run of tests; Default only until the first test picks a real
	/// mode.
	/// </summary>
	GameMode _gameMode;
	/// <summary>
	/// Color of the previous answer fish, kept so UniqueColor tests can reuse it or pick a
	/// different one.
	/// </summary>
	string _lastColor;

	enum AnswerDirection {
		Up,
		Down,
		Left,
		Right
	}
	AnswerDirection _correctAnswer;
	/// <summary>
	/// Angle in degrees from directionEnumToFloat; onFishMoved turns the answer fish to it once the
	/// fish arrives.
	/// </summary>
	float _correctAnswerRotation;
	RunawayFish _answerFish;
	/// <summary>
	/// Set true by each setupTest; while it is true, non-answer fish may get a random heading when
	/// they arrive.
	/// </summary>
	bool _someFishRotate;
	
	/// <summary>
	/// Tests shown since the question mode last changed; setupTest rerolls the mode once it reaches
	/// promptSequenceLength.
	/// </summary>
	int _currentSequence;
	public UITweener[] _fanfareTweens;
	public UIWidget _buttonsWidget;
	UITweener _answerTween;
	enum TestState
	{
		Starting,
		Idle,
		ShowingInfo,
		ShowingTest,
		AwaitingInput,
		CorrectAnswer,
		IncorrectAnswer,
		Transitioning,
		GameComplete
	}

	/// <summary>
	/// Seconds left after the menu timer hits zero; it only counts down while _inReserveTime is
	/// set.
	/// </summary>
	float _reserveTime;
	bool _inReserveTime;

	#region Audio Clips
	public AudioClip[] _correctClips;
	public AudioClip _incorrectClip;
	public AudioClip _sequenceCompleteClip;
	public AudioClip _gameOverClip;
	public AudioClip _bubblesClip;
	public AudioClip _fishAppearClip;
	#endregion
	
	#region Serialized Data
	/// <summary>
	/// Loaded from and saved to XML; the lowest and highest Difficulty sets are blended per level
	/// using the curves in difficultyWeights.
	/// </summary>
	[System.Serializable]
	public class Config : GameFramework.XmlConfig {
		
		[DifficultyAttribute(DifficultyAttribute.Difficulty.Lowest)]
		public Difficulty lowestDifficulty;
		
		[DifficultyAttribute(DifficultyAttribute.Difficulty.Highest)]
		public Difficulty highestDifficulty;
		
		[DifficultyAttribute(DifficultyAttribute.Difficulty.Weights)]
		public Weights difficultyWeights;
		
		/// <summary>
		/// Divisor in calculateCurrentDifficulty, so level / maxLevel gives the blend percentage,
		/// and the upper clamp for _currentLevel.
		/// </summary>
		[Tooltip("The maximum difficulty level")]
		public int maxLevel;
		
		/// <summary>
		/// Added to _currentLevel in gameRunner once currentCorrect reaches score.levelUp.
		/// </summary>
		[Tooltip("Number of levels to increase once the @Scoring.levelUp is triggered")]
		public int levelIncrease;
		
		/// <summary>
		/// Added to _currentLevel in gameRunner once currentIncorrect reaches score.levelDown; the
		/// result is then clamped to 0..maxLevel.
		/// </summary>
		[Tooltip("Number of levels to decrease once the @Scoring.levelUp is triggered")]
		public int levelDecrease;
	
		/// <summary>
		/// Grid cell size for the answer swarm and the size of normal fish; in Biggest mode it is
		/// the answer fish's size.
		/// </summary>
		[TooltipRange("Default answer fish size", 50, 200)]
		public int answerFishSize;

		/// <summary>
		/// Size of the odd fish out in Smallest mode and of the distractors in Biggest mode.
		/// </summary>
		[TooltipRange("Smaller answer fish size", 50, 200)]
		public int answerFishSizeSmall;
		
		/// <summary>
		/// Wrong answers on one test before it is scored as incorrect; earlier misses only flash
		/// the correct button, and values of 0 or 1 score the first miss.
		/// </summary>
		[TooltipRange("Number of incorrect answers allowed before changing tests", 0, 10)]
		public int incorrectAnswerAttempts;

		/// <summary>
		/// Copied into _reserveTime by startGame.
		/// </summary>
		[Tooltip("Reserve time given if timer expires during input")]
		public float reserveTime;
		
		[Tooltip("Question prompt for matching a specific colored fish")]
		public string matchColorPrompt;

		[Tooltip("Question prompt for matching the smallest fish")]
		public string matchSmallestPrompt;

		[Tooltip("Question prompt for matching the biggest fish")]
		public string matchBiggestPrompt;
		
		[Tooltip("Start level for game")]
		public int startLevel;

		[TooltipRange("Round the randomzied fish sizes to units of N", 0, 120)]
		public int fishSizeRounding = 10;
		
		/// <summary>
		/// Used by calculateCurrentDifficulty to round the blended levelTime.
		/// </summary>
		[TooltipRange("Round the averaged time to N seconds", 1f, 120f)]
		public float levelTimeRounding = 5;
		
		[TooltipRange("Round the current scoring to multiples of N", 1, 10000)]
		public int levelScoreRounding = 10;

		/// <summary>
		/// One full set of tuning values; calculateCurrentDifficulty builds _currentDifficulty by
		/// blending the lowest and highest sets.
		/// </summary>
		[System.Serializable]
		public class Difficulty {
			[TooltipRange("Number of ambient fish in the tank", 0, 120)]
			public int ambientFishCount;

			[TooltipRange("Number of different types of non-ambient fish", 1, 5)]
			public int fishTypes;
			
			[TooltipRange("Minimum number of fish per swarm", 1, 12)]
			public int minSwarmSize; //some random number generated from this range will be the size of the swarm

			[TooltipRange("Maximum number of fish per swarm", 1, 12)]
			public int maxSwarmSize; //some random number generated from this range will be the size of the swarm

			[TooltipRange("Delay between swarms appearing", 0f, 5f)]
			public float delayBetweenSwarms;


			/// <summary>
			/// The three prompt chances are tried in order (color, then biggest, then smallest),
			/// each against a new Random.value, so with color 0.2 and biggest 0.5 the biggest
			/// prompt comes up 0.8 * 0.5 = 0.4 of the time on a roll.
			/// </summary>
			[TooltipRange("Percentage chance of the color prompt", 0f, 1f)]
			public float colorPromptFrequency;

			[TooltipRange("Percentage chance of the biggest prompt", 0f, 1f)]
			public float biggestPromptFrequency;

			[TooltipRange("Percentage chance of the smallest prompt", 0f, 1f)]
			public float smallestPromptFrequency;


			/// <summary>
			/// Tests per question mode before setupTest picks a new mode, and the point at which
			/// gameRunner plays the sequence-complete sound.
			/// </summary>
			[TooltipRange("Sequence Length between Prompt changes", 0, 50)]
			public int promptSequenceLength;

			/// <summary>
			/// Chance that an arriving non-answer fish gets a random heading; below 0.5 that
			/// heading must also differ from its current one.
			/// </summary>
			[TooltipRange("Percentage of fish to rotate", 0f, 1f)]
			public float someFishFrequency;


			public Scoring score;
			
			[System.Serializable]
			public class Scoring {
				[Tooltip("Correct Score")]
				public int correct;
				
				[Tooltip("Incorrect Score")]
				public int incorrect;
				
				/// <summary>
				/// Compared with Stats.currentCorrect, which counts correct answers since the last
				/// level change.
				/// </summary>
				[Tooltip("Number of correct answers to trigger a level up")]
				public int levelUp;
				
				/// <summary>
				/// Compared with Stats.currentIncorrect; checked before levelUp, so it wins if both
				/// are reached.
				/// </summary>
				[Tooltip("Number of incorrect answers to trigger a level down")]
				public int levelDown;
			}
			
			/// <summary>
			/// Starting value for the menu bar timer, taken through StartTime.
			/// </summary>
			[Tooltip("The total time at the current difficulty level")]
			public float levelTime;
			
            
			/// <summary>
			/// Passed to ApplyRestartOffset together with the current level when a game starts.
			/// </summary>
			public int restartRankOffset;
		}
		
		/// <summary>
		/// One curve per Difficulty field, passed to DifficultyHelper.AverageFields to shape how
		/// each value moves between lowest and highest.
		/// </summary>
		[System.Serializable]
		public class Weights {
			public AnimationCurve ambientFishCount;
			public AnimationCurve fishTypes;
            public AnimationCurve minSwarmSize;
		    public AnimationCurve maxSwarmSize;
			public AnimationCurve delayBetweenSwarms;


			public AnimationCurve colorPromptFrequency;
			public AnimationCurve biggestPromptFrequency;
			public AnimationCurve smallestPromptFrequency;
			
			public AnimationCurve promptSequenceLength;
			public AnimationCurve someFishFrequency;

			
			public Scoring score;
			
			[System.Serializable]
			public class Scoring {
				public AnimationCurve correct;
				public AnimationCurve incorrect;
				public AnimationCurve levelUp;
				public AnimationCurve levelDown;
			}
			
			public AnimationCurve levelTime;
			public AnimationCurve restartRankOffset;
		}
	}//end Config class



	/// <summary>
	/// currentCorrect and currentIncorrect count only since the last level change and drive level
	/// moves; correct, incorrect and total cover the whole game; incorrectAttempts counts misses on
	/// the current test.
	/// </summary>
	class Stats {
		public int currentCorrect = 0;
		public int currentIncorrect = 0;
		public int correct = 0;
		public int incorrect = 0;
		public int incorrectAttempts = 0;
		public int total = 0;
		public List<float> responseTimes;
		public int currentStreak = 0;
		public int longestStreak = 0;
	}
	#endregion
	

	[ContextMenu("Save Config Now")]
	protected  override void SaveConfig() {
		// Writes to a fixed file name, while LoadConfig builds its name from configSuffix.
		_config.Save<Config>("runawayReefConfig.xml");
	}
	[ContextMenu("Load Config Now")]
	protected override void LoadConfig() {
        // The three named fields are passed along with the file name to Load; if it returns null
        // the current _config is kept.
        Config loadedConfig = _config.Load<Config>("runawayReef" + configSuffix, "lowestDifficulty", "highestDifficulty", "difficultyWeights");
        
        if (loadedConfig != null) {
            _config = loadedConfig;
        }
	}
	
	float StartTime {
		get {
			// Level time of the current blended difficulty, so call calculateCurrentDifficulty
			// first.
			return _currentDifficulty.levelTime;
		}
	}
	int StartLevel {
		get { 
			// During a questionnaire every game starts at the configured startLevel; otherwise it
			// keeps whatever level the last game ended on.
			if (UserDataManager.instance.inQuestionnaire) {
				return _config.startLevel;
			}
			return _currentLevel;
		}
	}


	void Start() {
		_currentLevel = StartLevel;
		
		// Takes only active fish; setupTest and gameRunner query the children again later.
		_fishies = _answerFishContainer.GetComponentsInChildren<RunawayFish>();
		_fishTank = FindObjectOfType<RunawayFishTank>();
		_fishTank.fishColors = new List<string>(_colorNames);

		foreach (UITweener tween in _fanfareTweens) {
			tween.ResetToBeginning();
		}
		_answerTween = _buttonsWidget.GetComponent<UITweener>();
		_answerTween.ResetToBeginning();

		// Swipes are read from the fish tank's parent object and routed to onSwipeInput.
		UIEventListener.Get(_fishTank.transform.parent.gameObject).onDrag += onSwipeInput;

		_promptAlpha = _promptContainer.GetComponent<TweenAlpha>();
		_promptScale = _promptContainer.GetComponent<TweenScale>();
		_promptPosition = _promptContainer.GetComponent<TweenPosition>();

		// On resume the looping bubbles audio comes back unless the game has already ended.
		_menuBar.onPauseOrResume += (bool paused) => {
			if (paused) {
				_audioPlayer.Pause();
			}
			else if (_currentState != TestState.GameComplete) {
				_audioPlayer.Play();
			}
		};
		
		startGame();
	}

	/// <summary>
	/// Restarts the current level.
	/// </summary>
	/// <remarks>Used by the GameMenuBar</remarks>
	public override void RestartGame() {
		// Restarts are ignored while a game is still running, so only one gameRunner loop runs at
		// a time.
		if (_currentState == TestState.GameComplete) {
			startGame();
		}
	}
	
	/// <summary>
	/// Called when the instructions are finished.
	/// </summary>
	protected override void OnDismissIntro() {
		base.OnDismissIntro();
		
		//set the time after dismissing instructions for the first time
		if (_currentState == TestState.ShowingInfo) {
			_menuBar.maxTime = StartTime;
			_currentState = TestState.ShowingTest;
		}
	}

    /// <summary>
    /// Initializes the base level, score, difficulty, and resets defaults.
    /// </summary>
    void startGame() {
		// Difficulty must be blended before the restart offset, which reads restartRankOffset from
		// it.
		calculateCurrentDifficulty();
        _currentLevel = ApplyRestartOffset(_currentLevel, _currentDifficulty.restartRankOffset, _config.maxLevel);

		if (_currentSession != null) {
			_currentSession.startGame();
		}
		_currentSequence = 0;
		_inReserveTime = false;
		_reserveTime = _config.reserveTime;
		_gameMode = GameMode.Default;
		_stats = new Stats();
		_stats.responseTimes = new List<float>();

		// Starting makes gameRunner show the info panel before the first test.
		_currentState = TestState.Starting;
		StartCoroutine(gameRunner());
	}
	

	
	/// <summary>
	/// Prepares the next instance of a test.
	/// </summary>
	void setupTest() {
		//reset the fishies
		_promptChanged = false;

		// Includes inactive children so that fish hidden by the last test, and clones made in
		// gameRunner, can be used again.
		_fishies = _answerFishContainer.GetComponentsInChildren<RunawayFish>(true);
		foreach (RunawayFish fish in _fishies) {
			fish.reset();
			// Adds the handler only while the delegate is still null, so repeated tests don't add
			// it again.
			if (fish.onMoveFinished == null) {
				fish.onMoveFinished += onFishMoved;
			}
		}
		_activeFish = new List<RunawayFish>();
		
		// The answer is chosen first; the answer fish's heading is set later in onFishMoved.
		_correctAnswer = randomEnum<AnswerDirection>();
		_correctAnswerRotation = directionEnumToFloat(_correctAnswer);

		List<string> types = randomSubset(_currentDifficulty.fishTypes, _fishTypes);
		List<string> colors = new List<string>(_colorNames);
		
		// The answer fish is always the first child; its place in the grid is randomized by the
		// shuffle below.
		_answerFish = _fishies[0];
		_activeFish.Add(_answerFish);
		// A UniqueColor run starts from the last color; the reroll below can still change it.
		if (_gameMode == GameMode.UniqueColor) {
			_answerFish.color = _lastColor;
		}
		else {
			_answerFish.color = randomValue(colors);
			_lastColor = _answerFish.color;
		}

		GameMode previousMode = _gameMode;
		// The mode is rerolled on the first test (Default) or once the current mode has lasted
		// promptSequenceLength tests.
		if (_gameMode == GameMode.Default || _currentSequence >= _currentDifficulty.promptSequenceLength) {
			
			// Replays the prompt tweens only when an existing mode ends, not for the very first
			// question.
			if (_gameMode != GameMode.Default) {
				_promptAlpha.ResetToBeginning();
				_promptScale.ResetToBeginning();
				_promptPosition.ResetToBeginning();
				_promptPosition.PlayForward();
				_promptAlpha.PlayForward();
				_promptScale.PlayForward();
				_promptChanged = true;
				_currentSequence = 0;
			}
			//generate a new question
			for (int i = 0; _gameMode == previousMode && i < 1000; i++) {
				_gameMode = GameMode.Smallest;
				if (_currentDifficulty.colorPromptFrequency >= Random.value) {
					_gameMode = GameMode.UniqueColor;
					//make sure the fish isn't the same color as the last one
					for (; _answerFish.color == _lastColor && i < 1000; i++) {
						_answerFish.color = randomValue(colors);
					}
					_lastColor = _answerFish.color;
					// Makes the outer loop end even if the previous mode was also UniqueColor, so
					// a color question may repeat as long as its color has changed.
					previousMode = GameMode.Smallest;
				}
				else if (_currentDifficulty.biggestPromptFrequency >= Random.value) {
					_gameMode = GameMode.Biggest;
				}
				else if (_currentDifficulty.smallestPromptFrequency >= Random.value) {
					_gameMode = GameMode.Smallest;
				}
			}
		}
		
		
		//update the labels
		if (_gameMode == GameMode.UniqueColor) {
			// Taking the answer's color out of the pool keeps every other fish a different color,
			// which makes the color prompt's answer unique.
			colors.Remove(_answerFish.color);
			_promptLabel.text = Localization.Get(_answerFish.color) + Localization.Get("Prompt_RunawayReef_Fish");
			_promptBar.text = string.Format(Localization.Get(_config.matchColorPrompt), Localization.Get(_answerFish.color).ToUpper());
		}
		else if (_gameMode == GameMode.Smallest) {
			_promptLabel.text = Localization.Get("Prompt_RunawayReef_TerseSmall");
			_promptBar.text = Localization.Get(_config.matchSmallestPrompt);
		}
		else if (_gameMode == GameMode.Biggest) {
			_promptLabel.text = Localization.Get("Prompt_RunawayReef_TerseBig");
			_promptBar.text = Localization.Get(_config.matchBiggestPrompt);
		}

		// The first three scored tests get the verbose prefix on the prompt bar.
		if (_stats.total < 3) {
			_promptBar.text = Localization.Get("Prompt_RunawayReef_Verbose") + _promptBar.text;
		}
		
		_someFishRotate = true;
		
		//pick a random number of fishies to use for this test
		int swarmSize = Random.Range(_currentDifficulty.minSwarmSize, _currentDifficulty.maxSwarmSize+1);
		// Starts at 1 because index 0 is the answer fish; the count is capped by the number of
		// fish objects.
		for (int i = 1; i < swarmSize && i < _fishies.Length; i++) {
			RunawayFish fish = _fishies[i];
			fish.gameObject.SetActive(true);
			_activeFish.Add(fish);
			fish.color = randomValue(colors);			
			}
		
		//shuffle!
		shuffle (_activeFish);
		
		//disable the rest of the fish
		for (int i = _activeFish.Count; i < _fishies.Length; i++) {
			_fishies[i].gameObject.SetActive(false);
		}

		//determine where in the answer panel all of the fishys should be located
		int xFishCount = Mathf.CeilToInt(Mathf.Sqrt(_activeFish.Count));
		int yFishCount = Mathf.CeilToInt((float)_activeFish.Count / xFishCount);
		float halfXWidth = yFishCount * _config.answerFishSize * 0.5f;
		float halfYWidth = xFishCount * _config.answerFishSize * 0.5f;
		
		Vector3 off = Vector3.zero;
		Vector3 on = Vector3.zero;
		Vector3 containerSize = new Vector3(_answerFishContainer.width, _answerFishContainer.height);
		
		// The swarm enters from off-screen left at a random height and stops at a random x, both
		// kept far enough inside that the grid fits the container.
		AnswerDirection travelDir = AnswerDirection.Right;
		if (travelDir == AnswerDirection.Right) {
			off.x = -halfXWidth * 2;
			off.y = Random.Range(halfYWidth, containerSize.y - halfYWidth) + _config.answerFishSize * 0.5f;
			
			on.x = Random.Range(halfXWidth, containerSize.x - halfXWidth) + _config.answerFishSize * 0.5f;
			on.y = off.y;
		}
		else if (travelDir == AnswerDirection.Left) {
			off.x = containerSize.x + halfXWidth * 2;
			off.y = Random.Range(halfYWidth, containerSize.y - halfYWidth) - _config.answerFishSize * 0.5f;
			
			on.x = Random.Range(halfXWidth, containerSize.x - halfXWidth) + _config.answerFishSize * 0.5f;
			on.y = off.y;
		}
		else if (travelDir == AnswerDirection.Down) {
			off.x = Random.Range(halfXWidth, containerSize.x - halfXWidth) + _config.answerFishSize * 0.5f;
			off.y = containerSize.y + halfYWidth * 2;

			on.x = off.x;
			on.y = Random.Range(halfYWidth, containerSize.y - halfYWidth) + _config.answerFishSize * 0.5f;
		}
		else if (travelDir == AnswerDirection.Up) {
			off.x = Random.Range(halfXWidth, containerSize.x - halfXWidth) + _config.answerFishSize * 0.5f;
			off.y = -halfYWidth * 2;
			
			on.x = off.x;
			on.y = Random.Range(halfYWidth, containerSize.y - halfYWidth) + _config.answerFishSize * 0.5f;
		}
		
		
		//position the fish in a grid
		int x = 0;
		int y = 0;
		foreach (RunawayFish fish in _activeFish) {
			// Continuing the 5-fish example, the x offsets are -100 and 0 and the y offsets -150,
			// -50 and 50, with x wrapping after yFishCount columns.
			Vector3 offset = new Vector3((x * _config.answerFishSize) - halfXWidth, (y * _config.answerFishSize) - halfYWidth);

			fish.transform.localPosition = new Vector3(off.x + offset.x, off.y + offset.y);
			if (_promptChanged) {
				// After a mode change the swarm enters over a fixed 1 second, matching the 1
				// second wait in gameRunner.
				fish.moveTo(on + offset, 1f);
			}
			else {
				fish.moveTo(on + offset);
			}
			if (++x >= yFishCount) {
				x = 0;
				y++;
			}
			
			//randomize the attributes
			fish.type = randomValue(types);
			
			// Smallest and Biggest mode each make the answer fish the only one whose size differs;
			// other modes use a single size.
			if (_gameMode == GameMode.Smallest) {
				if (fish == _answerFish) {
					fish.size = _config.answerFishSizeSmall;
				}
				else {
					fish.size = _config.answerFishSize;
				}
			}
			else if (_gameMode == GameMode.Biggest) {
				if (fish == _answerFish) {
					fish.size = _config.answerFishSize;
				}
				else {
					fish.size = _config.answerFishSizeSmall;
				}
			}
			else {
				fish.size = _config.answerFishSize;
			}

		}
	}





	/// <summary>
	/// Called when any fish finishes a move; what it does depends on the game state.
	/// </summary>
	void onFishMoved(RunawayFish fish) {
		// While the swarm leaves, each arriving fish is dropped from _activeFish, and the last one
		// lets gameRunner start the next test.
		if (_currentState == TestState.Transitioning) {
			_activeFish.Remove(fish);
			if (_activeFish.Count == 0) {
				_currentState = TestState.Idle;
			}
		}
		else if (_answerFish == fish) {
			// The answer fish always ends up facing the correct direction.
			if (fish.rotation != _correctAnswerRotation) {
				fish.rotation = _correctAnswerRotation;
			}
		}
		else if (_someFishRotate && _currentDifficulty.someFishFrequency >= Random.value) {
			AnswerDirection randomRotation = randomEnum<AnswerDirection>();
			
			if (_currentDifficulty.someFishFrequency < 0.5f) {
				// At low frequencies a heading is only changed to a new one, so the fish that do
				// turn visibly do so.
				while (directionEnumToFloat(randomRotation) == fish.rotation) {
					randomRotation = randomEnum<AnswerDirection>();
				}
			}
			fish.rotation = directionEnumToFloat(randomRotation);
		}
	}


	void checkAnswer(string input) {
		// The input must be a direction name such as "Up", so the arrow button objects have to be
		// named after the AnswerDirection values.
		if (_correctAnswer.ToString() == input) {
			_currentState = TestState.CorrectAnswer;
		}
		else {
			_currentState = TestState.IncorrectAnswer;
		}
	}
	
	/// <summary>
	/// Called when an arrow button is clicked
	/// </summary>
	/// <param name="source">Source.</param>
	public void onArrowClicked(GameObject source) {
		// Clicks outside AwaitingInput are ignored.
		if (_currentState == TestState.AwaitingInput) {
			checkAnswer(source.name);
		}
	}
		
	/// <summary>
	/// Called when a valid drag is triggered
	/// </summary>
	/// <param name="source">Source.</param>
	/// <param name="delta">Delta.</param>
	void onSwipeInput(GameObject source, Vector2 delta) {
		if (_currentState != TestState.AwaitingInput) {
			//drag is invalid, just reset the fishtank
			UICamera.currentTouch.dragStarted = false;
			UICamera.currentTouch.totalDelta = Vector2.zero;
			return;
		}
		
		if (UICamera.currentTouch.totalDelta.sqrMagnitude > _swipeInputDistance) {
			
			AnswerDirection dir = AnswerDirection.Down;
			
			float x = UICamera.currentTouch.totalDelta.x;
			float y = UICamera.currentTouch.totalDelta.y;
			
			// The larger axis wins, so a drag of (30, -50) is read as Down.
			if (Mathf.Abs(x) > Mathf.Abs(y)) {
				dir = x < 0 ? AnswerDirection.Left : AnswerDirection.Right;
			}
			else {
				dir = y < 0 ? AnswerDirection.Down : AnswerDirection.Up;
			}
			
			checkAnswer(dir.ToString());
			
			//reset the drag event
			UICamera.currentTouch.dragStarted = false;
			UICamera.currentTouch.totalDelta = Vector2.zero;
		}
	}
	
	/// <summary>
	/// Polled each frame by gameRunner while in AwaitingInput, and only in the web player.
	/// </summary>
	void CheckKeyInput() {
		//web player support
		if (Input.GetKeyDown(KeyCode.UpArrow)) {
			checkAnswer(AnswerDirection.Up.ToString());
		}
		else if (Input.GetKeyDown(KeyCode.DownArrow)) {
			checkAnswer(AnswerDirection.Down.ToString());
		}
		else if (Input.GetKeyDown(KeyCode.RightArrow)) {
			checkAnswer(AnswerDirection.Right.ToString());
		}
		else if (Input.GetKeyDown(KeyCode.LeftArrow)) {
			checkAnswer(AnswerDirection.Left.ToString());
		}
	}
	
	/// <summary>
	/// Sends a fish two to four body sizes outside a random edge of the answer container.
	/// </summary>
	void scatter(RunawayFish fish) {
		AnswerDirection dir = randomEnum<AnswerDirection>();
		if (dir == AnswerDirection.Left) {
			fish.moveTo(new Vector3(Random.Range(-fish.size * 4, -fish.size * 2), Random.Range(-fish.size * 2, _answerFishContainer.height + fish.size * 2)));
		}
		else if (dir == AnswerDirection.Right) {
			fish.moveTo(new Vector3(_answerFishContainer.width + Random.Range(fish.size * 2, fish.size * 4), Random.Range(-fish.size * 2, _answerFishContainer.height + fish.size * 2)));
		}
		else if (dir == AnswerDirection.Up) {
			fish.moveTo(new Vector3(Random.Range(-fish.size * 2, _answerFishContainer.width + fish.size * 2), _answerFishContainer.height + Random.Range(fish.size * 2, fish.size * 4)));
		}
		else if (dir == AnswerDirection.Down) {
			fish.moveTo(new Vector3(Random.Range(-fish.size * 2, _answerFishContainer.width + fish.size * 2), Random.Range(-fish.size * 2, -fish.size * 4)));
		}
	}

	IEnumerator gameRunner() {
		
		// Waits one frame before showing the fanfare and cloning fish.
		yield return 0;

		foreach (UITweener tween in _fanfareTweens) {
			tween.PlayForward();
		}
		
		//need to clone some fishies
		_fishies = _answerFishContainer.GetComponentsInChildren<RunawayFish>();
		int i = _fishies.Length;
		// Clones the first fish until there are enough objects for the largest swarm the highest
		// difficulty allows.
		while (i < _config.highestDifficulty.maxSwarmSize) {
			GameObject clone = NGUITools.AddChild(_answerFishContainer.gameObject, _fishies[0].gameObject);
			clone.name = "fish";
			clone.transform.localPosition = _fishies[0].gameObject.transform.localPosition;
			
			i++;
		}
		
		_audioPlayer.clip = _bubblesClip;
		_audioPlayer.loop = true;
		
		// Sets the timer and ambient fish from the blended difficulty before the loop starts.
		calculateCurrentDifficulty();
		_menuBar.time = StartTime;
		_fishTank.activeFishCount = _currentDifficulty.ambientFishCount;
		
		//reset score
		_menuBar.scoreReset();

		float responseTime = 0f;

		int incorrectAttempts;
		
		// One state step per frame; states with no branch (ShowingInfo, Transitioning) just wait
		// for a callback to change _currentState.
		while (_currentState != TestState.GameComplete) {
			if (_currentState == TestState.Starting || _currentState == TestState.Idle) {
				
				if (_currentState == TestState.Idle) {
					//check answers to adjust difficulty
					if (_stats.currentIncorrect >= _currentDifficulty.score.levelDown) {
						_currentLevel += _config.levelDecrease;
						_stats.currentIncorrect = 0;
						_stats.currentCorrect = 0;
					}
					else if (_stats.currentCorrect >= _currentDifficulty.score.levelUp) {
						_currentLevel += _config.levelIncrease;
						_stats.currentCorrect = 0;
						_stats.currentIncorrect = 0;
					}
					
					if (_currentLevel < 0) { _currentLevel = 0; }
					if (_currentLevel > _config.maxLevel) { _currentLevel = _config.maxLevel; }
				}
				
				calculateCurrentDifficulty();
				
				// Each new test starts with no misses.
				_stats.incorrectAttempts = 0;
				
				if (_currentState == TestState.Idle) {
					yield return new WaitForSeconds(_currentDifficulty.delayBetweenSwarms);
				}
				
				if (_currentState == TestState.Starting) {
					_currentState = TestState.ShowingInfo;
					_infoPanel.show();
				}
				else {
					_currentState = TestState.ShowingTest;
				}
			}
			else if (_currentState == TestState.ShowingTest) {
				
				//build the next test
				setupTest();
				
				_currentSequence++;

				_audioPlayer.Play();

				_promptBar.enter();
				if (_promptChanged) {
					yield return new WaitForSeconds(1f);
				}

				_answerTween.PlayForward();
				_audioPlayer.PlayOneShot(_fishAppearClip);
				
				// Waits as long as the answer fish's position tween so input opens only once the
				// swarm is in place.
				yield return new WaitForSeconds(_answerFish.GetComponent<TweenPosition>().duration);
				
				_currentState = TestState.AwaitingInput;

				// Start of the response time, so repeated misses on one test add to its recorded
				// time.
				responseTime = Time.time;
			}
			else if (_currentState == TestState.AwaitingInput) {
				//Check for keyboard input in web player
				if (Application.isWebPlayer) {
					CheckKeyInput();
				}
				// The first frame with the timer at zero starts reserve time and makes the fish
				// wiggle; later frames count _reserveTime down.
				if (_menuBar.time <= 0) {
					if (_inReserveTime) {
						_reserveTime -= Time.deltaTime;
					}
					else {
						_inReserveTime = true;
						foreach (RunawayFish fish in _activeFish) {
							fish.wiggle();
						}
					}
				}
				// When reserve time runs out with no answer, the game ends and the swarm scatters.
				if (_inReserveTime && _reserveTime <= 0) {
					_currentState = TestState.GameComplete;
					foreach (RunawayFish fish in _activeFish) {
						scatter(fish);
					}
				}
			}
			else if (_currentState == TestState.CorrectAnswer) {
				
				//update the stats
				_stats.currentStreak++;
				if (_stats.currentStreak > _stats.longestStreak) {
					_stats.longestStreak = _stats.currentStreak;
				}
				_stats.total++;
				_stats.correct++;
				_stats.currentCorrect++;
				_stats.responseTimes.Add(Time.time - responseTime);
				
				// The clip index is the streak after this answer; once it passes the end of the
				// array a clip from the last third is picked, e.g. 6 to 8 for 9 clips.
				int index = _stats.currentStreak;
				if (index >= _correctClips.Length) {
					index = Random.Range(_correctClips.Length / 3 * 2, _correctClips.Length); //randomize the higher levels
				}
				_audioPlayer.PlayOneShot(_correctClips[index]);
				
				onScoreEvent(_menuBar.gameObject, _currentDifficulty.score.correct, true);
				

				//scatter the fish
				foreach (RunawayFish fish in _activeFish) {
					// Distractors scatter while the answer fish swims out of the container in the
					// correct direction.
					if (fish != _answerFish) {
						scatter(fish);
					}
					else {
						//this is the correct answer, it will travel towards the answer direction
						if (_correctAnswer == AnswerDirection.Right) {
							fish.simpleMove(new Vector3(_answerFishContainer.width + 2 * fish.size, 0));
						}
						else if (_correctAnswer == AnswerDirection.Up) {
							fish.simpleMove(new Vector3(0, _answerFishContainer.height + 2 * fish.size));
						}
						else if (_correctAnswer == AnswerDirection.Left) {
							fish.simpleMove(new Vector3(-_answerFishContainer.width - 2 * fish.size, 0));
						}
						else if (_correctAnswer == AnswerDirection.Down) {
							fish.simpleMove(new Vector3(0, -_answerFishContainer.height - 2 * fish.size));
						}
					}
				}

				_answerTween.PlayReverse();

				if (_currentSequence >= _currentDifficulty.promptSequenceLength) {
					_audioPlayer.PlayOneShot(_sequenceCompleteClip);
					_promptBar.exit();
				}
				
				// An answer given during reserve time is the last one of the game.
				if (_inReserveTime) {
					_currentState = TestState.GameComplete;
				}
				else {
					_currentState = TestState.Transitioning;
				}
			}
			else if (_currentState == TestState.IncorrectAnswer) {
				//update the incorrect stats
				_stats.currentStreak = 0;
				incorrectAttempts = ++_stats.incorrectAttempts;
				// Only the miss that reaches the limit is scored; it then plays out like a correct
				// answer, with the answer fish leaving in the right direction.
				if (incorrectAttempts >= _config.incorrectAnswerAttempts) {
					_stats.total++;
					_stats.incorrect++;
					_stats.currentIncorrect++;
					_stats.responseTimes.Add(Time.time - responseTime);
					
					_audioPlayer.PlayOneShot(_incorrectClip);

					onScoreEvent(_menuBar.gameObject, _currentDifficulty.score.incorrect, true);

					foreach (RunawayFish fish in _activeFish) {
						if (fish != _answerFish) {
							scatter(fish);
						}
						else {
							//this is the correct answer, it will travel towards the answer direction
							if (_correctAnswer == AnswerDirection.Right) {
								fish.simpleMove(new Vector3(_answerFishContainer.width + 2 * fish.size, 0));
							}
							else if (_correctAnswer == AnswerDirection.Up) {
								fish.simpleMove(new Vector3(0, _answerFishContainer.height + 2 * fish.size));
							}
							else if (_correctAnswer == AnswerDirection.Left) {
								fish.simpleMove(new Vector3(-_answerFishContainer.width - 2 * fish.size, 0));
							}
							else if (_correctAnswer == AnswerDirection.Down) {
								fish.simpleMove(new Vector3(0, -_answerFishContainer.height - 2 * fish.size));
							}
						}
					}

					if (_currentSequence >= _currentDifficulty.promptSequenceLength) {
						_audioPlayer.PlayOneShot(_sequenceCompleteClip);
						_promptBar.exit();
					}

					_answerTween.PlayReverse();
					
					if (_inReserveTime) {
						_currentState = TestState.GameComplete;
					}
					else {
						_currentState = TestState.Transitioning;
					}
				}
				else {
					// An earlier miss flashes the button whose name matches the correct direction,
					// waits for the flash, and then accepts input again.
					foreach (TweenColor color in _answerTween.GetComponentsInChildren<TweenColor>()) {
						if (_correctAnswer.ToString() == color.name) {
							color.ResetToBeginning();
							color.PlayForward();
							_audioPlayer.PlayOneShot(_incorrectClip);
							yield return new WaitForSeconds(color.duration);
							break;
						}
					}
					_currentState = TestState.AwaitingInput;
				}
			}
			else if (_currentState == TestState.Transitioning) {
				//wait for the group to move out of the way
			}
			
			// GameComplete leaves the loop without waiting another frame.
			if (_currentState != TestState.GameComplete) {
				yield return 0;
			}
		}
		
		// Tear-down runs for every end of the game: the scene clears, the UI hides and the looping
		// audio stops.
		_fishTank.scatter();
		_activeFish.Clear();

		_promptBar.exit();
		_answerTween.PlayReverse();
		foreach (UITweener tween in _fanfareTweens) {
			tween.PlayReverse();
		}
		
		_audioPlayer.Stop();
		
		yield return new WaitForSeconds(_currentDifficulty.delayBetweenSwarms);
		
		// When a questionnaire continues, the results panel is not shown.
		if(CheckQuestionnaireContinue())
		{
			yield return float.MaxValue;
		}
		else
		{
			//show score screen
			_audioPlayer.PlayOneShot(_gameOverClip);
		
			//the end-game panel has slightly different stats
			_resultsPanel.resetStats();
			_resultsPanel.addStat("Score", _menuBar.score.ToString("N0"));
			_resultsPanel.addStat("Correct", _stats.correct.ToString("N0"));
			float responseSum = 0f;
			foreach (float time in _stats.responseTimes) {
				responseSum += time;
			}
			if (_stats.responseTimes.Count > 0) {
				responseSum /= _stats.responseTimes.Count;
			}
			// Averages all recorded times; "N2" then TrimStart('0') turns 0.85 into ".85" and an
			// empty list into ".00".
			_resultsPanel.addStat("Avg Response", responseSum.ToString("N2").TrimStart(new char[] { '0' }));
			_resultsPanel.addStat("Longest Streak", _stats.longestStreak.ToString("N0"));
			_resultsPanel.showResults();
			if(_currentSession != null)
			{
				_currentSession.finishGame(_currentLevel, _menuBar.score);
			}
		}
	}
	

	/// <summary>
	/// Calculates the current difficulty based on the current level.
	/// </summary>
	void calculateCurrentDifficulty() {
		// Clamping here keeps the blend percentage within 0 to 1; level 3 of 10 gives 0.3.
		_currentLevel = Mathf.Clamp(_currentLevel, 0, _config.maxLevel);
		
		//what is the current difficulty percentage
		float percent = (float)_currentLevel / (float)_config.maxLevel;
		
		//blend it based on the weights
		_currentDifficulty = DifficultyHelper.AverageFields<
			Config.Difficulty, 
			Config.Weights>(
			_config.lowestDifficulty,
			_config.highestDifficulty,
			_config.difficultyWeights,
			percent);

		// Make sure our times are nice and round
		DifficultyHelper.Round(ref _currentDifficulty.levelTime, _config.levelTimeRounding);
	}
	
	/// <summary>
	/// Angles run counterclockwise in degrees from Right at 0.
	/// </summary>
	float directionEnumToFloat(AnswerDirection dir) {
		if (dir == AnswerDirection.Right) {
			return 0f;
		}
		if (dir == AnswerDirection.Up) {
			return 90f;
		}
		if (dir == AnswerDirection.Left) {
			return 180f;
		}
		if (dir == AnswerDirection.Down) {
			return 270f;
		}
		return 0f;
	}
	
	
}
