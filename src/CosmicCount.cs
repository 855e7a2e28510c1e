/*
 * A timed arithmetic-chain game. Each round builds a grid of numbers from a random start value by
 * applying a recorded sequence of operators and operands, and the player clicks the cell equal to
 * the shown operation's result, which becomes the next first operand. The gameRunner coroutine
 * drives a state machine that click handlers and tween callbacks also change between frames.
 * setupTest produces _currentOperatorSequence and _currentOperandSequence in step with the grid
 * values, and setNextOperation consumes both from the front in that same order. Difficulty is
 * blended from the lowest and highest configs by _currentLevel / maxLevel, and evaluateScore moves
 * the level.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;

public class CosmicCount : GameFramework
{
	[Serializable]
	public class Config
		: XmlConfig
	{
		[Serializable]
		public class Weights
		{
			[Serializable]
			public class NumberRange
			{
				public AnimationCurve min;
				public AnimationCurve max;
			}
			[Serializable]
			public class Scoring
			{
				public AnimationCurve correct;
				public AnimationCurve incorrect;
				public AnimationCurve levelUp;
				public AnimationCurve levelDown;
			}

			public AnimationCurve width;
			public AnimationCurve height;
			public NumberRange baseValue;
			public NumberRange operandValue;
			public AnimationCurve maximumValue;
			public AnimationCurve totalSteps;
			public AnimationCurve operatorRepeat;
			public AnimationCurve multiplyOrDivideChance;
			public Scoring score;
			public AnimationCurve levelTime;
			public AnimationCurve restartRankOffset;
		}

		[Serializable]
		public class Difficulty
		{
			[Serializable]
			public class NumberRange
			{
				public int min;
				public int max;

				/// <summary>
				/// Random.Range with ints excludes its upper bound, so max + 1 makes max reachable;
				/// min 3, max 5 yields 3, 4 or 5.
				/// </summary>
				public int random
				{
					get
					{
						return UnityEngine.Random.Range(min,max + 1);
					}
				}
			}
			
			[Serializable]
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

			[TooltipRange("Columns", 2, 4)]
			public int width;
			[TooltipRange("Rows", 2, 5)]
			public int height;
			public NumberRange baseValue;
			public NumberRange operandValue;
			[Tooltip("Max value of answers")]
			public int maximumValue;
			[Tooltip("Number of required answers to complete the level")]
			public int totalSteps;
			[Tooltip("Number of steps before the operator changes sign")]
			public int operatorRepeat;
			[TooltipRange("Chances to show multiplication or division", 0f, 1f)]
			public float multiplyOrDivideChance;
			public Scoring score;
			[Tooltip("The total time at the current difficulty level")]
			public float levelTime;
			public int restartRankOffset;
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
		public int rankIncrease;
		[Tooltip("Number of levels to decrease once the @Scoring.levelDown is triggered")]
		public int rankDecrease;
		[TooltipRange("Round the averaged time to N seconds", 1f, 120f)]
		public float levelTimeRounding = 5;
		[TooltipRange("Round the current scoring to multiples of N", 1, 10000)]
		public int levelScoreRounding = 10;
	}
	
	[HideInInspector]
	public Config _config;
	
	public Config.Difficulty _currentDifficulty;

	public CosmicCountNumber _firstOperand;
	public CosmicSign _arithmeticText;
	public UISprite _secondOperand;
	public TweenAlpha _inputAlphaTween;

	CosmicGrid _grid;

	/// <summary>
	/// Parallel to _currentOperatorSequence: entry k is the operand used with operator k when the
	/// k-th grid number was generated.
	/// </summary>
	List<int> _currentOperandSequence;
	int _currentOperand;
	int _currentNumber;
	/// <summary>
	/// Range of the values placed on the grid this round; it is used to pick a rising
	/// correct-answer clip.
	/// </summary>
	int _minRoundValue;
	int _maxRoundValue;
	bool _firstRound;
	bool _leveledDown = false;
	/// <summary>
	/// Seconds spent waiting after the last operation of the round was shown; it is reset in
	/// setupTest.
	/// </summary>
	float _boardClearTime = 0;
	/// <summary>
	/// Once the final operation is on screen, the player has this many seconds to answer before the
	/// round transitions.
	/// </summary>
	float _roundReserve = 2;

	List<Operator> _currentOperatorSequence;

	enum Operator
	{
		Addition,
		Subtraction,
		Multiplication,
		Division
	}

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

	TestState _currentState;

	/// <summary>
	/// The current* counters feed evaluateScore's level thresholds, while the plain totals and
	/// responseTimes feed the results panel.
	/// </summary>
	class Stats
	{
		public int currentCorrect;
		public int currentIncorrect;
		public int correct;
		public int incorrect;
		public int total;
		public List<float> responseTimes;
		public int roundsCompleted;

		public int currentStreak;
		public int longestStreak;
	}
	
	Stats _stats;

	public AudioClip[] _correctClips;
	public AudioClip _incorrectClip;
	public AudioClip _gameOverClip;
	public AudioClip _appearClip;

	int _numbersAnimating;
	/// <summary>
	/// Clamps the count at zero and mirrors it into _animatingNumbers, which gates the round
	/// transition and game over while correct-answer tweens are still playing.
	/// </summary>
	int NumbersAnimating
	{
		get{
			return _numbersAnimating;
		}
		set{
			_numbersAnimating = value < 0 ? 0 : value;
			_animatingNumbers = _numbersAnimating > 0 ? true : false;
		}
	}

	bool _animatingNumbers;

	int _startingNumber;

	[ContextMenu("Save Config Now")]
	protected override void SaveConfig () 
	{
		_config.Save<Config>("cosmicCountConfig.xml");
	}

	[ContextMenu("Load Config Now")]
	protected override void LoadConfig () 
	{
		var config = _config.Load<Config>("cosmicCountConfig.xml","lowestDifficulty","highestDifficulty","difficultyWeights");
		// A failed load returns null, and the serialized config stays in use.
		if( config != null ) _config = config;
	}

	void Start()
	{
		_grid = FindObjectOfType<CosmicGrid>();
		// Reversing and then forcing the value to 0 hides the input area immediately;
		// startNewRound and endCurrentRound then toggle it.
		_inputAlphaTween.PlayReverse();
		_inputAlphaTween.value = 0;
		_promptBar.text = Localization.Get("Prompt_CosmicCount");
		startGame();
	}

	public override void RestartGame()
	{
		// Only a finished game may restart, because gameRunner is still looping in every other
		// state, and startGame would start a second coroutine.
		if( _currentState == TestState.GameComplete ) startGame();
	}

	protected override void OnDismissIntro ()
	{
		base.OnDismissIntro ();
		// gameRunner parks in ShowingInfo while the intro is up; dismissing it sets the timer and
		// starts the first round.
		if( _currentState == TestState.ShowingInfo )
		{
			_menuBar.maxTime = _currentDifficulty.levelTime;

			_audioPlayer.PlayOneShot(_appearClip);
			NumbersAnimating = 0;
			_startingNumber = 0;
			startNewRound();
		}
	}

	private void startGame()
	{
		// The difficulty is computed first so that restartRankOffset comes from the level being
		// restarted from.
		calculateCurrentDifficulty();
		_currentLevel = ApplyRestartOffset(_currentLevel, _currentDifficulty.restartRankOffset, _config.maxLevel);
		if (_currentSession != null) {
			_currentSession.startGame();
		}
		_stats = new Stats();
		_stats.responseTimes = new List<float>();
		_currentState = TestState.Starting;
		StartCoroutine(gameRunner());
	}

	private void startNewRound()
	{
		// Recomputed every round, so level changes made by evaluateScore only take effect when the
		// next grid is built.
		calculateCurrentDifficulty();
		_startingNumber = setupTest();
		// The cells start falling in from their offset position, after setupTest has already given
		// them values in the Normal state.
		for( int i = 0; i < _currentDifficulty.width*_currentDifficulty.height; ++i )
		{
			_grid[i].state = CosmicCountNumber.State.Appearing;
		}
		// This toggle pairs with the one in endCurrentRound, showing the input at round start and
		// hiding it at round end.
		_inputAlphaTween.Toggle();
		_stats.currentStreak = 0;
		_currentState = TestState.ShowingTest;
	}

	private void endCurrentRound()
	{
		_grid.startFallOff();
		_inputAlphaTween.Toggle();
	}

	private int setupTest()
	{
		_firstRound = true;
		// Seeding the min at maximumValue and the max at 0 lets the first accepted number set
		// both, since any number above maximumValue is rejected.
		_minRoundValue = _currentDifficulty.maximumValue;
		_maxRoundValue = 0;

		_grid.Reposition(_currentDifficulty.width, _currentDifficulty.height);

		int minVal = _currentDifficulty.baseValue.min;
		// This is the ceiling for addition. With baseValue 1..10, operand max 5 and operatorRepeat
		// 3, maxVal = 1 + 10 + 15 = 26, and multiplication may not exceed minVal * maxVal = 26.
		int maxVal = minVal + _currentDifficulty.baseValue.max + (_currentDifficulty.operandValue.max * _currentDifficulty.operatorRepeat);
		int totalSteps = (_currentDifficulty.width*_currentDifficulty.height);

		List<int> operands = new List<int>();
		// The upper bound is inclusive, so operandValue.max is an operand too; min 2, max
		// 5 gives 2, 3, 4 and 5, and min == max gives the single operand min.
		for( int i = 0; i <= (_currentDifficulty.operandValue.max - _currentDifficulty.operandValue.min); ++i )
		{
			operands.Add( _currentDifficulty.operandValue.min + i );
		}

		// The start value is not placed on the grid; it is returned and shown as the first
		// operand.
		int baseValue = _currentDifficulty.baseValue.random;
		int returnValue = baseValue;
		
		List<int> numbers = new List<int>();
		_currentOperandSequence = new List<int>();
		_currentOperatorSequence = new List<Operator>();
		Operator operation = Operator.Addition;
		
		// Each pass picks an operand, applies the current operator up to operatorRepeat times and
		// then switches operator. It stops when the grid is full, the operand list is empty or
		// 10000 passes have run.
		for( int i = 0; i < 10000 && numbers.Count < totalSteps && operands.Count > 0; ++i)
		{
			int nextValue = randomValue(operands);

			bool reached = false;
			// If no operand divides baseValue, nextValue keeps its original pick, and the inner
			// loop stops at once through reached.
			if( operation == Operator.Division ) //Do some pre-check for evenly divider
			{
				if( baseValue % nextValue != 0 )
				{
					for( int j = 0; j < operands.Count; ++j )
					{
						if( baseValue % operands[j] == 0 ) { nextValue = operands[j]; break; }
					}
				}
			}
			// The same operand is reused on each repeat; a start of 4 with +3 and repeat 3 yields
			// 7, 10 and 13.
			for( int j = 0; j < _currentDifficulty.operatorRepeat && numbers.Count < totalSteps; ++j )
			{
				int nextNumber = 0;
				switch( operation )
				{
				case Operator.Addition:
					reached = ( baseValue + nextValue) > maxVal;
					if(!reached) nextNumber = baseValue + nextValue;
					break;
				case Operator.Subtraction:
					reached = (baseValue - nextValue) < minVal;
					if(!reached) nextNumber = baseValue - nextValue;
					break;
				case Operator.Multiplication:
					reached = (baseValue * nextValue) > (minVal * maxVal);
					if(!reached) nextNumber = baseValue * nextValue;
					break;
				case Operator.Division:
					reached = !(baseValue % nextValue == 0);
					if(!reached) nextNumber = baseValue / nextValue;
					break;
				}
				// A zero result, a result above maximumValue, a value already on the grid or a
				// crossed bound ends this run of repeats, so grid values are unique and nonzero.
				if( nextNumber == 0 || nextNumber > _currentDifficulty.maximumValue ) break;
				if( numbers.Contains( nextNumber ) || reached ) break; 

				baseValue = nextNumber;
				numbers.Add( baseValue );
					
				if( baseValue > _maxRoundValue ) _maxRoundValue = baseValue;
				if( baseValue < _minRoundValue ) _minRoundValue = baseValue;
				// Each accepted number records its operator and operand, so replaying the
				// sequences from returnValue reproduces the numbers in order.
				_currentOperatorSequence.Add (operation);
				_currentOperandSequence.Add (nextValue);
			}

			// A multiplication is always followed by a division
			if( operation == Operator.Multiplication ) 
			{ 
				operation = Operator.Division; 
			}
			else
			{
				// The loop retries until the operator differs from the current one. When
				// Random.value exceeds multiplyOrDivideChance, a multiplication or division pick
				// is reverted, which forces another draw; with a chance of 0.2, about 80% of such
				// picks are discarded.
				Operator currentOperation = operation;
				while( currentOperation == operation )
				{
					operation = randomEnum<Operator>();
					if( UnityEngine.Random.value > _currentDifficulty.multiplyOrDivideChance ) //Don't do Multiplication/Division very often ;)
					{
						if( operation == Operator.Multiplication || operation == Operator.Division )
						{
							operation = currentOperation;
						}
					}
				}
			}
		}
		// The grid order is shuffled so it does not reveal the chain order; only the first
		// numbers.Count cells receive values.
		shuffle(numbers);
		int totalCount = _currentDifficulty.width*_currentDifficulty.height; 
		for( int i = 0; i < numbers.Count && i < totalCount; ++i )
		{
			_grid[i].value = numbers[i];
			_grid[i].state = CosmicCountNumber.State.Normal;
		}

		_boardClearTime = 0;

		return returnValue;
	}

	/// <summary>
	/// It shows value as the first operand, pops the next operator and operand, and stores the
	/// expected answer in _currentNumber. It returns false once the sequence is exhausted, which
	/// gameRunner treats as the chain being finished.
	/// </summary>
	private bool setNextOperation( int value )
	{
		_firstOperand.value = value;
		if( _currentOperatorSequence.Count > 0 )
		{
			int nextOperand = _currentOperandSequence[0];
			_currentOperandSequence.RemoveAt(0);
			Operator op = _currentOperatorSequence[0];
			_currentOperatorSequence.RemoveAt(0);
			switch( op )
			{
			case Operator.Addition:
				_currentNumber = value + nextOperand;
				// On the first operation of a round the sign is set directly; later changes use
				// CosmicSign.text, which animates the switch.
				if(!_firstRound)
					_arithmeticText.text = "+";
				else
					_arithmeticText.simpleText = "+";
				break;
			case Operator.Subtraction:
				_currentNumber = value - nextOperand;
				if(!_firstRound)
					_arithmeticText.text = "-";
				else
					_arithmeticText.simpleText = "-";
				break;
			case Operator.Multiplication:
				_currentNumber = value * nextOperand;
				if(!_firstRound)
					_arithmeticText.text = "x";
				else
					_arithmeticText.simpleText = "x";
				break;
			case Operator.Division:
				_currentNumber = value / nextOperand;
				if(!_firstRound)
					_arithmeticText.text = "/";
				else
					_arithmeticText.simpleText = "/";
				break;
			}
			string str = string.Empty + Mathf.Abs(nextOperand);
			// The second-operand slide only replays when the displayed operand actually changes.
			if( !_firstRound && str != _secondOperand.GetComponentInChildren<UILabel>().text )
			{
				_secondOperand.GetComponent<TweenPosition>().ResetToBeginning();
				_secondOperand.GetComponent<TweenPosition>().PlayForward();
			}
			_secondOperand.GetComponentInChildren<UILabel>().text = str;
			_firstRound = false;
			return true;
		}
		return false;
	}

	/// <summary>
	/// This is the main loop, which runs once per frame until GameComplete. Other states are
	/// entered from outside: ShowingInfo is left through OnDismissIntro, CorrectAnswer and
	/// IncorrectAnswer are set by clicks, and Idle is set by onGridTransitionFinished.
	/// </summary>
	IEnumerator gameRunner()
	{
		yield return 0;
		calculateCurrentDifficulty();
		_menuBar.scoreReset();
		_menuBar.time = _currentDifficulty.levelTime;
		float responseTime = 0.0f;
		while( _currentState != TestState.GameComplete )
		{
			if( _currentState == TestState.Starting || _currentState == TestState.Idle )
			{
				calculateCurrentDifficulty();
				if( _currentState == TestState.Starting )
				{
					_currentState = TestState.ShowingInfo;
					_infoPanel.show();
				}
				else
				{
					_audioPlayer.PlayOneShot(_appearClip);
					_inputAlphaTween.PlayForward();
					startNewRound();
				}
			}
			else if( _currentState == TestState.ShowingTest )
			{
				_promptBar.enter();
				// If time has run out while correct-answer tweens are still animating, none of the
				// branches match, and the state stays ShowingTest until the tweens finish.
				if( setNextOperation(_startingNumber) )
				{
					_currentState = TestState.AwaitingInput;
					responseTime = Time.time;
				}
				else if( _menuBar.time > 0 ) 
				{
					// The chain is finished with time left, so the board clears; the per-round
					// incorrect count resets here.
					_currentState = TestState.Transitioning;
					_stats.currentIncorrect = 0;
				}
				else if( !_animatingNumbers )
				{
					_currentState = TestState.GameComplete;
				}
			}
			else if( _currentState == TestState.AwaitingInput ) 
			{
				// The game only ends once correct-answer animations have finished, so the last
				// tween is not cut off.
				if( _menuBar.time <= 0 && !_animatingNumbers ) _currentState = TestState.GameComplete;
				if( _currentOperatorSequence.Count == 0 )
				{
					// This branch runs only while the final operation awaits an answer, and it
					// gives the player _roundReserve seconds before moving on.
					if( _boardClearTime < _roundReserve )
					{
						_boardClearTime += Time.deltaTime;
					}
					else
					{
						_currentState = TestState.Transitioning;
					}
				}
			}
			else if( _currentState == TestState.CorrectAnswer )
			{
				// onCorrectAnswerFinished decrements this count again when the cell's tween
				// completes.
				NumbersAnimating ++;
				// The answer just given becomes the next first operand.
				_startingNumber = _currentNumber;
				_stats.responseTimes.Add(Time.time - responseTime);
				responseTime = Time.time;
				_currentState = TestState.ShowingTest;
			}
			else if( _currentState == TestState.IncorrectAnswer )
			{
				_stats.responseTimes.Add(Time.time - responseTime);
				responseTime = Time.time;
				// A level-down abandons the rest of the chain. Clearing the operators makes the
				// next ShowingTest find nothing, and it transitions to a new grid at the new
				// difficulty.
				if( _leveledDown )
				{
					_leveledDown = false;
					_currentOperatorSequence.Clear();
					_currentState = TestState.ShowingTest;
				}
				else
				{
					_currentState = TestState.AwaitingInput;
				}
			}
			else if( _currentState == TestState.Transitioning && !_animatingNumbers ) //TransitionTime(EndOfGame) == 0.5+0.5f = 1 s
			{
				// The transition only starts once no numbers are animating; startNewRound then
				// sets ShowingTest directly.
				yield return new WaitForSeconds(0.5f);
				endCurrentRound();
				yield return new WaitForSeconds(0.5f);
				startNewRound();
			}
			if( _currentState != TestState.GameComplete )
			{
				yield return 0;
			}
		}	
		_audioPlayer.PlayOneShot(_gameOverClip);
		_promptBar.exit();
		_grid.startFallOff();
		_inputAlphaTween.Toggle();
		
		_resultsPanel.resetStats();
		_resultsPanel.addStat("Score",_menuBar.score.ToString("N0"));
		// This guards against dividing by zero when nothing was answered; 8 correct and 2
		// incorrect gives 80%.
		float accuracy = 0.0f;
		if(_stats.correct+ _stats.incorrect != 0) 
		{
			accuracy = ((float)_stats.correct/(float)(_stats.incorrect + _stats.correct)) * 100.0f;
		}
		_resultsPanel.addStat("Accuracy", accuracy.ToString("N0") + "%");
		float responseSum = 0.0f;
		foreach(float time in _stats.responseTimes)
		{
			responseSum += time;
		}
		if(_stats.responseTimes.Count > 0)
		{
			responseSum /= _stats.responseTimes.Count;
		}
		// TrimStart drops leading zeros, so an average of "0.75" is shown as ".75".
		_resultsPanel.addStat("Avg Response",responseSum.ToString("N2").TrimStart(new char[]{'0'}));
		_resultsPanel.addStat("Globes Cleared",_stats.correct.ToString("N0"));

		// This waits out the staggered fall-off, one _fallTweenDelay per cell, before the results
		// appear.
		yield return new WaitForSeconds(_grid._fallTweenDelay * _grid._width * _grid._height);

        _resultsPanel.showResults();

		if (_currentSession != null) {
			_currentSession.finishGame(_currentLevel, _menuBar.score);
		}
	}

	/// <summary>
	/// Each click is scored against _currentNumber. The state change it makes is handled by
	/// gameRunner on its next frame.
	/// </summary>
	public void onCosmicNumberClick(GameObject source)
	{
		// Some number may still call us after we've requested the gameOver, so
		// lets just bail if we aren't accepting input.
		if( _currentState != TestState.AwaitingInput ) return;

		var cosmicNum = source.GetComponent<CosmicCountNumber>();
		if( cosmicNum == null ) return;
		if( cosmicNum.value == _currentNumber )
		{
			_stats.currentCorrect ++;
			_stats.correct ++;
			evaluateScore();

			_stats.currentStreak++;
			if( _stats.currentStreak > _stats.longestStreak )
			{
				_stats.longestStreak = _stats.currentStreak;
			}

			// This maps the answer's place in the round's value range onto the clip array. With 5
			// clips, a range of 2..22 and an answer of 14: 5 / 20 * 12 = 3. An answer of 22 gives
			// 5, which is clamped to 4 below.
			int clipIndex = 0;
			if( _maxRoundValue > _minRoundValue ) {
				clipIndex = Mathf.RoundToInt(_correctClips.Length 
				                             / ( (float)_maxRoundValue - (float)_minRoundValue) * ( (float)_currentNumber - (float)_minRoundValue));
			}
			else {
				clipIndex = 0;
			}
			if( clipIndex >= _correctClips.Length ) clipIndex = _correctClips.Length - 1;
			_audioPlayer.PlayOneShot(_correctClips[clipIndex]);
			onScoreEvent(source, _currentDifficulty.score.correct, true);
			_currentState = TestState.CorrectAnswer;
			cosmicNum.state = CosmicCountNumber.State.Correct;
		}
		else
		{
			_audioPlayer.PlayOneShot(_incorrectClip);
			_stats.currentIncorrect ++;
			_stats.incorrect ++;
			_stats.currentStreak = 0;
			evaluateScore();
			onScoreEvent(source, _currentDifficulty.score.incorrect, true);
			_currentState = TestState.IncorrectAnswer;
		}
	}

	public void onCorrectAnswerFinished()
	{
		// The setter clamps at zero, so extra callbacks cannot drive the count negative.
		NumbersAnimating--;
	}

	public void onIncorrectAnswerFinished()
	{
		// This only acts during a transition, returning the game to ShowingTest.
		if( _currentState == TestState.Transitioning ) _currentState = TestState.ShowingTest;
	}

	public void onGridTransitionFinished()
	{
		// Callbacks arriving in other states are ignored, so a round is counted only once.
		if( _currentState == TestState.Transitioning )
		{
			_stats.roundsCompleted ++;
			_currentState = TestState.Idle;
		}
	}

	void evaluateScore()
	{
		// The level-down check comes first, so it wins when both thresholds are reached on the
		// same answer. currentIncorrect is not cleared here, only when a round transitions.
		if( _stats.currentIncorrect >= _currentDifficulty.score.levelDown )
		{
			_stats.currentCorrect = 0;
			// Both rank changes are added to _currentLevel; the clamps below keep it within
			// 0..maxLevel.
			_currentLevel += _config.rankDecrease;
            _leveledDown = true;
		}
		else if( _stats.currentCorrect >= _currentDifficulty.score.levelUp )
		{
			_stats.currentCorrect = 0;
			_currentLevel += _config.rankIncrease;
		}

		if( _currentLevel < 0 ) _currentLevel=0;
		if( _currentLevel > _config.maxLevel ) _currentLevel = _config.maxLevel;
	}

	void calculateCurrentDifficulty()
	{
		_currentLevel = Mathf.Clamp(_currentLevel, 0, _config.maxLevel);
		// This blends the lowest and highest configs; level 3 of maxLevel 10 passes a weight of
		// 0.3.
		float weight = (float)_currentLevel/(float)_config.maxLevel;
		_currentDifficulty = DifficultyHelper.AverageFields<Config.Difficulty,Config.Weights>(
			_config.lowestDifficulty, _config.highestDifficulty, _config.difficultyWeights, weight);
		DifficultyHelper.RoundUp(ref _currentDifficulty.levelTime, _config.levelTimeRounding);
	}
}
