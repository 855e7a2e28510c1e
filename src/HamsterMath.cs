/*
 * Runs a Unity mini-game where spinning hamsters show numbers or arithmetic equations and the
 * player must tap them in ascending or descending order of value. The gameRunner coroutine drives
 * a state machine. Idle picks the round's parameters from the current difficulty, ShowingTest
 * deals the hamsters, and AwaitingInput watches the timers while OnPress switches the state to
 * CorrectAnswer or IncorrectAnswer. GameComplete shows the results. Difficulty is blended between
 * the lowest and highest config entries by current level over maxRank, and streaks of right or
 * wrong taps move the level. _state, _info, _activeHamsters and _nextHamster are the state these
 * steps share.
 */
using System;
using System.Xml.Serialization;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

public class HamsterMath : GameFramework
{
#region Private variables
	/// <summary>
	/// Bounds for the first-round direction roll; integer Random.Range excludes the upper bound, so
	/// the roll is 0 to 99 and is compared with startAscendingPercent.
	/// </summary>
	private const int kMinDifficulty = 0;
	private const int kMaxDifficulty = 100;

	/// <summary>
	/// Seconds the runner waits after dealing a round and after a wrong tap before it steps again.
	/// </summary>
	private const float kTimeToStartRound = 0.25f;
#endregion
#region Serializable structures
#region General Config Settings
	[HideInInspector]
	public Config _config;
#region hamster_math Config

	/// <summary>
	/// Settings loaded from XML by LoadConfig; lowestDifficulty and highestDifficulty are the two
	/// ends and difficultyWeights is passed with them to DifficultyHelper.AverageFields.
	/// </summary>
	[Serializable]
	public class Config : XmlConfig
	{
		[DifficultyAttribute( DifficultyAttribute.Difficulty.Lowest )]
		public Difficulty lowestDifficulty;
		[DifficultyAttribute( DifficultyAttribute.Difficulty.Highest )]
		public Difficulty highestDifficulty;
		[DifficultyAttribute( DifficultyAttribute.Difficulty.Weights )]
		public Weights difficultyWeights;

		/// <summary>
		/// Measured from _endTime, which is stamped when only one hamster remains.
		/// </summary>
		[Tooltip("Time until last hamster auto-clears by himself")]
		public float graceTime;
		[Tooltip("Time given when session time hits 0 - all hamsters wave")]
		public float reserveTime;

		/// <summary>
		/// Divisor for the difficulty factor and the cap on _currentLevel when it rises.
		/// </summary>
		public int maxRank;

		[Tooltip("Number of levels to increase once the @Scoring.levelUp is triggered")]
		public int levelIncrease;

		[Tooltip("Number of levels to decrease once the @Scoring.levelUp is triggered")]
		public int levelDecrease;

		[Tooltip("Prompt shown during low to high phase")]
		public string lowText;

		[Tooltip("Prompt shown during high to low phase")]
		public string highText;

		/// <summary>
		/// levelTime is rounded down to a multiple of this; 47 with 5 becomes 45.
		/// </summary>
		public float levelTimeRounding;

		[Tooltip( "Start level for game" )]
		public int startLevel;

		[Serializable]
		public class Difficulty
		{
			public int levelTime;
			public NumberRange numberRange = new NumberRange();
			public AnswerRange answerRange = new AnswerRange();
			public HamsterSizeRange hamsterSizeRange = new HamsterSizeRange();
			public HamsterCountRange hamsterCountRange = new HamsterCountRange();
			public RotationSpeedRange rotationSpeedRange = new RotationSpeedRange();
			public Scoring scoring = new Scoring();
			public RankAdjustment rankAdjustment = new RankAdjustment();
			/// <summary>
			/// Minus one, this is cast to GameType: 1 gives Numbers, 2 gives Equations.
			/// </summary>
			public int numberOfStimuli;
			public int startAscendingPercent;
			/// <summary>
			/// Number of cleared rounds before the tapping order flips.
			/// </summary>
			public int sequenceLength;
			/// <summary>
			/// Exclusive upper bound when picking an Operator in declaration order, so 2 allows
			/// only Add and Subtract.
			/// </summary>
			public int numberOfOperators;
			/// <summary>
			/// Passed to ApplyRestartOffset with the level when a game starts.
			/// </summary>
			public int restartRankOffset;

