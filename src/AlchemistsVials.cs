using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;


/// <summary>
/// Runs the vial rounds: it builds a solvable set of capacities, animates pours, scores each round
/// by speed and moves the level up or down.
/// </summary>
public class AlchemistsVials : GameFramework {
	[HideInInspector]
	public Config _config;
	
	/* These values are the immediate difficulty calculated from the level */
	public Config.Difficulty _currentDifficulty;

	/* Accumulated stats to determine score, time etc. */
	private Stats _stats;

	private TestState _currentState;
	private enum TestState {
		Starting,
		Idle,
		ShowingInfo,
		ShowingTest,
		AwaitingInput,
		CorrectAnswer,
		IncorrectAnswer,
		Transitioning,
		Skipping,
		GameComplete
	}

	public UIGrid _bottlesGrid;
	private AlchemistsVialsBottle[] _bottles;
	private AlchemistsVialsBottle _activeBottle;
	public float _bottleFillRate;
	public float _bottlesSlideDelay;

	public TweenPosition _cauldronTween;
	private AlchemistsVialsCauldron _cauldron;

	private int _targetVolume;
	private float _responseTime;

	private float _reserveTime;
	public float _answerHoldTime;

	public AudioClip _slideClip;
	public AudioClip _pourClip;
	public AudioClip _drainClip;
	public AudioClip _correctClip;
	public AudioClip _incorrectClip;
	public AudioClip _endGameClip;
	public AudioClip _finishClip;

	[ContextMenu("Save Config Now")]
	protected override void SaveConfig() {
		_config.Save<Config>("alchemistsVialsConfig.xml");
	}

	[ContextMenu("Load Config Now")]
	protected override void LoadConfig() {
		// A null load keeps the current config.
		Config v = _config.Load<Config>("alchemistsVialsConfig.xml", 
			"lowestDifficulty",
			"highestDifficulty",
			"difficultyWeights"
		);
		
		if (v != null) {
			_config = v;
		}
	}

	private void Start() {
		_bottles = _bottlesGrid.GetComponentsInChildren<AlchemistsVialsBottle>();

		// Sorted by name so that vial i receives capacity newVolumes[i] in setupTest.
		Array.Sort(_bottles, (left, right) => {
			return left.name.CompareTo(right.name);	
		});

		foreach (AlchemistsVialsBottle bottle in _bottles) {
			bottle.GetComponent<TweenPosition>().ResetToBeginning();
		}

		// Handlers go on every vial in the scene, not only on those under the grid.
		foreach (AlchemistsVialsBottle v in GameObject.FindObjectsOfType<AlchemistsVialsBottle>()) {
			v.onVialDragged += onVialDragged;
			v.onVialDropped += onVialDropped;
			v.onVialReturned += onVialReturned;
		}

		_cauldron = _cauldronTween.GetComponentInChildren<AlchemistsVialsCauldron>();
		_cauldronTween.ResetToBeginning();
		
		_menuBar.onRoundResettable += () => {
			return _currentState == TestState.AwaitingInput && _activeBottle == null;
		};
		// A reset drains every active vial, restarts the round clock and clears this round's pour
		// stats. It is refused while a vial is being dragged.
		_menuBar.onDoRoundReset += () => {
			if (_currentState != TestState.AwaitingInput || _activeBottle != null) {
				return false;
			}

			foreach (AlchemistsVialsBottle v in _bottles) {
				if (v.gameObject.activeSelf) {
					StartCoroutine(bottleFiller(v, null));
				}
			}

			_responseTime = Time.time;
			_stats.pours = 0;
			_stats.liquidTransferred = 0;
			return true;
		};

		_menuBar.onRoundSkippable += () => {
			return _currentState == TestState.AwaitingInput;
		};
		_menuBar.onDoRoundSkip += () => {
			_currentLevel = ApplyRestartOffset(_currentLevel, -2, _config.maxLevel);

			if (_currentState != TestState.AwaitingInput) {
				return false;
			}
			_currentState = TestState.Skipping;
			return true;
		};

		startGame();
	}

	public override void RestartGame() {
		startGame();
	}

	protected override void OnDismissIntro() {
		base.OnDismissIntro();

		_promptBar.text = Localization.Get("Prompt_AlchemistsVial");
		_promptBar.enter();

		_currentState = TestState.ShowingTest;
	}

