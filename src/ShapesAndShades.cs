/*
 * Runs a memory game in which a random sequence of colored shapes is flashed one at a time, and
 * the player must then pick, for each item in order, a button that matches either its color or its
 * shape. The gameRunner coroutine drives a state machine held in _currentState. onAnswerClicked
 * and OnDismissIntro only change that state, and the coroutine reacts to it on its next pass.
 * Difficulty is rebuilt from _currentLevel before each round, and evaluateScore moves the level
 * after each answer. A round ends on the first wrong pick or when the sequence is used up, and the
 * game ends once the menu bar timer and the reserve time have run out.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class ShapesAndShades : GameFramework
{
	[System.Serializable]
	public class Config : GameFramework.XmlConfig
	{
		/// <summary>
		/// One set of tuning values: lowestDifficulty and highestDifficulty hold the two ends, and
		/// calculateCurrentDifficulty derives _currentDifficulty from them.
		/// </summary>
		[System.Serializable]
		public class Difficulty
		{
			[System.Serializable]
			public class Scoring
			{
				[Tooltip("Correct Score")]
				public int correct;
				[Tooltip("Incorrect Score")]
				public int incorrect;
				[Tooltip("Number of correct answers to trigger a level up")]
				public int levelUp;
				[Tooltip("Number of incorrect answers to trigger a level down")]
				public int levelDown;
			}

			[TooltipRange("Sequence Length", 2, 20)]
			public int sequence;
			[TooltipRange("Answers", 2, 8)]
			public int answers;
			[TooltipRange("Number of seconds to show each sequence frame", 0, 10)]
			public float displayTime;
			[TooltipRange("Frequency of switching from matching shapes to matching colors", 0, 1)]
			public float matchColorFrequency;
			public Scoring score;
			[Tooltip("The total time at the current difficulty level")]
			public float levelTime;

			/// <summary>
			/// Passed to ApplyRestartOffset in startGame to shift the level a new game begins at.
			/// </summary>
			public int restartRankOffset;
		}

		/// <summary>
		/// Holds one curve per Difficulty field, under the same name, and is passed to
		/// DifficultyHelper.AverageFields alongside the two ends.
		/// </summary>
		[System.Serializable]
		public class Weights
		{
			[System.Serializable]
			public class Scoring
			{
				public AnimationCurve correct;
				public AnimationCurve incorrect;
				public AnimationCurve levelUp;
				public AnimationCurve levelDown;
			}
			
			public AnimationCurve sequence;
			public AnimationCurve answers;
			public AnimationCurve displayTime;
			public AnimationCurve matchColorFrequency;
			public Scoring score;
			public AnimationCurve levelTime;
			public AnimationCurve restartRankOffset;
		}

		[DifficultyAttribute(DifficultyAttribute.Difficulty.Lowest)]
		public Difficulty lowestDifficulty;
		[DifficultyAttribute(DifficultyAttribute.Difficulty.Highest)]
		public Difficulty highestDifficulty;
		[DifficultyAttribute(DifficultyAttribute.Difficulty.Weights)]
		public Weights difficultyWeights;

		[Tooltip("The maximum difficulty level")]
		public int maxLevel;
		[Tooltip("Number of levels to increase once the @Scoring.levelUp is triggered")]
		public int levelIncrease;
		/// <summary>
		/// evaluateScore adds this value rather than subtracting it, so its sign decides which way
		/// a level-down moves.
		/// </summary>
		[Tooltip("Number of levels to decrease once the @Scoring.levelUp is triggered")]
		public int levelDecrease;
		[TooltipRange("Display time for correct/incorrect answers", 0, 10)]
		public float answerDisplayTime;
		[Tooltip("Prompt to display when answers are being shown")]
		public string displayAnswersPrompt;
		[Tooltip("Prompt to show when awaiting answers")]
		public string awaintingAnswersPrompt;
		/// <summary>
		/// Extra seconds that drain only while awaiting input after the menu bar timer reaches
		/// zero; the game ends when they are spent.
		/// </summary>
		[Tooltip("Reserve Time at end of level")]
		public float reserveTime;
		[Tooltip("Time added to reservetime on correct input")]
		public float additiveTimeOnInput;
		[TooltipRange("Round the averaged time to N seconds", 1, 120)]
		public float levelTimeRounding = 5;
		[TooltipRange("Round the current scoring to multiples of N", 1, 10000)]
		public int levelScoreRounding = 10;
	}

	/// <summary>
	/// Per-game tallies. currentCorrect and currentIncorrect count answers since the last level
	/// change and are both reset when evaluateScore changes the level.
	/// </summary>
	private class Stats
	{
		public int currentCorrect;
		public int currentIncorrect;
		public int correct;
		public int incorrect;
		public int total;
		/// <summary>
		/// Seconds from input being enabled, or from the previous answer, to each answer; they are
		/// averaged for the results panel.
		/// </summary>
		public List<float> responseTimes;
		public int longestSequence;
	}
	
	private struct ColoredShape
	{
		public string shape;
		public Color color;

		public ColoredShape(string shapeIn, Color colorIn)
		{
			this.shape = shapeIn;
			this.color = colorIn;
		}

		/// <summary>
		/// Compares only the attribute the probe sets: Color.white in the probe means ignore color,
		/// and the string "null" means ignore shape. For example, an item (circle, red) matches the
		/// probe ("null", red) but not the probe (square, white).
		/// </summary>
		public bool sharesAttributes(ColoredShape testShape)
		{
			if (testShape.color != Color.white && testShape.color == this.color)
				return true;
			else if (testShape.shape != "null" && testShape.shape == this.shape)
				return true;

			return false;
		}
	}
	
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
		GameComplete
	}

	[HideInInspector]
	public Config _config;
	/// <summary>
	/// Rebuilt by calculateCurrentDifficulty and read by every state of the current round.
	/// </summary>
	public Config.Difficulty _currentDifficulty;
	public UIGrid _slotGrid;
	public TweenPosition _slotTween;
	public UIGrid _answerGrid;
	public GameObject[] _answerButtons;
	public TweenPosition _answerTween;
	/// <summary>
	/// Answer components found under _answerGrid in Start; setupTest indexes the first eight, so
	/// the grid needs at least that many.
	/// </summary>
	private ShapesAndShadesAnswer[] _answers;
	public UISprite _bigSprite;
	private TweenAlpha _bigSpriteTween;
	private TweenPosition _scrollingTweenOn;
	private TweenPosition _scrollingTweenOff;
	public string[] _shapeNames;
	public string[] _colorNames;
	public Color[] _colors;
	private List<bool> _matchColorSequence;
	private List<ShapesAndShadesAnswer> _currentAnswers;
	/// <summary>
	/// Items still to be answered, in display order; onAnswerClicked checks each click against
	/// index 0.
	/// </summary>
	private List<ColoredShape> _correctSequence;
	private List<ColoredShape> _enteredSequence;
	private float _reserveTime;
	private TestState _currentState;
	private Stats _stats;

	public AudioClip _correctClip;
	public AudioClip _incorrectClip;
	public AudioClip _bigShapeAppearClip;
	public AudioClip _answerSlottedGridClip;
	public AudioClip _answersAppearClip;
	public AudioClip _stageCompleteClip;
	public AudioClip _gameOverClip;
	[ContextMenu("Save Config Now")]
	protected override void SaveConfig()
	{
		_config.Save<Config>("shapesAndShadesConfig.xml");
	}
	
	[ContextMenu("Load Config Now")]
	protected override void LoadConfig()
	{
		// Passes the names of the three difficulty fields to Load; a null result leaves the
		// current _config in place.
		Config loaded = _config.Load<Config>("shapesAndShadesConfig.xml", "lowestDifficulty", "highestDifficulty", "difficultyWeights");
		if (loaded != null)
		{
			_config = loaded;
		}
	}

	private void Start()
	{
		// Color names are localized in place, once, so all later code reads them already
		// translated.
		for(int i = 0; i < _colorNames.Length; ++i)
		{
			_colorNames[i] = Localization.Get( _colorNames[i] );
		}
		
		_answerTween.ResetToBeginning();
		_slotTween.ResetToBeginning();
		_answers = _answerGrid.GetComponentsInChildren<ShapesAndShadesAnswer>();
		_bigSpriteTween = _bigSprite.GetComponent<TweenAlpha>();
		_bigSpriteTween.ResetToBeginning();
		TweenPosition[] posTweens = _bigSprite.GetComponents<TweenPosition>();
		// The big sprite needs two TweenPosition components: the one in tweenGroup 0 becomes the
		// scroll-in tween and the other becomes the scroll-out tween.
		if (posTweens[0].tweenGroup == 0)
		{
			_scrollingTweenOn = posTweens[0];
			_scrollingTweenOff = posTweens[1];
		}
		else
		{
			_scrollingTweenOn = posTweens[1];
			_scrollingTweenOff = posTweens[0];
		}
		_scrollingTweenOff.ResetToBeginning();
		_scrollingTweenOn.ResetToBeginning();

		startGame();
	}

	public override void RestartGame()
	{
		// Restarts only from GameComplete, which keeps a second gameRunner from starting while the
		// first is still looping.
		if (_currentState == TestState.GameComplete) { startGame(); }
	}

	protected override void OnDismissIntro()
	{
		base.OnDismissIntro();
		
		// Unblocks the first round: gameRunner waits in ShowingInfo until this switches the state
		// to ShowingTest.
		if (_currentState == TestState.ShowingInfo)
		{
			_menuBar.maxTime = _currentDifficulty.levelTime;
			_currentState = TestState.ShowingTest;
		}
	}

	private void startGame()
	{
		calculateCurrentDifficulty();
		
		// The level is clamped first and then shifted by the restart offset; gameRunner rebuilds
		// the difficulty one frame later at the shifted level.
		_currentLevel = ApplyRestartOffset(_currentLevel, _currentDifficulty.restartRankOffset, _config.maxLevel);
		
		if (_currentSession != null) { _currentSession.startGame(); }
		
		_stats = new Stats();
		_stats.responseTimes = new List<float>();
		_currentState = TestState.Starting;
		StartCoroutine(gameRunner());
	}

	private void setupTest()
	{
		_correctSequence = new List<ColoredShape>();
		// Four shapes and four color indices are drawn. Each color index picks both the name and
		// the Color, so the two stay paired.
		List<string> selectedShapesPool = randomSubset(4, _shapeNames);
		List<int> selectedColorsPickSequence = randomSubset(4, _colorNames.Length);
		List<string> selectedColorsPool = new List<string>();
		List<Color> selectedColors = new List<Color>();
		
		foreach(int i in selectedColorsPickSequence)
		{
			selectedColorsPool.Add( _colorNames[i] );
			selectedColors.Add( _colors[i] );
		}
		
		// Buttons 0-3 match by color and buttons 4-7 by shape, and i % 4 gives both groups the
		// same four pool values. colorName and shapeName are set before matchColor because its
		// setter reads them to fill the label.
		for(int i = 0; i < 8; ++i)
		{
			if (!_answers[i].gameObject.activeSelf) { _answers[i].gameObject.SetActive(true); }
			_answers[i].color = selectedColors[i % 4];
			_answers[i].colorName = selectedColorsPool[i % 4];
			_answers[i].shapeName = selectedShapesPool[i % 4];
			
			if (i - 4 < 0) { _answers[i].matchColor = true; }
			else { _answers[i].matchColor = false; }
			
			_answers[i].visible = true;
		}
		
		shuffle<string>(selectedShapesPool);
		shuffle<Color>(selectedColors);
		List<string> shapePoolCopy = new List<string>(selectedShapesPool);
		List<Color> colorPoolCopy = new List<Color>(selectedColors);
		
		if (_currentDifficulty.sequence > _stats.longestSequence) { _stats.longestSequence = _currentDifficulty.sequence; }
		
		// Each item draws its key attribute from a pool copy, so a pool value is not drawn again
		// until the copy is emptied and refilled. The other attribute comes from the full arrays
		// and may not appear on any button. For example, with matchColorFrequency 0.3, about three
		// items in ten take one of the four button colors with any shape. Both values are removed
		// from their copies, so an incidental pool match also uses one up.
		for(int i = 0; i < _currentDifficulty.sequence; ++i)
		{
			if (colorPoolCopy.Count == 0)
			{
				shuffle<Color>(selectedColors);
				colorPoolCopy = new List<Color>(selectedColors);
			}
			if (shapePoolCopy.Count == 0)
			{
				shuffle<string>(selectedShapesPool);
				shapePoolCopy = new List<string>(selectedShapesPool);
			}
			
			Color color;
			string shape;
			
			if (Random.value < _currentDifficulty.matchColorFrequency)
			{
				color = randomValue(colorPoolCopy);
				shape = _shapeNames[Random.Range(0, _shapeNames.Length)];
			}
			else
			{
				color = _colors[Random.Range(0, _colorNames.Length)];
				shape = randomValue(shapePoolCopy);
			}
			
			ColoredShape answer = new ColoredShape(shape, color); 
			colorPoolCopy.Remove(color);
			shapePoolCopy.Remove(shape);
			_correctSequence.Add(answer);
		}
		
		shuffle<ColoredShape>(_correctSequence);
	}

	public void onAnswerClicked(GameObject source)
	{
		if (_currentState != TestState.AwaitingInput) { return; }
		ShapesAndShadesAnswer answerButton = source.GetComponent<ShapesAndShadesAnswer>();
		
		// Probes the head of the sequence with the button's single attribute and a wildcard for
		// the other; the coroutine acts on the resulting state on its next pass.
		if (answerButton.matchColor)
		{
			if (_correctSequence[0].sharesAttributes(new ColoredShape("null", answerButton.color)))
			{
				_currentState = TestState.CorrectAnswer;
			}
			else
			{
				_currentState = TestState.IncorrectAnswer;
			}
		}
		else
		{
			if (_correctSequence[0].sharesAttributes(new ColoredShape(answerButton.shapeName, Color.white)))
			{
				_currentState = TestState.CorrectAnswer;
			}
			else
			{
				_currentState = TestState.IncorrectAnswer;
			}
		}
	}

	private IEnumerator gameRunner()
	{
		yield return null;
		calculateCurrentDifficulty();
		_menuBar.scoreReset();
		_menuBar.time = _currentDifficulty.levelTime;
		_reserveTime = _config.reserveTime;
		float responseTime = 0;
		
		// Handles one state per pass and then yields a frame; states that animate also yield
		// inside their own branch.
		while(_currentState != TestState.GameComplete)
		{
			if (_currentState == TestState.Starting || _currentState == TestState.Idle)
			{
				calculateCurrentDifficulty();
				setupTest();
				// Only the first round shows the info panel and waits in ShowingInfo for
				// OnDismissIntro; later rounds go straight to ShowingTest.
				if (_currentState == TestState.Starting)
				{
					_currentState = TestState.ShowingInfo;
					_infoPanel.show();
				}
				else
				{
					_currentState = TestState.ShowingTest;
				}
			}
			else if (_currentState == TestState.ShowingTest)
			{
				_promptBar.text = Localization.Get(_config.displayAnswersPrompt);
				_promptBar.enter();
				_scrollingTweenOff.ResetToBeginning();
				// Each item fades in, holds, then fades out. For example, displayTime 3 gives a 1
				// s tween and a 2.5 s wait after the fade-in starts, then a 1 s fade-out, so 3.5 s
				// per item.
				_bigSpriteTween.duration = _currentDifficulty.displayTime / 3;
				
				foreach(ColoredShape answer in _correctSequence)
				{
					_bigSpriteTween.PlayReverse();
					_bigSprite.color = answer.color;
					_bigSprite.spriteName = answer.shape;
					_bigSpriteTween.PlayForward();
					
					_audioPlayer.PlayOneShot(_bigShapeAppearClip);
					
					yield return new WaitForSeconds(_currentDifficulty.displayTime / 2 + _bigSpriteTween.duration);
					
					_bigSpriteTween.PlayReverse();
					yield return new WaitForSeconds(_bigSpriteTween.duration);
				}
				
				_scrollingTweenOn.ResetToBeginning();
				
				_bigSprite.alpha = 1;
				_promptBar.exit();
				yield return new WaitForSeconds(0.5f);
				_promptBar.text = Localization.Get(_config.awaintingAnswersPrompt);
				_promptBar.enter();
				_answerTween.PlayForward();
				_audioPlayer.PlayOneShot(_answersAppearClip);
				yield return new WaitForSeconds(_answerTween.duration);

				// Input is enabled only after the answer tween has had time to slide in.
				foreach(ShapesAndShadesAnswer answer in _answers)
				{
					answer.allowInput = true;
				}
				
				// Starts the response clock; each answer branch records the gap and restarts the
				// clock.
				responseTime = Time.time;
				_currentState = TestState.AwaitingInput;
			}
			else if (_currentState == TestState.AwaitingInput)
			{
				// Once the menu bar timer is out, the reserve drains by frame time while answering
				// continues, and the game ends only when the reserve is spent.
				if (_menuBar.time <= 0)
				{
					if (_reserveTime <= 0)
					{
						_currentState = TestState.GameComplete;
					}
					else
					{
						_reserveTime -= Time.deltaTime;
					}
				}
			}
			else if (_currentState == TestState.CorrectAnswer)
			{
				_stats.responseTimes.Add(Time.time - responseTime);
				responseTime = Time.time;
				_audioPlayer.PlayOneShot(_correctClip);
				
				// Buttons are dimmed and their colliders disabled while the answered item scrolls
				// in and out; they are restored only if items remain.
				foreach(GameObject answerButton in _answerButtons)
				{
					answerButton.GetComponent<UIWidget>().alpha = 0.5f;
					answerButton.collider.enabled = false;
				}
				
				_scrollingTweenOn.ResetToBeginning();
				_bigSprite.color = _correctSequence[0].color;
				_bigSprite.spriteName = _correctSequence[0].shape;
				_scrollingTweenOn.PlayForward();
				yield return new WaitForSeconds(_scrollingTweenOn.duration);
				onScoreEvent(_bigSprite, _currentDifficulty.score.correct, true);
				_scrollingTweenOff.ResetToBeginning();
				_scrollingTweenOff.PlayForward();
				yield return new WaitForSeconds(_scrollingTweenOff.duration);

				// Removing the head makes the next item the one onAnswerClicked checks.
				_correctSequence.RemoveAt(0);

				++_stats.total;
				++_stats.correct;
				++_stats.currentCorrect;
				evaluateScore();
				
				if (_correctSequence.Count != 0)
				{
					_currentState = TestState.AwaitingInput;
					foreach(GameObject answerButton in _answerButtons)
					{
						answerButton.GetComponent<UIWidget>().alpha = 1;
						answerButton.collider.enabled = true;
					}
				}
				else if (_correctSequence.Count == 0)
				{
					_currentState = TestState.Transitioning;
				}
			}
			else if (_currentState == TestState.IncorrectAnswer)
			{
				_stats.responseTimes.Add(Time.time - responseTime);
				responseTime = Time.time;
				_audioPlayer.PlayOneShot(_incorrectClip);
				
				foreach(GameObject answerButton in _answerButtons)
				{
					answerButton.GetComponent<UIWidget>().alpha = 0.5f;
					answerButton.collider.enabled = false;
				}

				_scrollingTweenOn.ResetToBeginning();
				_bigSprite.color = _correctSequence[0].color;
				_bigSprite.spriteName = _correctSequence[0].shape;
				_scrollingTweenOn.PlayForward();
				yield return new WaitForSeconds(_scrollingTweenOn.duration);
				onScoreEvent(_bigSprite, _currentDifficulty.score.incorrect, true);
				_scrollingTweenOff.ResetToBeginning();
				_scrollingTweenOff.PlayForward();
				yield return new WaitForSeconds(_scrollingTweenOff.duration);
				
				// A wrong pick discards the rest of the sequence, so the round ends at once.
				_correctSequence.Clear();
				++_stats.total;
				++_stats.incorrect;
				++_stats.currentIncorrect;
				evaluateScore();
				
				if (_correctSequence.Count == 0)
				{
					_currentState = TestState.Transitioning;
				}
			}
			else if (_currentState == TestState.Transitioning)
			{
				yield return new WaitForSeconds(0.7f);
				
				_promptBar.exit();
				_answerTween.PlayReverse();
				_slotTween.PlayReverse();
				yield return new WaitForSeconds(_answerTween.duration);

				foreach(GameObject answerButton in _answerButtons)
				{
					answerButton.GetComponent<UIWidget>().alpha = 1;
					answerButton.collider.enabled = true;
				}

				// Timer expiry is checked here as well, so a round that finishes after time has
				// run out ends the game without draining any remaining reserve.
				if (_menuBar.time <= 0)
				{
					_currentState = TestState.GameComplete;
				}
				else
				{
					_currentState = TestState.Idle;
				}
			}
			
			if (_currentState != TestState.GameComplete)
			{
				yield return null;
			}
		}
		
		
		_audioPlayer.PlayOneShot(_gameOverClip);
		_slotTween.PlayReverse();
		_answerTween.PlayReverse();
		_promptBar.exit();
		_resultsPanel.resetStats();
		_resultsPanel.addStat("Score", _menuBar.score.ToString("N0"));
		_resultsPanel.addStat("Correct", _stats.correct.ToString("N0"));
		
		float responseSum = 0;
		
		foreach(float time in _stats.responseTimes)
		{
			responseSum += time;
		}
		
		// Skips the division when no answer was given, leaving an average of 0.
		if (_stats.responseTimes.Count > 0) { responseSum /= _stats.responseTimes.Count; }
		
		
		// TrimStart drops leading zeros, so 0.75 shows as ".75" while 1.20 stays "1.20".
		_resultsPanel.addStat("Avg Response", responseSum.ToString("N2").TrimStart(new char[] { '0' }));
		_resultsPanel.addStat("Longest Sequence", _stats.longestSequence.ToString("N0"));
		_resultsPanel.showResults();
		
		// Reports the final level and score only when a session exists.
		if (_currentSession != null) { _currentSession.finishGame(_currentLevel, _menuBar.score); }
	}

	/// <summary>
	/// levelDown is checked before levelUp. The counters run since the last level change and are
	/// not consecutive answers: with levelDown 2, two misses anywhere since that change trigger it.
	/// The level is then clamped to the range 0 to maxLevel.
	/// </summary>
	private void evaluateScore()
	{
		if (_stats.currentIncorrect >= _currentDifficulty.score.levelDown)
		{
			_stats.currentCorrect = 0;
			_stats.currentIncorrect = 0;
			
			_currentLevel += _config.levelDecrease;
		}
		else if (_stats.currentCorrect >= _currentDifficulty.score.levelUp)
		{
			_stats.currentCorrect = 0;
			_stats.currentIncorrect = 0;
			
			_currentLevel += _config.levelIncrease;
		}
		
		if (_currentLevel < 0) { _currentLevel = 0; }
		if (_currentLevel > _config.maxLevel) { _currentLevel = _config.maxLevel; }
	}

	/// <summary>
	/// Clamps the level and maps it to mu between 0 and 1 (level 5 with maxLevel 20 gives 0.25). It
	/// passes mu, with the lowest, highest and weight sets, to DifficultyHelper.AverageFields to
	/// build _currentDifficulty, then rounds levelTime by levelTimeRounding.
	/// </summary>
	private void calculateCurrentDifficulty()
	{
		_currentLevel = Mathf.Clamp(_currentLevel, 0, _config.maxLevel);
		float mu = (float)_currentLevel / (float)_config.maxLevel;
		_currentDifficulty = DifficultyHelper.AverageFields<ShapesAndShades.Config.Difficulty, ShapesAndShades.Config.Weights>
			(_config.lowestDifficulty, _config.highestDifficulty, _config.difficultyWeights, mu);
		
		DifficultyHelper.Round(ref _currentDifficulty.levelTime, _config.levelTimeRounding);
	}
}