			[Serializable]
			public class NumberRange
			{
				public int low;
				public int high;
			}

			[Serializable]
			public class AnswerRange
			{
				public int low;
				public int high;
			}

			[Serializable]
			public class HamsterSizeRange
			{
				public float low;
				public float high;
			}

			[Serializable]
			public class HamsterCountRange
			{
				public int low;
				public int high;
			}

			[Serializable]
			public class RotationSpeedRange
			{
				public int low;
				public int high;
			}

			[Serializable]
			public class Scoring
			{
				public int correctAnswer;
				public int incorrectAnswer;
			}

			[Serializable]
			public class RankAdjustment
			{
				/// <summary>
				/// Streak lengths of right and wrong taps that trigger a level change.
				/// </summary>
				public int correct;
				public int incorrect;
			}
		}

		/// <summary>
		/// Mirrors Difficulty field by field with one AnimationCurve per value, for AverageFields
		/// to apply along with the level factor.
		/// </summary>
		[Serializable]
		public class Weights
		{
			public AnimationCurve levelTime;
			public NumberRange numberRange;
			public AnswerRange answerRange;
			public HamsterSizeRange hamsterSizeRange;
			public HamsterCountRange hamsterCountRange;
			public RotationSpeedRange rotationSpeedRange;
			public Scoring scoring;
			public RankAdjustment rankAdjustment;
			public AnimationCurve numberOfStimuli;
			public AnimationCurve startAscendingPercent;
			public AnimationCurve sequenceLength;
			public AnimationCurve numberOfOperators;
			public AnimationCurve restartRankOffset;

			[Serializable]
			public class NumberRange
			{
				public AnimationCurve low;
				public AnimationCurve high;
			}

			[Serializable]
			public class AnswerRange
			{
				public AnimationCurve low;
				public AnimationCurve high;
			}

			[Serializable]
			public class HamsterSizeRange
			{
				public AnimationCurve low;
				public AnimationCurve high;
			}

			[Serializable]
			public class HamsterCountRange
			{
				public AnimationCurve low;
				public AnimationCurve high;
			}

			[Serializable]
			public class RotationSpeedRange
			{
				public AnimationCurve low;
				public AnimationCurve high;
			}

			[Serializable]
			public class Scoring
			{
				public AnimationCurve correctAnswer;
				public AnimationCurve incorrectAnswer;
			}

			[Serializable]
			public class RankAdjustment
			{
				public AnimationCurve correct;
				public AnimationCurve incorrect;
			}
		}
	}

	/// <summary>
	/// Rebuilt by calculateCurrentDifficulty whenever the level may have changed.
	/// </summary>
	public Config.Difficulty _currentDifficulty;
	/// <summary>
	/// Every Hamster found in the scene at Start; StartRound sorts this array in place, so its
	/// order changes from round to round.
	/// </summary>
	private Hamster[] _hamsters;
#endregion

	public enum GameType
	{
		Numbers,
		Equations,
	}

	public enum Operator
	{
		Add,		
		Subtract,
		Multiply,
		Divide,
	}

	public class Range
	{
		public int _lower, _upper;
	}

	/// <summary>
	/// Parameters for the current round, written by StateIdle and read by StartRound and
	/// AddHamster.
	/// </summary>
	public class GameInfo
	{
		public GameInfo()
		{
			_range = new Range();
			_rotateSpeed = new Range();
		}
		public int _count;
		public GameType _type;
		public bool _ascending;
		public Range _range;
		public int _operatorCount;
		public Range _rotateSpeed;
	}
	public GameInfo _info;

	enum State
	{
		Idle,
		ShowingTest,
		ShowingInfo,
		AwaitingInput,
		CorrectAnswer,
		IncorrectAnswer,
		GameComplete,
		GameOver
	}
	State _state;
#endregion
#endregion
#region Game Variables
	int _roundsCleared;
	int _correctCount;
	int _incorrectCount;
	float _responseTime;
	/// <summary>
	/// Seconds between successive correct taps, averaged for the results panel.
	/// </summary>
	List<float> _responseTimes;

	/// <summary>
	/// These two streak counters are zeroed together whenever either threshold is reached.
	/// </summary>
	int _correctCountForRankUp;
	int _incorrectCountForRankDown;