	private void startGame() {
		calculateCurrentDifficulty();		
		// The restart offset comes from the current level's difficulty, so
		// calculateCurrentDifficulty must run first.
		_currentLevel = ApplyRestartOffset(_currentLevel, _currentDifficulty.restartRankOffset, _config.maxLevel);			

		_stats = new Stats();
		_stats.responseTimes = new List<float>();
		_currentState = TestState.Starting;

		if (_currentSession != null) {
			_currentSession.startGame();
		}
		
		StartCoroutine(gameRunner());
	}

	private void setupTest() {
		// Setup the new round
		int[] newVolumes = new int[_currentDifficulty.numVials];
		int[] volumes = new int[_currentDifficulty.numVials];

		// Allows up to 999 attempts. If none passes, the vials keep whatever capacities and target
		// they already had.
		int attempts = 1000;
		while ((attempts = attempts - 1) > 0) {
			float volumeRange = _currentDifficulty.volumeRange;

			// Capacities descend. The largest lies in [floor(maxVolume * maxVolumeRange),
			// maxVolume]. Each later one lies in [floor(prev * r * r), floor((prev + 1) * r) - 1],
			// where r is volumeRange, because the integer Random.Range excludes its upper bound.
			// With prev 20 and r 0.8, that range is 12 to 15.
			newVolumes[0] = UnityEngine.Random.Range(Mathf.FloorToInt(_currentDifficulty.maxVolume * _currentDifficulty.maxVolumeRange), _currentDifficulty.maxVolume + 1);
			for (int i = 1; i < newVolumes.Length; i++) {
				newVolumes[i] = UnityEngine.Random.Range(Mathf.FloorToInt(newVolumes[i - 1] * volumeRange * volumeRange), Mathf.FloorToInt((newVolumes[i - 1] + 1) * volumeRange));
			}

			// Euclid's algorithm runs on every pair, and gcm ends as the largest pairwise divisor.
			// The set is accepted only when every pair is coprime. Equal capacities set gcm to
			// their value and skip the rest of that row.
			int gcm = 0;
			for (int i = 0; i < volumes.Length; i++) {
				for (int j = i + 1; j < volumes.Length; j++) {
					int n = newVolumes[i], m = 0, t = newVolumes[j];

					if (n == t) {
						gcm = n;
						break;
					}

					while (t != 0) {
						m = n % t;
						n = t;
						t = m;
					}

					volumes[i] = n;
					gcm = Mathf.Max(gcm, n);
				}
			}

			if (gcm == 1) {
				int[] solution;
				int target;

				int numSteps = AlchemistsSolver.solve(_currentDifficulty.maxMoves, newVolumes, out solution, out target);

				// A set also needs a solver result above zero and a target different from the last
				// one, so an accepted set never repeats the previous round's target.
				if (numSteps > 0 && _targetVolume != target) {
					for (int i = 0; i < newVolumes.Length && i < _bottles.Length; i++) {
						if (!_bottles[i].gameObject.activeSelf) {
							_bottles[i].gameObject.SetActive(true);
						}

						_bottles[i].capacity = newVolumes[i];
						_bottles[i].fill = 0;
					}

					for (int i = newVolumes.Length; i < _bottles.Length; i++) {
						_bottles[i].gameObject.SetActive(false);
					}

					_bottlesGrid.Reposition();

					for (int i = 0; i < newVolumes.Length && i < _bottles.Length; i++) {
						_bottles[i].reset();
					}

					_cauldron.target = target;
					this._targetVolume = target;
					break;
				}
			}
		}
	}

	private void onVialDragged(AlchemistsVialsBottle bottle) {
		_activeBottle = bottle;
	}

	private void onVialReturned(AlchemistsVialsBottle bottle) {
		if (_activeBottle == bottle) {
			_activeBottle = null;
		}
	}

	/// <summary>
	/// Dropping a vial on itself does nothing. Otherwise all dragging and the cauldron's collider
	/// stay off until the pour animation finishes.
	/// </summary>
	private void onVialDropped(AlchemistsVialsBottle bottle, AlchemistsVialsBottle target) {
		if (bottle != target && bottle != null) {
			foreach (AlchemistsVialsBottle b in _bottles) {
				b.draggable = false;
			}

			_cauldron.collider.enabled = false;
			StartCoroutine(bottleFiller(bottle, target));
		}
	}

