/*
 * Runs an n-back memory game: the player sees a stream of slides made of up to three nested shape
 * sprites and answers yes or no to whether the current slide matches the one nBackValue slides
 * earlier. Start calls startGame, which derives the difficulty from the level and launches the
 * gameRunner coroutine. That coroutine is a state machine: it plays a start sequence of past
 * slides, then generates and displays each new slide and waits while onYesAnswer or onNoAnswer
 * call processAnswer to score the answer and move the state on. processAnswer and evaluateScore
 * move _currentLevel, and the runner recomputes the difficulty whenever it returns to Idle with a
 * changed level. _pastSlides is shared state: setupTest seeds it, generateNextSlide reads it, and
 * each answered slide is appended to it.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class Mysterium : GameFramework {
	[System.Serializable]
	public class Config : GameFramework.XmlConfig {
		[System.Serializable]
		public class Difficulty {
			[System.Serializable]
			public class Scoring {
				[Tooltip("Correct Score")]
				public int correct;
				[Tooltip("Incorrect Score")]
				public int incorrect;
				[Tooltip("Number of correct answers to trigger a level up")]
				public int levelUp;
				[Tooltip("Number of incorrect answers to trigger a level down")]
				public int levelDown;
			}
			[TooltipRange("Amount of time a slide is displayed", 0f, 10f)]
			public float stimulusUpTime;
			[TooltipRange("Amount of time between displaying slides", 0f, 10f)]
			public float blankTime;
			[TooltipRange("Number of slides back to search for a match", 0, 10)]
			public int nBackValue;
			[TooltipRange("Number of nested shapes", 1, 3)]
			public int numShapes;
			[TooltipRange("Chance that a shape in a newly generated slide is the same as its matching shape in the comparison slide", 0, 1)]
			public float shapeSimilarPercent;
			public Scoring score;
			[Tooltip("The total time at the current difficulty level")]
			public float levelTime;
			/// <summary>
			/// Passed with _currentLevel and maxLevel to ApplyRestartOffset when a game starts, and
			/// the result becomes the starting level.
			/// </summary>
			public int restartRankOffset;
		}
		[System.Serializable]
		public class Weights {
			[System.Serializable]
			public class Scoring {
				public AnimationCurve correct;
				public AnimationCurve incorrect;
				public AnimationCurve levelUp;
				public AnimationCurve levelDown;
			}
			public AnimationCurve stimulusUpTime;
			public AnimationCurve blankTime;
			public AnimationCurve switchUpChance;
			public AnimationCurve similarities;
			public AnimationCurve nBackValue;
			public AnimationCurve numShapes;
			public AnimationCurve shapeSimilarPercent;
			public Scoring score;
			public AnimationCurve levelTime;
			public AnimationCurve restartRankOffset;
		}

		[Difficulty(DifficultyAttribute.Difficulty.Lowest)]
		public Difficulty lowestDifficulty;
		[Difficulty(DifficultyAttribute.Difficulty.Highest)]
		public Difficulty highestDifficulty;
		[Difficulty(DifficultyAttribute.Difficulty.Weights)]
		public Weights difficultyWeights;
		[Tooltip("The maximum difficulty level")]
		public int maxLevel;
		[Tooltip("Number of levels to increase once the @Scoring.levelUp is triggered")]
		public int levelIncrease;
		[Tooltip("Number of levels to decrease once the @Scoring.levelUp is triggered")]
		public int levelDecrease;
		[Tooltip("Reserve Time to input")]
		public float reserveTime;
		[TooltipRange("Round the averaged time to N seconds", 1.0f, 120.0f)]
		public float levelTimeRounding = 5.0f;
		[TooltipRange("Round the current scoring to multiples of N", 1, 10000)]
		public int levelScoreRounding = 10;
	}

	/// <summary>
	/// The current counters are reset whenever evaluateScore changes the level, while correct,
	/// incorrect and total count the whole game; responseTimes is averaged for the results panel.
	/// </summary>
	private class Stats {
		public int currentCorrect;
		public int currentIncorrect;

		public int correct;
		public int incorrect;
		public int total;

		public List<float> responseTimes;

		public int currentStreak;
		public int longestStreak;
	}

	/// <summary>
	/// Starting and Idle lead to ShowingTest, which either plays the start sequence or shows a
	/// slide and moves to AwaitingInput; an answer moves to CorrectAnswer or IncorrectAnswer, and
	/// these return to Idle or to GameComplete.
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
	}

	[HideInInspector]
	public Config _config;
	public Config.Difficulty _currentDifficulty;

	public Color[] _allColors;
	public string[] _allShapeNames;
	/// <summary>
	/// Answered history; the entry at Count - nBackValue is the slide that the next slide is
	/// compared with.
	/// </summary>
	List<MysteriumSlide> _pastSlides;
	MysteriumSlide _currentSlide;

	public GameObject _displayContainer;
	public TweenPosition _buttonTween;

	/// <summary>
	/// While false, the next ShowingTest plays the past slides first; it is cleared again when
	/// nBackValue or numShapes change.
	/// </summary>
	bool _startSequenceShown;

	TestState _currentState;
	Stats _stats;

	public AudioClip[] _correctClips;
	public AudioClip _incorrectClip;
	public AudioClip _questionAppearClip;

	public AudioClip _stageClearedClip;
	public AudioClip _gameOverClip;
	/// <summary>
	/// Grace time once the menu bar timer reaches zero while awaiting input; it counts down by
	/// frame time.
	/// </summary>
	float _reserveTime;

	#region Access Methods

	[ContextMenu("Save Config Now")]
	protected override void SaveConfig() {
		_config.Save<Config>("mysteriumConfig.xml");
	}

	[ContextMenu("Load Config Now")]
	protected override void LoadConfig() {
		// Load is given the names of the three difficulty fields; a null result keeps the current
		// config.
		Config tConfig = _config.Load<Config>("mysteriumConfig.xml",
			"lowestDifficulty", "highestDifficulty", "difficultyWeights");
		if (tConfig != null)
			_config = tConfig;
	}

	void Start() {
		startGame();
	}

	public override void RestartGame() {
		// Only restarts from GameComplete, so a second gameRunner coroutine is not started while
		// one is still running.
		if(_currentState == TestState.GameComplete)
			startGame();
	}

	protected override void OnDismissIntro() {
		base.OnDismissIntro();
		// gameRunner waits in ShowingInfo until this moves it to Starting, and the timer maximum
		// is set from the current levelTime.
		if(_currentState == TestState.ShowingInfo) {
			_menuBar.maxTime = _currentDifficulty.levelTime;
			_currentState = TestState.Starting;
		}
	}

	void startGame() {
		// The difficulty is computed first so that its restartRankOffset can adjust the starting
		// level; gameRunner recomputes it one frame later for the adjusted level.
		calculateCurrentDifficulty();
		_currentLevel = ApplyRestartOffset(_currentLevel, _currentDifficulty.restartRankOffset, _config.maxLevel);
	
		if (_currentSession != null) {
			_currentSession.startGame();
		}

		_stats = new Stats();
		_stats.responseTimes = new List<float>();

		_currentState = TestState.Starting;

		// Rewinds every shape and button tween so a new game starts from the initial pose.
		foreach(TweenScale tScale in _displayContainer.GetComponentsInChildren<TweenScale>()) {
			tScale.ResetToBeginning();
		}
		foreach(TweenRotation tRot in _displayContainer.GetComponentsInChildren<TweenRotation>()) {
			tRot.ResetToBeginning();
		}
		_buttonTween.ResetToBeginning();

		_startSequenceShown = false;
		_pastSlides = new List<MysteriumSlide>();

		StartCoroutine(gameRunner());
	}


	private void setupTest() {
		if(!_startSequenceShown) {					// ONLY do this setup if showing the start sequence
			_pastSlides.Clear();
			// Seeds exactly nBackValue slides. With nBackValue 2, the first call sees Count 0 and
			// the second sees Count 1, both below 2, so both slides are fully random.
			for(int i = 0; i < _currentDifficulty.nBackValue; i++) {	// create past slides as needed for display
				_pastSlides.Add(generateNextSlide());
			}
		}
	}

	// Create a new slide randomly based on difficulty parameters
	MysteriumSlide generateNextSlide() {
		MysteriumSlide newSlide = new MysteriumSlide();
		
		// past slide to compare with or become similar to
		MysteriumSlide compareSlide = new MysteriumSlide();
		// With nBackValue 2 and five past slides, index 5 - 2 = 3 is the slide two places before
		// the one being generated.
		if(_pastSlides.Count >= _currentDifficulty.nBackValue) {
			compareSlide = _pastSlides[_pastSlides.Count-_currentDifficulty.nBackValue];
		}

		MysteriumShape tShape;
		// If the new slide doesn't have enough past slides the new slide is randomized
		if(_pastSlides.Count < _currentDifficulty.nBackValue) {
			// There is not yet enough history to compare against, so numShapes random shapes are
			// picked.
			for(int i = 0; i < _currentDifficulty.numShapes; i++) {
				tShape = new MysteriumShape(randomShapeName());
				newSlide.shapes.Add(tShape);
			}
		}
		else {
			// Just create a match
			if(Random.value < 0.5f) {						// create a match (ignore similarity percentage)
				// A copy of the comparison shapes makes compareSlide return true; the shape count
				// follows the comparison slide.
				foreach(MysteriumShape s in compareSlide.shapes) {
					newSlide.shapes.Add(s);
				}
			}
			else {											// create a non-match (respect similarity percentage)
				foreach(MysteriumShape s in compareSlide.shapes) {
					tShape = new MysteriumShape();
					// Each position keeps the compared shape with probability shapeSimilarPercent;
					// for example, 0.6 keeps about 60% of positions.
					tShape.shape = Random.value < _currentDifficulty.shapeSimilarPercent ? s.shape : randomShapeName();
					newSlide.shapes.Add(tShape);
				}
				// If the slide came out as a full match, it is regenerated; the cap of 100
				// attempts bounds the loop, and the last attempt is kept either way.
				int loops = 0;
				while(newSlide.compareSlide(compareSlide) && loops < 100) {
					newSlide.shapes.Clear();
					foreach(MysteriumShape s in compareSlide.shapes) {
						tShape = new MysteriumShape();
						tShape.shape = Random.value < _currentDifficulty.shapeSimilarPercent ? s.shape : randomShapeName();
						newSlide.shapes.Add(tShape);
					}
					loops++;
				}
			}
		}

		return newSlide;
	}

	// Display the next slide
	IEnumerator displayNextSlide() {
		List<UISprite> displaySprites = new List<UISprite>();
		// Always looks up the children shape0 to shape2; the positions beyond numShapes are hidden
		// below.
		for(int i = 0; i < 3; i++) {
			displaySprites.Add(_displayContainer.transform.FindChild("shape"+i).GetComponent<UISprite>());
		}

		for(int i = 0; i < _currentDifficulty.numShapes; i++) {
			displaySprites[i].alpha = 1;
			displaySprites[i].spriteName = _currentSlide.shapes[i].shape;
			TweenScale tScale = displaySprites[i].GetComponent<TweenScale>();
			// Scale and rotation run for 70% of blankTime, and the fade-out later uses the other
			// 30%; with blankTime 1, that is 0.7s in and 0.3s out.
			tScale.duration = _currentDifficulty.blankTime * 0.7f;
			tScale.PlayForward();
			TweenRotation tRot = displaySprites[i].GetComponent<TweenRotation>();
			tRot.duration = _currentDifficulty.blankTime * 0.7f;
			tRot.PlayForward();
		}
		for(int i = _currentDifficulty.numShapes; i < 3; i++) {
			displaySprites[i].alpha = 0;
		}
		yield return new WaitForSeconds(_currentDifficulty.blankTime * 0.7f);
	}


	Color randomColor() {
		return _allColors[Random.Range(0,_allColors.Length)];
	}
	string randomShapeName() {
		return _allShapeNames[Random.Range(0,_allShapeNames.Length)];
	}

	#endregion

	#region State Machine / Game Runner

	IEnumerator gameRunner() {
		yield return 0;	// Wait for current frame so all systems are initialized

		// Recomputed here because startGame may have changed the level through the restart offset.
		calculateCurrentDifficulty();
		_menuBar.time = _currentDifficulty.levelTime;
		_menuBar.scoreReset();
		_reserveTime = _config.reserveTime;
		float responseTime = 0;
		int prevLevel = 0;

		// Yields each frame in ShowingInfo until OnDismissIntro switches the state to Starting.
		_currentState = TestState.ShowingInfo;
		_infoPanel.show();

		// Run the current Stage
		while(_currentState != TestState.GameComplete) {
			if(_currentState == TestState.Starting || _currentState == TestState.Idle) {
				// Update difficulty only if necessary
				if(_currentState == TestState.Starting || prevLevel != _currentLevel) {
					int numBack = _currentDifficulty.nBackValue;
					int numShapes = _currentDifficulty.numShapes;
					calculateCurrentDifficulty();
					if(numBack != _currentDifficulty.nBackValue || numShapes != _currentDifficulty.numShapes) {
						_startSequenceShown = false;
					}
					setupTest();
				}
				prevLevel = _currentLevel;
				_currentState = TestState.ShowingTest;
			}
			else if(_currentState == TestState.ShowingTest) {
				if(!_startSequenceShown) {	// Show the start sequence
					_buttonTween.PlayReverse();
					_startSequenceShown = true;
					// Play the first nback past slides
					for (int k = 0; k < _currentDifficulty.nBackValue; k++) {
						for (int i = 0; i < _currentDifficulty.numShapes; i++) {
							UISprite curShape = _displayContainer.transform.FindChild("shape" + i).GetComponent<UISprite>();
							curShape.alpha = 1;
							curShape.spriteName = _pastSlides[k].shapes[i].shape;
							curShape.GetComponent<TweenScale>().duration = _currentDifficulty.blankTime * 0.7f;
							curShape.GetComponent<TweenScale>().PlayForward();
							curShape.GetComponent<TweenRotation>().duration = _currentDifficulty.blankTime * 0.7f;
							curShape.GetComponent<TweenRotation>().PlayForward();
						}
						for (int i = _currentDifficulty.numShapes; i < 3; i++) {
							_displayContainer.transform.FindChild("shape" + i).GetComponent<UISprite>().alpha = 0;
						}
						if(_currentDifficulty.nBackValue == 1) {
							_promptBar.text = Localization.Get("Mysterium_LevelStartSingular");
						}
						else {
							_promptBar.text = Localization.Get("Mysterium_LevelStartPlural").Replace("{0}",""+_currentDifficulty.nBackValue);
						}
						_promptBar.enter();
						_audioPlayer.PlayOneShot(_questionAppearClip);
						yield return new WaitForSeconds(_currentDifficulty.stimulusUpTime + _currentDifficulty.blankTime * 0.7f);
						// fade the spinning shapes
						foreach(UISprite tSprite in _displayContainer.GetComponentsInChildren<UISprite>()) {
							tSprite.GetComponent<TweenScale>().duration = _currentDifficulty.blankTime * 0.3f;
							tSprite.GetComponent<TweenScale>().PlayReverse();
						}
						// The prompt leaves only after the last past slide.
						if (k == _currentDifficulty.nBackValue - 1) {
							_promptBar.exit();
						}
						yield return new WaitForSeconds(_currentDifficulty.blankTime * 0.3f);
						// reset the rotation for the next shape
						foreach (TweenRotation tween in _displayContainer.GetComponentsInChildren<TweenRotation>()) {
							tween.ResetToBeginning();
						}
					}
					// The state stays ShowingTest, so the next iteration takes the else branch and
					// shows the first slide that needs an answer.
					_buttonTween.PlayForward();
				}
				else {
					if(_currentDifficulty.nBackValue <= 1) {
						_promptBar.text = Localization.Get("Mysterium_AnswerSequenceSingular");
					}
					else {
						_promptBar.text = Localization.Get("Mysterium_AnswerSequencePlural").Replace("{0}",""+_currentDifficulty.nBackValue);
					}
					_promptBar.enter();
					// The new slide joins _pastSlides only after it is answered, so processAnswer
					// still finds its comparison slide at Count - nBackValue.
					_currentSlide = generateNextSlide();
					_buttonTween.PlayForward();
					yield return StartCoroutine(displayNextSlide());
					_audioPlayer.PlayOneShot(_questionAppearClip);
					// Timestamp of the slide's appearance; the answer states subtract it from
					// Time.time.
					responseTime = Time.time;
					_currentState = TestState.AwaitingInput;
				}
			}
			else if(_currentState == TestState.AwaitingInput) {
				// Check to see if time runs out
				if(_menuBar.time <= 0) {
					if(_reserveTime <= 0) {
						_currentState = TestState.GameComplete;
					}
					else {
						_reserveTime -= Time.deltaTime;
					}
				}
			}
			else if(_currentState == TestState.CorrectAnswer) {
				_stats.currentStreak++;
				if(_stats.currentStreak > _stats.longestStreak) {
					_stats.longestStreak = _stats.currentStreak;
				}
				// Seconds from the slide appearing until the answer was processed.
				_stats.responseTimes.Add(Time.time - responseTime);
				responseTime = Time.time;
				_pastSlides.Add(_currentSlide);
				foreach(TweenScale tScale in _displayContainer.GetComponentsInChildren<TweenScale>()) {
					tScale.duration = _currentDifficulty.blankTime * 0.3f;
					tScale.PlayReverse();
				}
				_buttonTween.duration = _currentDifficulty.blankTime * 0.5f;
				_buttonTween.PlayReverse();
				yield return new WaitForSeconds(_currentDifficulty.blankTime * 0.3f);	// wait for the shapes to fade before resetting their rotation
				foreach(TweenRotation tween in _displayContainer.GetComponentsInChildren<TweenRotation>()) {
					tween.ResetToBeginning();
				}
				// Checked after the fade, so an answer given during the reserve time ends the game
				// here.
				if(_menuBar.time <= 0) {
					_currentState = TestState.GameComplete;
				}
				else {
					_currentState = TestState.Idle;
				}
			}
			else if(_currentState == TestState.IncorrectAnswer) {
				_stats.currentStreak = 0;
				_stats.responseTimes.Add(Time.time - responseTime);
				responseTime = Time.time;
				_pastSlides.Add(_currentSlide);
				foreach(TweenScale tScale in _displayContainer.GetComponentsInChildren<TweenScale>()) {
					tScale.duration = _currentDifficulty.blankTime * 0.3f;
					tScale.PlayReverse();
				}
				_buttonTween.duration = _currentDifficulty.blankTime * 0.5f;
				_buttonTween.PlayReverse();
				yield return new WaitForSeconds(_currentDifficulty.blankTime * 0.3f);	// wait for the shapes to fade before resetting their rotation
				foreach(TweenRotation tween in _displayContainer.GetComponentsInChildren<TweenRotation>()) {
					tween.ResetToBeginning();
				}
				if(_menuBar.time <= 0) {
					_currentState = TestState.GameComplete;
				}
				else {
					_currentState = TestState.Idle;
				}
			}
			else if(_currentState == TestState.Transitioning) {
				_audioPlayer.PlayOneShot(_stageClearedClip);
				_promptBar.exit();
				yield return new WaitForSeconds(1);
				if(_menuBar.time <= 0) {
					_currentState = TestState.GameComplete;
				}
				else {
					_currentState = TestState.Idle;
				}
			}

			// No yield on GameComplete, so the results show in the same frame.
			if(_currentState != TestState.GameComplete)
				yield return 0;
		}

		// Display results
		_audioPlayer.PlayOneShot(_gameOverClip);
		_promptBar.exit();

		// Results
		_resultsPanel.resetStats();
		_resultsPanel.addStat("Score", _menuBar.score.ToString("N0"));
		_resultsPanel.addStat("Correct", _stats.correct.ToString("N0"));
		float responseSum = 0;
		foreach(float time in _stats.responseTimes) {
			responseSum += time;
		}
		// With no answers, the sum stays 0 rather than being divided by zero.
		if(_stats.responseTimes.Count > 0)
			responseSum /= _stats.responseTimes.Count;
		// For example, 0.75 formats as "0.75" and trimming the leading zero shows ".75"; 1.25 is
		// unchanged.
		_resultsPanel.addStat("Avg Response", responseSum.ToString("N2").TrimStart(new char[]{'0'}));		// display seconds this way
		_resultsPanel.addStat("Longest Streak", _stats.longestStreak.ToString("N0"));
		_resultsPanel.showResults();

		if (_currentSession != null) {
			_currentSession.finishGame(_currentLevel, _menuBar.score);
		}
	}

	void processAnswer(GameObject source, bool correct) {
		// A yes answer is correct when the slide equals the one nBackValue slides back, and a no
		// answer is correct when it does not.
		bool match = _currentSlide.compareSlide(_pastSlides[_pastSlides.Count-_currentDifficulty.nBackValue]);
		if((match && correct) ||
			(!match && !correct)) {
			onScoreEvent(_displayContainer, _currentDifficulty.score.correct, true);
			_stats.total++;
			_stats.correct++;
			_stats.currentCorrect++;
			_currentState = TestState.CorrectAnswer;
			// Picks the clip by the streak before gameRunner increments it. Past the end of the
			// array, a clip from the last third is picked instead: with 9 clips, Range(6, 9) gives
			// index 6 to 8.
			int correctIndex = _stats.currentStreak;
			if(correctIndex >= _correctClips.Length) {
				correctIndex = Random.Range(_correctClips.Length / 3 * 2, _correctClips.Length);
			}
			_audioPlayer.PlayOneShot(_correctClips[correctIndex]);
		}
		else {
			onScoreEvent(_displayContainer, _currentDifficulty.score.incorrect, true);
			_stats.total++;
			_stats.incorrect++;
			_stats.currentIncorrect++;
			_currentState = TestState.IncorrectAnswer;
			_audioPlayer.PlayOneShot(_incorrectClip);
		}
		
		evaluateScore();
	}

	#endregion
	#region Input Response

	public void onYesAnswer(GameObject source) {
		if(_currentState != TestState.AwaitingInput)
			return;

		processAnswer(source, true);
	}

	public void onNoAnswer(GameObject source) {
		if(_currentState != TestState.AwaitingInput)
			return;

		processAnswer(source, false);
	}

	void evaluateScore() {
		// Level-down is checked before level-up, and either change resets both counters so
		// counting restarts at the new level; afterwards the level is kept within 0 to maxLevel.
		if(_stats.currentIncorrect >= _currentDifficulty.score.levelDown) {
			_stats.currentCorrect = 0;
			_stats.currentIncorrect = 0;
			
			
			_currentLevel += _config.levelDecrease;
		}
		else if(_stats.currentCorrect >= _currentDifficulty.score.levelUp) {
			_stats.currentCorrect = 0;
			_stats.currentIncorrect = 0;
			
			_currentLevel += _config.levelIncrease;
		}

		if(_currentLevel < 0)
			_currentLevel = 0;
		if(_currentLevel > _config.maxLevel)
			_currentLevel = _config.maxLevel;
	}

	#endregion
	#region Difficulty

	void calculateCurrentDifficulty() {
		_currentLevel = Mathf.Clamp(_currentLevel, 0, _config.maxLevel);
		// Level 5 of a maxLevel of 10 gives a 0.5 blend between the lowest and highest difficulty.
		float percentDifficulty =(float)_currentLevel/(float)_config.maxLevel;

		_currentDifficulty = DifficultyHelper.AverageFields<Config.Difficulty, Config.Weights>(_config.lowestDifficulty, _config.highestDifficulty, _config.difficultyWeights, percentDifficulty);

		// levelTime is rounded by DifficultyHelper.Round using the levelTimeRounding step.
		DifficultyHelper.Round(ref _currentDifficulty.levelTime, _config.levelTimeRounding);
	}

	#endregion

	#region Nested Types

	/// <summary>
	/// A struct, so adding it to another slide's list stores a copy.
	/// </summary>
	public struct MysteriumShape {
		public string shape;

		public MysteriumShape(string shapeIn) {
			shape = shapeIn;
		}
	}

	class MysteriumSlide {
		public List<MysteriumShape> shapes;

		public MysteriumSlide() {
			shapes = new List<MysteriumShape>();
		}

		/// <summary>
		/// Slides are equal when they have the same count and the same shape names in the same
		/// order.
		/// </summary>
		public bool compareSlide(MysteriumSlide otherSlide) {
			List<MysteriumShape> otherList = otherSlide.shapes;

			if(shapes.Count != otherList.Count)
				return false;

			for(int i = 0; i < shapes.Count; i++) {
				if(shapes[i].shape != otherList[i].shape)
					return false;
			}

			return true;
		}
	}

	#endregion
}