	Hamster _selectedHamster;
	/// <summary>
	/// The order index the player must tap next; 0 is the first hamster in the sorted direction.
	/// </summary>
	int _nextHamster;

	/// <summary>
	/// Set when the direction flips, so gameRunner refreshes the prompt before dealing the next
	/// round.
	/// </summary>
	bool _promptChanged;

	bool _firstTime;
	
	/// <summary>
	/// Level seen by the last StateIdle; -1 forces a recalculation.
	/// </summary>
	int _prevLevel;
	int _currentSequence;
#endregion

	/// <summary>
	/// Orders hamsters by value: ascending 3 against 7 returns -4 so 3 comes first, and descending
	/// returns 4 so 7 comes first.
	/// </summary>
	public class Sorter : Comparer<Hamster>
	{
		private bool _ascending;

		public Sorter( bool ascending )
		{
			_ascending = ascending;
		}

		public override int Compare( Hamster hamster1, Hamster hamster2 )
		{
			if( _ascending )
			{
				return (int)( hamster1.value - hamster2.value );
			}
			else
			{
				return (int)( hamster2.value - hamster1.value );
			}
		}
	}
#region Audio
	[SerializeField]
	public AudioClip[] _correctClips = null;
	[SerializeField]
	public AudioClip _incorrectClip = null;
	[SerializeField]
	public AudioClip _finishStageClip = null;
	[SerializeField]
	public AudioClip _endGameClip = null;
	[SerializeField]
	public AudioClip _appearClip = null;
	[SerializeField]
	public AudioClip _backgroundLoop = null;
#endregion	
	public TweenAlpha _bubbleTweener;
	public HamsterBubblePop _popper;

#region Properties
	float _endTime;
	float _reserveTime;

	/// <summary>
	/// Reading gives the menu bar's running time, but assigning sets its maxTime.
	/// </summary>
	float timeLeft
	{
		get
		{
			return _menuBar.time;
		}
		
		set
		{
			_menuBar.maxTime = value;
		}
	}

	float StartTime
	{
		get
		{
			return _currentDifficulty.levelTime;
		}	
	}

	/// <summary>
	/// In a questionnaire the config's start level is used; otherwise the level carried over is
	/// kept.
	/// </summary>
	int StartLevel
	{
		get
		{
			if( UserDataManager.instance.inQuestionnaire )
			{
				return _config.startLevel;
			}
			else
			{
				return _currentLevel;
			}
		}
	}

	List<Hamster> _activeHamsters;
#endregion
#region UI Events
	/// <summary>
	/// Tapping the hamster whose order equals _nextHamster is correct and a higher order is wrong;
	/// a lower order changes nothing. With _nextHamster at 2, order 4 is wrong and order 1 is
	/// ignored.
	/// </summary>
	public void
	OnPress(
		GameObject			obj )
	{
		if(( _activeHamsters == null )
		|| ( _activeHamsters.Count == 0 ))
		{
			return;
		}

		_selectedHamster = obj.GetComponent< Hamster >();

		if( _nextHamster == _selectedHamster.order )
		{
			_state = State.CorrectAnswer;
		}
		else if( _selectedHamster.order > _nextHamster )
		{
			_state = State.IncorrectAnswer;
		}
	}

	private void
	AddScore(
		GameObject			source,
		int					score )
	{
		// The third argument is true when at most one hamster is left or the score is not
		// positive.
		onScoreEvent( source, score, ( _activeHamsters.Count <= 1 ) || ( score <= 0 ));
	}

	string _newPromptText;