	/// <summary>
	/// There are three cases. With no destination, the source drains to zero. A source of capacity
	/// zero fills the destination to the brim. Otherwise the pour moves min(source fill, free room
	/// in the destination); for example, 7 poured into a 10 that holds 5 moves 5, leaving 2 and 10.
	/// </summary>
	private IEnumerator bottleFiller(AlchemistsVialsBottle source, AlchemistsVialsBottle dest) {
		float destFill = 0, destTarget = 0;
		float sourceFill = 0, sourceTarget = 0;

		if (dest == null) {
			sourceFill = source.fill;

			_audioPlayer.PlayOneShot(_drainClip);
		} else if (source.capacity == 0) {
			destFill = dest.fill;
			destTarget = dest.capacity;

			_audioPlayer.PlayOneShot(_pourClip);
		} else {
			destFill = dest.fill;
			sourceFill = source.fill;

			float remainder = Mathf.Min(source.fill, dest.capacity - destFill);
			
			if (remainder == 0) {
				destTarget = destFill;
				sourceTarget = sourceFill;
			} else if (remainder < 0) {
				destTarget = dest.capacity;
				sourceTarget = -remainder;
				
				_audioPlayer.PlayOneShot(_pourClip);
				_audioPlayer.PlayOneShot(_drainClip);
			} else {
				sourceTarget = sourceFill - remainder;
				destTarget = dest.fill + remainder;

				_audioPlayer.PlayOneShot(_pourClip);
				_audioPlayer.PlayOneShot(_drainClip);
			}

			// Pour stats count only vial-to-vial pours, not drains or fills from a zero-capacity
			// source.
			_stats.liquidTransferred += (int)remainder;
			_stats.pours++;
		}

		float time = 0f;

		while (time < 1) {
			// Progress reaches 1 after about 1 / _bottleFillRate seconds, e.g. half a second at
			// rate 2. fixedDeltaTime is the lowest rate used.
			time += Time.deltaTime * Mathf.Max(Time.fixedDeltaTime, _bottleFillRate);

			if (dest) {
				dest.fill = Mathf.Clamp(
					Mathf.SmoothStep(destFill, destTarget, time), 
					0, 
					dest.capacity
				);
			}

			if (source.capacity > 0) {
				source.fill = Mathf.Clamp(
					Mathf.SmoothStep(sourceFill, sourceTarget, time), 
					0, 
					source.capacity
				);
			}

			yield return 0;
		}

		// Sets the exact end values, including on a zero-capacity source, which the loop never
		// animates.
		source.fill = sourceTarget;
		
		if (dest) {
			dest.fill = destTarget;
		}

		foreach (AlchemistsVialsBottle v in _bottles) {
			v.draggable = true;

			// The state check lets only the first matching vial score, and only while awaiting
			// input.
			if (v.gameObject.activeSelf && v.fill == _targetVolume && _currentState == TestState.AwaitingInput) {
				_currentState = TestState.CorrectAnswer;
				
				float roundTime = Time.time - _responseTime;

				// The speed ratio is estRound / roundTime. Below incorrectMult the round counts
				// toward a level down; at or above correctMult it counts toward a level up; in
				// between it counts toward neither.
				if (_currentDifficulty.time.estRound / roundTime < _currentDifficulty.time.incorrectMult) {
					_stats.currentIncorrect++;
				} else if (_currentDifficulty.time.estRound / roundTime >= _currentDifficulty.time.correctMult) {
					_stats.currentCorrect++;
				}

				// Score = correct + correct * scoreMod * max(1 - roundTime / estRound,
				// -penaltyClamp), truncated. With correct 100, scoreMod 0.5 and estRound 20, a 10
				// s round gives 125. A 60 s round gives 1 - 3 = -2, clamped to -0.5 by a
				// penaltyClamp of 0.5, so 75.
				onScoreEvent(v.gameObject, (int)(
					_currentDifficulty.score.correct + 
					(_currentDifficulty.score.correct * 
					_currentDifficulty.time.scoreMod * 
					Mathf.Max(1f - (roundTime / _currentDifficulty.time.estRound), -_currentDifficulty.time.penaltyClamp))
				), true);
			}
		}

		_cauldron.collider.enabled = true;
	}

