/*
 * Runs a timed mental-arithmetic race: each round shows an equation with one unknown, X, built
 * from plain, squared or powered numbers, and the player picks X from a row of answer buttons
 * while their car races an enemy car. The gameRunner coroutine drives a TestState machine one step
 * per frame, from the info panel through round setup, input, scoring and scrolling animations, and
 * ends on a results panel. onAnswerClicked and OnDismissIntro only change _currentState, and the
 * loop reacts on its next step. Difficulty fields are recomputed from _currentLevel before every
 * round, and evaluateScore moves that level after each answer. A separate enemyRunner coroutine
 * nudges the enemy car forward or back at random intervals until the game is exiting.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using Random = UnityEngine.Random;

public class CalculatedRisk : GameFramework
{
	/// <summary>
	/// Tuning data saved to and loaded from calculatedRiskConfig.xml; calculateCurrentDifficulty
	/// blends the per-round values from the lowest and highest Difficulty sets.
	/// </summary>
	[Serializable]
	public class Config : GameFramework.XmlConfig
	{
		[DifficultyAttribute(DifficultyAttribute.Difficulty.Lowest)]
		public Difficulty lowestDifficulty;
		
		[DifficultyAttribute(DifficultyAttribute.Difficulty.Highest)]
		public Difficulty highestDifficulty;
		
		[DifficultyAttribute(DifficultyAttribute.Difficulty.Weights)]
		public Weights difficultyWeights;
		
		[Tooltip("The maximum difficulty level")]
		public int maxLevel;
		
		/// <summary>
		/// evaluateScore adds this to _currentLevel once enough correct answers accumulate, and the
		/// result is clamped to 0..maxLevel.
		/// </summary>
		[Tooltip("Number of levels to increase once the @Scoring.levelUp is triggered")]
		public int levelIncrease;
		/// <summary>
		/// evaluateScore adds this value on a level down rather than subtracting it, so its sign
		/// sets which way the level moves.
		/// </summary>
		[Tooltip("Number of levels to decrease once the @Scoring.levelUp is triggered")]
		public int levelDecrease;
		
		/// <summary>
		/// Passed with the blended levelTime to DifficultyHelper.Round after each blend.
		/// </summary>
		[TooltipRange("Round the averaged time to N seconds", 1f, 120f)]
		public float levelTimeRounding = 5f;
		[TooltipRange("Round the current scoring to multiples of N", 1, 10000)]
		public int levelScoreRounding = 10;
		
		/// <summary>
		/// One complete set of round parameters. gameMode picks the equation layout in
		/// setupEquation (1: X = a, 2: X = a ± b, 3: X ± a = b), and number1/number2 pick how
		/// setupElement draws each operand.
		/// </summary>
		[Serializable]
		public class Difficulty
		{
			[TooltipRange("Game Mode", 1, 3)]
			public int gameMode;
			
			[TooltipRange("Difficulty of 1st Number", 1, 4)]
			public int number1;
			[TooltipRange("Difficulty of 2nd Number", 1, 4)]
			public int number2;
			
			[TooltipRange("Number of answer buttons", 3, 5)]
			public int numAnswers;
			
			/// <summary>
			/// Starting half-width of the random window around the correct answer in setupAnswers;
			/// it widens by one for each rejected draw.
			/// </summary>
			[TooltipRange("Range of values around answer chosen for incorrects", 5, 20)]
			public int answerVariance;
			
			/// <summary>
			/// enemyRunner compares this against Random.value on every enemy move to choose forward
			/// or backward.
			/// </summary>
			[TooltipRange("Chance enemy is correct", 0f, 1f)]
			public float enemyCorrectChance;
			
			[Serializable]
			public class Scoring
			{
				[Tooltip("Correct Score")]
				public int correct;
				[Tooltip("Incorrect Score")]
				public int incorrect;
				
				/// <summary>
				/// Checked against Stats.currentCorrect, which counts answers since the last level
				/// change, not answers in a row.
				/// </summary>
				[Tooltip("Number of correct answers to trigger a level up")]
				public int levelUp;
				[Tooltip("Number of incorrect answers to trigger a level down")]
				public int levelDown;
			}
			public Scoring score;
			
			/// <summary>
			/// Also serves as the session countdown: gameRunner writes it to the menu bar time
			/// before the game and as maxTime once the cars start.
			/// </summary>
			[Tooltip("The total time at the current difficulty level")]
			public float levelTime;
			/// <summary>
			/// startGame hands this to ApplyRestartOffset to shift the starting level.
			/// </summary>
			public int restartRankOffset;
		}
		
		/// <summary>
		/// Holds one AnimationCurve per Difficulty field; these are passed with the two Difficulty
		/// sets to DifficultyHelper.AverageFields.
		/// </summary>
		[Serializable]
		public class Weights
		{
			public AnimationCurve gameMode;
			
			public AnimationCurve number1;
			public AnimationCurve number2;
			
			public AnimationCurve numAnswers;
			
			public AnimationCurve answerVariance;
			
			public AnimationCurve enemyCorrectChance;
			
			[Serializable]
			public class Scoring
			{
				public AnimationCurve correct;
				public AnimationCurve incorrect;
				public AnimationCurve levelUp;
				public AnimationCurve levelDown;
			}
			public Scoring score;
			
			public AnimationCurve levelTime;
			public AnimationCurve restartRankOffset;
		}
	}

	[HideInInspector]
	public Config _config;
	/// <summary>
	/// Blended parameters for the current level; rebuilt at each Idle state, so any change made to
	/// it lasts only one round.
	/// </summary>
	public Config.Difficulty _currentDifficulty;
	
	public CalculatedRiskButton[] _buttons;
	public CalculatedRiskElement[] _equationElements;
	
	public UISprite _equationSprite;
	private UIGrid _equationGrid;
	private TweenPosition _equationTween;
	
	public UIWidget _cars;
	public CalculatedRiskCar _playerCar;
	public CalculatedRiskCar _enemyCar;
	private TweenPosition _carsFlyby;
	private TweenPosition _carsCenter;
	
	public CalculatedRiskTrack _trackLayer;
	public CalculatedRiskLayer _background;
	public CalculatedRiskLayer _midground;
	public CalculatedRiskLayer _foreground;
	
	public TweenAlpha _backArrow;
	public TweenAlpha _frontArrow;
	
	public UIWidget _gradientWidget;
	
	/// <summary>
	/// Value of X for the round on screen; setupEquation reads the previous value so the same
	/// answer is not drawn twice in a row when avoidable.
	/// </summary>
	private int _correctAnswer;
	
	public Color _correctColor;
	public Color _incorrectColor;
	
	private TestState _currentState;
	/// <summary>
	/// Steps of gameRunner's loop. The normal flow is ShowingInfo, Starting, then Idle,
	/// ShowingTest, AwaitingInput, CorrectAnswer or IncorrectAnswer, Transitioning and back to Idle
	/// until the timer runs out, then Exiting and GameComplete.
	/// </summary>
	private enum TestState
	{
		Starting,
		Idle,
		ShowingInfo,
		ShowingTest,
		AwaitingInput,
		
		CorrectAnswer,
		IncorrectAnswer,
		
		Transitioning,
		Exiting,
		GameComplete
	}
	
	/// <summary>
	/// currentCorrect and currentIncorrect count answers since the last level change and are zeroed
	/// by evaluateScore; correct, incorrect and total cover the whole game.
	/// </summary>
	[Serializable]
	private class Stats
	{
		public int currentCorrect;
		public int currentIncorrect;
		public int correct;
		public int incorrect;
		public int total;
		
		public List<float> responseTimes;
	}
	
	private Stats _stats;
	
	/// <summary>
	/// Index into _correctClips for the next correct answer; a wrong answer sets it back to 0.
	/// </summary>
	private int _clipIndex;
	public AudioClip[] _correctClips;
	public AudioClip _incorrectClip;
	public AudioClip _ambientClip;
	public AudioClip _playerCarClip;
	public AudioClip _opponentCarClip;
	public AudioClip _sequenceCompleteClip;
	public AudioClip _gameOverClip;

	[ContextMenu("Save Config Now")]
	protected override void SaveConfig()
	{
		_config.Save<Config>("calculatedRiskConfig.xml");
	}

	[ContextMenu("Load Config Now")]
	protected override void LoadConfig()
	{
		// A null result keeps the config already in memory.
		var config = _config.Load<Config> ("calculatedRiskConfig.xml", "lowestDifficulty", "highestDifficulty", "difficultyWeights");
		if(config != null)
			_config = config;
	}

	void Start()
	{
		_equationGrid = _equationSprite.GetComponentInChildren<UIGrid>();
		_equationTween = _equationSprite.GetComponentInChildren<TweenPosition>();
		_equationTween.ResetToBeginning();
		_promptBar.text = Localization.Get("Prompt_CalculatedRisk");
		
		// Get car tweens
		foreach(var tween in _cars.GetComponents<TweenPosition>()) {
			// Tween group 0 slides the cars in at the start and group 1 recentres them; other
			// groups are ignored.
			if(tween.tweenGroup == 0)
				_carsFlyby = tween;
			else if(tween.tweenGroup == 1)
				_carsCenter = tween;
		}
		
		_audioPlayer.clip = _ambientClip;
		// Pausing silences the ambient loop; resuming restarts it except after the game has
		// finished.
		_menuBar.onPauseOrResume += delegate(bool paused) {
			if(paused)
				_audioPlayer.Stop();
			else if(_currentState != TestState.GameComplete)
				_audioPlayer.Play();
		};
		
		startGame();
	}
	
	/// <summary>
	/// Puts the cars and scrolling layers back at their start positions. A new game starts only if
	/// the last one has finished; otherwise the running gameRunner keeps going.
	/// </summary>
	public override void RestartGame()
	{
		_enemyCar.reset();
		_playerCar.reset();
		
		_background.reset();
		_midground.reset();
		_foreground.reset();
		_trackLayer.reset();
		
		if(_currentState == TestState.GameComplete)
			startGame();
	}
	
	protected override void OnDismissIntro()
	{
		base.OnDismissIntro();
		// Only the first dismissal of the info panel starts the race; gameRunner sees Starting on
		// its next frame and runs the opening animation.
		if(_currentState == TestState.ShowingInfo)
		{
			// Start game
			_currentState = TestState.Starting;
			_audioPlayer.Play();
		}
	}
	
	private void startGame()
	{
		// The level is clamped and blended first so that ApplyRestartOffset gets the current
		// restartRankOffset; gameRunner blends again for the possibly shifted level.
		calculateCurrentDifficulty();
		_currentLevel = ApplyRestartOffset (_currentLevel, _currentDifficulty.restartRankOffset, _config.maxLevel);

		if (_currentSession != null)
			_currentSession.startGame ();
		
		// Stats are created fresh for each game, so accuracy and average response on the results
		// panel cover only this run.
		_stats = new Stats();
		_stats.responseTimes = new List<float>();
		_currentState = TestState.Starting;
		
		_clipIndex = 0;
		
		_carsFlyby.ResetToBeginning();
		_backArrow.PlayReverse();
		_frontArrow.PlayReverse();
		
		StartCoroutine(gameRunner());
	}
	
	// Called by the buttons(UIButton) when clicked
	public void onAnswerClicked(GameObject source)
	{
		// Clicks are ignored outside AwaitingInput, so a second click before the loop handles the
		// first one does not count again.
		if(_currentState != TestState.AwaitingInput)
			return;
		
		// Buttons with number -1 are unused this round.
		if(source.GetComponent<CalculatedRiskButton>().number < 0)
			return;
		
		if(source.GetComponent<CalculatedRiskButton>().correct) {
			source.GetComponent<CalculatedRiskButton>().showColor(_correctColor);
			_currentState = TestState.CorrectAnswer;
		} else {
			source.GetComponent<CalculatedRiskButton>().showColor(_incorrectColor);
			_currentState = TestState.IncorrectAnswer;
		}
	}
	
	/// <summary>
	/// Picks an exponent from the truncated logarithms of min and max. For base 2, min 15 and max
	/// 100, the logs 3.9 and 6.6 truncate to 3 and 6, and Random.Range(4, 7) gives 4 to 6, so 16,
	/// 32 or 64. Base 3 gives 27 or 81, and base 9 gives only 81. Base 1 has no logarithm, so it
	/// gets an exponent of 1 to 9 instead.
	/// </summary>
	private int getValidExponent(int baseNum, int min, int max)
	{
		if(baseNum == 1)
			return Random.Range(1, 10);
		
		var exponentMin = (int)Mathf.Log(min, baseNum);
		var exponentMax = (int)Mathf.Log(max, baseNum);
		
		return Random.Range(exponentMin + 1, exponentMax + 1);
	}
	
	/// <summary>
	/// Fills equation slot index with a number drawn at the given difficulty and returns its value.
	/// Level 1 gives a plain 1 to 9; level 2 gives 1 raised to 1 to 9, or 2, 3 or 4 squared (1, 4,
	/// 9 or 16); level 3 gives 2 to 9 squared (4 to 81); level 4 gives a power from
	/// getValidExponent (16 to 81). Any other difficulty leaves the slot alone and returns -1.
	/// </summary>
	private int setupElement(int index, int difficulty)
	{
		var number = -1;
		if(difficulty == 1) {
			number = Random.Range(1, 10);
			_equationElements[index].baseNumber = number;
			// An exponent of -1 hides the exponent label.
			_equationElements[index].exponentNumber = -1;
		} else if(difficulty == 2) {
			// 1 <= x <= 4
			var baseNumber = Random.Range(1, 5);
			var exponent = 0;
			if(baseNumber == 1)
				exponent = Random.Range(1, 10);
			else
				exponent = 2;
			
			_equationElements[index].baseNumber = baseNumber;
			_equationElements[index].exponentNumber = exponent;
			number = (int)Mathf.Pow(baseNumber, exponent);
		} else if(difficulty == 3) {
			// 2 <= x <= 9
			
			var baseNumber = Random.Range(2, 10);
			var exponent = 2;
			
			_equationElements[index].baseNumber = baseNumber;
			_equationElements[index].exponentNumber = exponent;
			number = (int)Mathf.Pow(baseNumber, exponent);
		} else if(difficulty == 4) {
			// Max is 100
			var baseNumber = Random.Range(2, 10);
			var exponent = getValidExponent(baseNumber, 15, 100);
			
			_equationElements[index].baseNumber = baseNumber;
			_equationElements[index].exponentNumber = exponent;
			number = (int)Mathf.Pow(baseNumber, exponent);
		}
		
		return number;
	}
	
	/// <summary>
	/// Lays out the equation across the five element slots and sets _correctAnswer. Each mode
	/// redraws until X is in range and differs from the last round's X, giving up after 101 draws
	/// and keeping the last draw.
	/// </summary>
	private void setupEquation()
	{
		// Reactivates slots 3 and 4, which mode 1 switches off.
		foreach(var element in _equationElements)
			element.gameObject.SetActive(true);
		
		var gameMode = _currentDifficulty.gameMode;
		var oldAnswer = _correctAnswer;
		var tries = 0;
		// Mode 1: X = a, with a in slot 2.
		if(gameMode == 1) {
			_equationElements[0].baseElement = "X";
			_equationElements[1].baseElement = "=";
			
			_correctAnswer = -1;
			while(_correctAnswer > 99 || _correctAnswer < 0 || _correctAnswer == oldAnswer)
			{
				_correctAnswer = setupElement(2, _currentDifficulty.number1);
				if(tries++ > 99)
					break;
			}
			
			_equationElements[3].gameObject.SetActive(false);
			_equationElements[4].gameObject.SetActive(false);
		} else if(gameMode == 2) {
			// Mode 2: X = a + b or X = a - b, with slot 3 holding the sign. X must fall in 0..99,
			// so a draw such as 4 - 9 is redrawn.
			_equationElements[0].baseElement = "X";
			_equationElements[1].baseElement = "=";
			
			_correctAnswer = -1;
			while(_correctAnswer > 99 || _correctAnswer < 0 || _correctAnswer == oldAnswer)
			{
				var addition = Random.value < 0.5f;
				_equationElements[3].baseElement = addition ? "+" : "-";
				_correctAnswer = setupElement(2, _currentDifficulty.number1);
				_correctAnswer += addition ? setupElement(4, _currentDifficulty.number2) : -setupElement(4, _currentDifficulty.number2);
				if(tries++ > 99)
					break;
			}
		} else if(gameMode == 3) {
			// Mode 3: X + a = b or X - a = b, with a in slot 2 and b in slot 4, so X is b - a or b
			// + a. For example, X + 9 = 16 gives 7. In this mode X must be at least 1.
			_equationElements[0].baseElement = "X";
			_equationElements[3].baseElement = "=";
			
			_correctAnswer = -1;
			while(_correctAnswer > 99 || _correctAnswer < 1 || _correctAnswer == oldAnswer)
			{
				var addition = Random.value < 0.5f;
				_equationElements[1].baseElement = addition ? "+" : "-";
				_correctAnswer = setupElement(4, _currentDifficulty.number2);
				_correctAnswer += addition ? -setupElement(2, _currentDifficulty.number1) : setupElement(2, _currentDifficulty.number1);
				if(tries++ > 99)
					break;
			}
		}
		
		// Slot activity changed above, so the grid is laid out again.
		_equationGrid.Reposition();
	}
	
	/// <summary>
	/// Fills the buttons with the correct answer and numAnswers - 1 distinct wrong ones. Wrong
	/// answers are drawn from correct - variance up to correct + variance - 1, because Random.Range
	/// excludes its int maximum, and each must lie within 0..99. Every rejected draw widens the
	/// window by one and retries that slot; with correct 2 and variance 5 the window starts at
	/// -3..6, and negative or repeated draws keep widening it.
	/// </summary>
	private void setupAnswers()
	{
		var answers = new List<int>();
		answers.Add(_correctAnswer);
		
		var variance = _currentDifficulty.answerVariance;
		for(int i = 0; i < _currentDifficulty.numAnswers - 1; ++i) {
			var num = Random.Range(_correctAnswer - variance, _correctAnswer + variance);
			if(!answers.Contains(num) && num >= 0 && num < 100)
				answers.Add(num);
			else {
				variance++;
				i--;
			}
		}
		
		shuffle (answers);
		
		// All five buttons are visited; those past numAnswers get -1, which keeps them switched
		// off and makes onAnswerClicked ignore them.
		for(int i = 0; i < 5; ++i) {
			if(i < _currentDifficulty.numAnswers) {
				_buttons[i].number = answers[i];
				// Comparing by value works because every wrong answer is distinct from the correct
				// one.
				if(answers[i] == _correctAnswer)
					_buttons[i].correct = true;
				else
					_buttons[i].correct = false;
			} else {
				_buttons[i].number = -1;
			}
		}
	}
	
	private void setupTest()
	{
		setupEquation();
		setupAnswers();
	}
	
	/// <summary>
	/// Main loop: one state step per frame via yield return 0, with timed waits inside some states.
	/// It first waits a frame, sets up the timer and shows the info panel, then stays in
	/// ShowingInfo until OnDismissIntro moves it on. After the loop it stops the audio and fills
	/// the results panel.
	/// </summary>
	private IEnumerator gameRunner()
	{
		yield return 0;
		
		calculateCurrentDifficulty();
		_menuBar.scoreReset();
		_menuBar.time = _currentDifficulty.levelTime;

		var responseTime = 0f;
		
		// Info window
		_currentState = TestState.ShowingInfo;
		_infoPanel.show();
		
		string results = string.Empty;
		while(_currentState != TestState.GameComplete)
		{
			// Opening sequence of about 1.75 s: the cars fly in and recentre, and the scrolling
			// layers start and take a triple-size step. Then the timer's maximum is set, the
			// prompt is shown and enemyRunner is started.
			if(_currentState == TestState.Starting) {
				yield return new WaitForSeconds(0.5f);
				_carsFlyby.PlayForward();
				_enemyCar.accelerate();
				_playerCar.accelerate();
				yield return new WaitForSeconds(0.25f);
				_carsCenter.ResetToBeginning();
				_carsCenter.PlayForward();
				
				_foreground.playLong();
				_midground.playLong();
				_background.playLong();
				_trackLayer.playLoop();
				
				foreach(var tween in _gradientWidget.GetComponentsInChildren<TweenAlpha>())
					tween.PlayForward();
				
				_foreground.accelerate(3f);
				_midground.accelerate(3f);
				_background.accelerate(3f);
				_trackLayer.accelerate(3f);
				
				yield return new WaitForSeconds(1f);
				
				_menuBar.maxTime = _currentDifficulty.levelTime;
				_promptBar.enter();
				
				StartCoroutine(enemyRunner());
				_currentState = TestState.Idle;
			} else if(_currentState == TestState.Idle) {
				// Difficulty is recomputed here so that any level change from the last answer
				// applies to this round.
				calculateCurrentDifficulty();
				setupTest();
				
				_currentState = TestState.ShowingTest;
			} else if(_currentState == TestState.ShowingTest) {
				_equationTween.PlayForward();

				foreach(var button in _buttons) {
					if(button.number >= 0)
						button.turnOn();
				}
				
				// Start of the response-time measurement for this round.
				responseTime = Time.time;
				_currentState = TestState.AwaitingInput;
			} else if(_currentState == TestState.AwaitingInput) {
				// Check timeout
				if(_menuBar.time <= 0f) {
					// Time ran out while waiting: the round ends with no score event, and the
					// buttons are marked wrong before they fade.
					_equationTween.PlayReverse();
					
					// Timeout
					foreach(var button in _buttons) {
						if(button.number >= 0) {
							button.correct = false;
							button.turnOff();
						}
					}
					
					_currentState = TestState.Exiting;
				}
			} else if(_currentState == TestState.CorrectAnswer) {
				// Sounds
				_audioPlayer.PlayOneShot(_correctClips[_clipIndex]);
				// Correct clips play in order; past the last one the index wraps to the middle.
				// With 6 clips the sequence is 0 to 5, then 3, 4, 5, 3 and so on.
				_clipIndex++;
				if(_clipIndex >= _correctClips.Length)
					_clipIndex = _correctClips.Length / 2;
				
				_stats.total++;
				_stats.correct++;
				_stats.currentCorrect++;
				
				// Runs before the score event so that any level change is already in
				// _currentLevel.
				evaluateScore();
				_stats.responseTimes.Add(Time.time - responseTime);
				responseTime = Time.time;
				onScoreEvent(this, _currentDifficulty.score.correct, true);
				
				_trackLayer.accelerate(1f);
				_background.accelerate(1f);
				_midground.accelerate(1f);
				_foreground.accelerate(1f);

				// Keep enemy close
				if(_enemyCar.getPosition() > -1200f) {
					evaluateEnemyPosition(-600f);
					_enemyCar.movePlayer(-600f);
				}

				_playerCar.accelerate();
				
				_audioPlayer.PlayOneShot(_playerCarClip);
				
				_currentState = TestState.Transitioning;
			} else if(_currentState == TestState.IncorrectAnswer) {
				_audioPlayer.PlayOneShot(_incorrectClip);
				_clipIndex = 0;
				
				_stats.total++;
				_stats.incorrect++;
				_stats.currentIncorrect++;

				evaluateScore();
				_stats.responseTimes.Add(Time.time - responseTime);
				responseTime = Time.time;
				onScoreEvent(this, _currentDifficulty.score.incorrect, true);

				_trackLayer.decelerate();
				_background.decelerate();
				_midground.decelerate();
				_foreground.decelerate();

				// Keep enemy close
				if(_enemyCar.getPosition() < 1200f) {
					evaluateEnemyPosition(600f);
					_enemyCar.movePlayer(600f);
				}

				_playerCar.decelerate();
				
				_currentState = TestState.Transitioning;
			} else if(_currentState == TestState.Transitioning) {
				// The buttons fade, then after 1 s the round either repeats from Idle or the game
				// ends if the timer hit zero during the answer.
				_equationTween.PlayReverse();

				foreach(var button in _buttons) {
					if(button.number >= 0)
						button.turnOff();
				}
				
				yield return new WaitForSeconds(1f);
				
				if(_menuBar.time <= 0f)
					_currentState = TestState.Exiting;
				else
					_currentState = TestState.Idle;
			} else if(_currentState == TestState.Exiting) {
				// A positive offset means the enemy is ahead, so the player finishes second; the
				// leading car then pulls 600 further ahead.
				if(_enemyCar.getPosition() > 0f) {
					_enemyCar.moveEnemy(600f);
					results = "2nd";
				} else if(_enemyCar.getPosition() < 0f) {
					_playerCar.movePlayer(600f);
					results = "1st";
				} else
					results = "Tie";
				
				_frontArrow.PlayReverse();
				_backArrow.PlayReverse();
				
				// stop ends the looping scroll and takes one last accelerate step.
				_trackLayer.stop();
				_background.stop();
				_midground.stop();
				_foreground.stop();
				yield return new WaitForSeconds(1f);
				
				_currentState = TestState.GameComplete;
			}
			
			if(_currentState != TestState.GameComplete)
				yield return 0;
		}
		
		_audioPlayer.Stop();
		
		_audioPlayer.PlayOneShot(_gameOverClip);
		
		_resultsPanel.resetStats();
		_resultsPanel.addStat("Score", _menuBar.score.ToString("N0"));
		
		// Percentage of answered rounds; for example, 7 correct and 3 wrong gives 70. With no
		// answers it stays 0.
		var accuracy = 0f;
		if(_stats.correct + _stats.incorrect != 0)
			accuracy = (float)_stats.correct/(float)(_stats.incorrect+_stats.correct)*100.0f;
		
		_resultsPanel.addStat("Accuracy", accuracy.ToString("N0") + "%");
		
		// Mean seconds per answer; with no answers it stays 0.
		var responseSum = 0f;
		foreach(var time in _stats.responseTimes)
			responseSum += time;
		if(_stats.responseTimes.Count > 0)
			responseSum /= (float)_stats.responseTimes.Count;
		
		// Leading zeros are trimmed, so 0.85 s shows as .85.
		_resultsPanel.addStat("Avg Response", responseSum.ToString("N2").TrimStart(new char[]{'0'}));
		
		_resultsPanel.addStat("Position", results);
		
		_resultsPanel.showResults();

		if (_currentSession != null)
			_currentSession.finishGame (_currentLevel, _menuBar.score);
	}

	/// <summary>
	/// Level down is checked first, so if both thresholds are met on the same answer, the level
	/// goes down. Example with levelUp 3 and levelDown 2: correct, wrong, correct, correct reaches
	/// 3 correct with 1 wrong, so the level rises and both counters reset.
	/// </summary>
	private void evaluateScore()
	{
		if(_stats.currentIncorrect >= _currentDifficulty.score.levelDown) {
			_stats.currentCorrect = 0;
			_stats.currentIncorrect = 0;
			_currentLevel += _config.levelDecrease;
		} else if(_stats.currentCorrect >= _currentDifficulty.score.levelUp) {
			_stats.currentCorrect = 0;
			_stats.currentIncorrect = 0;
			_currentLevel += _config.levelIncrease;
		}
		// The clamp keeps the level within 0..maxLevel whatever the step sizes are.
		if(_currentLevel < 0)
			_currentLevel = 0;
		if(_currentLevel > _config.maxLevel)
			_currentLevel = _config.maxLevel;
	}

	/// <summary>
	/// Maps _currentLevel to t = level / maxLevel (level 5 of 20 gives 0.25). It passes t with the
	/// lowest, highest and weight sets to DifficultyHelper.AverageFields, then rounds levelTime.
	/// </summary>
	private void calculateCurrentDifficulty()
	{
		_currentLevel = Mathf.Clamp(_currentLevel, 0, _config.maxLevel);

		var t = (float)_currentLevel / (float)_config.maxLevel;
		_currentDifficulty = DifficultyHelper.AverageFields<Config.Difficulty, Config.Weights>(
			_config.lowestDifficulty, _config.highestDifficulty, _config.difficultyWeights, t);

		DifficultyHelper.Round(ref _currentDifficulty.levelTime, _config.levelTimeRounding);
	}
	
	/// <summary>
	/// Sets the arrows from the enemy offset after a move of distance. The back arrow is shown
	/// below -300 and hidden above -150; the front arrow is shown above 300 and hidden below 150.
	/// Between those bounds an arrow keeps its state, so an offset at -200 leaves the back arrow as
	/// it was.
	/// </summary>
	private void evaluateEnemyPosition(float distance)
	{
		if(_enemyCar.getPosition() + distance > -150f)
			_backArrow.PlayReverse();
		if(_enemyCar.getPosition() + distance < 150f)
			_frontArrow.PlayReverse();
		
		if(_enemyCar.getPosition() + distance < -300f)
			_backArrow.PlayForward();
		else if(_enemyCar.getPosition() + distance > 300f)
			_frontArrow.PlayForward();
	}
	
	/// <summary>
	/// Moves the enemy every 3 to 7 s, after a 5 s grace period, until the game is exiting or
	/// complete. A roll under enemyCorrectChance moves it forward 150, or 600 when at or below
	/// -1200; it holds the enemy between 800 and 1200 and pulls it back 600 at 1200 or more. A
	/// failed roll mirrors this backwards, so the offset is drawn back toward the middle from
	/// either extreme.
	/// </summary>
	private IEnumerator enemyRunner()
	{
		// Wait a bit so user can get the hang of things
		yield return new WaitForSeconds(5f);
		
		while(_currentState != TestState.GameComplete && _currentState != TestState.Exiting)
		{
			var position = _enemyCar.getPosition();
			
			if(Random.value < _currentDifficulty.enemyCorrectChance) {
				// Correct behavior
				if(position < 800f) {
					if(position <= -1200f) {
						// Too slow, go... fast...
						evaluateEnemyPosition(600f);
						_enemyCar.moveEnemy(600f);
					} else {
						// Normal, accelerate
						evaluateEnemyPosition(150f);
						_enemyCar.moveEnemy(150f);
						_audioPlayer.PlayOneShot(_opponentCarClip);
					}
				} else if(position >= 1200f) {
					// Normal, decelerate
					evaluateEnemyPosition(-600f);
					_enemyCar.moveEnemy(-600f);
				}
			} else {
				// Incorrect behavior
				if(position > -800f) {
					if(position >= 1200f) {
						// Too fast, go slow...
						evaluateEnemyPosition(-600f);
						_enemyCar.moveEnemy(-600f);
					} else {
						// Normal, decelerate
						evaluateEnemyPosition(-150f);
						_enemyCar.moveEnemy(-150f);
					}
				} else if(position <= -1200f) {
					evaluateEnemyPosition(600f);
					_enemyCar.moveEnemy(600f);
				}
			}
			
			// Wait a few seconds(s)
			yield return new WaitForSeconds(Random.Range(3f, 7f));
		}
	}
}