	public UIWidget _promptBubble;
	public UILabel _promptBubbleLabel;
#endregion
#region Private methods
	/// <summary>
	/// Rolls a value until it lies in answerRange and differs from the values of hamsters at
	/// earlier array indices, which StartRound has already dealt this round. After 9999 tries the
	/// last roll is kept whatever it is.
	/// </summary>
	void
	AddHamster(
		Hamster				hamster,
		int					index )
	{
			int value = 0;
			string text = string.Empty;

		hamster.active = true;

		//Keep generating till we have unique value
			bool needToGenerate = true;
			
			int infinityTimer = 0;	

			while( needToGenerate && ++infinityTimer < 10000 )
			{
				switch( _info._type )
				{
					case GameType.Numbers:
						{
							value = (int)UnityEngine.Random.Range( _info._range._lower, _info._range._upper );
							text = value.ToString();
						}
						break;
				
					case GameType.Equations:
						{
								// Both operands come from the number range, and the shown text is
								// the equation rather than its result.
								int lhs = (int)UnityEngine.Random.Range( _info._range._lower, _info._range._upper );
								int rhs = (int)UnityEngine.Random.Range( _info._range._lower, _info._range._upper );

								Operator op = (Operator)UnityEngine.Random.Range( 0, _info._operatorCount );

							switch( op )
							{
								case Operator.Add:
										{
											value = lhs + rhs;
											text = lhs.ToString() + " + " + rhs.ToString();
										}
									break;

								case Operator.Subtract:
									{
										value = lhs - rhs;
										text = lhs.ToString() + " - " + rhs.ToString();
									}
								break;

								case Operator.Multiply:
									{
										value = lhs * rhs;
										text = lhs.ToString() + " x " + rhs.ToString();
									}
								break;

								case Operator.Divide:
									{
										// Integer division truncates, so 7 / 2 has the value 3.
										value = lhs / rhs;
										text = lhs.ToString() + " / " + rhs.ToString();
									}
								break;
							}
						}
						break;
				}
				if(( value >= _currentDifficulty.answerRange.low )
					&& ( value <= _currentDifficulty.answerRange.high ))
				{
					needToGenerate = false;
					int i = 0;
					foreach(	Hamster		hamsterComp in	_hamsters	)
					{
						if(( i < index  )
							&&  ( value == hamsterComp.value ))
						{
							needToGenerate = true;
						}

						i++;
					}

				}
			}			

			float rotationSpeed = UnityEngine.Random.Range( (float)_info._rotateSpeed._lower , (float)_info._rotateSpeed._upper );

			//alternate rotation direction
			if(( index & 1 ) == 0 )
			{
				rotationSpeed = -rotationSpeed;
			}

			hamster.rotateSpeed = rotationSpeed;
			hamster.value = value;
			hamster.text = text;
			hamster.OnStart();
	}

	/// <summary>
	/// Deals the first _info._count hamsters in array order and deactivates the rest. It then sorts
	/// the whole array by value and numbers the active ones 0, 1, 2 in that order, so the order
	/// matches the sequence of taps.
	/// </summary>
	void
	StartRound()
	{
		if( _appearClip != null )
		{
			_audioPlayer.PlayOneShot( _appearClip );
		}
		_activeHamsters = new List<Hamster>();
		int i = 0;

		// make sure to get a list of active hamsters BEFORE sorting or assinging an order

		foreach(	Hamster		hamster		in	_hamsters	)
		{
			if(	i < _info._count )	
			{
				AddHamster( hamster, i );

				_activeHamsters.Add( hamster );
			}
			else
			{
				hamster.active = false;
			}

			i++;
		}

		//Create an instance of the sorter.
		IComparer<Hamster> sorter = new Sorter( _info._ascending );

		Array.Sort( _hamsters, sorter);

		i = 0;

		foreach( Hamster hamster in _hamsters )
		{
			if( hamster.active )
			{
				hamster.order = i++;
			}
		}

		_nextHamster = 0;
		// Start stamp for the first response time of the round.
		_responseTime = Time.time;
	}

	/// <summary>
	/// The bubble gets the localized prompt minus everything up to its second space, and the prompt
	/// bar gets the full text. With fewer than two spaces, IndexOf gives -1, the substring starts
	/// at 0 and the whole text is kept.
	/// </summary>
	public void SetInstructions()
	{
		if( _info._ascending)
		{
			string guideLine = Localization.Get( _config.lowText);
			int start = guideLine.IndexOf(" ");
			guideLine =guideLine.Substring(guideLine.IndexOf(" ", start+1) + 1);
			_promptBubbleLabel.text = guideLine;
			_newPromptText = Localization.Get(_config.lowText);
		}
		else 
		{
			string guideLine = Localization.Get( _config.highText);
			int start = guideLine.IndexOf(" ");
			guideLine = guideLine.Substring(guideLine.IndexOf(" ", start+1) + 1);
			_promptBubbleLabel.text = guideLine;
			_newPromptText = Localization.Get(_config.highText);
		}
	}