	private IEnumerator gameRunner() {
		// Wait until intro is over
		yield return 0;

		calculateCurrentDifficulty();

		// Initialize game 
		_menuBar.scoreReset();
		_menuBar.maxRound = _currentDifficulty.numRounds;
		_menuBar.round = 1;

		_reserveTime = _config.reserveTime;
		_responseTime = 0;

		// Begin gameplay loop
		while (_currentState != TestState.GameComplete) {
			if (_currentState == TestState.Starting || _currentState == TestState.Idle) {
				calculateCurrentDifficulty();

				setupTest();

				if (_currentState == TestState.Starting) {
					_currentState = TestState.ShowingInfo;
					_infoPanel.show();
				} else {
					_currentState = TestState.ShowingTest;
				}
			} else if (_currentState == TestState.ShowingTest) {
				// Change the prompt bar so the user knows what they have to
				// do
				_promptBar.enter();

				// Reset everything into place if we were previously transitioning
				_cauldronTween.PlayForward();
				
				float bottleTweenDelay = 0;
				float bottleTweenDur = 0;

				foreach (AlchemistsVialsBottle v in _bottles) {
					if (!v.gameObject.activeSelf) {
						continue;
					}

					v.draggable = false;

					// Each vial's delay is the cauldron's duration plus a stagger that grows by
					// _bottlesSlideDelay per active vial.
					bottleTweenDur = v.slideOn(_cauldronTween.duration + bottleTweenDelay) - _cauldronTween.duration;
					bottleTweenDelay += _bottlesSlideDelay;
				}

				yield return new WaitForSeconds(
					// Wait for cauldron to tween into view, then react for 
					// the react time and go
					_cauldronTween.duration + bottleTweenDur
				);

				foreach (AlchemistsVialsBottle v in _bottles) {
					v.draggable = true;
				}
				
				// The round clock starts only after the slide-in, so animation time is not scored.
				_responseTime = Time.time;
				_currentState = TestState.AwaitingInput;
			} else if (_currentState == TestState.AwaitingInput) {
				// Idle through until the user drops the final piece of the
				// puzzle

			} else if (_currentState == TestState.CorrectAnswer) {
				// Response times are averaged for the results panel.
				_stats.responseTimes.Add(Time.time - _responseTime);
				_responseTime = Time.time;

				_audioPlayer.PlayOneShot(_correctClip);
				evaluateScore();

				// Set me up for the next round
				_stats.poursTotal += _stats.pours;
				_stats.liquidTransferredTotal += _stats.liquidTransferred;
				_stats.pours = 0;
				_stats.liquidTransferred = 0;
				_currentState = TestState.Transitioning;
			} else if (_currentState == TestState.IncorrectAnswer) {
				_stats.responseTimes.Add(Time.time - _responseTime);
				_responseTime = Time.time;

				_audioPlayer.PlayOneShot(_incorrectClip);
				evaluateScore();

				// Set me up for the next round
				_currentState = TestState.AwaitingInput;
			} else if (_currentState == TestState.Transitioning || _currentState == TestState.Skipping) {
				// Start hiding the test and getting into position for the
				// next one, or to show the results
				foreach (AlchemistsVialsBottle v in _bottles) {
					v.draggable = false;
				}
				_cauldronTween.PlayReverse();

				float delay = this._answerHoldTime;
				float duration = 0;

				// Slide-off is staggered the same way, starting after _answerHoldTime. The wait
				// uses the duration returned for the last vial.
				foreach (AlchemistsVialsBottle v in _bottles) {
					duration = v.slideOff(delay);
					delay += _bottlesSlideDelay;
				}

				yield return new WaitForSeconds(
					// Wait for the next test to be in place, or to receive
					// the lack of it
					_cauldronTween.duration + duration
				);

				// Only a completed round advances the round counter. A skip returns to Idle and
				// replays the same round number with a new puzzle.
				if (_currentState == TestState.Transitioning) {
					if (_menuBar.round + 1 <= _menuBar.maxRound) {
						_menuBar.round++;
						_currentState = TestState.Idle;
					} else {
						// End of the session, time to wrap up
						_currentState = TestState.GameComplete;
					}
				} else {
					_currentState = TestState.Idle; 
				}
			}

			if (_currentState != TestState.GameComplete) {
				yield return 0;
			}
		}

		// End game
		_audioPlayer.PlayOneShot(_finishClip);
		_promptBar.exit();

		_resultsPanel.resetStats();
		_resultsPanel.addStat("Score", _menuBar.score.ToString("N0"));
		_resultsPanel.addStat("Pours", _stats.poursTotal.ToString("N0"));
		float responseSum = 0;

		foreach (float time in _stats.responseTimes) {
			responseSum += time;
		}

		// With no recorded responses the average stays 0.
		if (_stats.responseTimes.Count > 0) {
			responseSum /= _stats.responseTimes.Count;
		}

		// TrimStart drops the leading zero, so "0.75" becomes ".75".
		_resultsPanel.addStat("Avg Response", responseSum.ToString("N2").TrimStart('0'));
		_resultsPanel.addStat("Fluid Transferred", _stats.liquidTransferredTotal.ToString("N0"));
		_resultsPanel.showResults();

		if (_currentSession != null) {
			_currentSession.finishGame(_currentLevel, _menuBar.score);
		}
	}

