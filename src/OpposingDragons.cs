/*
 * Runs an antonym-matching game in which knights carrying candidate words fire at dragon targets
 * that show a word. LoadWords builds the question and filler pools. init blends the lowest and
 * highest Config.Difficulty by the current level. The gameRunner coroutine then steps a TestState
 * machine once per frame. Player clicks reach validateAnswer through onKnightClicked, and each
 * fired projectile later reports back through onProjectileHit. That callback changes the shared
 * round time and the target list, and it can move the state to CorrectAnswer. evaluateScore
 * adjusts _currentLevel after each finished round, so the next init picks up the new difficulty.
 */
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class OpposingDragons : GameFramework
{
	[HideInInspector]
	public Config _config;


	/// <summary>
	/// Filled by LoadWords, one entry per non-empty line of _wordsFile.
	/// </summary>
	List<Question>			_questions;
	public TextAsset		_wordsFile;
	List<string>			_wordList; // All words, used for lures
	/// <summary>
	/// Recomputed by init from _currentLevel; every tuning value read during play comes from here.
	/// </summary>
	public Config.Difficulty _currentDifficulty;

	TestState _currentState;
	/// <summary>
	/// One dragon word with its antonym (the correct answer) and the lures shown beside it. `used`
	/// keeps newQuestion from handing out the same entry twice while fresh ones remain.
	/// </summary>
	class Question
	{
		public string word;
		public string antonym;
		public List<string> lures;
		public bool used;

		public Question (string q, string a, List<string> l)
		{
			word = q;
			antonym = a;
			lures = l;
			used = false;
		}
	}

	/// <summary>
	/// currentCorrect and currentIncorrect count finished rounds since the last level change and
	/// are cleared by evaluateScore. correct and incorrect count individual projectile hits and
	/// feed the accuracy figure.
	/// </summary>
	class Stats
	{
		public int currentCorrect;
		public int currentIncorrect;
		public int correct;
		public int incorrect;
		public int dragonsMurdered;
		public int incorrectAttempts;
		public int total;
		public List<float> responseTimes;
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


	/// <summary>
	/// Serialized to XML. lowestDifficulty and highestDifficulty are the two ends that init
	/// interpolates between, shaped by the curves in difficultyWeights.
	/// </summary>
	[System.Serializable]
	public class Config : GameFramework.XmlConfig
	{
		/// <summary>
		/// Holds one curve per Difficulty field. The curves are passed with the ratio to
		/// DifficultyHelper.AverageFields.
		/// </summary>
		[System.Serializable]
		public class Weights
		{
			public AnimationCurve		knights;
			public AnimationCurve		dragons;
			public AnimationCurve		answers;
			public AnimationCurve		roundTime;
			public AnimationCurve		incorrectTime;
			public AnimationCurve		correctTime;
			public AnimationCurve		lowestPercentile;
			public AnimationCurve		highestPercentile;
			[System.Serializable]
			public class Scoring
			{
				public AnimationCurve	correct;
				public AnimationCurve	incorrect;
				public AnimationCurve	levelUp;
				public AnimationCurve	levelDown;
			}
			public Scoring				score;
			public AnimationCurve		levelTime;
			public AnimationCurve		restartRankOffset;
		}


		[DifficultyAttribute(DifficultyAttribute.Difficulty.Lowest)]
		public Difficulty			lowestDifficulty;

		[TooltipRange("Round the averaged time to N seconds", 1f, 120f)]
		public float				levelTimeRounding = 5;
		[TooltipRange("Round the current scoring to multiples of N", 1, 10000)]
		public int					levelScoreRounding = 10;



		[DifficultyAttribute(DifficultyAttribute.Difficulty.Highest)]
		public Difficulty			highestDifficulty;

		[DifficultyAttribute(DifficultyAttribute.Difficulty.Weights)]
		public Weights				difficultyWeights;
		[System.Serializable]
		public class Difficulty
		{
			[TooltipRange("Knights", 1, 6)]
			public int				knights;
			[TooltipRange("Dragon Targets", 1, 3)]
			public int				dragons;
			[TooltipRange("Answers", 1, 16)]
			public int				answers;
			[Tooltip("Round Time")]
			public float			roundTime;
			[Tooltip("Incorrect Answer Time Penalty")]
			public float			incorrectTime;
			[Tooltip("Correct Answer Time Penalty")]
			public float			correctTime;
			[TooltipRange("Difficulty Percentile", 0f, 1f)]
			public float			lowestPercentile;
			[TooltipRange("Difficulty Percentile", 0f, 1f)]
			public float			highestPercentile;
			[System.Serializable]
			public class Scoring
			{
				[Tooltip("Correct Score")]
				public int			correct;
				[Tooltip("Incorrect Score")]
				public int			incorrect;
				[Tooltip("Number of correct answers/rounds to trigger a level up")]
				public int			levelUp;
				[Tooltip("Number of incorrect answers/rounds to trigger a level down")]
				public int			levelDown;
			}
			public Scoring score;
			[Tooltip("The total time at the current difficulty level")]
			public float			levelTime;
			public int restartRankOffset;
		}

		[Tooltip("The maximum difficulty level")]
		public int maxLevel;
		[Tooltip("Number of levels to increase once the @Scoring.levelUp is triggered")]
		public int				levelIncrease;
		[Tooltip("Number of levels to decrease once the @Scoring.levelUp is triggered")]
		public int				levelDecrease;

		public string promptString;
		[Tooltip("Reserve Time to input")]
		public float			reserveTime;
	}

	[ContextMenu("Save Config Now")]
	protected override void SaveConfig()
	{
		_config.Save<Config>("opposingDragonsConfig.xml");
	}

	[ContextMenu("Load Config Now")]
	protected override void LoadConfig()
	{
		// When loading yields null, the config already assigned in the inspector stays in use.
		Config c = _config.Load<Config>("opposingDragonsConfig.xml", "lowestDifficulty", "highestDifficulty", "difficultyWeights");
		if (c != null)
			_config = c;
	}

	/// <summary>
	/// Each line holds "word,antonym,lure,...". Lures of two characters or fewer are dropped. The
	/// word, the antonym and the kept lures all go into _wordList, which setupTarget draws filler
	/// answers from.
	/// </summary>
	void LoadWords()
	{
		string[] linePairs = _wordsFile.text.Split('\n');
		
		_questions = new List<Question>();
		_wordList = new List<string>();
		
		foreach (string linePair in linePairs)
		{
			if (linePair == string.Empty)
				continue;
			
			string[] aWord = linePair.Split(',');
			string h = aWord[0];
			string a = aWord[1];
			
			_wordList.Add(h);
			_wordList.Add(a);
			
			List<string> lures = new List<string>();
			for (int i = 2; i < aWord.Length; i++)
			{
				if (aWord[i].Length > 2)
				{
					lures.Add(aWord[i]);
					_wordList.Add(aWord[i]);
				}
			}
			
			_questions.Add(new Question(h, a, lures));
		}
	}

	/// <summary>
	/// Picks an unused question from the slice of _questions set by the difficulty percentiles. For
	/// example, with 200 questions, a lowest of 0.25 and a highest of 0.5, indices 50 to 99 are
	/// eligible, because the int Random.Range excludes its upper bound.
	/// </summary>
	Question newQuestion()
	{
		int first  = (int)(_questions.Count * _currentDifficulty.lowestPercentile);
		int last   = (int)(_questions.Count * _currentDifficulty.highestPercentile);
		
		int tries = 0;
		Question aQ = _questions[Random.Range(first, last)];
		
		// After 1000 misses the last draw is returned even if it was used already, so the loop
		// ends once the slice is exhausted.
		while (aQ.used && tries < 1000)
		{
			aQ = _questions[Random.Range(first, last)];
			tries++;
		}
		aQ.used = true;
		
		return aQ;
	}

	/// <summary>
	/// Event handlers are wired before startGame so that the first landing and the first projectile
	/// hit reach this class.
	/// </summary>
	void Start()
	{
		LoadWords();

		_dragon = FindObjectOfType<OpposingDragon>();
		_fireball = FindObjectOfType<OpposingFireball>();

		_correctAnswers = new List<string>();
		_activeTargets = new List<OpposingDragonTarget>();

		_promptBar.text = Localization.Get(_config.promptString);

		// Reset tweens
		foreach (TweenPosition tween in _backgroundParallaxTweens)
			tween.ResetToBeginning();

		_dragon.onDragonEvent += onDragonLanded;
		
		foreach (OpposingProjectile projectile in FindObjectsOfType<OpposingProjectile>())
			projectile.onProjectileHit += onProjectileHit;

		startGame ();
	}

	/// <summary>
	/// Only a finished game restarts, which keeps two gameRunner coroutines from stepping the state
	/// at once.
	/// </summary>
	public override void RestartGame()
	{
		if (_currentState == TestState.GameComplete)
			startGame ();
	}

	/// <summary>
	/// Leaving ShowingInfo is what releases gameRunner from waiting on the intro panel.
	/// </summary>
	protected override void OnDismissIntro()
	{
		base.OnDismissIntro();
		if (_currentState == TestState.ShowingInfo)
			_currentState = TestState.Starting;
	}

	void startGame()
	{
		init();
		// init runs first so the restart offset is read from the difficulty of the level being
		// carried over.
		_currentLevel = ApplyRestartOffset(_currentLevel, _currentDifficulty.restartRankOffset, _config.maxLevel);

		if (_currentSession != null)
			_currentSession.startGame();

			
		// Fresh stats per game; responseTimes must exist before validateAnswer appends to it.
		_stats = new Stats();
		_stats.responseTimes = new List<float>();
		_currentState = TestState.Starting;

		StartCoroutine (gameRunner ());
	}
	
	Stats _stats;
	
	List<OpposingKnight>				_activeKnights;
	public OpposingKnight[]				_knights;
	OpposingDragon						_dragon;
	public OpposingDragonTarget[]		_dragonTargets;
	List<OpposingDragonTarget>			_activeTargets;
	/// <summary>
	/// Number of targets at round start, kept because _activeTargets shrinks as targets fall;
	/// onProjectileHit uses it to choose which wing to close.
	/// </summary>
	int									_totalTargets;
	
	// Correct answers
	List<string>						_correctAnswers;
	
	// Round time
	float _roundTime;

	OpposingFireball _fireball;


	public TweenPosition[]				_backgroundParallaxTweens;
	public TweenPosition				_groundShakeTween;

	public AudioClip[]					_correctClips;
	public AudioClip					_incorrectClip;
	public AudioClip					_stageCompleteClip;
	public AudioClip					_gameOverClip;
	public AudioClip					_breathFireClip;
	public AudioClip					_arrowFireClip;
	public AudioClip					_landClip;

	int									_clipIndex;
	/// <summary>
	/// Grace period after the level timer reaches zero, set once per game in gameRunner, during
	/// which the current round can still be finished.
	/// </summary>
	float								_reserveTime;
	float								_responseTime;
	/// <summary>
	/// True from a click until its projectile lands; while set, a timeout cannot end the round or
	/// the game.
	/// </summary>
	bool								_shotFired;

	/// <summary>
	/// Prepares a round. It shows the first `knights` knights and hides the rest through Reset,
	/// then selects the dragon targets and gives each its own question. Finally it starts the
	/// dragon landing, whose Landing event triggers setupTarget through onDragonLanded.
	/// </summary>
	void setupTest()
	{
		_activeKnights = new List<OpposingKnight>();

		// Refresh visible targets
		for (int i = 0; i < _knights.Length; i++)
		{
			_knights[i].Reset();
			if (i < _currentDifficulty.knights)
			{
				_knights[i].visible = true;
				_knights[i].text = string.Empty;
				_activeKnights.Add(_knights[i]);
			}
		}

		for (int i = 0; i < _dragonTargets.Length; i++)
		{
			_dragonTargets[i].visible = false;
			_dragonTargets[i].text = string.Empty;
		}

		_activeTargets = new List<OpposingDragonTarget>();

		// Select dragon targets
		switch (_currentDifficulty.dragons)
		{
		// _activeTargets[0] is always the target being attacked, so the order listed here is the
		// order in which targets are fought.
		case 1:
			_activeTargets.Add(_dragonTargets[0]);
			break;
		case 2:
			_activeTargets.Add(_dragonTargets[1]);
			_activeTargets.Add(_dragonTargets[2]);
			break;
		case 3:
			_activeTargets.Add(_dragonTargets[1]);
			_activeTargets.Add(_dragonTargets[2]);
			_activeTargets.Add(_dragonTargets[0]);
			break;
		default:
			_activeTargets.AddRange(_dragonTargets);
			break;
		}

		_totalTargets = _activeTargets.Count;

		// Prepare dragon target words
		Question question;
		foreach (OpposingDragonTarget dragon in _activeTargets)
		{
			question = newQuestion ();
			dragon.word = question.word;
			dragon.correctAnswer = question.antonym;
			dragon.lures = question.lures;
		}

		// Ground shake and landing sound run only if land() actually put the dragon into its
		// Landing state.
		_dragon.land ();
		if (_dragon.state == OpposingDragon.State.Landing)
		{
			_groundShakeTween.delay = 0.6f;
			_groundShakeTween.ResetToBeginning ();
			_groundShakeTween.PlayForward ();
			_audioPlayer.PlayOneShot (_landClip);
		}

		_promptBar.enter ();

		// Reset clip index
		_clipIndex = 0;
	}

	/// <summary>
	/// Loads the target at `index` onto the knights. The answer pool starts with the one correct
	/// answer, then adds lures. Random words are added until the pool reaches the knight count, and
	/// the pool is then trimmed to that count. For example, with 4 knights and 1 lure the pool
	/// becomes [answer, lure, filler, filler].
	/// </summary>
	void setupTarget(int index)
	{
		// Reset dragons
		foreach (OpposingKnight knight in _activeKnights)
		{
			knight.Reset ();
			knight.visible = true;
			knight.bannerVisible = true;		
		}
		foreach (OpposingDragonTarget dragon in _dragonTargets)
			dragon.visible = false;
		// The front target is shown only once the dragon is idle; gameRunner shows it itself after
		// the landing wait.
		if (_dragon.state == OpposingDragon.State.Idle)
			_activeTargets [0].visible = true;

		List<string> answerPool = new List<string>();

		// Always the first entry, so the trim below can never remove it.
		answerPool.Add (_activeTargets [index].correctAnswer);

		_correctAnswers = new List<string>();
		_correctAnswers.AddRange(answerPool);

		// Add lure answers
		if (_currentDifficulty.knights == 2)
		{
			// Only 2 looks, do not clobber them all
			answerPool.Add (_activeTargets [index].lures [0]);
		}
		else
		{
			answerPool.AddRange (_activeTargets [index].lures);
		}

		// Fill in with other things
		for (int j = answerPool.Count; j < _currentDifficulty.knights; j++)
		{
			int tries = 0;
			// Filler is drawn from the same percentile slice of _wordList as the questions,
			// retrying up to 100 times to avoid duplicates in the pool.
			int index2 = (int)Random.Range(_currentDifficulty.lowestPercentile * _wordList.Count, _currentDifficulty.highestPercentile * _wordList.Count);
			while (answerPool.Contains(_wordList[index2]) && tries < 100)
			{
				index2 = (int)Random.Range (_currentDifficulty.lowestPercentile * _wordList.Count, _currentDifficulty.highestPercentile * _wordList.Count);
				tries++;
			}
			answerPool.Add(_wordList[index2]);
		}

		// Lures beyond the knight count are dropped first, so the answer is always on a knight.
		if (answerPool.Count > _activeKnights.Count)
			answerPool.RemoveRange(_activeKnights.Count, answerPool.Count - _activeKnights.Count);

		// Assign knight values
		foreach (OpposingKnight knight in _activeKnights)
		{
			// Drawing and removing gives each knight a distinct pool entry.
			knight.text = this.randomValue<string>(answerPool);
			answerPool.Remove(knight.text);
		}
	}

	/// <summary>
	/// Closes the wings when the landing event fires; they reopen in gameRunner when input opens.
	/// </summary>
	void onDragonLanded(OpposingDragon.State state)
	{
		if (state == OpposingDragon.State.Landing)
		{
			_dragon.leftWingOpen = false;
			_dragon.rightWingOpen = false;
			setupTarget (0);
		}
	}

	/// <summary>
	/// Main loop: each pass handles the current state, then yields one frame unless the game has
	/// ended. Per-frame work such as the AwaitingInput countdown therefore uses Time.deltaTime.
	/// </summary>
	IEnumerator gameRunner()
	{
		// Waits one frame so that the other components' Start methods have cached their sprites
		// and tweens before they are used.
		yield return 0;
		init();
		
		_menuBar.scoreReset ();
		_menuBar.time = _currentDifficulty.levelTime;
		_reserveTime = _config.reserveTime;
		
		// Set tweens in motion
		float duration = 0;
		foreach (TweenPosition tween in _backgroundParallaxTweens)
		{
			duration = Mathf.Max (duration, tween.duration);
			tween.PlayForward ();
		}
		
		_currentState = TestState.ShowingInfo;
		_infoPanel.show ();
		
		// ShowingInfo matches no branch, so the loop just yields each frame until OnDismissIntro
		// sets Starting.
		while (_currentState != TestState.GameComplete)
		{
			if (_currentState == TestState.Starting || _currentState == TestState.Idle)
			{	
				if (_currentState == TestState.Starting)
				{
					// Only Starting resets the bar maximum and the shot flag; Idle, reached
					// between rounds, skips this.
					_menuBar.maxTime = _currentDifficulty.levelTime;
					_shotFired = false;
				}
				init();
				
				// Generate new test
				_currentState = TestState.ShowingTest;
			}
			
			else if (_currentState == TestState.ShowingTest)
			{
				if (_menuBar.time <= 0)
				{
					_currentState = TestState.GameComplete;
				}
				else
				{
					// Variables
					setupTest();
					_roundTime = _currentDifficulty.roundTime;
				
					_fireball.Resize (0);
					_fireball.visible = true;
				
					// Setup knights
					foreach (OpposingKnight knight in _activeKnights)
					{
						knight.Move ();
					}
					// Gives the landing shake and the knights' move tweens time to finish before
					// answers are accepted.
					yield return new WaitForSeconds (_groundShakeTween.duration + 1);

					_dragon.leftWingOpen = true;
					_dragon.rightWingOpen = true;
					_activeTargets[0].visible = true;
					
					_responseTime = Time.time;
					
					// _roundTime was just reset to roundTime, so this flares to ratio 0, the
					// smallest fireball.
					_fireball.FlareUp (1f - _roundTime / _currentDifficulty.roundTime);
					
					_currentState = TestState.AwaitingInput;
				}
			}
			
			else if (_currentState == TestState.AwaitingInput)
			{
				_roundTime -= Time.deltaTime;
				// A pending shot holds off the timeout so that its hit can still be scored.
				if (_roundTime <= 0 && !_shotFired)
				{
					// Too slow
					_currentState = TestState.IncorrectAnswer;
				}
				else if (_roundTime > _currentDifficulty.roundTime)
				{
					// Correct hits add correctTime, so the remaining time is capped at the full
					// round time.
					_roundTime = _currentDifficulty.roundTime;
				}
				// The fireball grows as time drains. For example, with roundTime 10 and 2.5
				// seconds left, the ratio is 0.75.
				_fireball.Resize (1f - _roundTime / _currentDifficulty.roundTime);
				
				if (_menuBar.time <= 0)
				{
					// Once the level timer is out, the game ends when the reserve time is spent
					// and no shot is in flight.
					if (_reserveTime <= 0 && !_shotFired)
						_currentState = TestState.GameComplete;
					else
						_reserveTime -= Time.deltaTime;
				}
			}
			
			else if (_currentState == TestState.CorrectAnswer)
			{
				// A slain dragon counts as one correct round toward a level up.
				_audioPlayer.PlayOneShot (_stageCompleteClip);
				_stats.dragonsMurdered ++;
				_stats.currentCorrect ++;
				_stats.total ++;
				evaluateScore();
				_dragon.die ();
				_fireball.FlareUp (0);
				foreach (OpposingKnight knight in _activeKnights)
				{
					knight.bannerVisible = false;
					knight.Idle ();
				}
				_currentState = TestState.Transitioning;
			}
			
			else if (_currentState == TestState.IncorrectAnswer)
			{
				// A timeout counts as one incorrect round toward a level down.
				_audioPlayer.PlayOneShot (_breathFireClip);
				_stats.currentIncorrect ++;
				_stats.total ++;
				evaluateScore();
				_dragon.breathFire ();
				
				// Shake ground
				_groundShakeTween.delay = 0;
				_groundShakeTween.ResetToBeginning ();
				_groundShakeTween.PlayForward ();
				
				_fireball.FlareUp (0);
				foreach (OpposingKnight knight in _activeKnights)
				{
					knight.Retreat ();
				}
				
				_currentState = TestState.Transitioning;
			}
			
			else if (_currentState == TestState.Transitioning)
			{
				yield return new WaitForSeconds (1);
				// If the level timer ran out during this round, the game ends here instead of
				// starting a new round.
				if (_menuBar.time <= 0 && !_shotFired)
					_currentState = TestState.GameComplete;
				else
					_currentState = TestState.Idle;
			}
			
			if (_currentState != TestState.GameComplete)
			{
				yield return 0;
			}
		}

		// Play end sound
		_promptBar.exit ();
		_audioPlayer.PlayOneShot (_gameOverClip);

		foreach (OpposingKnight knight in _activeKnights)
		{
			knight.Retreat ();
		}
		_dragon.flyAway ();
		_fireball.visible = false;
		
		// Close out and calculate results
		yield return new WaitForSeconds(_dragon.GetComponent<TweenPosition>().duration);
		foreach (TweenPosition tween in _backgroundParallaxTweens)
		{
			tween.PlayReverse ();
		}
		
		_resultsPanel.resetStats ();
		_resultsPanel.addStat ("Score", _menuBar.score.ToString("N0"));

		float accuracy = 0;
		// Accuracy is per projectile hit. For example, 6 correct and 2 incorrect hits give 75%.
		if (_stats.correct + _stats.incorrect != 0)
			accuracy = (float)_stats.correct / (float)(_stats.incorrect + _stats.correct) * 100;
		_resultsPanel.addStat ("Accuracy", accuracy.ToString("N0") + "%");
		
		float responseSum = 0;
		foreach (float time in _stats.responseTimes)
		{
			responseSum += time;
		}
		if (_stats.responseTimes.Count > 0)
		{
			responseSum /= _stats.responseTimes.Count;
		}
		// The mean response time is formatted with two decimals, and leading zeros are stripped,
		// so 0.85 is shown as ".85".
		_resultsPanel.addStat ("Avg Response", responseSum.ToString("N2").TrimStart(new char[]{'0'}));
		
		_resultsPanel.addStat ("Dragons Slain", _stats.dragonsMurdered.ToString("N0"));
		
		_resultsPanel.showResults ();

		if (_currentSession != null)
			_currentSession.finishGame(_currentLevel, _menuBar.score);
	}

	/// <summary>
	/// A correct pick removes its word from _correctAnswers and fires with last set once none
	/// remain. At that point every knight is locked so no stray shot follows. Fire itself locks the
	/// chosen knight, so each knight fires at most once per target.
	/// </summary>
	void validateAnswer(OpposingKnight knight)
	{
		bool correct = false;
		if (_correctAnswers.Contains(knight.text))
		{
			// Remove this answer
			_correctAnswers.Remove(knight.text);

			knight.Fire (_activeTargets[0], true, _correctAnswers.Count == 0);

			if (_correctAnswers.Count == 0)
			{
				foreach (OpposingKnight k in _activeKnights)
					k.selectable = false;
			}
			
			// Response time is measured from when the current target became answerable, set in
			// gameRunner or after the previous target fell.
			_stats.responseTimes.Add (Time.time - _responseTime);
			correct = true;
		}
		
		if (!correct)
		{
			knight.Fire (_activeTargets[0], false, false);
		
			// Locks all knights when the incorrectTime change that onProjectileHit will apply
			// would leave one second or less.
			if (_roundTime + _currentDifficulty.incorrectTime <= 1)
			{
				foreach (OpposingKnight k in _activeKnights)
					k.selectable = false;
			}
		}
	}

	/// <summary>
	/// Scores a landed projectile and applies its time change to the round. Hits that arrive
	/// outside AwaitingInput are ignored. After the last correct hit on a target, the front target
	/// is removed. The next target is then loaded, or the round is marked correct if none remain.
	/// </summary>
	public void onProjectileHit(OpposingProjectile projectile, bool correct, bool last)
	{
		if (_currentState == TestState.AwaitingInput)
		{
			if (correct)
			{
				// Successive correct hits step through _correctClips, repeating the final clip
				// once the list runs out.
				if (_clipIndex >= _correctClips.Length)
					_clipIndex = _correctClips.Length - 1;
				_audioPlayer.PlayOneShot (_correctClips[_clipIndex]);
				_clipIndex++;

				_dragon.hurt();

				onScoreEvent(projectile.gameObject, _currentDifficulty.score.correct, true);
				_roundTime += _currentDifficulty.correctTime;
				_stats.correct ++;
			}
			else
			{
				// Play incorrect clip
				_audioPlayer.PlayOneShot (_incorrectClip);

				onScoreEvent(projectile.gameObject, _currentDifficulty.score.incorrect, true);
				_roundTime += _currentDifficulty.incorrectTime;
				_stats.incorrect ++;
		
				// Shake ground
				_groundShakeTween.delay = 0;
				_groundShakeTween.ResetToBeginning ();
				_groundShakeTween.PlayForward ();
			}
			_fireball.FlareUp (1f - _roundTime / _currentDifficulty.roundTime);
			
			if (_correctAnswers.Count == 0 && last)
			{
				_activeTargets.RemoveAt(0);
				if (_activeTargets.Count == 0)
				{
					_currentState = TestState.CorrectAnswer;
				}
				else
				{
					// The wing closed depends on the starting count. With 2 targets the left wing
					// closes. With 3, the left wing closes when 2 remain and the right wing when 1
					// remains.
					if (_totalTargets == 2 || (_totalTargets == 3 && _activeTargets.Count == 2))
					{
						_dragon.leftWingOpen = false;
					}
					else if (_totalTargets == 3)
					{
						_dragon.rightWingOpen = false;
					}
					_responseTime = Time.time;
					setupTarget (0);
				}
			}
			
			// Cleared on every handled hit so that the timeout and game-end checks resume.
			_shotFired = false;
		}
	}
			
	/// <summary>
	/// Clicks count only while waiting for input and only on a knight that is not locked.
	/// </summary>
	public void onKnightClicked(GameObject source)
	{
		if (_currentState == TestState.AwaitingInput && source.GetComponent<OpposingKnight>().selectable)
		{
			validateAnswer (source.GetComponent<OpposingKnight>());
			_audioPlayer.PlayOneShot (_arrowFireClip);
			_shotFired = true;
		}
	}
		
	/// <summary>
	/// A level down is checked before a level up. Both clear the round counters, so progress toward
	/// the other threshold restarts. The change adds levelDecrease or levelIncrease exactly as
	/// configured, and the result is clamped to between 0 and maxLevel.
	/// </summary>
	void evaluateScore()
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

		if (_currentLevel < 0)
		{
			_currentLevel = 0;
		}
		if (_currentLevel > _config.maxLevel)
		{
			_currentLevel = _config.maxLevel;
		}
	}

	/// <summary>
	/// Maps the level to a blend between the easiest and hardest settings. For example, level 5 of
	/// maxLevel 20 gives a ratio of 0.25.
	/// </summary>
	void init ()
	{
		_currentLevel = Mathf.Clamp (_currentLevel, 0, _config.maxLevel);
		float ratio = ((float)_currentLevel / (float)_config.maxLevel);
		_currentDifficulty = DifficultyHelper.AverageFields<Config.Difficulty, Config.Weights>(_config.lowestDifficulty, _config.highestDifficulty, _config.difficultyWeights, ratio);
		// The blended level time is rounded to a multiple of levelTimeRounding, so the timer shows
		// whole steps.
		DifficultyHelper.RoundUp (ref _currentDifficulty.levelTime, _config.levelTimeRounding);
	}
}