	void
	calculateCurrentDifficulty()
	{
		_currentDifficulty = new Config.Difficulty();

		// Level 25 with maxRank 100 gives a factor of 0.25.
		float currentFactor = (float)_currentLevel / (float)_config.maxRank;
		
		_currentDifficulty = DifficultyHelper.
			AverageFields<Config.Difficulty, Config.Weights>(
				_config.lowestDifficulty ,
				_config.highestDifficulty,
				_config.difficultyWeights, 
				currentFactor );

		// Rounds scores to the nearest ten by integer division: 47 becomes 52 / 10 * 10 = 50, and
		// -47 becomes -40.
		_currentDifficulty.scoring.correctAnswer = (_currentDifficulty.scoring.correctAnswer + 5) / 10 * 10;
		_currentDifficulty.scoring.incorrectAnswer = (_currentDifficulty.scoring.incorrectAnswer + 5) / 10 * 10;

		// levelTime is rounded to an int, then floored to a multiple of levelTimeRounding: 47 with
		// 5 gives 9 * 5 = 45.
		_currentDifficulty.levelTime = (int)( Mathf.RoundToInt(_currentDifficulty.levelTime) / (int)_config.levelTimeRounding * _config.levelTimeRounding );
	}
#endregion
#region Round Stuff

	void
	OnEndRound()
	{
		if( timeLeft <= 0 )
		{
			_state = State.GameComplete;
		}
	}
#endregion
#region External methods
	[ContextMenu("Save Config Now")]
	protected override void SaveConfig()
	{
		_config.Save<Config>( "hamsterMathConfig.xml" );
	}

	[ContextMenu("Load Config Now")]
	protected override void LoadConfig()
	{
		// The existing config is kept when loading returns null.
		Config loaded = _config.Load< Config >(
			"hamsterMath" + GameFramework.configSuffix,
			"lowestDifficulty",
			"highestDifficulty",
			"difficultyWeights" );

		if( loaded != null )
		{
			_config = loaded;
		}
	}
#endregion
#region Main
	void
	Start()
	{
		// The level must be set before any difficulty is calculated.
		_currentLevel = StartLevel;
		_hamsters = FindObjectsOfType<Hamster>();

		_info = new GameInfo();
		// Music resumes on unpause only if the game has not completed.
		_menuBar.onPauseOrResume += delegate(bool paused)
		{
			if(paused) 
			{ 
				_audioPlayer.Pause();
			}
			else if (_state != State.GameComplete)
			{ 
				_audioPlayer.Play();
			}	
		};
		_audioPlayer.clip = _backgroundLoop;
		_audioPlayer.loop = true;
		StartGame();
	}

	void StartGame()
	{
		// Difficulty is needed first for restartRankOffset, then recalculated because the offset
		// may have moved the level.
		calculateCurrentDifficulty();
		_currentLevel = ApplyRestartOffset( _currentLevel, _currentDifficulty.restartRankOffset, _config.maxRank );

		_prevLevel = -1;
		_reserveTime = _config.reserveTime;

		_responseTimes = new List<float>();

		_currentSequence = 0;
		calculateCurrentDifficulty();
		
		_menuBar.scoreReset();
		_correctCount = _incorrectCount = 0;
		_roundsCleared = 0;

		_correctCountForRankUp =_incorrectCountForRankDown= 0;

		// Hides the bubble; StateGameComplete plays it forward again.
		_bubbleTweener.PlayReverse();
		_firstTime = true;

		if( _currentSession != null )
		{
			_currentSession.startGame();
		}
		StartCoroutine( gameRunner() );
	}


	public override void RestartGame()
	{
		StartGame();
	}

	/// <summary>
	/// Acts only while gameRunner waits in ShowingInfo; it starts the clock at levelTime, sets Idle
	/// and starts the music.
	/// </summary>
	protected override void OnDismissIntro()
	{
		base.OnDismissIntro();

		if( _state == State.ShowingInfo )
		{
			_menuBar.scoreReset();

			timeLeft = StartTime;

			_state = State.Idle;

			_audioPlayer.Play();
		}
	}