	private void evaluateScore() {
		// Calculate new level based off threshold
		if (_stats.currentIncorrect >= _currentDifficulty.score.levelDown) {
			_stats.currentCorrect = 0;
			_stats.currentIncorrect = 0;

			_currentLevel += _config.levelDecrease;
		} else if (_stats.currentCorrect >= _currentDifficulty.score.levelUp) {
			_stats.currentCorrect = 0;
			_stats.currentIncorrect = 0;

			_currentLevel += _config.levelIncrease;
		}

		if (_currentLevel < 0) {
			_currentLevel = 0;
		}

		if (_currentLevel > _config.maxLevel) {
			_currentLevel = _config.maxLevel;
		}
	}

	private void calculateCurrentDifficulty() {
		_currentLevel = Mathf.Clamp(
			_currentLevel, 
			0, 
			_config.maxLevel
		);
			
		// maxLevel must be above zero. For example, level 5 of maxLevel 20 gives t = 0.25, which
		// is passed along with both difficulty ends and the weights.
		float t = (float)_currentLevel / (float)_config.maxLevel;

		_currentDifficulty = DifficultyHelper.AverageFields<Config.Difficulty, Config.Weights>(
			_config.lowestDifficulty, 
			_config.highestDifficulty, 
			_config.difficultyWeights, 
			t
		);

		// levelTime is rounded to levelTimeRounding only after averaging.
		DifficultyHelper.Round(ref _currentDifficulty.levelTime, _config.levelTimeRounding);
	}

	[Serializable]
	public class Config : GameFramework.XmlConfig {
		// Difficulty start, end and weights
		[DifficultyAttribute(DifficultyAttribute.Difficulty.Lowest)]
		public Difficulty lowestDifficulty;
		[DifficultyAttribute(DifficultyAttribute.Difficulty.Highest)]
		public Difficulty highestDifficulty;
		[DifficultyAttribute(DifficultyAttribute.Difficulty.Weights)]
		public Weights difficultyWeights;

		// The maximum level of difficulty
		[TooltipAttribute("The maximum difficulty level")]
		public int maxLevel;
		// Number of levels to increase once the levelUp condition is triggered
		[TooltipAttribute("Number of levels to increase once the @Scoring.levelUp is triggered")]
		public int levelIncrease;
		// Number of levels to decrease once the levelDown condition is triggered
		[TooltipAttribute("Number of levels to decrease once the @Scoring.levelUp is triggered")]
		public int levelDecrease;

		// Display time for correct/incorrect answers
		[TooltipRangeAttribute("Display time for correct/incorrect answers", 0, 10)]
		public float answerDisplayTime;

		// Prompt to show when awaiting input
		[TooltipAttribute("Prompt to show when awaiting answers")]
		public string awaintingAnswersPrompt;

		// Reserve time to input
		[TooltipAttribute("Reserve Time to input")]
		public float reserveTime;

		// Round the total level time to N seconds
		[TooltipRangeAttribute("Round the averaged time to N seconds", 1, 120)]
		public float levelTimeRounding = 5;
		// Round the scoring to multiples of N
		[TooltipRangeAttribute("Round the current scoring to multiples of N", 1, 10000)]
		public int levelScoreRounding = 10;

