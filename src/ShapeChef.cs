/*
 * Runs a timed round game in which cakes slide along a tray and the player clicks the grid cake
 * that matches one on all four traits: shape, glaze, topping and size. Start caches the tray and
 * grid cakes, then startGame turns the level into _currentDifficulty and launches gameRunner.
 * gameRunner is a state machine that handles one state per frame. setupTest builds each round, and
 * showAnswer moves answers from _allAnswers onto the tray as _currentAnswers. The cake callbacks
 * onCakeClicked and onCakeFinished only set CorrectAnswer, IncorrectAnswer or Transitioning, and
 * the loop does the bookkeeping on its next pass. evaluateScore moves _currentLevel, which
 * calculateCurrentDifficulty maps back to settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ShapeChef : GameFramework {

	/// <summary>
	/// Starting and Idle make the loop build a new round, ShowingTest reveals the first tray cake,
	/// and AwaitingInput keeps adding cakes. CorrectAnswer and IncorrectAnswer are handled once and
	/// then return to AwaitingInput. Transitioning clears the round, and GameComplete ends the
	/// loop.
	/// </summary>
	private enum TestState {
		Starting,
		Idle,
		ShowingInfo,
		ShowingTest,
		AwaitingInput,
		CorrectAnswer,
		IncorrectAnswer,
		Transitioning,
		GameComplete
	};

	/// <summary>
	/// currentCorrect and currentIncorrect count only since the last level change, because
	/// evaluateScore zeroes them. The other counters run for the whole game and feed the results
	/// panel.
	/// </summary>
	private class Stats {
		public int		currentCorrect,
						currentIncorrect;
		public int		correct,
						incorrect,
						incorrectAttempts;
		public int		total;
		public List<float>	responseTimes;
		public int		roundsCleared;
		public int		currentStreak,
						longestStreak;
	}

	[Serializable]
	public class Config : GameFramework.XmlConfig {
		[DifficultyAttribute( DifficultyAttribute.Difficulty.Lowest )]
		public ShapeChef.Config.Difficulty		lowestDifficulty;
		[DifficultyAttribute( DifficultyAttribute.Difficulty.Highest )]
		public ShapeChef.Config.Difficulty		highestDifficulty;
		[DifficultyAttribute( DifficultyAttribute.Difficulty.Weights )]
		public ShapeChef.Config.Weights			difficultyWeights;

		[Tooltip("The maximum difficulty level")]
		public int	maxLevel;

		[Tooltip("Number of levels to increase once the @Scoring.levelUp is triggered")]
		public int	levelIncrease;
		/// <summary>
		/// evaluateScore adds this value to the level rather than subtracting it, so only a
		/// negative value lowers the level.
		/// </summary>
		[Tooltip("Number of levels to decrease once the @Scoring.levelUp is triggered")]
		public int	levelDecrease;
		[Tooltip("Start level for game")]
		public int	startLevel;

		/// <summary>
		/// calculateCurrentDifficulty uses this as the step when rounding the averaged levelTime.
		/// </summary>
		[TooltipRange("Round the averaged time to N seconds", 1f, 120f)]
		public float		levelTimeRounding = 5f;
		[TooltipRange("Round the current scoring to multiples of N", 1, 10000)]
		public int			levelScoreRounding = 10;

		// ----------------------------------------------------------------
		[Serializable]
		public class Weights {
			public AnimationCurve			width;
			public AnimationCurve			height;
			public AnimationCurve			answerDuration;
			public AnimationCurve			minCommonTraits;
			public AnimationCurve			maxCommonTraits;
			public AnimationCurve			minAnswers;
			public AnimationCurve			maxAnswers;
			public AnimationCurve			repeats;
			[Serializable]
			public class Scoring {
				public AnimationCurve	correct;
				public AnimationCurve	incorrect;
				public AnimationCurve	levelUp;
				public AnimationCurve	levelDown;
			}
			public Weights.Scoring	score;
			public AnimationCurve			levelTime;
			public AnimationCurve			restartRankOffset;
		};

		// Difficulty settings to configure randomization, drives averagin for the current levels
		// ----------------------------------------------------------------
		[Serializable]
		public class Difficulty {
			[TooltipRange("Columns", 2, 4)]
			public int			width;
			[TooltipRange("Rows", 2, 6)]
			public int			height;
			[TooltipRange("Answer Duration", 1, 30)]
			public float		answerDuration;
			[TooltipRange("Minimum number of shared traits per cake", 0, 4)]
			public int			minCommonTraits;
			[TooltipRange("Maximum number of shared traits per shape", 0, 4)]
			public int			maxCommonTraits;
			[TooltipRange("Minimum number of answers in the top tray", 1, 5)]
			public int			minAnswers;
			[TooltipRange("Maximum number of answers in the top tray", 1, 5)]
			public int			maxAnswers;
			/// <summary>
			/// setupTest can overwrite this with 1 when repeats times the answer count exceeds the
			/// active grid cakes.
			/// </summary>
			[TooltipRange("Forced repeats per top tray answer", 1, 4)]
			public int			repeats;
			[Serializable]
			public class Scoring {
				[Tooltip("Correct Score")]
				public int		correct;
				[Tooltip("Incorrect Score")]
				public int		incorrect;

				[Tooltip("Number of correct answers to trigger a level up")]
				public int		levelUp;
				[Tooltip("Number of incorrect answers to trigger a level down")]
				public int		levelDown;
			}
			public Difficulty.Scoring	score;
			[Tooltip("The total time at the current difficulty level")]
			public float	levelTime;
			public int		restartRankOffset;
		};
	}

	[HideInInspector] public Config	_config;
	/// <summary>
	/// calculateCurrentDifficulty rebuilds this, so a change setupTest makes to repeats lasts only
	/// until the next rebuild.
	/// </summary>
	public Config.Difficulty	_currentDifficulty;
	
	private TestState						_currentState;
	private Stats				_stats;

	private int		_cakesLost;

	public TweenPosition	_answerTween;
	public TweenPosition	_questionTween;
	public UIGrid			_cakeGrid;
	public UIGrid			_answerGrid;
	/// <summary>
	/// Tray cake pool found in Start. showAnswer reuses the first one whose alpha is zero.
	/// </summary>
	private ShapeChefAnswerCake[]	_answerCakes;
	/// <summary>
	/// Grid cake pool. Each round activates only the first width × height entries.
	/// </summary>
	private ShapeChefCake[]			_cakes;
	/// <summary>
	/// Grid cellWidth captured in Start, used as the narrowest spacing when setupTest resizes the
	/// grid.
	/// </summary>
	private float			_defaultCakeSpacing;
	public float			_maxCakeSpacing;
	public ShapeChefChef	_chef;

	private List<ShapeChefCake>				_activeCakes;

	/// <summary>
	/// Answers that still have matching grid cakes to be requested. count is how many remain, and
	/// showAnswer drops an entry when count reaches zero.
	/// </summary>
	private List<AnswerCakeValues>			_allAnswers;
	/// <summary>
	/// Tray cakes currently shown and not yet matched. The round ends when this list and
	/// _allAnswers are both empty.
	/// </summary>
	private List<ShapeChefAnswerCake>		_currentAnswers;
	/// <summary>
	/// Time.time of the last reveal, used to pace new tray cakes.
	/// </summary>
	private float							_lastCakeTime;

	private	class AnswerCakeValues {
		// The attributes to check against and number of matching cakes left to drop
		public string	glaze;
		public string	topping;
		public string	shape;
		public int		size;
		public int		count;
	};

	public int			_smallCakeSize;
	public int			_mediumCakeSize;
	public int			_largeCakeSize;

	public string[]		_cakeTypes;
	public string[]		_glazeTypes;
	public string[]		_toppingTypes;

	public GameObject	_scoreTarget;

	public AudioClip[]	_correctClips;
	public AudioClip	_incorrectClip;
	public AudioClip	_stageCompleteClip;
	public AudioClip	_traySlideClip;
	public AudioClip	_gameOverClip;

	//Saves the default settings for the level;
	[ContextMenu("Save Config Now")]
	protected override void SaveConfig()
	{
		_config.Save<Config>("shapeChefConfig.xml");
	}

	[ContextMenu("Load Config Now")]
	protected override void LoadConfig()
	{
		// A null result leaves the existing _config in place.
		Config	tmp = _config.Load<Config>("shapeChef" + configSuffix,
			"lowestDifficulty", "highestDifficulty", "difficultyWeights");
		if (tmp != null) {
			_config = tmp;
		}
	}

	private float		//Gets the current value for the stage timer
	StartTime {
		get {
			return _currentDifficulty.levelTime;
		}
	}
	

	private int			//Gets the current level (debug or saved)
	StartLevel {
		get {
			// Questionnaire play always starts at the configured level. Other play keeps the level
			// carried from earlier games.
			if(UserDataManager.instance.inQuestionnaire) {
				return _config.startLevel;
			}

			return _currentLevel;
		}
	}
	
	void // Use this for initialization
	Start () {
		_answerTween.ResetToBeginning();
		_questionTween.ResetToBeginning();
		
		_promptBar.text	= Localization.Get("Prompt_ShapeChef");
		_answerCakes	= _answerGrid.GetComponentsInChildren<ShapeChefAnswerCake>();
		_cakes			= _cakeGrid.GetComponentsInChildren<ShapeChefCake>();
		_defaultCakeSpacing = _cakeGrid.cellWidth;

		startGame();
	}

	[ContextMenu("place cakes")]
	private void makeCakes() {

		ShapeChefCake[] cakes = _cakeGrid.GetComponentsInChildren<ShapeChefCake>();
		// Remove extra cakes
		int cakes_needed = _config.highestDifficulty.width * _config.highestDifficulty.height;
		if(cakes.Length < 1)
			return;

		for(int x = cakes_needed; x < cakes.Length; x++)
			NGUITools.DestroyImmediate(cakes[x]);

		cakes = _cakeGrid.GetComponentsInChildren<ShapeChefCake>();

		// Add new cakes if needed
		for(int x = cakes.Length; x < cakes_needed; x++) {
			var new_cake = NGUITools.AddChild(_cakeGrid.gameObject, cakes[0].gameObject);
			new_cake.name = cakes[0].name;
		}

		foreach(var cake in _cakeGrid.GetComponentsInChildren<ShapeChefCake>()) {
			cake.shape	= randomValue(_cakeTypes);
			cake.glaze	= randomValue(_glazeTypes);
			cake.topping = randomValue(_toppingTypes);
		}

		_cakeGrid.Reposition();
	}

	public override void RestartGame() {
		// Other states are ignored, because calling startGame mid-round would start a second
		// gameRunner alongside the running one.
		if(_currentState == TestState.GameComplete ||
		_currentState == TestState.Starting)
			startGame();
	}

	override protected void		//Detects when the info panel is dismissed
	OnDismissIntro() {
		base.OnDismissIntro();

		// gameRunner sits in ShowingInfo until this moves it to Starting, which lets its loop
		// build the first round.
		if(_currentState == TestState.ShowingInfo) {
			_menuBar.maxTime = StartTime;
			_currentState = TestState.Starting;
		}
	}

	private void			//Starts the coroutine
	startGame() {
		calculateCurrentDifficulty();
		// Difficulty is computed first, so restartRankOffset comes from the level the previous
		// game ended on.
		_currentLevel = ApplyRestartOffset(_currentLevel, _currentDifficulty.restartRankOffset, _config.maxLevel);

		//Tracks a new session
		if(_currentSession != null) {
			_currentSession.startGame();
		}

		//Starts at the correct difficulty
		_currentLevel	= StartLevel;

		// Stats has no initializers, so the response time list must be created here.
		_stats = new Stats();
		_stats.responseTimes	= new List<float>();
		_currentState	= TestState.Starting;
		StartCoroutine(gameRunner());
	}

	private void			//Sets up the stage
	setupTest() {
		// Answer sizes are drawn only from the small and large sizes.
		int[]		cakeSizes = new int[] {_smallCakeSize, _largeCakeSize};
		// The int overload of Random.Range excludes its maximum, so the +1 makes maxAnswers
		// reachable. For example, min 1 and max 3 gives 1, 2 or 3.
		int 		numberOfAnswers	= UnityEngine.Random.Range(_currentDifficulty.minAnswers,
										_currentDifficulty.maxAnswers + 1);
		int 		commonTraits = UnityEngine.Random.Range(_currentDifficulty.minCommonTraits, 
										_currentDifficulty.maxCommonTraits + 1);
		// The used lists hold traits already given to earlier answers, and the available lists
		// hold the unused ones. Drawing from a used list makes a new answer share that trait with
		// an earlier answer.
		List<int>		sizes		= new List<int>();
		List<string>	shapes		= new List<string>();
		List<string>	glazes		= new List<string>();
		List<string>	toppings	= new List<string>();
		List<string>	availableShapes		= new List<string>(_cakeTypes);
		List<string>	availableGlazes		= new List<string>(_glazeTypes);
		List<string>	availableToppings	= new List<string>(_toppingTypes);
		List<int>		availableSizes		= new List<int>(cakeSizes);

		_currentAnswers	= new List<ShapeChefAnswerCake>();
		_allAnswers = new List<AnswerCakeValues>();

		// Generates all of the possible answers using the number of common traits to weight
		// how many shapes have common attributes.
		for(int x = 0; x < numberOfAnswers; x++) {
			AnswerCakeValues	answer = new AnswerCakeValues();
			answer.count = 0;
			
			// Try a few times to make sure there isn't a doubled answer
			bool	reroll	= false;
			int		count	= 0;
			// Rolls until the answer differs from every earlier one. After 100 duplicate rolls the
			// last roll is kept even if it is a duplicate.
			while(!reroll && count < 100) {
				if(_allAnswers.Count != 0) {
					// The four flags pick a pool for shape, glaze, topping and size in that order:
					// true draws from the used traits, false from the unused ones.
					List<bool>	sequence = binarySequence(UnityEngine.Random.Range(_currentDifficulty.minCommonTraits,
						_currentDifficulty.maxCommonTraits + 1), 4);

					answer.shape	= randomValue(sequence[0] ? shapes : availableShapes);
					answer.glaze	= randomValue(sequence[1] ? glazes : availableGlazes);
					answer.topping	= randomValue(sequence[2] ? toppings : availableToppings);
					// Once both sizes are in use the available list is empty, so size falls back
					// to the used sizes.
					answer.size		= randomValue(sequence[3] || availableSizes.Count == 0 ? sizes : availableSizes);
				} else {
					answer.shape	= randomValue(_cakeTypes);
					answer.glaze	= randomValue(_glazeTypes);
					answer.topping	= randomValue(_toppingTypes);
					answer.size		= randomValue(cakeSizes);
				}

				reroll = true;
				// If the answer is a duplicate, reroll, try up to 100 times
				for(int i = 0; i < _allAnswers.Count; i++) {
					var existingAnswer = _allAnswers[i];
					if(answer.shape == existingAnswer.shape &&
						answer.glaze == existingAnswer.glaze &&
						answer.topping == existingAnswer.topping &&
						answer.size == existingAnswer.size) {
						reroll = false;
						count++;
						break;
					}
				}
			}

			// Make sure we use each size, shape and glaze, but don't give two identical answers
			if(!sizes.Contains(answer.size)) {
				sizes.Add(answer.size);
				availableSizes.Remove(answer.size);
			}
			if(!shapes.Contains(answer.shape)) {
				shapes.Add(answer.shape);
				availableShapes.Remove(answer.shape);
			}
			if(!glazes.Contains(answer.glaze)) {
				glazes.Add(answer.glaze);
				availableGlazes.Remove(answer.glaze);
			}
			if(!toppings.Contains(answer.topping)) {
				toppings.Add(answer.topping);
				availableToppings.Remove(answer.topping);
			}

			_allAnswers.Add(answer);
		}

		_activeCakes = new List<ShapeChefCake>();
		// Create cakes to fill the grid
		for(int x = 0; x < _cakes.Length; x++) {
			// For example, width 3 and height 4 activate the first 12 grid cakes and disable the
			// rest.
			_cakes[x].gameObject.SetActive(x < _currentDifficulty.width * _currentDifficulty.height);
			if(x < _currentDifficulty.width * _currentDifficulty.height) {
				_activeCakes.Add(_cakes[x]);
				_cakes[x].hidden = false;
			}
		}

		// Narrower grids get wider spacing. With width 2 and highest width 4, diff is 0.5 and
		// cellWidth lands halfway between the default and _maxCakeSpacing. The widest grid uses
		// the default.
		float	diff = 1f - (_currentDifficulty.width / (float)_config.highestDifficulty.width);
		float	scale = (_maxCakeSpacing - _defaultCakeSpacing) * diff;
		_cakeGrid.cellWidth = _defaultCakeSpacing + scale;
		_cakeGrid.maxPerLine = _currentDifficulty.width;
		_cakeGrid.Reposition();

		// Shuffling first makes the forced matches below land at random grid positions.
		shuffle(_activeCakes);

		// fix repeat error
		if(_currentDifficulty.repeats * numberOfAnswers > _activeCakes.Count) {
			_currentDifficulty.repeats = 1;
		}

		// Set up the cakes with forced matching, counted answers
		int 	cakeCount = 0;
		// The first answers × repeats shuffled cakes become exact copies of the answers, and each
		// answer's count starts at repeats.
		for(int x = 0; x < numberOfAnswers; x++) {
			AnswerCakeValues answer = _allAnswers[x];

			for(int y = 0; y < _currentDifficulty.repeats; y++) {
				var			cake = _activeCakes[cakeCount];
				cake.shape = answer.shape;
				cake.glaze = answer.glaze;
				cake.topping = answer.topping;
				cake.size = answer.size;

				cakeCount++;
			}
			answer.count = _currentDifficulty.repeats;
		}
		// Finish filling in the cakes not forced to match an answer
		for(int x = numberOfAnswers * _currentDifficulty.repeats; x < _activeCakes.Count; x++) {
			var			cake = _activeCakes[x];
			List<bool>	sequence = binarySequence(UnityEngine.Random.Range(_currentDifficulty.minCommonTraits,
				_currentDifficulty.maxCommonTraits + 1), 4);

			cake.shape	= randomValue(sequence[0] ? shapes : availableShapes);
			cake.glaze	= randomValue(sequence[1] ? glazes : availableGlazes);
			cake.topping = randomValue(sequence[2] ? toppings : availableToppings);
			cake.size = randomValue(sequence[3] || availableSizes.Count == 0 ? sizes : availableSizes);

			// See if this is a lucky answer repeat
			foreach(var answer in _allAnswers) {
				if(answer.shape == cake.shape &&
					answer.glaze == cake.glaze &&
					answer.topping == cake.topping &&
					answer.size == cake.size) {
					answer.count++;
				}
			}
		}

		_cakesLost = 0;
		_promptBar.enter();
	}

	private void					//Adds a new cake to the tray
	showAnswer() {
		if(_allAnswers.Count == 0 && _currentAnswers.Count == 0) {
			_currentState = TestState.Transitioning;
			_stats.roundsCleared++;
			return;
		} else {
			ShapeChefAnswerCake	currentAnswer = null;
			foreach(var answer in _answerCakes) {
				if(answer.visible == false) {
					currentAnswer = answer;
					break;
				}
			}

			if(currentAnswer != null && _allAnswers.Count != 0) {
				_chef.Speak();
				// Reveal and play the answer tween
				currentAnswer.hidden = false;
				currentAnswer.selectable = true;
				// Zero hides the count label on the tray cake.
				currentAnswer.count = 0;

				AnswerCakeValues	answer = randomValue(_allAnswers);
				currentAnswer.shape	= answer.shape;
				currentAnswer.glaze	= answer.glaze;
				currentAnswer.topping = answer.topping;
				currentAnswer.size = answer.size;

				var	t = currentAnswer.GetComponent<TweenPosition>();
				t.ResetToBeginning();
				// The tween length sets how long the cake takes to cross the tray.
				t.duration = _currentDifficulty.answerDuration;
				t.PlayForward();

				var	a = currentAnswer.GetComponent<TweenScale>();
				a.ResetToBeginning();
				a.PlayForward();

				// Remove the current from the list of answers to make
				answer.count--;
				if(answer.count <= 0) {
					_allAnswers.Remove(answer);
				}

				_lastCakeTime = Time.time;
				_currentAnswers.Add(currentAnswer);
			}
		}
	}

	public void // Called by a cake when its out of range of its boundary
	onCakeFinished(GameObject source) {
		ShapeChefAnswerCake	cake = source.GetComponent<ShapeChefAnswerCake>();
		if(_currentAnswers.Contains(cake)) {
			// Every unmatched tray cake counts as a miss at once. With three on the tray,
			// incorrect and total each rise by 3.
			_stats.incorrect += _currentAnswers.Count;
			_stats.currentIncorrect += _currentAnswers.Count;
			_stats.total += _currentAnswers.Count;
			evaluateScore();
			
			// Lost cake!
			onScoreEvent(source, _currentDifficulty.score.incorrect, true);
			_audioPlayer.PlayOneShot(_incorrectClip);
			_chef.ChangeExpression("sad");

			// A missed cake ends the round early, whatever answers remain.
			_currentState = TestState.Transitioning;
		}
	}

	private IEnumerator
	gameRunner () {
		yield return 0;

		// Need to keep recalculating each frame incase the user is seeing the
		// results panel while the test is live
		calculateCurrentDifficulty();

		_menuBar.time	= StartTime;
		_menuBar.scoreReset();

		float	responseTime	= 0f;

		_audioPlayer.PlayOneShot(_traySlideClip);
		_answerTween.PlayForward();
		_questionTween.PlayForward();

		// The loop does nothing in this state until OnDismissIntro moves it on.
		_currentState = TestState.ShowingInfo;
		_infoPanel.show();

		while(_currentState != TestState.GameComplete) {
			if(_currentState == TestState.Starting ||
				_currentState == TestState.Idle) {
				calculateCurrentDifficulty();
				setupTest();
				
				_currentState = TestState.ShowingTest;
			} else if(_currentState == TestState.ShowingTest) {
				responseTime	= Time.time;
				showAnswer();

				_currentState	= TestState.AwaitingInput;
			} else if(_currentState == TestState.AwaitingInput) {
				// A new tray cake appears every quarter of answerDuration. For example, 8 s gives
				// one every 2 s, and showAnswer skips the reveal when no slot or answer is free.
				if(Time.time - _lastCakeTime >= _currentDifficulty.answerDuration / 4f) {
					showAnswer();
				} else if(_currentAnswers.Count == 0) {
					// If nothing is showing yet, make sure at least one cake is showing
					bool	clear = true;
					foreach(var cake in _answerCakes) {
						if(cake.visible) {
							clear = false;
						}
					}
					if(clear) {
						showAnswer();
					}
				}
			} else if(_currentState == TestState.CorrectAnswer) {
				_stats.correct++;
				_stats.currentCorrect++;
				_stats.total++;
				evaluateScore();
				
				_stats.currentStreak++;
				if(_stats.currentStreak > _stats.longestStreak) {
					_stats.longestStreak = _stats.currentStreak;
				}

				// The streak is raised first, so the first correct answer plays clip 1. Past the
				// last clip, a clip is picked from the final third: with 9 clips, Range(6, 9)
				// gives 6 to 8.
				int		index = _stats.currentStreak;
				if(index >= _correctClips.Length) {
					index = UnityEngine.Random.Range(_correctClips.Length / 3 * 2, _correctClips.Length);
				}
				_audioPlayer.PlayOneShot(_correctClips[index]);
				// Response time runs from the previous response or from the first reveal of the
				// round.
				_stats.responseTimes.Add(Time.time - responseTime);
				responseTime = Time.time;
				_currentState = TestState.AwaitingInput;
			} else if (_currentState == TestState.IncorrectAnswer) {
				// The penalty score and sound were applied in onCakeClicked, so only the counters
				// are updated here.
				_stats.currentStreak	= 0;
				_stats.incorrect++;
				_stats.currentIncorrect++;
				_stats.total++;
				evaluateScore();
				_stats.responseTimes.Add(Time.time - responseTime);
				responseTime = Time.time;

				_currentState = TestState.AwaitingInput;
			} else if(_currentState == TestState.Transitioning) {
				// Stops the tray tweens and hides the tray cakes, then the grid, with a 0.25 s
				// pause after each step.
				foreach(var cake in _currentAnswers) {
					var anim	= cake.GetComponent<TweenPosition>();
					anim.enabled = false;
					cake.selectable = false;
					cake.hidden = true;
				}

				yield return new WaitForSeconds(0.25f);

				foreach(var cake in _activeCakes) {
					if(cake.hidden == false) {
						cake.hidden = true;
					}
				}

				yield return new WaitForSeconds(0.25f);

				// The next round starts only if the menu bar timer still has time left.
				if(_menuBar.time > 0) {
					_currentState = TestState.Idle;
				} else {
					_currentState = TestState.GameComplete;
				}
			}
			// GameComplete exits at once without waiting a frame.
			if(_currentState != TestState.GameComplete) {
				yield return 0;
			}
		}

		_questionTween.PlayReverse();
		_answerTween.PlayReverse();
		_promptBar.exit();

		_audioPlayer.Stop();
		if (CheckQuestionnaireContinue()) {
			// this yield seems to be necessary to prevent a crash
			// bug stems from the sequencing of the reverse animations (it can't play reverse when it is still doing forward animation)
			yield return float.MaxValue;
		} else {
			_audioPlayer.PlayOneShot(_gameOverClip);
			_resultsPanel.resetStats();
			_resultsPanel.addStat("Score", _menuBar.score.ToString("N0"));
			_resultsPanel.addStat("Correct", _stats.correct.ToString("N0"));
			float accuracy = 0;
			if (_stats.correct + _stats.incorrect != 0) {
				// For example, 6 correct and 2 incorrect give 75%. The guard keeps accuracy at 0
				// when nothing was answered.
				accuracy = _stats.correct / (float)(_stats.incorrect + _stats.correct) * 100;
			}
			_resultsPanel.addStat("Accuracy", accuracy.ToString("N0") + "%");
			_resultsPanel.addStat("Successful Services", _stats.roundsCleared.ToString("N0"));
			_resultsPanel.showResults();
		}

		// update sesssionData
		if(_currentSession != null) {
			// Records the level as evaluateScore left it.
			_currentSession.finishGame(_currentLevel, _menuBar.score);
		}
	}

	public void // Called by a cake when its clicked
	onCakeClicked(GameObject source) {
		// Only clicks during AwaitingInput count. The state changes on a click, so any further
		// click before the next frame is ignored.
		if(_currentState != TestState.AwaitingInput) {
			return;
		}

		var cake = source.GetComponent<ShapeChefCake>();

		foreach(var answer in _currentAnswers) {
			// A click is matched against the selectable tray cakes, and the first tray cake that
			// shares all four traits wins.
			if(answer.selectable &&
			   answer.shape == cake.shape &&
			   answer.glaze == cake.glaze &&
			   answer.topping == cake.topping &&
			   answer.size == cake.size) {
				// Clicking a matching grid cake that is already hidden does nothing and costs
				// nothing.
				if(cake.hidden) {
					return;
				}
				_currentState = TestState.CorrectAnswer;
				_chef.ChangeExpression("happy");
				answer.hidden = true;
				// Returns right after this removal, so the loop over _currentAnswers does not
				// continue.
				_currentAnswers.Remove(answer);
				// The last argument is true when this match cleared the round.
				onScoreEvent(_scoreTarget, _currentDifficulty.score.correct, _allAnswers.Count == 0 && _currentAnswers.Count == 0);
				cake.hidden = true;

				return;
			}
		}

		// Any click that matches no tray cake counts as a mistake.
		_chef.ChangeExpression("angry");
		_currentState = TestState.IncorrectAnswer;
		onScoreEvent(source, _currentDifficulty.score.incorrect, true);
		_audioPlayer.PlayOneShot(_incorrectClip);
	}

	private void
	evaluateScore() {
		// Level down
		if(_stats.currentIncorrect >= _currentDifficulty.score.levelDown) {
			_stats.currentCorrect = 0;
			_stats.currentIncorrect = 0;

			_currentLevel += _config.levelDecrease;
		}
		// Level up
		else if(_stats.currentCorrect >= _currentDifficulty.score.levelUp) {
			_stats.currentCorrect = 0;
			_stats.currentIncorrect = 0;

			_currentLevel += _config.levelIncrease;
		}

		// Clamp our level value
		if(_currentLevel < 0) {
			_currentLevel = 0;
		}
		if(_currentLevel > _config.maxLevel) {
			_currentLevel = _config.maxLevel;
		}
	}
	
	private void
	calculateCurrentDifficulty() {
		_currentLevel = Mathf.Clamp(_currentLevel, 0, _config.maxLevel);
		// Maps the level to a 0–1 blend, so level 3 of 12 gives 0.25.
		float	delta = _currentLevel / (float)_config.maxLevel;
		_currentDifficulty = DifficultyHelper.AverageFields<Config.Difficulty, Config.Weights>(
			_config.lowestDifficulty, _config.highestDifficulty, _config.difficultyWeights, delta
		);

		DifficultyHelper.RoundUp(ref _currentDifficulty.levelTime, _config.levelTimeRounding);
	}
}