	float StateIdle()
	{
		if( _currentLevel != _prevLevel )
		{
			calculateCurrentDifficulty();
		}

		_prevLevel = _currentLevel;

		_endTime = -1.0f;

		// Integer Random.Range excludes its upper bound, so the count runs from low to high minus
		// one.
		_info._count 
			= (int)UnityEngine.Random.Range( 
			_currentDifficulty.hamsterCountRange.low, 
			_currentDifficulty.hamsterCountRange.high );

		_promptChanged = false;

		if( _firstTime )
		{
			_info._ascending = 
				UnityEngine.Random.Range( kMinDifficulty, kMaxDifficulty ) 
				<= _currentDifficulty.startAscendingPercent;
		}
		else
		{
			// After sequenceLength cleared rounds the direction flips and the counter restarts.
			if( _currentSequence >= _currentDifficulty.sequenceLength )
			{
				_currentSequence = 0;

				_info._ascending = !_info._ascending;

				_promptChanged = true;
			}
		}
		
		// Numbers and Equations are chosen from numberOfStimuli alone, with no random choice.
		_info._type = (GameType) (_currentDifficulty.numberOfStimuli -1);

		_info._range._lower = _currentDifficulty.numberRange.low;
		_info._range._upper = _currentDifficulty.numberRange.high;

		_info._rotateSpeed._lower = _currentDifficulty.rotationSpeedRange.low;
		_info._rotateSpeed._upper = _currentDifficulty.rotationSpeedRange.high;

		_info._operatorCount = _currentDifficulty.numberOfOperators;
		// The prompt is set here only for the first round; later changes go through _promptChanged
		// in gameRunner.
		if( _firstTime )
		{
			SetInstructions();
			_promptBar.slowTransition( _newPromptText, 0.2f );
			_firstTime = false;
		}

		_state = State.ShowingTest;

		return 0.0f;
	}

	float StateShowTest()
	{
		StartRound();
		_state = State.AwaitingInput;

		return kTimeToStartRound;
	}

	float StateAwaitingInput()
	{
		// _endTime is positive only after the second-to-last correct tap, since StateIdle resets
		// it to -1 each round.
		if(( _endTime > 0 )
		&& ( Time.time - _endTime > _config.graceTime ))
		{
			// After the grace time the last hamster counts as tapped correctly.
			_selectedHamster = _activeHamsters[0];
			_state = State.CorrectAnswer;
		}

		if(timeLeft <=0 )
		{
			// Waving is started only while the reserve is still full, which is the first pass
			// after time runs out.
			if( _reserveTime == _config.reserveTime )
			{
				foreach( Hamster hamster in _activeHamsters )
				{
					hamster.OnWave( _reserveTime );
				}
			}
			// Counted down by frame time on each pass of the runner loop.
			_reserveTime -= Time.deltaTime;
			if( _reserveTime <= 0 )
			{
				_state = State.GameComplete;
			}
		}
		
		return 0.0f;
	}

	float StateGameComplete()
	{
		_audioPlayer.Stop();
		foreach( Hamster hamster in _activeHamsters )
		{
				hamster.OnCorrectChoice( _popper );
		}

		_bubbleTweener.PlayForward();

		OnEndRound();

		_promptBar.exit();

		// On this path the runner then waits float.MaxValue seconds, so finishGame is not reached.
		if( CheckQuestionnaireContinue() )
		{
			_state = State.GameOver;

			return float.MaxValue;
		}

		_audioPlayer.PlayOneShot( _endGameClip );

		if( _resultsPanel != null )
		{
			_resultsPanel.gameObject.SetActive( true );
			
			_resultsPanel.resetStats();
			_resultsPanel.addStat( 
				"Score", 
				_menuBar.score.ToString( "N0"));
			_resultsPanel.addStat( 
				"Correct", 
				_correctCount.ToString( "N0"));
			
			float averageTime = 0.0f;
			foreach( float responseTime in _responseTimes )
			{
				averageTime += responseTime;
			}

			// With no recorded taps the average stays 0.
			if( _responseTimes.Count > 0 )
			{
				averageTime /= _responseTimes.Count;
			}

			// Leading zeros are trimmed, so 0.75 is shown as .75.
			_resultsPanel.addStat( 
				"Avg Response", 
				averageTime.ToString( "N2" ).TrimStart( new char[]{ '0' } ));
			
			_resultsPanel.addStat( 
				"Rounds Cleared", 
				_roundsCleared.ToString( "N0" ));

			_resultsPanel.addStat( 
				"Incorrect", 
				_incorrectCount.ToString( "N0" ));

			_resultsPanel.showResults();
		}

		_state = State.GameOver;

		return 0.0f;
	}