		[Serializable]
		public class Difficulty {
			// Max volume
			[TooltipRangeAttribute("Max Volume", 5, 99)]
			public int maxVolume;
			// How far from the max volume the next lowest can be in terms of percentage
			[TooltipRangeAttribute("Deviation between max volume and next lowest", 0.5f, 1.0f)]
			public float maxVolumeRange;
			// How far from one another each bottle must be in terms of percentage
			[TooltipRangeAttribute("Deviation between max volume and next lowest", 0.5f, 0.9f)]
			public float volumeRange;
			// Maximum number of moves to complete the task
			[TooltipRangeAttribute("Maximum number of moves to solve", 1, 1000)]
			public int maxMoves;
			// Number of vials to use
			[TooltipRangeAttribute("Number of vials to use", 2, 3)]
			public int numVials;
			// Number of rounds to give when starting on this level
			[TooltipRangeAttribute("Number of rounds to give when starting on this level", 1, 100)]
			public int numRounds;

			// Issue scoring
			public Scoring score;
			[Serializable]
			public class Scoring {
				// User defined
				// What bonus score to award if the user answers correctly
				[TooltipAttribute("Correct Score")]
				public int correct;
				// [-correct] What penalty score to award if the user answers incorrectly
				[TooltipAttribute("Incorrect Score")]
				public int incorrect;

				// Number of correct answers before increasing difficulty
				[TooltipAttribute("Number of correct answers to trigger a level up")]
				public int levelUp;
				// Number of incorrect answers before easying difficulty
				[TooltipAttribute("Number of incorrect answers to trigger a level down")]
				public int levelDown;
			}

			// Timing numbers
			public Timing time;
			[Serializable]
			public class Timing {
				// Estimated response time for the challenge
				[TooltipAttribute("Estimated round time")]
				public int estRound;
				// Maximum value to add on to the maximum or subtract from the
				// minimum for score calculation
				[TooltipAttribute("Score modifier")]
				public float scoreMod;
				// Minimum value to clamp negative score values to
				[TooltipAttribute("Percentage difference for 'incorrect' answer")]
				public float penaltyClamp;
				// [Correct/Safe] Time must be [Estimated/Max - This] less than [Estimated/Max]
				[TooltipAttribute("Percentage difference needed for 'correct' answer")]
				public float correctMult;
				// [Incorrect/Safe] Time must be [Estimated/Max - This] greater than [Estimated/Max]
				[TooltipAttribute("Percentage difference for 'incorrect' answer")]
				public float incorrectMult;
			}

			// The total time each level will take (based on timer.estimatedResponseTime)
			[TooltipAttribute("The total time at the current difficulty level")]
			public float levelTime;

			// Determines that level to start the player on after restarting the game
			public int restartRankOffset = 0;
		}

		[Serializable]
		public class Weights {
			// Test infromation
			public AnimationCurve maxVolume;
			public AnimationCurve maxVolumeRange;
			public AnimationCurve volumeRange;
			public AnimationCurve maxMoves;
			public AnimationCurve numVials;
			public AnimationCurve numRounds;
			public Scoring score;
			[Serializable]
			public class Scoring {
				public AnimationCurve correct;
				public AnimationCurve incorrect;
				public AnimationCurve levelUp;
				public AnimationCurve levelDown;
			}
			// Timing numbers
			public Timing time;
			public AnimationCurve levelTime;
			[Serializable]
			public class Timing {
				/* Seconds */
				public AnimationCurve estRound;

				// Maximum value to add on to the maximum or subtract from the
				// minimum for score calculation
				public AnimationCurve scoreMod;
				// Minimum value to clamp negative score values to
				public AnimationCurve penaltyClamp;

				// [Correct/Safe] Time must be [Estimated/Max - This] less than [Estimated/Max]
				public AnimationCurve correctMult;
				// [Incorrect/Safe] Time must be [Estimated/Max - This] greater than [Estimated/Max]
				public AnimationCurve incorrectMult;
			}

			public AnimationCurve restartRankOffset;
		}
	}

	/// <summary>
	/// currentCorrect and currentIncorrect count fast and slow rounds since the last level change.
	/// pours and liquidTransferred cover the current round only.
	/// </summary>
	[Serializable]
	private class Stats {
		public int currentCorrect;
		public int currentIncorrect;

		public int correct, incorrect, total;

		public List<float> responseTimes;

		public int liquidTransferred;
		public int pours;
		public int liquidTransferredTotal;
		public int poursTotal;
	}
}
