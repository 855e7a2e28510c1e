/*
 * Runs a timed tapping game on the ferris wheel. Kids in the cabs raise balloons; tapping a waving
 * kid scores, while a wrong tap or a kid left to exit counts against the player. A second
 * coroutine now and then asks for the wheel to be reversed by swipe, and speeds the wheel up if
 * the swipe doesn't come. gameRunner is a per-frame state machine, and the input handlers feed it
 * by changing _currentState and the stats. Correct and incorrect counts move the level, and each
 * level sets a difficulty averaged between the lowest and highest settings. The game ends when the
 * menu bar's time runs out, and a results panel is shown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Serialization;
using UnityEngine;


public class GarberoFair : GameFramework
{
	/// <summary>
	/// Saved and loaded as XML by SaveConfig and LoadConfig.
	/// </summary>
	[Serializable]
	public class Config : GameFramework.XmlConfig
	{
		[Serializable]
		public class Difficulty
		{
			[Serializable]
			public class Scoring
			{
				[Tooltip("Correct Score")]
				public int		correct;
				[Tooltip("Incorrect Score")]
				public int		incorrect;
				
				[Tooltip("Number of correct answers to trigger a level up")]
				public int		levelUp;
				[Tooltip("Number of incorrect answers to trigger a level down")]
				public int		levelDown;
			}
			
			[TooltipRange("Minimum amount of time a kid will sit in his cab", 0f, 10f)]
			public float 	kidWaitTimeMin;
			[TooltipRange("Maximum amount of time a kid will sit in his cab", 0f, 10f)]
			public float 	kidWaitTimeMax;
			
			[TooltipRange("Maximum amout of dead time between balloons showing", 0f, 10f)]
			public float	maxDeadTime;
			
			[TooltipRange("Amount of time before a kid will get out of his cab", 0f, 10f)]
			public float	kidExitCabTime;
			
			[TooltipRange("Number of seconds per whole revolution", 1f, 30f)]
			public float	wheelRotationSpeed;
			
			[TooltipRange("Minimum time between a change in rotation", 1f, 15f)]
			public float	minRotationTime;
			[TooltipRange("Maximum time between a change in rotation", 1f, 15f)]
			public float	maxRotationTime;
			
			[TooltipRange("Number of seconds before the wheel speeds up", 1f, 30f)]
			public float	wheelSpeedUpTime;
			
			[TooltipRange("Wheel speed increase factor", 1f, 5f)]
			public float	wheelSpeedUpFactor;
			
			public Scoring	score;
			
			[Tooltip("The total time at the current difficulty level")]
			public float	levelTime;
			
			/// <summary>
			/// Passed with the level and maxLevel to ApplyRestartOffset when a game starts.
			/// </summary>
			public int restartRankOffset;
		}
		
		[Serializable]
		public class Weights
		{
			[Serializable]
			public class Scoring
			{
				public AnimationCurve correct;
				public AnimationCurve incorrect;
				public AnimationCurve levelUp;
				public AnimationCurve levelDown;
			}
			
			public AnimationCurve kidWaitTimeMin;
			public AnimationCurve kidWaitTimeMax;
			public AnimationCurve maxDeadTime;
			public AnimationCurve kidExitCabTime;
			
			public AnimationCurve wheelRotationSpeed;	
	
			public AnimationCurve minRotationTime;
			public AnimationCurve maxRotationTime;
			public AnimationCurve wheelSpeedUpTime;
			public AnimationCurve wheelSpeedUpFactor;
			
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

		[TooltipRange("Round the averaged time to N seconds", 1f, 120f)]
		public float levelTimeRounding = 5f;

		[TooltipRange("Round the current scoring to multiples of N", 1, 10000)]
		public int levelScoreRounding = 10;
		
		[Tooltip("The maximum difficulty level")]
		public int		maxLevel;
		[Tooltip("Number of levels to increase once the @Scoring.levelUp is triggered")]
		public int		levelIncrease;
		/// <summary>
		/// evaluateScore adds this value to the level, so it must be negative for a level down to
		/// lower the level.
		/// </summary>
		[Tooltip("Number of levels to decrease once the @Scoring.levelUp is triggered")]
		public int		levelDecrease;
		
		[Tooltip("The tap the kids prompt")]
		public string	tapPrompt;
		[Tooltip("The swipe the direction prompt")]
		public string	swipePrompt;
	}
	
	[HideInInspector]
	public Config			_config;
	
	/// <summary>
	/// Recomputed from _currentLevel by calculateCurrentDifficulty at game start and on every
	/// Starting or Idle pass.
	/// </summary>
	public Config.Difficulty		_currentDifficulty;
	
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
	
	private TestState _currentState;

	/// <summary>
	/// currentCorrect and currentIncorrect count only since the last level change; evaluateScore
	/// zeroes both. The other counts cover the whole game.
	/// </summary>
	private class Stats
	{
		public int	currentCorrect;
		public int	currentIncorrect;
		
		public int	correct;
		public int	incorrect;
		public int	incorrectAttempts;
		public int	total;
		public int	wheelReversals;

		public List<float> responseTimes;
	}
	
	private Stats _stats;
	
	public string[]			_kidAnimNames;
	
	public TweenPosition	_ferrisWheelTween;
	public TweenAlpha		_clockwiseSpriteTween;
	public TweenAlpha		_counterClockwiseSpriteTween;
	
	/// <summary>
	/// True only for the first AwaitingInput pass, which gives kids shorter idle times so the first
	/// balloons come sooner.
	/// </summary>
	bool					_firstTime;
	
	/// <summary>
	/// These three fields pick the next correct-answer clip in onCabClicked, which steps up through
	/// _correctClips for quick successive hits.
	/// </summary>
	private float			_lastCorrectTime;
	private int				_clipIndex;
	private int				_lastClip;

	
	public AudioClip[]		_correctClips;
	
	public AudioClip		_incorrectClip;
	public AudioClip		_missedKidClip;
	public AudioClip		_directionChangedClip;
	public AudioClip		_ambientClip;
	
	public AudioClip		_stageCompleteClip;
	public AudioClip		_gameOverClip;
	
	[ContextMenu("Save Config Now")]
	protected override void SaveConfig()
	{
		_config.Save<Config>("garberoFairConfig.xml");
	}
	
	[ContextMenu("Load Config Now")]
	protected override void LoadConfig()
	{
		// A null result from Load keeps the current config.
		Config newConfig = _config.Load<Config>("garberoFairConfig.xml", "lowestDifficulty", "highestDifficulty", "difficultyWeights");
		if(newConfig != null)
			_config = newConfig;
	}

	private FerrisWheel _ferrisWheel;
	
	void Start()
	{
		_ferrisWheel = FindObjectOfType<FerrisWheel>();
		_ferrisWheelTween.ResetToBeginning();

		// Pausing stops the ambient loop. Resuming restarts it unless the game has finished.
		_menuBar.onPauseOrResume += delegate(bool paused) {
			if(paused)
				_audioPlayer.Stop();
			else if(_currentState != TestState.GameComplete)
				_audioPlayer.Play();
		};
		
		_audioPlayer.clip = _ambientClip;
		_audioPlayer.loop = true;
		
		startGame();
	}
	
	public override void RestartGame()
	{
		// Only allowed after GameComplete, so a second gameRunner can't start while one is
		// running.
		if(_currentState == TestState.GameComplete)
			startGame();
	}

	protected override void OnDismissIntro()
	{
		base.OnDismissIntro();
		// gameRunner sits in ShowingInfo, doing nothing each frame, until the intro is dismissed
		// here. Only then does the timer get its maximum and the game move on to Starting.
		if(_currentState == TestState.ShowingInfo)
		{
			_menuBar.maxTime = _currentDifficulty.levelTime;
			_currentState = TestState.Starting;
			_audioPlayer.Play();
		}
	}
	
	private void startGame()
	{
		// Difficulty is computed before the offset because restartRankOffset comes from the
		// current difficulty.
		calculateCurrentDifficulty();
		_currentLevel = ApplyRestartOffset( _currentLevel, _currentDifficulty.restartRankOffset, _config.maxLevel );	// offset the restart level
		if(_currentSession != null)
		{
			_currentSession.startGame();
		}

		_stats = new Stats();
		_stats.responseTimes = new List<float>();
		_currentState = TestState.Starting;

		_firstTime = true;
		_lastCorrectTime = Time.time;
		_clipIndex 	= 0;
		_lastClip 	= -1;
			
		StartCoroutine(gameRunner());
	}
	
	private void setupTest()
	{
		foreach(FerrisWheelCab cab in _ferrisWheel.cabs)
		{
			// The null check keeps the handler from being added again on every Starting or Idle
			// pass.
			if(cab.kid.onExiting == null)
				cab.kid.onExiting += onKidExiting;
			if(cab.kid.state != FerrisWheelKid.State.Sitting)
				continue;
			cab.closed = true;
		}

		// Only ever shortens the wheel's duration. For example, a current 12 s with a configured
		// 10 s becomes 10 s, while a current 8 s stays 8 s.
		if(_currentDifficulty.wheelRotationSpeed < _ferrisWheel.speed)
			_ferrisWheel.speed = _currentDifficulty.wheelRotationSpeed;
		
		_promptBar.enter();
		_ferrisWheelTween.PlayForward();
	}
	
	public void onKidGone(GameObject source)
	{
		//	Kid finished his exit animation.
		FerrisWheelKid kid = source.GetComponent<FerrisWheelKid>();
		// Ends a kid's Exiting state so AwaitingInput can start a new cycle for it.
		kid.state = FerrisWheelKid.State.Sitting;
	}
	
	private void onKidExiting(FerrisWheelKid kid)
	{
		// Kids that finish waiting after the game ends are not scored.
		if(_currentState == TestState.GameComplete)
			return;
		FerrisWheelCab cab = kid.transform.parent.GetComponent<FerrisWheelCab>();
		// A missed kid counts as incorrect and, unlike a wrong tap, also adds to total.
		_stats.incorrect++;
		_stats.currentIncorrect++;
		_stats.total++;
		
		int level = _currentLevel;
		evaluateScore();
		if(level != _currentLevel)
		{
			// A level change makes gameRunner go through Idle, where the difficulty is recomputed.
			_currentState = TestState.Transitioning;
		}	
		onScoreEvent(cab.gameObject, _currentDifficulty.score.incorrect, true );
		_audioPlayer.PlayOneShot(_incorrectClip);
	}
	
	public void onCabClicked(GameObject source)
	{
		// Taps count only while gameRunner is in AwaitingInput.
		if(_currentState != TestState.AwaitingInput)
			return;
		FerrisWheelCab cab = source.GetComponent<FerrisWheelCab>();
		if(cab.kid.state == FerrisWheelKid.State.Waving)
		{

			// Every quarter of kidWaitTimeMin since the last correct tap steps the clip back by
			// one. With kidWaitTimeMin at 2, the step is 0.5 s, so a gap of 1.3 s gives 2.6, which
			// truncates to 2 steps back, taking index 5 to 3.
			float clipStepsBack = (Time.time - _lastCorrectTime) / (_currentDifficulty.kidWaitTimeMin / 4f);
			_clipIndex -= (int)clipStepsBack;
			// Running past the last clip restarts at a random index in the first half.
			if(_clipIndex < 0) 
				_clipIndex = 0;
			else if(_clipIndex >= _correctClips.Length)
				_clipIndex = UnityEngine.Random.Range(0, _correctClips.Length/2);
			
			// Moves on one clip to avoid repeating the previous one, unless already at the last.
			if(_clipIndex == _lastClip && _clipIndex < _correctClips.Length-1)
				_clipIndex++;
			
			_audioPlayer.PlayOneShot(_correctClips[_clipIndex]);
			_lastClip = _clipIndex;
			_clipIndex++;
			_lastCorrectTime = Time.time;
			
			// Response time runs from when this kid's balloon appeared.
			_stats.responseTimes.Add( Time.time - cab.kid.waitTimeStart );
			_stats.correct++;
			_stats.currentCorrect++;
			_stats.total++;
			
			onScoreEvent( source, _currentDifficulty.score.correct );
			// Popping ends the kid's waiting loop in InflateBalloon and plays the pop.
			cab.kid.state = FerrisWheelKid.State.Popping;
		}
		else
		{
			_audioPlayer.PlayOneShot(_incorrectClip);
			_stats.incorrect++;
			_stats.currentIncorrect++;
			onScoreEvent(source, _currentDifficulty.score.incorrect, true);
		}
		int level = _currentLevel;
		evaluateScore();
		if(level != _currentLevel)
		{
			_currentState = TestState.Transitioning;
		}
	}
	

	public void onRotationFinished()
	{
	}

	/// <summary>
	/// Called after a successful reversal swipe or a missed one. It hides both arrows and shows the
	/// tap prompt again. On a miss, the wheel keeps its current direction as the correct one and
	/// its duration is divided by wheelSpeedUpFactor: 10 s with factor 2 becomes 5 s, never going
	/// below FerrisWheel's 1.5 s floor. After a successful swipe, the configured speed is restored.
	/// </summary>
	private void changeWheelSpeed()
	{
		_clockwiseSpriteTween.PlayReverse();
		_counterClockwiseSpriteTween.PlayReverse();
		_promptBar.text = Localization.Get(_config.tapPrompt);
		if(_ferrisWheel.rotation != _correctRotation)
		{
			_correctRotation = _ferrisWheel.rotation;
			_ferrisWheel.speed = _ferrisWheel.speed / _currentDifficulty.wheelSpeedUpFactor;
		}
		else
		{
			_ferrisWheel.speed = _currentDifficulty.wheelRotationSpeed;
		}
	}

	public void onRotateSwipe()
	{
		// Acts only while a reversal is pending, meaning the wheel is not in _correctRotation.
		if(_currentState == TestState.AwaitingInput && _correctRotation != _ferrisWheel.rotation)
		{
			Vector3 delta = UICamera.currentTouch.totalDelta;
			// The total horizontal drag must pass 40 units: leftward for clockwise, rightward for
			// counterclockwise. Any other swipe plays the error sound but is not scored.
			if(delta.x < -40f && _correctRotation == FerrisWheel.Rotation.Clockwise)
			{
				_ferrisWheel.rotation = FerrisWheel.Rotation.Clockwise;
				_audioPlayer.PlayOneShot(_directionChangedClip);
				_stats.wheelReversals++;
				changeWheelSpeed();
			}
			else if(delta.x > 40f && _correctRotation == FerrisWheel.Rotation.CounterClockwise)
			{
				_ferrisWheel.rotation = FerrisWheel.Rotation.CounterClockwise;
				_audioPlayer.PlayOneShot(_directionChangedClip);
				_stats.wheelReversals++;
				changeWheelSpeed();
			}
			else
			{
				_audioPlayer.PlayOneShot(_incorrectClip);
			}
		}
	}
	
	private Coroutine 		_ferrisWheelRotationTimer;
	private FerrisWheel.Rotation	_correctRotation;

	/// <summary>
	/// Runs one instance at a time, guarded by _ferrisWheelRotationTimer, which is cleared when the
	/// loop ends. After each random pause between minRotationTime and maxRotationTime, it asks for
	/// the opposite direction and shows that arrow. It then waits wheelSpeedUpTime and speeds the
	/// wheel up if the player hasn't reversed it. If a reversal is still pending when a pause ends,
	/// no new one is asked for.
	/// </summary>
	private IEnumerator rotationChangeTimer()
	{
		bool missedRotation = false;
		while(_currentState != TestState.GameComplete)
		{
			float waitTime = UnityEngine.Random.Range(_currentDifficulty.minRotationTime, _currentDifficulty.maxRotationTime);
			yield return new WaitForSeconds(waitTime);
			// Nothing new is asked for once the time has run out.
			if(_currentState != TestState.GameComplete && _menuBar.time > 0f)
			{
				if(_ferrisWheel.rotation != _correctRotation)
				{
					missedRotation = false;
				}
				else if(_ferrisWheel.rotation == FerrisWheel.Rotation.Clockwise)
				{
					_correctRotation = FerrisWheel.Rotation.CounterClockwise;
					_counterClockwiseSpriteTween.PlayForward();
					_promptBar.text = Localization.Get(_config.swipePrompt);
					
					yield return new WaitForSeconds(_currentDifficulty.wheelSpeedUpTime);
					if(_currentState == TestState.GameComplete)
						break;
					missedRotation = _ferrisWheel.rotation != _correctRotation;
					if(missedRotation)
					{
						changeWheelSpeed();
					}
				}
				else if(_ferrisWheel.rotation == FerrisWheel.Rotation.CounterClockwise)
				{
					_correctRotation = FerrisWheel.Rotation.Clockwise;
					_clockwiseSpriteTween.PlayForward();
					_promptBar.text = Localization.Get(_config.swipePrompt);
					
					yield return new WaitForSeconds(_currentDifficulty.wheelSpeedUpTime);
					if(_currentState == TestState.GameComplete)
						break;
					missedRotation = _ferrisWheel.rotation != _correctRotation;
					if(missedRotation)
					{
						changeWheelSpeed();
					}
				}
				// Arrows are hidden after each check whatever the outcome.
				_clockwiseSpriteTween.PlayReverse();
				_counterClockwiseSpriteTween.PlayReverse();
			}
		}
		_ferrisWheelRotationTimer = null;
	}
	
	private IEnumerator gameRunner()
	{
		// Waits one frame before reading difficulty and driving the UI.
		yield return 0;
		calculateCurrentDifficulty();
		_menuBar.scoreReset();
		_menuBar.time = _currentDifficulty.levelTime;
		
		// Last time any kid was in its balloon cycle, compared against maxDeadTime.
		float lastBalloonTime = Time.time;
		
		_currentState = TestState.ShowingInfo;
		_infoPanel.show();

		_ferrisWheel.rotation = FerrisWheel.Rotation.Stopped;
		
		while(_currentState != TestState.GameComplete)
		{
			switch(_currentState)
			{
			// Starting begins a new game and Idle follows a level change; both re-run difficulty
			// and setup. Only Starting picks kid names, resets speed and direction, and waits for
			// the wheel to slide in.
			case TestState.Starting:
			case TestState.Idle:
				calculateCurrentDifficulty();
				setupTest();
				_promptBar.enter();
				_ferrisWheelTween.PlayForward();
				if(_currentState == TestState.Starting)
				{
					foreach(FerrisWheelCab cab in _ferrisWheel.cabs)
					{
						cab.kid.kidName = this.randomValue<string>(_kidAnimNames);
					}
					_ferrisWheel.speed = _currentDifficulty.wheelRotationSpeed;
					_correctRotation = FerrisWheel.Rotation.CounterClockwise;
					
					_clockwiseSpriteTween.PlayReverse();
					_counterClockwiseSpriteTween.PlayReverse();
					_promptBar.text = Localization.Get(_config.tapPrompt);
					
					yield return new WaitForSeconds(_ferrisWheelTween.duration);
				}				
				_currentState = TestState.ShowingTest;				
				break;
			case TestState.ShowingTest:
				// Started once, on the first ShowingTest pass.
				if(_ferrisWheelRotationTimer == null)
				{
					_ferrisWheelRotationTimer = StartCoroutine(rotationChangeTimer());
				}
				
				if(!_audioPlayer.isPlaying)
					_audioPlayer.Play();
				
				if(_menuBar.time > 0f)
				{
					if(_ferrisWheel.rotation == FerrisWheel.Rotation.Stopped)
					{
						// Restarts the wheel in the expected direction if something stopped it.
						_ferrisWheel.rotation = _correctRotation;
					}
				
					_currentState = TestState.AwaitingInput;
				}
				else
					_currentState = TestState.GameComplete;
				break;
			case TestState.AwaitingInput:
				// Runs every frame. Each sitting kid starts a new cycle with the configured
				// waiting time, and showingBalloon records whether any kid is between Sitting and
				// Exiting.
				bool showingBalloon = false;
				foreach(FerrisWheelCab cab in _ferrisWheel.cabs)
				{
					if(cab.kid.state == FerrisWheelKid.State.Sitting)
					{
						cab.closed = true;
						if(_firstTime)
						{
							// On the first pass, idle time is drawn from 0 to the gap between max
							// and min (for example, 0 to 3 s for a min of 2 and a max of 5)
							// instead of from 2 to 5 s.
							cab.kid.show(UnityEngine.Random.Range(0f, _currentDifficulty.kidWaitTimeMax - _currentDifficulty.kidWaitTimeMin), _currentDifficulty.kidExitCabTime);
						}
						else if(_menuBar.time > _currentDifficulty.kidWaitTimeMax)		// don't show balloons in last KidMax seconds
							cab.kid.show(UnityEngine.Random.Range(_currentDifficulty.kidWaitTimeMin, _currentDifficulty.kidWaitTimeMax), _currentDifficulty.kidExitCabTime);
					}
					if(cab.kid.state != FerrisWheelKid.State.Sitting && cab.kid.state != FerrisWheelKid.State.Exiting)
						showingBalloon = true;
				}
				
				if(!showingBalloon)
				{
					if(_menuBar.time <= 0f)
						_currentState = TestState.GameComplete;
					else if(Time.time - lastBalloonTime > _currentDifficulty.maxDeadTime)
					{
						// The int Random.Range excludes its upper bound, so indexes 0 through 7
						// are drawn and the wheel needs at least eight cabs.
						FerrisWheelKid newKid = _ferrisWheel.cabs[UnityEngine.Random.Range(0, 8)].kid;
						if(newKid.state == FerrisWheelKid.State.Idle)
							newKid.state = FerrisWheelKid.State.Waving;
					}
				}
				else
				{
					lastBalloonTime = Time.time;
				}
				_firstTime = false;
				
				break;
			// These states simply return to ShowingTest, which checks the remaining time again.
			case TestState.CorrectAnswer:
				_currentState = TestState.ShowingTest;
				break;
			case TestState.IncorrectAnswer:
				_currentState = TestState.ShowingTest;
				break;
			case TestState.Transitioning:
				_currentState = TestState.Idle;
				break;
			default:
				break;
			}
			
			// No frame is yielded once the game completes, so the end sequence starts at once.
			if(_currentState != TestState.GameComplete)
				yield return 0;
		}
		_promptBar.exit();
		
		_audioPlayer.Stop();
		_audioPlayer.PlayOneShot(_gameOverClip);

		// The wheel slides out only after the game-over clip has finished.
		yield return new WaitForSeconds(_gameOverClip.length);
		
		_ferrisWheelTween.PlayReverse();
		
		foreach(FerrisWheelCab cab in _ferrisWheel.cabs)
		{
			cab.kid.reset();
		}
		
		_resultsPanel.resetStats();
		_resultsPanel.addStat( "Score", _menuBar.score.ToString("N0") );
		_resultsPanel.addStat( "Correct", _stats.correct.ToString("N0") );
		float accuracy = 0f;
		// Guarded against no answers at all. For example, 18 correct and 6 incorrect give 75%.
		if( (_stats.correct+_stats.incorrect) != 0 )
			accuracy = ((float)_stats.correct) / ((float)(_stats.incorrect+_stats.correct)) * 100f;
		_resultsPanel.addStat( "Accuracy", accuracy.ToString( "N0" )+"%" );
		
		_resultsPanel.addStat( "Wheel Reversals", _stats.wheelReversals.ToString( "N0" ) );
		
		_resultsPanel.showResults();

		if( _currentSession != null )
		{
			_currentSession.finishGame( _currentLevel, _menuBar.score );
		}
		// The wheel keeps turning while it slides out and is stopped after that.
		yield return new WaitForSeconds(_ferrisWheelTween.duration);
		_ferrisWheel.rotation = FerrisWheel.Rotation.Stopped;
	}
	
	private void evaluateScore()
	{
		// Level down is checked first, so it wins if both thresholds are reached together. Either
		// change zeroes both running counts. For example, with levelUp at 5, the fifth correct tap
		// since the last change adds levelIncrease.
		if( _stats.currentIncorrect >= _currentDifficulty.score.levelDown )
		{
			_currentLevel += _config.levelDecrease;	//	level down
			_stats.currentIncorrect = 0;
			_stats.currentCorrect = 0;
		}
		else if( _stats.currentCorrect >= _currentDifficulty.score.levelUp )
		{
			_currentLevel += _config.levelIncrease;	//	level up
			_stats.currentIncorrect = 0;
			_stats.currentCorrect = 0;
		}
		
		// Keeps the level within 0 and maxLevel whatever the increase or decrease values are.
		if( _currentLevel < 0)
			_currentLevel = 0;
		else if( _currentLevel > _config.maxLevel )
			_currentLevel = _config.maxLevel;
	}
	
	private void calculateCurrentDifficulty()
	{
		_currentLevel = Mathf.Clamp( _currentLevel, 0, _config.maxLevel );
		// The level as a fraction of maxLevel sets where the difficulty falls between lowest and
		// highest; for example, level 3 of 10 gives 0.3.
		float percent = ((float)_currentLevel)/((float)_config.maxLevel);
		_currentDifficulty =
			DifficultyHelper.AverageFields<Config.Difficulty, Config.Weights>
			( _config.lowestDifficulty, _config.highestDifficulty, _config.difficultyWeights, percent );
		
		DifficultyHelper.RoundUp( ref _currentDifficulty.levelTime, _config.levelTimeRounding );
	}
}