	float StateCorrectAnswer()
	{
		_responseTimes.Add( Time.time - _responseTime );

		AddScore(
			_selectedHamster.gameObject,
			_currentDifficulty.scoring.correctAnswer  );

		_selectedHamster.OnCorrectChoice( _popper );
		_activeHamsters.Remove( _selectedHamster );

		++_correctCount;
		_correctCountForRankUp++;

		// A full streak raises the level by levelIncrease, capped at maxRank.
		if( _correctCountForRankUp >= _currentDifficulty.rankAdjustment.correct )
		{
			_incorrectCountForRankDown = _correctCountForRankUp = 0;
		
			_currentLevel += _config.levelIncrease;

			if( _currentLevel > _config.maxRank )
			{
				_currentLevel = _config.maxRank ;
			}
		}
		
		_audioPlayer.PlayOneShot(
			_correctClips[ UnityEngine.Random.Range( 0, _correctClips.Length )]);

		_nextHamster++;

		// All hamsters tapped clears the round, and the next Idle deals a new one.
		if( _nextHamster >= ( _info._count  ))
		{
			_roundsCleared++;
			_currentSequence++;

			_audioPlayer.PlayOneShot(_finishStageClip);
			_state = State.Idle;

			OnEndRound();
		}
		else if(( _nextHamster + 1 ) >= ( _info._count ))
		{
			_activeHamsters[0].OnWave( 2.0f );

			_endTime = Time.time;

			_state = State.AwaitingInput;
		}
		else
		{
			_state = State.AwaitingInput;
		}

		// Restarts the response clock for the next tap.
		_responseTime = Time.time;
		_selectedHamster = null;
		return 0.0f;
	}

	float StateIncorrectAnswer()
	{
		_audioPlayer.PlayOneShot( _incorrectClip );

		AddScore(
			_selectedHamster.gameObject,
			_currentDifficulty.scoring.incorrectAnswer );

		++_incorrectCount;
		_incorrectCountForRankDown++;

		// A full wrong streak changes the level by levelDecrease, floored at 0.
		if( _incorrectCountForRankDown >= _currentDifficulty.rankAdjustment.incorrect )
		{
			_incorrectCountForRankDown = _correctCountForRankUp = 0;

			_currentLevel += _config.levelDecrease;

			if( _currentLevel < 0 )
			{
				_currentLevel = 0;
			}
		}

		_selectedHamster.OnIncorrectChoice();
		_selectedHamster = null;
		_state = State.AwaitingInput;

		return kTimeToStartRound;
	}

	/// <summary>
	/// Waits one frame, then shows the info panel. ShowingInfo has no case, so the loop idles with
	/// no delay until OnDismissIntro sets Idle. It reports the level and score once the state is
	/// GameOver.
	/// </summary>
	IEnumerator
	gameRunner()
	{
		yield return 0;

		calculateCurrentDifficulty();
		_menuBar.time = StartTime;

		_infoPanel.show();
		_state = State.ShowingInfo;

		while( _state != State.GameOver )
		{
			float delay = 0;

			switch( _state )
			{
				case State.Idle:
					delay = StateIdle();
					break;

				case State.ShowingTest:
					// Waits for the prompt bar's transition time before dealing the round.
					if( _promptChanged )
					{
						SetInstructions();


						yield return new WaitForSeconds( _promptBar.slowTransition( _newPromptText, 0.2f ));
					}

					yield return new WaitForSeconds(0.5f);

					delay = StateShowTest();
					break;

				case State.AwaitingInput:
					delay = StateAwaitingInput();
					break;

				case State.GameComplete:
					delay = StateGameComplete();
					break;

				case State.CorrectAnswer:
					delay = StateCorrectAnswer();
					break;

				case State.IncorrectAnswer:
					delay = StateIncorrectAnswer();
					break;

				case State.GameOver:
					break;

			}

			// A pass that leaves the state at GameComplete skips the wait, so the results run
			// straight away.
			if( _state != State.GameComplete )
			{
				yield return new WaitForSeconds( delay );
			}
		}

		if( _currentSession != null )
		{
			_currentSession.finishGame( _currentLevel , _menuBar.score);
		}
	}
#endregion
}
