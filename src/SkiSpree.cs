/*
 * Runs a timed skiing test in which the player turns at each gate according to whether its shape,
 * color and size match one of the answers shown in a sliding window. Start builds a pool of answer
 * widgets, stretches the track tween and hooks the skier's events, then startGame launches
 * gameRunner, a coroutine that advances a state machine in _currentState once per frame. setupTest
 * lays out a batch of pooled gates and answers. The skier callbacks set CorrectAnswer or
 * IncorrectAnswer and slide the answer window through popGate, while gameRunner scores each
 * result, moves the level through evaluateScore and eases the track speed. Once the time left
 * falls to the fanfare duration, the runner shows the finish gate, waits for the skier to stop and
 * fills the results panel.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using Random = UnityEngine.Random;

public class SkiSpree : GameFramework
{
	[HideInInspector]
	public Config _config;

	public Config.Difficulty _currentDifficulty;

	public UITweener[] _fanfareTweens;
	public TweenPosition _trackTween;
	private TweenPosition _trackStoppingTween;
	/// <summary>
	/// Copy of the stopping tween's original "to" offset. onReachedFinishGate overwrites that
	/// tween's from and to, so the original offset has to be kept here.
	/// </summary>
	private Vector3 _trackTweenStopOffset;

	/// <summary>
	/// Time at which the current answer window started being timed, or -1 when no timing is in
	/// progress; gameRunner only sets it while it is negative, and onInput resets it.
	/// </summary>
	private float _responseTime = -1;

	private TweenAlpha _answerFadeTween;
	public TweenAlpha _answersTween;
	public UIGrid _answersGrid;
	public int _largeShapeSize;
	public int _smallShapeSize;

	private SkiSpreeSkier _skier;
	private SkiSpreeGate _defaultGate;
	private Vector3 _defaultGateOffset;

	public UISprite _finishGate;
	public float _fanfareDuration;
	public float _fanfareHoldTime;

	private SkiSpreeGate _firstGate;
	private SkiSpreeGate _lastGate;
	/// <summary>
	/// Gates placed since the game started, in placement order; setupTest uses its count as the
	/// pool index and to position each new gate below the previous one.
	/// </summary>
	private List<SkiSpreeGate> _activeGates;
	private List<SkiSpreeGate> _gatePool;
	/// <summary>
	/// Gates of the current batch that have not been cleared yet; onGateCleared dequeues one, and
	/// an empty queue sends gameRunner to Transitioning.
	/// </summary>
	private Queue<SkiSpreeGate> _currentGates;
	/// <summary>
	/// Answers currently shown, at most numAnswersAhead when a batch is laid out; popGate moves the
	/// oldest one back to _inactiveAnswers.
	/// </summary>
	private Queue<SkiSpreeAnswer> _activeAnswers;
	/// <summary>
	/// Answers of the batch that are waiting to be shown, in shuffled order.
	/// </summary>
	private Queue<SkiSpreeAnswer> _currentAnswers;
	private Queue<SkiSpreeAnswer> _inactiveAnswers;

	public string[] _allShapeNames;

	public string[] _allShapeColorNames;
	public Color[] _allShapeColors;

	private bool _finishedStopping;

	private float _trackTweenDistanceRatio;
	private float _trackTweenDefaultDuration;
	private float _trackSpeedMultiplier;
	/// <summary>
	/// The speed values are duration factors: gameRunner sets the track tween's duration to
	/// _trackTweenDefaultDuration times _trackSpeed, so a larger value means a slower track.
	/// </summary>
	private float _trackSpeed;
	private float _trackSpeedCurrent;
	private float _trackSpeedTarget;
	/// <summary>
	/// Progress from 0 to 1 of the SmoothStep ease from _trackSpeedCurrent to the target; values of
	/// 1 or more stop the easing until a callback resets it to 0.
	/// </summary>
	private float _trackSpeedLerpTime;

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
	/// <summary>
	/// Shared by gameRunner and the skier callbacks; the callbacks only record an outcome, and
	/// gameRunner scores it on its next frame.
	/// </summary>
	private TestState _currentState;

	[Serializable]
	public class Config : XmlConfig
	{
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

		[TooltipRange("Round the averaged time to N seconds", 1, 120)]
		public float levelTimeRounding = 5;
		
		[TooltipRange("Round the current scoring to multiples of N", 1, 10000)]
		public int levelScoreRounding = 10;

		[Serializable]
		public class Difficulty
		{
			[TooltipRange("Minimum number of colors per sequence", 1, 7)]
			public int minColors;
			[TooltipRange("Maximum number of colors per sequence", 1, 7)]
			public int maxColors;
			
			[TooltipRange("Minimum number of shapes per sequence", 1, 7)]
			public int minShapes;
			[TooltipRange("Maximum number of shapes per sequence", 1, 7)]
			public int maxShapes;

			[TooltipRange("Number of answers per sequence", 1, 8)]
			public int numAnswers;
			[TooltipRange("Number of answers shown ahead", 1, 5)]
			public int numAnswersAhead;
			[TooltipRange("Number of total shapes per sequence", 1, 20)]
			public int sequenceLength;

			[TooltipRange("Frequency of answers being displayed as text", 0, 1)]
			public float textAnswersFrequency;
			[TooltipRange("Frequency of answers being large or small shapes", 0, 1)]
			public float smallAnswersFrequency;

			[TooltipRange("Frequency of answers sharing small attribute with the correct answer", 0, 1)]
			public float sameAttributeFrequency;
			[TooltipRange("Frequency of answers sharing the color of the correct answer", 0, 1)]
			public float sameColorFrequency;
			[TooltipRange("Frequency of answers sharing the shape of the correct answer", 0, 1)]
			public float sameShapeFrequency;

			[TooltipRange("Distance between gates, in screen space units\n\nFor reference, the skier is approximately 150 units tall.", 200, 1000)]
			public float distanceBetweenGates;
			[TooltipRange("Time between gates", 1, 10)]
			public float timeBetweenGates;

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
			public Scoring score;

			[Tooltip("The total time at the current difficulty level")]
			public float levelTime;
			public int restartRankOffset;
		}


		[Serializable]
		public class Weights
		{
			public AnimationCurve minColors;
			public AnimationCurve maxColors;
			
			public AnimationCurve minShapes;
			public AnimationCurve maxShapes;
			
			public AnimationCurve numAnswers;
			public AnimationCurve numAnswersAhead;
			public AnimationCurve sequenceLength;
			
			public AnimationCurve textAnswersFrequency;
			public AnimationCurve smallAnswersFrequency;
			
			public AnimationCurve sameAttributeFrequency;
			public AnimationCurve sameColorFrequency;
			public AnimationCurve sameShapeFrequency;
			
			public AnimationCurve distanceBetweenGates;
			public AnimationCurve timeBetweenGates;
			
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

	[Serializable]
	private class Stats
	{
		public int currentCorrect;
		public int currentIncorrect;
		public int correct;
		public int incorrect;
		public int total;
		public List<float> responseTimes;
		public int currentStreak;
		public int longestStreak;
	};
	private Stats _stats;

	/// <summary>
	/// shape and color are indices into _allShapeNames and into both _allShapeColors and
	/// _allShapeColorNames.
	/// </summary>
	private struct Answer
	{
		public int shape;
		public int color;
		public bool small;

		public Answer( int shape, int color )
		{
			this.shape = shape;
			this.color = color;
			small = false;
		}
	}

	public AudioClip[] _correctClips;
	public AudioClip _incorrectClip;
	public AudioClip _crashedClip;
	public AudioClip _finishedClip;
	public AudioClip _gameOverClip;

	void Start ()
	{
		// Replaces each color key with its localized text in place, so the array holds display
		// names from here on.
		for ( int i = 0; i < _allShapeColorNames.Length; i++ )
			_allShapeColorNames[i] = Localization.Get( _allShapeColorNames[i] );
		
		_answersTween.ResetToBeginning();
		_answersGrid.sorting = UIGrid.Sorting.Custom;
		// Sorts the answers by name in descending order; setupTest prefixes answer names with
		// numbers so that this controls their order in the grid.
		_answersGrid.onCustomSort += (left, right) =>
		{
			return right.name.CompareTo( left.name );
		};

		// The distance the tween moved before stretching is kept as a reference length for later
		// speed targets.
		float dist = _trackTween.to.y - _trackTween.from.y;
		_trackTweenDistanceRatio = Mathf.Abs( dist );
		
		// The track widget is made 64 times taller. The duration is scaled by the same ratio of
		// new to old travel, so the speed per unit is kept; with a travel of 100 and a height of
		// 200, the target becomes 12800 / 100 = 128.
		_trackTween.GetComponent<UIWidget>().height *= 64;
		_trackTween.to.y = _trackTween.GetComponent<UIWidget>().height;
		
		//we need to set its duration so that the default targetSpeed is met.
		_trackSpeedTarget = _trackTween.to.y / dist;
		_trackTween.duration *= _trackSpeedTarget;
		_trackTweenDefaultDuration = _trackTween.duration;
		_trackSpeedMultiplier = 1;
		// Starts the ease from ten times the target duration factor, so the track begins slowly
		// and speeds up toward the target.
		_trackSpeedCurrent = _trackSpeedTarget * 10;

		_skier = FindObjectOfType<SkiSpreeSkier>();
		_skier.onTurnLeft += onSkierLeft;
		_skier.onTurnRight += onSkierRight;
		_skier.onCrash += onSkierCrash;
		_skier.onCrashFinished += onCrashFinished;
		_skier.onReachedFinishGate += onReachedFinishGate;
		_skier.onGateCleared += onGateCleared;
		// Kept off until gameRunner reaches ShowingTest, so the skier cannot hit gates before the
		// test is shown.
		_skier.collider.enabled = false;

		_defaultGate = FindObjectOfType<SkiSpreeGate>();
		_defaultGateOffset = _defaultGate.transform.localPosition;

		_finishGate.gameObject.SetActive( false );
		_defaultGate.gameObject.SetActive( false );

		//create the answers, activate the first one and store the rest in inactive
		_inactiveAnswers = new Queue<SkiSpreeAnswer>();
		_currentAnswers = new Queue<SkiSpreeAnswer>();
		_activeAnswers = new Queue<SkiSpreeAnswer>();

		_currentGates = new Queue<SkiSpreeGate>();
		_activeGates = new List<SkiSpreeGate>();
		_gatePool = new List<SkiSpreeGate>();

		var answer = FindObjectOfType<SkiSpreeAnswer>();
		_inactiveAnswers.Enqueue( answer );

		// The pool holds twice the sequence length of the highest difficulty, because setupTest
		// can take a full batch while answers from the previous batch are still out of the pool.
		while ( _inactiveAnswers.Count < _config.highestDifficulty.sequenceLength * 2 )
		{
			var newAnswerObj = NGUITools.AddChild( _answersGrid.gameObject, answer.gameObject );
			var newAnswer = newAnswerObj.GetComponent<SkiSpreeAnswer>();

			// make Start() is called immediately instead of at the end of the frame
			newAnswer.SendMessage( "Start" );

			newAnswer.name = answer.name;
			newAnswer.gameObject.SetActive( false );
			_inactiveAnswers.Enqueue( newAnswer );
		}

		//find all of the track movement tweens, and keep a ref to the stopping one
		var positionTweens = _trackTween.GetComponents<TweenPosition>();
		foreach ( var tween in positionTweens )
		{
			// The track object carries several position tweens; the one in tween group 1 is used
			// as the stopping tween.
			if ( tween.tweenGroup == 1 )
				_trackStoppingTween = tween;
		}

		_trackTweenStopOffset = _trackStoppingTween.to;

		_promptBar.text = Localization.Get( "Prompt_SkiSpree" );

		startGame();
	}

	public override void RestartGame()
	{
		// Restarts are ignored while a game is running.
		if ( _currentState == TestState.GameComplete )
			startGame();
	}

	protected override void OnDismissIntro()
	{
		base.OnDismissIntro();
		// Only acts while the intro is up at the start of a game; setting ShowingTest lets
		// gameRunner start the skier on its next frame.
		if ( _currentState == TestState.ShowingInfo )
		{
			_menuBar.maxTime = _currentDifficulty.levelTime;
			_currentState = TestState.ShowingTest;
			
			_answersTween.ResetToBeginning();
			_answersTween.PlayForward();
		}
	}

	private void startGame()
	{
		calculateCurrentDifficulty();
		// Applied after the difficulty has been computed, so the offset is the one for the level
		// being left; gameRunner computes the difficulty again for the adjusted level.
		_currentLevel = ApplyRestartOffset( _currentLevel, _currentDifficulty.restartRankOffset, _config.maxLevel );
		
		if ( _currentSession != null )
			_currentSession.startGame();

		_trackTween.ResetToBeginning();

		//do the fanfare
		foreach ( var tween in _fanfareTweens )
			tween.PlayForward();
		
		_finishGate.gameObject.SetActive( false );
		_finishedStopping = false;

		// Clearing the list makes setupTest reuse the gate pool from its first entry and place the
		// first gate at the default gate's offset again.
		foreach ( var activeGate in _activeGates )
			activeGate.gameObject.SetActive( false );
		_activeGates.Clear();

		_stats = new Stats();
		_stats.responseTimes = new List<float>();
		_currentState = TestState.Starting;

		StartCoroutine( gameRunner() );
	}

	private void setupTest()
	{
		// Pool size before this batch; it is used as the numeric prefix base for the answer names
		// below.
		var numGates = _gatePool.Count;

		//position the gates
		var gatesArray = new List<SkiSpreeGate>();
		for ( int i = 0; i < _currentDifficulty.sequenceLength; i++ )
		{
			GameObject newGateObj = null;
			// Gates from earlier batches stay in _activeGates, so the index keeps rising and new
			// gates are placed below the previous batch's last gate; the list is cleared when a
			// game starts, so the pool is reused from its first entry.
			var index = _activeGates.Count;
			if ( index < _gatePool.Count )
			{
				newGateObj = _gatePool[index].gameObject;
			}
			else
			{				
				newGateObj = NGUITools.AddChild( _trackTween.gameObject, _defaultGate.gameObject );
			}

			newGateObj.name = "gate " + index.ToString( "D3" ) + " [" + i + "]";
			newGateObj.SetActive( true );

			// make Start() is called immediately instead of at the end of the frame
			newGateObj.SendMessage( "Start" );

			float offset = -_currentDifficulty.distanceBetweenGates;
			// Only the first gate placed in a game uses the default gate's offset; every later one
			// sits distanceBetweenGates below its predecessor.
			if ( _activeGates.Count >= index && index > 0 )
			{
				offset += _activeGates[index-1].transform.localPosition.y;
			}
			else
			{
				offset = _defaultGateOffset.y;
			}

			newGateObj.transform.localPosition = new Vector3( _defaultGate.transform.localPosition.x, offset );

			var newGate = newGateObj.GetComponent<SkiSpreeGate>();
			_activeGates.Add( newGate );

			// Only newly created gates join the pool and get the appear handler, so a reused gate
			// is never subscribed twice.
			if ( index >= _gatePool.Count )
			{
				_gatePool.Add( newGate );
				newGate.onGateAppear += onGateAppeared;
			}

			gatesArray.Add( newGate );
		}

		//grab the inactive answers
		var allAnswers = new List<SkiSpreeAnswer>();
		// Takes up to one answer widget per gate from the pool.
		while ( _inactiveAnswers.Count > 0 && allAnswers.Count < _currentDifficulty.sequenceLength )
		{
			allAnswers.Add( _inactiveAnswers.Dequeue() );
		}

		//1. grab the different colors
		var colors = randomSubset( Random.Range( _currentDifficulty.minColors, _currentDifficulty.maxColors ), _allShapeColors.Length );

		//2. grab the different shapes
		var shapes = randomSubset( Random.Range( _currentDifficulty.minShapes, _currentDifficulty.maxShapes ), _allShapeNames.Length );

		//3. select the answers
		Queue<Answer> correctAnswers = new Queue<Answer>();
		Queue<Answer> otherAnswers = new Queue<Answer>();

		for ( int i = 0; i < _currentDifficulty.numAnswers; i++ )
		{
			var answer = new Answer( randomValue( shapes ), randomValue( colors ) );
			correctAnswers.Enqueue( answer );

			// After a correct answer is picked, its shape or color may be removed from the choices
			// given to later randomValue calls, with the configured chance, but at least one
			// choice is always kept.
			if ( Random.value < _currentDifficulty.sameShapeFrequency && shapes.Count > 1 )
				shapes.Remove( answer.shape );
			if ( Random.value < _currentDifficulty.sameColorFrequency && colors.Count > 1 )
				colors.Remove( answer.color );
		}

		for ( int i = _currentDifficulty.numAnswers; i < _currentDifficulty.sequenceLength; i++ )
		{
			otherAnswers.Enqueue( new Answer( randomValue( shapes ), randomValue( colors ) ) );
		}

		// Each true entry below takes from correctAnswers and each false entry from otherAnswers,
		// which hold numAnswers and sequenceLength - numAnswers items, so the sequence must
		// contain exactly that many of each.
		var sequence = binarySequence( _currentDifficulty.numAnswers, _currentDifficulty.sequenceLength );

		//4. layout the answers
		for ( int i = 0; i < _currentDifficulty.sequenceLength; i++ )
		{
			var answer = sequence[i] ? correctAnswers.Dequeue() : otherAnswers.Dequeue();
			var gate = gatesArray[i];
			gate.shape = "icon_" + _allShapeNames[answer.shape];
			gate.color = _allShapeColors[answer.color];
			gate.isOnLeft = Random.value < 0.5f;

			if ( Random.value < _currentDifficulty.smallAnswersFrequency )
				gate.size = _smallShapeSize;
			else
				gate.size = _largeShapeSize;

			// Answers are moved off to x = -900 while keeping their y before being laid out.
			allAnswers[i].transform.localPosition = new Vector2( -900, allAnswers[i].transform.localPosition.y );
			allAnswers[i].gameObject.SetActive( true );

			allAnswers[i].shape = gate.shape;
			allAnswers[i].color = gate.color;
			allAnswers[i].size = gate.size;

			allAnswers[i].name = " [" + _allShapeColorNames[answer.color] + " " + gate.shape + "]";
			gate.name += " [" + _allShapeColorNames[answer.color] + " " + gate.shape + "]";
			_currentGates.Enqueue( gate );
		}

		_firstGate = gatesArray[0];
		_lastGate = gatesArray[gatesArray.Count - 1];

		// Shuffling means the answer columns do not follow the gate order, so the answer for a
		// gate may appear earlier or later in the window.
		shuffle( allAnswers );

		for ( int i = 0; i < allAnswers.Count; i++ )
		{
			// With 10 gates pooled before this batch, the answers become "10 [...]", "11 [...]"
			// and so on, and the descending sort puts the higher numbers first.
			allAnswers[i].name = (numGates + i).ToString( "D2" ) + allAnswers[i].name;

			// _activeAnswers may still hold answers from the previous batch, so fewer new ones may
			// be shown right away.
			if ( _activeAnswers.Count < _currentDifficulty.numAnswersAhead )
				_activeAnswers.Enqueue( allAnswers[i] );
			else
				_currentAnswers.Enqueue( allAnswers[i] );

			allAnswers[i].gameObject.SetActive( _activeAnswers.Contains( allAnswers[i] ) );
			allAnswers[i].transform.localPosition = new Vector2( -900, allAnswers[i].transform.localPosition.y );
		}

		_answersGrid.Reposition();

		_audioPlayer.Play();

		// Example: a reference length of 100, gates 500 apart and 3 seconds between gates give 100
		// / 500 * 3 = 0.6, so the tween duration becomes 0.6 times the default.
		_trackSpeedTarget = (_trackTweenDistanceRatio / _currentDifficulty.distanceBetweenGates) * _currentDifficulty.timeBetweenGates;
	}

	public void onInput()
	{
		// Measured from when gameRunner entered AwaitingInput with no timing running.
		_stats.responseTimes.Add( Time.time - _responseTime );
		_responseTime = -1;
	}

	/// <summary>
	/// Slides the answer window by one: the oldest visible answer returns to the pool and the next
	/// waiting one is shown. The gate argument is not read.
	/// </summary>
	private void popGate( SkiSpreeGate gate )
	{
		//turn off the current answers
		if ( _activeAnswers.Count > 0 )
		{
			var answerToHide = _activeAnswers.Dequeue();
			_inactiveAnswers.Enqueue( answerToHide );
			answerToHide.gameObject.SetActive( false );
		}

		//turn on the next existing column
		if ( _currentAnswers.Count > 0 )
		{
			var answerToActivate = _currentAnswers.Dequeue();
			answerToActivate.gameObject.SetActive( true );
			_activeAnswers.Enqueue( answerToActivate );
		}

		_answersGrid.Reposition();
	}

	private bool onGateCleared( SkiSpreeGate gate )
	{
		_currentGates.Dequeue();

		_trackSpeedMultiplier = 1;
		// An ease already in progress is left running; otherwise a new ease begins from the
		// current speed toward the normal target.
		if ( _trackSpeedLerpTime <= 0 || _trackSpeedLerpTime >= 1 )
			_trackSpeedLerpTime = 0;

		_trackSpeedCurrent = _trackSpeed;
		return true;
	}

	private bool onSkierLeft( SkiSpreeGate gate )
	{
		if ( _currentState == TestState.AwaitingInput )
		{
			_stats.total++;
			bool found = false;
			foreach ( var answer in _activeAnswers )
			{
				// The gate counts as found when any visible answer matches its shape, color and
				// size.
				found |= ( answer.shape == gate.shape && answer.color == gate.color && answer.size == gate.size );
			}

			// Turning left is correct when the gate matches a visible answer and is marked
			// isOnLeft, or matches none and is not marked isOnLeft.
			if ( ( found && gate.isOnLeft ) || ( !found && !gate.isOnLeft ) )
			{
				//feedback
				_currentState = TestState.CorrectAnswer;
			}
			else
			{
				//feedback
				_currentState = TestState.IncorrectAnswer;
			}

			popGate( gate );

			return true;
		}
		else
		{
			// Outside a question, this returns false only once the game is complete.
			return _currentState != TestState.GameComplete;
		}
	}

	private bool onSkierRight( SkiSpreeGate gate )
	{
		if ( _currentState == TestState.AwaitingInput )
		{
			_stats.total++;
			bool found = false;
			foreach ( var answer in _activeAnswers )
			{
				found |= ( answer.shape == gate.shape && answer.color == gate.color && answer.size == gate.size );
			}

			// The mirror of onSkierLeft: turning right is correct for a matching gate not marked
			// isOnLeft, or a non-matching gate marked isOnLeft.
			if ( ( found && !gate.isOnLeft ) || ( !found && gate.isOnLeft ) )
			{
				//feedback
				_currentState = TestState.CorrectAnswer;
			}
			else
			{
				//feedback
				_currentState = TestState.IncorrectAnswer;
			}

			popGate( gate );

			return true;
		}
		else
		{
			return _currentState != TestState.GameComplete;
		}
	}

	private bool onSkierCrash( SkiSpreeGate gate )
	{
		_audioPlayer.PlayOneShot( _crashedClip );

		// After the game ends, a crash only plays the sound and returns false.
		if ( _currentState == TestState.GameComplete )
			return false;

		popGate( gate );

		// A crash during a question counts as a wrong answer; in other states it is not scored.
		if ( _currentState == TestState.AwaitingInput )
		{
			//if there is a current question, it was missed
			_currentState = TestState.IncorrectAnswer;
			_stats.total++;
		}
		
		// Doubling the duration factor halves the track speed while the skier recovers;
		// onCrashFinished sets it back to 1.
		_trackSpeedMultiplier = 2;
		if ( _trackSpeedLerpTime >= 1 )
			_trackSpeedLerpTime = 0;

		return true;
	}

	private bool onCrashFinished( SkiSpreeGate gate )
	{
		_trackSpeedMultiplier = 1;
		if ( _trackSpeedLerpTime >= 1 )
			_trackSpeedLerpTime = 0;

		_skier.forward();

		_audioPlayer.Play();
		return true;
	}

	private bool onReachedFinishGate( SkiSpreeGate gate )
	{
		// The stop takes at least as long as the time left on the menu bar.
		_trackStoppingTween.duration = Mathf.Max( _trackStoppingTween.duration, _menuBar.time );
		// Starts the stop from the track's current position and moves it by the saved offset; the
		// main tween is then disabled so the two do not both move the track.
		_trackStoppingTween.from = _trackTween.value;
		_trackStoppingTween.to = _trackTween.value + _trackTweenStopOffset;

		_trackStoppingTween.ResetToBeginning();
		_trackStoppingTween.PlayForward();
		_trackTween.enabled = false;
		_audioPlayer.PlayOneShot( _finishedClip );
		return true;
	}

	private void onGateAppeared( SkiSpreeGate gate )
	{
		_skier.onGateAppeared( gate );

		// When the last gate of a batch appears, the next batch is laid out if the menu bar time
		// is still above its countdown start; otherwise the skier is told to finish.
		if ( _lastGate == gate )
		{
			if ( _menuBar.time > _menuBar._countdownStartTime )
				setupTest();
			else
				_skier.finishWhenReady();
		}
	}

	private IEnumerator gameRunner()
	{
		// Waits one frame before reading the difficulty and resetting the menu bar.
		yield return 0;

		calculateCurrentDifficulty();
		_menuBar.time = _currentDifficulty.levelTime;
		_menuBar.scoreReset();
		_skier.reset();
		
		while ( _currentState != TestState.GameComplete )
		{
			// Starting and Idle both lay out a batch; only the first batch of a game shows the
			// info panel and waits for OnDismissIntro.
			if ( _currentState == TestState.Starting || _currentState == TestState.Idle )
			{
				calculateCurrentDifficulty();
				setupTest();
				if ( _currentState == TestState.Starting )
				{
					_currentState = TestState.ShowingInfo;
					_infoPanel.show();
				}
				else
				{
					_currentState = TestState.ShowingTest;
				}

			}
			else if ( _currentState == TestState.ShowingTest )
			{
				_skier.forward();

				_promptBar.enter();
				_skier.collider.enabled = true;
				_currentState = TestState.AwaitingInput;

				if ( _responseTime < 0 )
					_responseTime = Time.time;
			}
			else if ( _currentState == TestState.AwaitingInput )
			{
				//accelerate the speed of the track slightly
				if ( _trackSpeedLerpTime < 1 )
				{
					// Starts the track tween the first time it is still at its beginning.
					if ( _trackTween.tweenFactor == 0 )
						_trackTween.PlayForward();

					_trackSpeedLerpTime += Time.deltaTime;

					// Example: going from 1.0 to a target of 0.6 times a multiplier of 1, a lerp
					// time of 0.5 gives a factor of 0.8.
					_trackSpeed = Mathf.SmoothStep( _trackSpeedCurrent, _trackSpeedTarget * _trackSpeedMultiplier, _trackSpeedLerpTime );
					_trackTween.duration = _trackTweenDefaultDuration * _trackSpeed;
					_skier.trackSpeed = _trackSpeed;
				}

				//this will never happen unless there are no more active answers,
				//at which point we would be AwaitingInput, but without any questions left
				//so we check to see if theres anymore active questions		
				if ( _currentGates.Count == 0 )
				{
					_currentState = TestState.Transitioning;
				}
			}
			else if ( _currentState == TestState.CorrectAnswer )
			{
				onScoreEvent( _skier.gameObject, _currentDifficulty.score.correct, true );

				_stats.correct++;
				_stats.currentCorrect++;
				_stats.currentStreak++;
				if ( _stats.currentStreak > _stats.longestStreak )
					_stats.longestStreak = _stats.currentStreak;
				
				evaluateScore();

				//beyond the max just play a random one
				var index = _stats.currentStreak;
				if ( index >= _correctClips.Length )
				{
					// Past the end of the list, a clip is drawn from the last third; with 9 clips
					// the index is 6, 7 or 8.
					index = Random.Range( _correctClips.Length / 3 * 2, _correctClips.Length );
				}

				_audioPlayer.PlayOneShot( _correctClips[index] );

				_currentState = TestState.AwaitingInput;
			}
			else if ( _currentState == TestState.IncorrectAnswer )
			{
				onScoreEvent( _skier.gameObject, _currentDifficulty.score.incorrect, true );

				_stats.currentStreak = 0;
				_stats.incorrect++;
				_stats.currentIncorrect++;

				evaluateScore();

				_audioPlayer.PlayOneShot( _incorrectClip );

				_currentState = TestState.AwaitingInput;
			}
			else if ( _currentState == TestState.Transitioning )
			{
				// With no more time than the fanfare needs, the game ends; otherwise Idle lays out
				// another batch.
				if ( _menuBar.time <= _fanfareDuration )
				{
					_currentState = TestState.GameComplete;
				}
				else
				{
					_currentState = TestState.Idle;
				}
			}

			// Once the game is complete the loop ends in the same frame, so the finish sequence
			// starts straight away.
			if ( _currentState != TestState.GameComplete )
				yield return 0;
		}

		_answersTween.PlayReverse();
		_promptBar.exit();

		//animate the finish gate
		var offset = _finishGate.transform.localPosition.y;
		// Track travel per second of the current duration; the menu bar time divided by it scales
		// the finish gate's offset.
		var speedRatio = (_trackTween.to.y / _trackTween.duration);
		var remainingTime = _menuBar.time / speedRatio;

		//now scale it
		offset *= remainingTime;

		// Places the finish gate relative to the track's current position using the scaled offset.
		_finishGate.transform.localPosition -= _trackTween.transform.localPosition - new Vector3( 0, offset, 0 );
		_finishGate.gameObject.SetActive( true );

		yield return StartCoroutine( waitForSkierStop() );

		// waitForSkierStop only returns once the menu bar time is no longer positive, so this wait
		// lasts at least _fanfareHoldTime.
		yield return new WaitForSeconds( _fanfareHoldTime - _menuBar.time );

		_audioPlayer.Stop();
		_audioPlayer.PlayOneShot( _gameOverClip );
		
		_skier.collider.enabled = false;
		_trackTween.enabled = false;
		foreach ( var tween in _fanfareTweens )
			tween.PlayReverse();

		if ( _fanfareTweens.Length > 0 )
			yield return new WaitForSeconds( _fanfareTweens[0].duration * 0.5f );

		_resultsPanel.resetStats();
		_resultsPanel.addStat( "Score", _menuBar.score.ToString( "N0" ) );
		_resultsPanel.addStat( "Correct", _stats.correct.ToString( "N0" ) );
		
		float accuracy = 0;
		// Guards the case of no answers; 8 correct and 2 incorrect give 80%.
		if ( (_stats.correct + _stats.incorrect ) != 0 )
			accuracy = (float)_stats.correct / (float)(_stats.incorrect + _stats.correct) * 100;

		_resultsPanel.addStat( "Accuracy", accuracy.ToString( "N0" ) + "%" );
		_resultsPanel.addStat( "Longest Streak", _stats.longestStreak.ToString("N0") );

		_resultsPanel.showResults();
		
		if ( _currentSession != null )
			_currentSession.finishGame( _currentLevel, _menuBar.score );
	}

	private IEnumerator waitForSkierStop()
	{
		// Waits until the skier reports it has finished and the menu bar time has run out.
		while ( _skier.isFinshed == false || _menuBar.time > 0 )
			yield return 0;
	}

	private void evaluateScore()
	{
		//lets see if we should change the difficulty
		if ( _stats.currentIncorrect >= _currentDifficulty.score.levelDown )
		{
			_stats.currentCorrect = 0;
			_stats.currentIncorrect = 0;
			// levelDecrease is added, not subtracted, so its sign decides the direction of the
			// change.
			_currentLevel += _config.levelDecrease;
		}
		else	if ( _stats.currentCorrect >= _currentDifficulty.score.levelUp )
		{
			_stats.currentCorrect = 0;
			_stats.currentIncorrect = 0;
			_currentLevel += _config.levelIncrease;
		}

		if ( _currentLevel < 0 )
			_currentLevel = 0;

		if ( _currentLevel > _config.maxLevel )
			_currentLevel = _config.maxLevel;

		calculateCurrentDifficulty();
	}

	private void calculateCurrentDifficulty()
	{
		_currentLevel = Mathf.Clamp( _currentLevel, 0, _config.maxLevel );
		// Example: level 3 with maxLevel 12 gives 0.25; this fraction, both ends of the range and
		// the weight curves go to DifficultyHelper.AverageFields, whose result replaces
		// _currentDifficulty.
		float percent = (float)_currentLevel / (float)_config.maxLevel;

		_currentDifficulty = DifficultyHelper.AverageFields<Config.Difficulty, Config.Weights>( _config.lowestDifficulty, _config.highestDifficulty, _config.difficultyWeights, percent );

		// Only levelTime is rounded, to the configured step.
		DifficultyHelper.Round( ref _currentDifficulty.levelTime, _config.levelTimeRounding );
	}

	[ContextMenu( "Save Config Now" )]
	protected override void SaveConfig()
	{
		_config.Save<Config>( "skiSpreeConfig.xml");
	}
	
	[ContextMenu( "Load Config Now" )]
	protected override void LoadConfig()
	{
		var loadedConfig = _config.Load<Config>( "skiSpreeConfig.xml", 
		                                        "lowestDifficulty",
		                                        "highestDifficulty",
		                                        "difficultyWeights" );
		// When loading returns null, the current config is kept.
		if ( loadedConfig != null )
		{
			_config = loadedConfig;
		}
	}
}
