/*
 * Runs a word-category matching game. A text file of comma-separated lines is built into a
 * category tree, and each round labels the nests on one branch with distinct categories. The
 * mother bird then shows a word reached by walking down from one of those categories, and the
 * player must match it to its nest. The gameRunner coroutine is a per-frame state machine over
 * TestState, and the mother bird's callbacks move the state on when she leaves, reaches or returns
 * from a nest. Difficulty is recomputed from _currentLevel each round, and evaluateScore moves
 * that level after streaks of right or wrong answers. When the timer and reserve time run out, the
 * runner plays the exit and reports score, accuracy and response times.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class NestingBirds : GameFramework
{
	/// <summary>
	/// Settings read from nestingBirdsConfig.xml; calculateCurrentDifficulty combines the lowest
	/// and highest Difficulty sets with the Weights curves according to the current level.
	/// </summary>
	[Serializable]
	public class Config : XmlConfig
	{
		/// <summary>
		/// One set of tunable values; _currentDifficulty holds the set derived for the current
		/// level.
		/// </summary>
		[Serializable]
		public class Difficulty
		{
			[TooltipRange ("Number of nests", 3, 6)] public int nests;
			/// <summary>
			/// setupTest pads _answerPool with repeats up to this count, so it is the number of
			/// prompts before the nests are relabeled, unless a level change empties the pool
			/// first.
			/// </summary>
			[TooltipRange ("Number of answers per sets of nests", 3, 20)] public int answers;
			/// <summary>
			/// Maximum number of steps setupTest walks down the category tree from the root when
			/// picking each nest label.
			/// </summary>
			[TooltipRange ("How discrete the question is (e.g. number of subcategories)", 2, 20)] public int discreteness;
			/// <summary>
			/// Maximum number of steps gameRunner walks down from the correct nest's category to
			/// pick the prompt word.
			/// </summary>
			[TooltipRange ("How related the non-answers can be", 1, 20)] public int relatedness;
			
			[Serializable]
			public class Scoring
			{
				[Tooltip ("Correct Score")] public int correct;
				[Tooltip ("Incorrect Score")] public int incorrect;
				[Tooltip ("Number of correct answers to trigger a level up")] public int levelUp;
				[Tooltip ("Number of incorrect answers to trigger a level down")] public int levelDown;
			};
			
			public Scoring score;
			[Tooltip ("The total time at the current difficulty level")] public float levelTime;
			/// <summary>
			/// Passed to ApplyRestartOffset with the current level each time startGame runs.
			/// </summary>
			public int restartRankOffset;
		};

		/// <summary>
		/// One AnimationCurve per Difficulty field, passed to DifficultyHelper.AverageFields
		/// alongside the two endpoint sets.
		/// </summary>
		[Serializable]
		public class Weights
		{
			public AnimationCurve nests;
			public AnimationCurve answers;
			public AnimationCurve discreteness;
			public AnimationCurve relatedness;
			
			[Serializable]
			public class Scoring
			{
				public AnimationCurve correct;
				public AnimationCurve incorrect;
				public AnimationCurve levelUp;
				public AnimationCurve levelDown;
			};
			
			public Scoring score;
			public AnimationCurve levelTime;
			public AnimationCurve restartRankOffset;
		};

		[DifficultyAttribute (DifficultyAttribute.Difficulty.Lowest)] public Difficulty lowestDifficulty;
		[DifficultyAttribute (DifficultyAttribute.Difficulty.Highest)] public Difficulty highestDifficulty;
		[DifficultyAttribute (DifficultyAttribute.Difficulty.Weights)] public Weights difficultyWeights;
		/// <summary>
		/// Upper bound for _currentLevel and the divisor that turns the level into a 0 to 1 ratio.
		/// </summary>
		[Tooltip ("The maximum difficulty level")] public int maxLevel;
		/// <summary>
		/// Added to _currentLevel by evaluateScore on a level up.
		/// </summary>
		[Tooltip ("Number of levels to increase once the @Scoring.levelUp is triggered")] public int levelIncrease;
		/// <summary>
		/// evaluateScore also adds this value, rather than subtracting it, on a level down, so its
		/// sign sets the direction.
		/// </summary>
		[Tooltip ("Number of levels to decrease once the @Scoring.levelUp is triggered")] public int levelDecrease;
		/// <summary>
		/// Localization key for the prompt bar text shown with each word.
		/// </summary>
		public string promptString;
		/// <summary>
		/// Only counted down once the menu bar time has reached zero.
		/// </summary>
		[Tooltip ("Reserve Time at end of level")] public float reserveTime;

		[TooltipRange ("Round the averaged time to N seconds", 1f, 120f)]
		public float levelTimeRounding = 5.0f;

		[TooltipRange ("Round the current scoring to multiples of N", 1, 10000)]
		public int levelScoreRounding = 10;
	}
	
	[HideInInspector] public Config _config;
	/// <summary>
	/// Only calculateCurrentDifficulty replaces this; everything else reads it.
	/// </summary>
	public Config.Difficulty _currentDifficulty;

	[ContextMenu ("Save Config Now")]
	protected override void SaveConfig ()
	{
		_config.Save<Config>("nestingBirdsConfig.xml");
	}

	[ContextMenu ("Load Config Now")]
	protected override void LoadConfig ()
	{
		// When Load returns null, the existing config is kept.
		Config newConfig = _config.Load<Config> ("nestingBirdsConfig.xml",
		                                 "lowestDifficulty",
		                                 "highestDifficulty",
		                                 "difficultyWeights");
		if (newConfig != null) {
			_config = newConfig;
		}
	}
	
	/// <summary>
	/// _trunkDistance must be read from the trunk tween's original end points before setupTest
	/// overwrites both. The four mother bird callbacks hooked up here drive the state changes the
	/// runner waits for.
	/// </summary>
	private void Start()
	{
		_bottomBranchTween.ResetToBeginning ();
		_treeTween.ResetToBeginning ();
		_trunkDistance = _trunkTween.to - _trunkTween.from;
		_motherBird = FindObjectOfType<NestingMotherBird> ();
		_motherBird.onFlyToNest += onBirdFlyToNest;
		_motherBird.onReachedNest += onBirdReachedNest;
		_motherBird.onFlyBack += onBirdFlyBack;
		_motherBird.onReachedPerch += onBirdReachedPerch;
		_audioPlayer.clip = _ambientClip;
		_audioPlayer.loop = true;
		_answerPool = new List<WordCategory> ();
		// On resume, ambient audio restarts only if the game has not ended, because game over
		// stops it.
		_menuBar.onPauseOrResume += delegate (bool paused) {
			if (paused) {
				_audioPlayer.Pause ();
			} else if (_currentState != TestState.GameComplete) {
				_audioPlayer.Play ();
			}
		};
		startGame ();
	}
	
	/// <summary>
	/// A restart is only honoured once the current game has reached GameComplete.
	/// </summary>
	public override void RestartGame()
	{
		if (_currentState == TestState.GameComplete) {
			startGame ();
		}
	}

	/// <summary>
	/// Dismissing the info panel starts play: the timer's maximum comes from the current levelTime,
	/// and the state moves to Starting, which gameRunner picks up.
	/// </summary>
	protected override void OnDismissIntro()
	{
		base.OnDismissIntro ();
		if (_currentState == TestState.ShowingInfo) {
			_menuBar.maxTime = _currentDifficulty.levelTime;
			_evaluatingAnswer = false;
			_currentState = TestState.Starting;
		}
	}
	
	/// <summary>
	/// The Starting state set here is replaced by ShowingInfo after the runner's first frame, so
	/// play waits for OnDismissIntro.
	/// </summary>
	private void startGame()
	{
		calculateCurrentDifficulty ();
		_currentLevel = ApplyRestartOffset (_currentLevel, _currentDifficulty.restartRankOffset, _config.maxLevel);
		if (_currentSession != null) {
			_currentSession.startGame();
		}
		_stats = new Stats ();
		_stats.responseTimes = new List<float> ();
		_currentState = TestState.Starting;
		StartCoroutine (gameRunner());
	}
	
	/// <summary>
	/// Node of the word tree: a word and its children keyed by word. A node for a word that heads
	/// its own line is shared, so it can sit under several parents.
	/// </summary>
	private class WordCategory
	{
		public string word;
		public Dictionary<string, WordCategory> categories;
		
		public WordCategory(string _word)
		{
			word = _word;
			categories = new Dictionary<string, WordCategory> ();
		}
	}

	public TweenPosition _bottomBranchTween;
	public TweenPosition _treeTween;
	public TweenPosition _trunkTween;
	/// <summary>
	/// Offset between the trunk tween's original end points; setupTest moves the trunk by its y
	/// once per branch index.
	/// </summary>
	private Vector3 _trunkDistance;
	/// <summary>
	/// setupTest indexes this by the wanted nest count minus the first branch's count, so the
	/// branches must grow by one nest per index.
	/// </summary>
	public NestingBranch[] _branches;
	private NestingBranch _currentBranch;
	private NestingMotherBird _motherBird;
	/// <summary>
	/// Categories still to be asked, with the front entry as the next answer; emptying it makes the
	/// next setupTest relabel the nests.
	/// </summary>
	private List<WordCategory> _answerPool;
	/// <summary>
	/// The nest whose label matches the current answer, compared by reference when the bird takes
	/// off or lands.
	/// </summary>
	private NestingNest _correctAnswer;
	public TextAsset _wordsFile;

	/// <summary>
	/// Copied from config at the start of each run.
	/// </summary>
	private float _reserveTime;
	
	/// <summary>
	/// Moves the trunk to the branch for the current nest count. Only when _answerPool is empty
	/// does it give that branch's nests distinct category labels and refill the pool.
	/// </summary>
	private void setupTest()
	{
		// Example: if the first branch has 3 nests and the difficulty asks for 5, level is 2, the
		// third branch is used, and the trunk's target y is twice _trunkDistance.y.
		int level = _currentDifficulty.nests - _branches[0].nests.Length;
		_trunkTween.from = _trunkTween.transform.localPosition;
		_trunkTween.to = new Vector3 (-35.0f, _trunkDistance.y * level, 0.0f);
		_trunkTween.tweenFactor = 0;
		_currentBranch = _branches [level];
		List<WordCategory> traversal = new List<WordCategory> ();
		// A copy, so shuffling changes which nest gets each label without reordering the branch's
		// own array.
		List<NestingNest> nests = new List<NestingNest> (_currentBranch.nests);
		if (_answerPool.Count == 0) {
			shuffle(nests);
		
			foreach (NestingNest nest in nests) {
				nest.text = string.Empty;
			}

			// Words already used, either a leaf the walk ended on or the label itself, so later
			// walks stop before reaching them.
			List<string> chosenOne = new List<string>();
			// Index of the nest to label next; a rejected try decrements it before the shared
			// increment, so the same nest is tried again.
			int offset = _answerPool.Count;
			while (_answerPool.Count < nests.Count) {
				WordCategory subWord = _allWords;
				traversal.Clear ();
				// Random walk from the root of at most discreteness steps, stopping early at a
				// leaf or at a node already used.
				for (int i = 0; i < _currentDifficulty.discreteness; ++i) {
					if (subWord.categories.Keys.Count == 0 || chosenOne.Contains(subWord.word) || _answerPool.Contains(subWord)) {
						break;
					}
					
					traversal.Add (subWord);
					List<string> test = new List<string> ();
					foreach (KeyValuePair<string, WordCategory> pair in subWord.categories) {
						// Each child is added once plus once per child of its own, so a child with
						// 3 children is four times as likely to be picked as a leaf.
						for (int j = 0; j <= pair.Value.categories.Count; ++j) {
							test.Add (pair.Key);
						}
					}
					subWord = subWord.categories [randomValue (test)];
				}
				// The label is the last node the walk passed through, the parent of where it
				// stopped; after a single step this is the root, which the next test rejects.
				WordCategory disjoint = traversal [Mathf.Max (0, traversal.Count - 1)];
				// A try is rejected when the label is the root or either end of the walk is
				// already used.
				if (disjoint == _allWords || chosenOne.Contains (disjoint.word) || chosenOne.Contains(subWord.word) || _answerPool.Contains(disjoint) || _answerPool.Contains(subWord)) {
					--offset;
				} else {
					// If the walk ended on a leaf, that leaf is blocked; otherwise the label
					// itself is, which also stops later walks from entering it.
					if (subWord.categories.Count == 0) {
						chosenOne.Add (subWord.word);
					} else {
						chosenOne.Add (disjoint.word);
					}
					nests [offset].text = disjoint.word;
					_answerPool.Add (disjoint);
				}
				++offset;
			}
			
			offset = _answerPool.Count;
			// Pads the pool with random repeats of the labels. With 4 nests and answers 10, the
			// pool holds 10 entries; if answers is below the nest count, it keeps one entry per
			// nest.
			while (_answerPool.Count < _currentDifficulty.answers) {
				_answerPool.Add (randomValue (_answerPool));
				++offset;
			}

			// gameRunner takes answers from the front, so this sets the question order.
			shuffle(_answerPool);
		}
	}
	
	/// <summary>
	/// Veto hook for the mother bird: returning false keeps her on the perch unless the game is
	/// waiting for an answer. _evaluatingAnswer is set even when the flight is refused.
	/// </summary>
	private bool onBirdFlyToNest(NestingNest nest)
	{
		_evaluatingAnswer = true;
		if (_currentState != TestState.AwaitingInput) {
			return false;
		}
		foreach (NestingNest otherNests in _currentBranch.nests) {
			otherNests.collider.enabled = false;
		}
		// The answer sound plays at take-off, before the landing is scored.
		_audioPlayer.PlayOneShot (_correctAnswer == nest ? _correctClip : _incorrectClip);
		return true;
	}
	
	/// <summary>
	/// Hands the result to the runner through the CorrectAnswer or IncorrectAnswer state. Returning
	/// true keeps the bird at the nest, and false sends her to the fly-away target.
	/// </summary>
	private bool onBirdReachedNest(NestingNest nest)
	{
		_stats.total++;
		if (_correctAnswer == nest) {
			_audioPlayer.PlayOneShot(_genericCorrectClip);
			onScoreEvent(nest.gameObject, _currentDifficulty.score.correct, true);
			_currentState = TestState.CorrectAnswer;
			_promptBar.enter();
			return true;
		} else {
			_audioPlayer.PlayOneShot(_genericIncorrectClip);
			onScoreEvent(nest.gameObject, _currentDifficulty.score.incorrect, true);
			_currentState = TestState.IncorrectAnswer;
			_promptBar.enter();
		}
		return false;
	}
	
	/// <summary>
	/// Runs when the bird is back on the perch after a reverse flight; Idle makes the runner set up
	/// the next question.
	/// </summary>
	private bool onBirdFlyBack(NestingNest nest)
	{
		foreach (NestingNest otherNests in _currentBranch.nests) {
			otherNests.collider.enabled = true;
		}
		if (_currentState == TestState.Transitioning) {
			_currentState = TestState.Idle;
		}
		return true;
	}
	
	/// <summary>
	/// From Transitioning, this goes to ShowingTest while answers remain, or to Idle with false
	/// when the pool is empty. In onFlyFinished, the return value decides whether the bird flies
	/// back to the perch.
	/// </summary>
	private bool onBirdReachedPerch(NestingNest nest)
	{
		foreach (NestingNest otherNests in _currentBranch.nests) {
			otherNests.collider.enabled = true;
		}
		if (_currentState == TestState.Transitioning) {
			if (_answerPool.Count == 0) {
				_currentState = TestState.Idle;
				return false;
			}
			_currentState = TestState.ShowingTest;
		}
		return _currentState != TestState.GameComplete;
	}

	/// <summary>
	/// Root of the tree: the category on the first line with a non-empty first field.
	/// </summary>
	private WordCategory _allWords;
	/// <summary>
	/// Every category node keyed by its first-field word, so children that name a category link to
	/// the same node.
	/// </summary>
	private Dictionary<string, WordCategory> _allCategories;
	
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
	/// currentCorrect and currentIncorrect count since the last level change; correct, incorrect
	/// and responseTimes cover the whole game.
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
	};
	private Stats _stats;
	
	public AudioClip _correctClip;
	public AudioClip _genericCorrectClip;
	public AudioClip _incorrectClip;
	public AudioClip _genericIncorrectClip;
	public AudioClip _sequenceCompleteClip;
	public AudioClip _gameOverClip;
	public AudioClip _ambientClip;
	
	/// <summary>
	/// True from the moment the bird starts toward a nest until the runner's Transitioning step
	/// clears it; while true, the game cannot end on time.
	/// </summary>
	private bool _evaluatingAnswer;

	/// <summary>
	/// Waits a frame, builds the word tree once, shows the info panel, then steps the state machine
	/// once per frame until GameComplete, and finally plays the exit and fills the results panel.
	/// </summary>
	private IEnumerator gameRunner()
	{
		// After this yield, every other component's Start has run, including NestingBranch's,
		// whose nests setupTest reads.
		yield return 0;
		if (_allWords == null) {
			// Strips double quotes and surrounding whitespace from one field; firstWord does the
			// same for a line's first field.
			Func<string, string> trimWord = delegate (string word) {
				return word.Replace ("\"", string.Empty).Trim ();
			};
			
			Func<string, string> firstWord = delegate (string word) {
				return word.Split (',') [0].Replace ("\"", string.Empty).Trim ();
			};
			
			// First pass: one node per line with a non-empty first field. A repeated first word
			// makes Dictionary.Add throw.
			string[] lines = _wordsFile.text.Replace ("\r", string.Empty).Split ('\n');
			_allCategories = new Dictionary<string, WordCategory> ();
			
			foreach (string line in lines) {
				string[] data = line.Split (',');
				
				if (data == null || data.Length == 0 || string.IsNullOrEmpty (data [0])) {
					continue;
				}
				
				WordCategory category = new WordCategory (firstWord (line));
				_allCategories.Add (category.word, category);
				
				if (_allCategories.Count == 1) {
					_allWords = category;
				}
			}
			
			// Second pass links children. A field naming a category reuses that node, any other
			// field becomes a new leaf, and empty fields and repeats within a line are skipped.
			// Example: with lines animal,dog,bird and bird,robin, animal gets a leaf dog and the
			// shared bird node.
			foreach (string line in lines) {
				string[] data = line.Split (',');
				string categoryWord = firstWord (line);
				if (_allCategories.ContainsKey (categoryWord)) {    
					WordCategory category = _allCategories [categoryWord];
					for (int i = 1; i < data.Length; ++i) {
						string word = trimWord (data [i]);
						if (word.Length == 0) {
							continue;
						}
						if (category.categories.ContainsKey (word)) {
							continue;
						} else if (_allCategories.ContainsKey (word)) {
							category.categories.Add (word, _allCategories [word]);
						} else {
							category.categories.Add (word, new WordCategory (word));
						}
					}
				}
			}
		}
		
		calculateCurrentDifficulty ();
		// Clock, score and reserve restart for each run; ShowingInfo keeps the loop idle until
		// OnDismissIntro moves it to Starting.
		_menuBar.time = _currentDifficulty.levelTime;
		_menuBar.scoreReset ();
		_reserveTime = _config.reserveTime;
		float responseTime = 0.0f;
		_currentState = TestState.ShowingInfo;
		_infoPanel.show ();
		while (_currentState != TestState.GameComplete) {
			// Starting (first round) and Idle both run setupTest, which relabels only when the
			// pool is empty, before the next question.
			if (_currentState == TestState.Starting || _currentState == TestState.Idle) {
				calculateCurrentDifficulty ();
				setupTest ();
				if (_currentState == TestState.Starting) {
					// On the first round, the trunk factor is set to its end before playing, and
					// the runner does not wait for the trunk as Idle does.
					_trunkTween.tweenFactor = 1;
					_trunkTween.PlayForward ();
					_treeTween.PlayForward ();
				} else {
					// In Idle, the trunk is only replayed and waited for when it is not already at
					// its end.
					if(_trunkTween.tweenFactor != 1)
					{
						_trunkTween.ResetToBeginning();
						_trunkTween.PlayForward();
						yield return new WaitForSeconds(_trunkTween.duration);
					}
				}
				
				// Later rounds find the branch factor at 1 and skip the wait.
				if(_bottomBranchTween.tweenFactor != 1)
				{
					_bottomBranchTween.PlayForward();
					yield return new WaitForSeconds(_bottomBranchTween.duration);
				}
				_currentState = TestState.ShowingTest;
			} else if (_currentState == TestState.ShowingTest) {
				// Nests stay unclickable while the prompt is prepared and the bird flies in.
				foreach (NestingNest otherNests in _currentBranch.nests) {
					otherNests.collider.enabled = false;
				}
			
				// The matching nest is found by label, and nest.text already returns a label that
				// is still animating in.
				WordCategory mostDiscrete = _answerPool[0];
				_answerPool.RemoveAt(0);
			
				foreach (NestingNest nest in _currentBranch.nests) {
					if (nest.text == mostDiscrete.word) {
						_correctAnswer = nest;
					}
				}
			
				// The prompt is reached by up to relatedness random steps down from the answer,
				// stopping at a leaf. Labels always have children, so at least one step is taken.
				// With relatedness 1 and answer animal, the prompt is one of animal's direct
				// children.
				for (int i = 0; i < _currentDifficulty.relatedness; ++i) {
					if (mostDiscrete.categories.Keys.Count == 0) {
						break;
					}
					mostDiscrete = mostDiscrete.categories [randomValue (new List<string> (mostDiscrete.categories.Keys))];
				}
				_motherBird.text = mostDiscrete.word;
				_promptBar.text = Localization.Get (_config.promptString);
				_promptBar.enter ();
				// Waits for the bird's flight plus her text fade before nests are enabled and the
				// response clock starts.
				yield return new WaitForSeconds (_motherBird.flyToPerch ());
				yield return new WaitForSeconds (_motherBird.TextTween.duration);
				
				foreach (NestingNest otherNests in _currentBranch.nests) {
					otherNests.collider.enabled = true;
				}
				_audioPlayer.Play ();
				_currentState = TestState.AwaitingInput;
				responseTime = Time.time;
			} else if (_currentState == TestState.AwaitingInput) {
				// After the clock hits zero, the reserve counts down frame by frame. The game ends
				// only once it is spent and no answer is in flight.
				if (_menuBar.time <= 0.0f) {
					if (_reserveTime <= 0.0f && !_evaluatingAnswer) {
						_currentState = TestState.GameComplete;
					} else {
						_reserveTime -= Time.deltaTime;
					}
				}
			}
			else if (_currentState == TestState.CorrectAnswer) {
				_stats.correct++;
				_stats.currentCorrect++;
				evaluateScore ();
				// Measured from when input was enabled to this frame, one frame after the landing
				// was reported.
				_stats.responseTimes.Add (Time.time - responseTime);
				responseTime = Time.time;
				_currentState = TestState.Transitioning;
			} else if (_currentState == TestState.IncorrectAnswer) {
				_stats.incorrect++;
				_stats.currentIncorrect++;
				evaluateScore();
				_stats.responseTimes.Add (Time.time - responseTime);
				responseTime = Time.time;
				_currentState = TestState.Transitioning;
			} else if (_currentState == TestState.Transitioning) {
				// The runner waits here for the bird's callbacks to choose Idle or ShowingTest.
				// The first pass after an answer still sees _evaluatingAnswer set and clears it,
				// so a timeout can end the game only from the next frame.
				if (_menuBar.time <= 0.0f && !_evaluatingAnswer) {
					_currentState = TestState.GameComplete;
				}
				_evaluatingAnswer = false;
			}
			
			// No yield after the final state change, so the exit sequence starts in the same
			// frame.
			if (_currentState != TestState.GameComplete) {
				yield return 0;
			}
		}
		// With the state at GameComplete, onBirdReachedPerch returns false after the bird flies
		// away, so she does not come back to the perch.
		_answerPool.Clear ();
		_treeTween.PlayReverse ();
		_motherBird.flyAway ();
		_bottomBranchTween.PlayReverse ();
		_audioPlayer.Stop ();
		_audioPlayer.PlayOneShot (_gameOverClip);
		yield return new WaitForSeconds(_treeTween.duration);
		
		_resultsPanel.resetStats();
		_resultsPanel.addStat("Score", _menuBar.score.ToString ("N0"));
		// Correct answers over all scored answers: 7 correct and 3 incorrect give 70%. With no
		// answers it stays 0.
		float accuracy = 0.0f;
		if (_stats.correct + _stats.incorrect != 0) {
			accuracy = ((float)_stats.correct / (float)(_stats.incorrect + _stats.correct)) * 100.0f;
		}
		_resultsPanel.addStat("Accuracy", accuracy.ToString ("N0") + "%");
		float responseSum = 0.0f;
		foreach (float time in _stats.responseTimes) {
			responseSum += time;
		}
		if (_stats.responseTimes.Count > 0) {
			responseSum /= _stats.responseTimes.Count;
		}
		// Two decimals with leading zeros removed, so 0.75 seconds reads .75.
		_resultsPanel.addStat("Avg Response", responseSum.ToString ("N2").TrimStart (new char[]{'0'}));
		_resultsPanel.addStat("Birds Fed", _stats.correct.ToString ("N0"));
		_resultsPanel.showResults();
		if (_currentSession != null) {
			// Reports the level left by the last evaluateScore together with the final score.
			_currentSession.finishGame(_currentLevel, _menuBar.score);
		}
	}

	/// <summary>
	/// Level down is checked first, so reaching both thresholds at once lowers the level. An answer
	/// does not reset the opposite counter: with levelDown 3 and levelUp 5, two misses, four hits
	/// and another miss lower the level. Clearing the pool makes the next setupTest relabel the
	/// nests for the new difficulty.
	/// </summary>
	private void evaluateScore()
	{
		if (_stats.currentIncorrect >= _currentDifficulty.score.levelDown) {
			_currentLevel += _config.levelDecrease;
			_stats.currentIncorrect = 0;
			_stats.currentCorrect = 0;
			_answerPool.Clear ();
		} else if (_stats.currentCorrect >= _currentDifficulty.score.levelUp) {
			_currentLevel += _config.levelIncrease;
			_stats.currentIncorrect = 0;
			_stats.currentCorrect = 0;
			_answerPool.Clear ();
		}
		// Keeps the level within 0 to maxLevel whatever the configured step sizes.
		if (_currentLevel < 0) {
			_currentLevel = 0;
		} else if (_currentLevel > _config.maxLevel) {
			_currentLevel = _config.maxLevel;
		}
	}

	/// <summary>
	/// Maps the level to a ratio, e.g. level 5 of maxLevel 10 gives 0.5, and has DifficultyHelper
	/// combine the lowest and highest sets with the weight curves at that ratio. levelTime is then
	/// rounded to levelTimeRounding seconds.
	/// </summary>
	private void calculateCurrentDifficulty()
	{
		_currentLevel = Mathf.Clamp (_currentLevel, 0, _config.maxLevel);
		float ratio = (float)_currentLevel / (float)_config.maxLevel;
		_currentDifficulty = DifficultyHelper.AverageFields<Config.Difficulty, Config.Weights> (_config.lowestDifficulty, _config.highestDifficulty, _config.difficultyWeights, ratio);

		DifficultyHelper.Round (ref _currentDifficulty.levelTime, _config.levelTimeRounding);
	}
}
