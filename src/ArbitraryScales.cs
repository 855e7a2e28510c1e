/*
 * Runs a Unity weight-comparison game: each round shows several balance scales loaded with
 * weights, and the player picks the heaviest weight from a few offered choices. Start collects the
 * scale and weight objects under their grids. startGame then derives the difficulty from the
 * current level and launches gameRunner, a state machine over TestState. The click handlers, the
 * intro dismissal and the menu-bar skip delegate drive that machine only by setting _currentState.
 * Each Starting or Idle pass calls setupTest, which assigns masses, builds left and right index
 * pairs from the parsed combination data with reduceMatch and checkMatch, and places weight clones
 * on the scales. Answers update Stats and the level through evaluateScore, and after the last
 * round the coroutine drops the scales and fills the results panel.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ArbitraryScales : GameFramework
{
	#region config
	/// <summary>
	/// Settings saved to and loaded from arbitraryScalesConfig.xml. lowestDifficulty and
	/// highestDifficulty are the two ends that calculateCurrentDifficulty blends, using
	/// difficultyWeights, at the normalized level.
	/// </summary>
	[System.Serializable]
	public class Config : XmlConfig
	{
		[Difficulty(DifficultyAttribute.Difficulty.Lowest)]
		public Difficulty lowestDifficulty;
		
		[Difficulty(DifficultyAttribute.Difficulty.Highest)]
		public Difficulty highestDifficulty;
		
		[Difficulty(DifficultyAttribute.Difficulty.Weights)]
		public Weights difficultyWeights;

		/// <summary>
		/// Serves both as the upper clamp for _currentLevel and as the divisor that turns it into a
		/// 0 to 1 value: level 5 with maxLevel 20 gives 0.25.
		/// </summary>
		[Tooltip("The maximum difficulty level")]
		public int maxLevel;

		[Tooltip("Number of levels to increase once the @Scoring.levelUp is triggered")]
		public int levelIncrease;

		[Tooltip("Number of levels to decrease once the @Scoring.levelUp is triggered")]
		public int levelDecrease;

		/// <summary>
		/// Copied into _reserveTime at the start of each game in gameRunner.
		/// </summary>
		[Tooltip("Reserve Time at end of level")]
		public float reserveTime;

		[TooltipRange("Round the averaged time to N seconds", 1f, 120f)]
		public float levelTimeRounding = 5;

		[TooltipRange("Round the current scoring to multiples of N", 1, 10000)]
		public int levelScoreRounding = 10;

		/// <summary>
		/// One full parameter set for setupTest and gameRunner. _currentDifficulty is a blend of
		/// two of these and is rebuilt before every round.
		/// </summary>
		[System.Serializable]
		public class Difficulty
		{
			[TooltipRange("Minimum number of weights per basket", 1, 4)]
			public int weightsPerBasketMin;
			
			[TooltipRange("Maximum number of weights per basket", 1, 4)]
			public int weightsPerBasketMax;

			[TooltipRange("Maximum mass of weights per scale", 1, 100)]
			public int maxMassPerScale;

			/// <summary>
			/// Count of weights offered as answer choices. setupTest raises totalWeights to at
			/// least this value and swaps the heaviest active weight into the offer if it is
			/// missing.
			/// </summary>
			[TooltipRange("Number of weights for answers", 2, 5)]
			public int answerWeights;

			/// <summary>
			/// Count of weights that get masses in setupTest. The last of them gets the largest
			/// mass and is the correct answer.
			/// </summary>
			[TooltipRange("Number of weights in total", 3, 8)]
			public int totalWeights;

			/// <summary>
			/// Mass step between consecutive active weights: weight w gets (w + 1) times this, so a
			/// step of 3 with four weights gives 3, 6, 9 and 12.
			/// </summary>
			[TooltipRange("Difference in mass between weights", 1, 10)]
			public int massDifference;

			[TooltipRange("Sequence Length", 1, 50)]
			public int numRounds;
			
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
			public Scoring score;
			
			/// <summary>
			/// Thresholds and modifiers that the CorrectAnswer case applies to the ratio estRound /
			/// roundTime and to the speed bonus.
			/// </summary>
			[System.Serializable]
			public class Timing
			{
				[Tooltip("Estimated round time")]
				public int estRound;
				
				[Tooltip("Score modifier")]
				public float scoreMod;
				
				/// <summary>
				/// Bounds the speed factor 1 - roundTime / estRound from below at its negative, so
				/// a slow answer loses at most correct times scoreMod times penaltyClamp points.
				/// </summary>
				[Tooltip("Percentage difference for 'incorrect' answer")]
				public float penaltyClamp;
				
				[Tooltip("Percentage difference needed for 'correct' answer")]
				public float correctMult;
				
				[Tooltip("Percentage difference for 'incorrect' answer")]
				public float incorrectMult;
			}
			public Timing time;
			
			[Tooltip("The total time at the current difficulty level")]
			public float levelTime;

			/// <summary>
			/// Passed, together with the current level and maxLevel, to ApplyRestartOffset when a
			/// game starts.
			/// </summary>
			public int restartRankOffset;
		}

		/// <summary>
		/// Mirrors Difficulty field by field with one AnimationCurve each, and is handed to
		/// AverageFields together with both Difficulty ends.
		/// </summary>
		[System.Serializable]
		public class Weights
		{
			public AnimationCurve weightsPerBasketMin;
			public AnimationCurve weightsPerBasketMax;
			public AnimationCurve maxMassPerScale;
			public AnimationCurve answerWeights;
			public AnimationCurve totalWeights;
			public AnimationCurve massDifference;
			public AnimationCurve numRounds;


			[System.Serializable]
			public class Scoring
			{
				public AnimationCurve correct;
				public AnimationCurve incorrect;
				public AnimationCurve levelUp;
				public AnimationCurve levelDown;	
			}
			public Scoring score;
			
			[System.Serializable]
			public class Timing
			{
				public AnimationCurve estRound;
				public AnimationCurve scoreMod;
				public AnimationCurve penaltyClamp;
				public AnimationCurve correctMult;
				public AnimationCurve incorrectMult;
			}
			public Timing time;
			
			public AnimationCurve levelTime;

			public AnimationCurve restartRankOffset;
		}
	}
	#endregion

	/// <summary>
	/// Replaced by LoadConfig when the XML file yields data.
	/// </summary>
	[HideInInspector]
	public Config _config;
	/// <summary>
	/// Rebuilt by calculateCurrentDifficulty. setupTest may raise its totalWeights, and that change
	/// lasts only until the next rebuild.
	/// </summary>
	public Config.Difficulty _currentDifficulty;
	/// <summary>
	/// Counts wrong picks in a row within one round. Two of them force a level down, and
	/// Transitioning resets the count.
	/// </summary>
	int _incorrectStreak;

	// scales area
	public UIGrid _scalesGrid;
	/// <summary>
	/// All scales found under _scalesGrid in Start. Generated comparison slot i is shown on
	/// _allScales[i].
	/// </summary>
	ArbitraryScale[] _allScales;
	List<ArbitraryScale> _activeScales;
	public float _maxScaleRotation;
	public float _scaleTweenDelay;

	// choice area
	public string _answerShapeFormat;
	public string _scaleWeightShapeFormat;
	public UIGrid _weightsGrid;
	ArbitraryWeight[] _allWeights;
	List<ArbitraryWeight> _activeWeights;

	/// <summary>
	/// cellHeight as found in Start. Keeping it lets setupTest stretch the spacing from the
	/// original value each round, not from the previous round's stretched one.
	/// </summary>
	float _defaultScaleSpacing;
	public int _maxPerColumn;
	public float _twoColumnScale;

	string _newPromptText;
	/// <summary>
	/// The heaviest active weight of the current round, against which onAnswerClicked compares the
	/// clicked weight.
	/// </summary>
	ArbitraryWeight _answerWeight;

	//tween reset back and forth from beginning
	public TweenPosition _answerTween;
	float _reserveTime;

    //all possible combinations of weights
    public string[] _allWeightCombinationsData;
    /// <summary>
    /// Parsed lazily in setupTest from _allWeightCombinationsData: one list of combinations per
    /// data string, each combination being a list of indices into _activeWeights.
    /// </summary>
    List<List<int>>[] _allWeightCombinations;

	/// <summary>
	/// Phases of gameRunner. ShowingInfo has no case in its switch, so the loop only yields frames
	/// until OnDismissIntro moves it to Starting. AwaitingInput likewise idles until a click or a
	/// skip changes the state.
	/// </summary>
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
		GameComplete,
	}
	TestState _currentState;

	#region stats
	/// <summary>
	/// currentCorrect and currentIncorrect count toward the next level change and are cleared by
	/// evaluateScore. correct and incorrect are whole-game totals used for accuracy.
	/// </summary>
	class Stats
	{
		public int currentCorrect;
		public int currentIncorrect;
		public int correct;
		public int incorrect;
		public int total;		
		
		public List<float> responseTimes;
		public int currentStreak;
		public int longestStreak;
	}

	Stats _stats;
	#endregion

	#region sound clips
	public AudioClip _correctClip;
	public AudioClip _incorrectClip;
	public AudioClip _sequenceCompleteClip;
	public AudioClip _gameOverClip;
	#endregion

	/// <summary>
	/// Writes the current config to arbitraryScalesConfig.xml and can be run from the component's
	/// context menu.
	/// </summary>
	[ContextMenu("Save Config Now")]
	protected override void SaveConfig()
	{
		_config.Save<Config>("arbitraryScalesConfig.xml");
	}
	
	[ContextMenu("Load Config Now")]
	protected override void LoadConfig()
	{
		// If loading yields null, the existing inspector config stays in use.
		Config data = _config.Load<Config>("arbitraryScalesConfig.xml", "lowestDifficulty", "highestDifficulty", "difficultyWeights");
		if(data != null)	{
			_config = data;
		}
	}

	// Use this for initialization
	void Start()
	{
		// Rewinds the answer tween so that ShowingTest plays it forward from its start position.
		_answerTween.ResetToBeginning();
		_activeScales 		= new List<ArbitraryScale>();
		_allScales 			= _scalesGrid.GetComponentsInChildren<ArbitraryScale>();

		for(int i = 0; i < _allScales.Length; i++)
		{
			_allScales[i].name += i;
			_allScales[i].maxScaleRotation = _maxScaleRotation;
		}

		_defaultScaleSpacing	= _scalesGrid.cellHeight;

		_activeWeights 		= new List<ArbitraryWeight>();
		_allWeights			= _weightsGrid.GetComponentsInChildren<ArbitraryWeight>();

		for(int i = 0; i < _allWeights.Length; i++)
		{
			_allWeights[i].name += i;
			_allWeights[i].shapeNameFormat = _answerShapeFormat;
		}

		_incorrectStreak = 0;
		// Skipping is offered only while waiting for an answer. A skip moves straight to
		// Transitioning, which advances the round without scoring it.
		_menuBar.onRoundSkippable 	+= delegate{ return _currentState == TestState.AwaitingInput;};
		_menuBar.onDoRoundSkip 		+= delegate{ 
			if(_currentState != TestState.AwaitingInput)
				return false;
			_currentState = TestState.Transitioning;
			return true;
		};
		
		startGame();
	}
	
	/// <summary>
	/// Restarts only once the previous run reached GameComplete, so a restart cannot start a second
	/// gameRunner alongside an unfinished one.
	/// </summary>
	public override void RestartGame()
	{
		if(_currentState == TestState.GameComplete)
		{
			startGame();
		}
	}
	
	/// <summary>
	/// Dismissing the intro is what releases gameRunner from ShowingInfo into round setup.
	/// </summary>
	protected override void OnDismissIntro ()
	{
		base.OnDismissIntro();
		if(_currentState == TestState.ShowingInfo)
		{
			_currentState = TestState.Starting;
		}
	}

	void startGame()
	{
		// Difficulty is computed first so that restartRankOffset matches the level before the
		// offset is applied. gameRunner recomputes it from the adjusted level a frame later.
		calculateCurrentDifficulty();
		
		_currentLevel = ApplyRestartOffset(_currentLevel, _currentDifficulty.restartRankOffset, _config.maxLevel);
		
		if(_currentSession != null)	{
			_currentSession.startGame();
		}

		// Fresh stats for every game, including a restart.
		_stats = new Stats();
		_stats.responseTimes = new List<float>();
		
		_currentState = TestState.Starting;
		StartCoroutine(gameRunner());
	}

	// reduce the matches as much as possible
	void reduceMatch(List<int> first, List<int> second)
	{
		// Cancels shared indices between the two sides while each side keeps at least one entry.
		// First pass: while both sides have more than one entry, remove one copy of the last value
		// of first that also occurs in second. For [0,1,2] and [1,3] it removes 1, giving [0,2]
		// and [3], then stops because second has one entry left; -1 marks that no shared value was
		// found.
		while(first.Count > 1 && second.Count > 1)
		{
			int matchValue = -1;
			foreach(int entry in first)	// go through first
			{
				if(second.Contains(entry))	// and find matches with second
				{
					matchValue = entry;		// store how we can get rid of the match
				}
			}
			
			if(matchValue != -1)	// remove the match from the pile
			{
				first.Remove(matchValue);
				second.Remove(matchValue);
			}
			else
			{
				break;
			}
		}
		
		// Second pass: while both sides still have more than one entry and each holds an adjacent
		// equal pair, remove one copy from each, so [2,2,3] and [4,4,5] become [2,3] and [4,5].
		// Only adjacent repeats are found.
		while(first.Count > 1 && second.Count > 1)
		{
			int fMatchIndex = -1;
			int sMatchIndex = -1;
			for(int i = 1; i < first.Count; i++)
			{
				if(first[i] == first[i-1])
				{
					fMatchIndex = i;
					break;
				}
			}
			for(int i = 1; i < second.Count; i++)
			{
				if(second[i] == second[i-1])
				{
					sMatchIndex = i;
					break;
				}
			}
			if(fMatchIndex != -1 && sMatchIndex != -1)
			{
				first.RemoveAt(fMatchIndex);
				second.RemoveAt(sMatchIndex);
			}
			else if(fMatchIndex == -1 || sMatchIndex == -1)
			{
				break;
			}
		}
	}

	// will return true if the same weights will always balance the scale
	// could be because lighter weights are split, or weighted values are merged
	bool checkMatch(List<int> first, List<int> second, bool exact = false)
	{
		// Works on copies so the callers' lists stay untouched. After reduceMatch, unless exact is
		// set, any value of the original first still present in both copies is removed from both.
		// The result is true when either side is then empty or both hold the same values. [0]
		// against [0,1] is true, because 0 cancels and empties first; [0] against [1] is false;
		// [0,1] against [2] is false because the counts differ.
		List<int> firstCopy = new List<int>(first);
		List<int> secondCopy = new List<int>(second);

		reduceMatch(firstCopy, secondCopy);
	
		// do some quick tests for obvious matches
		foreach(int i in first)
		{
			// With exact set the loop exits at once, so only reduceMatch cancels. Otherwise
			// cancelling stops as soon as a side runs out.
			if(exact || firstCopy.Count == 0 || secondCopy.Count == 0)
				break;

			int firstIndex 	= firstCopy.IndexOf(i);
			int secondIndex = secondCopy.IndexOf(i);

			if(firstIndex >= 0 && secondIndex >= 0)
			{
				firstCopy.Remove(i);
				secondCopy.Remove(i);
			}
		}

		if(firstCopy.Count == 0 || secondCopy.Count == 0)
		{
			return true;
		}
		else if (firstCopy.Count != secondCopy.Count)
		{
			return false;
		}
		else
		{
			// Equal-length remainders are compared as sorted multisets, so [1,0] and [0,1] match.
			firstCopy.Sort();
			secondCopy.Sort();
			for(int i = 0; i < firstCopy.Count; i++)
			{
				if(firstCopy[i] != secondCopy[i])
				{
					return false;
				}
			}
		}

		return true;
	}

	/// <summary>
	/// Builds one round. It assigns masses to a random subset of weights and generates distinct
	/// left and right comparisons from the combination data. It rejects or restarts sets whose
	/// recorded outcomes fail the final heaviest-weight checks, then lays the comparisons out on
	/// scales and shows the answer choices.
	/// </summary>
	void setupTest()
	{
        // Parsed once per component, and later rounds reuse the lists.
        if (_allWeightCombinations == null)
        {
            _allWeightCombinations = new List<List<int>>[_allWeights.Length - 1];
            for (int i = 0; i < _allWeightCombinations.Length; i++)
            {
                _allWeightCombinations[i] = new List<List<int>>();

                // Data string i splits on spaces into combinations, and each character becomes an
                // index by subtracting 'a', so a token abd yields [0,1,3]. At least
                // _allWeights.Length - 1 strings must exist.
                string[] combinations = _allWeightCombinationsData[i].Trim().Split(' ');
                foreach (string combination in combinations)
                {
                    List<int> weights = new List<int>();
                    foreach (char c in combination.Trim())
                    {
                        weights.Add(c - 'a');
                    }
                    _allWeightCombinations[i].Add(weights);
                }
            }
        }

		OnRoundStart();
		// Ensures enough active weights for the answer choices, e.g. totalWeights 3 with
		// answerWeights 4 becomes 4.
		if(_currentDifficulty.totalWeights < _currentDifficulty.answerWeights)
			_currentDifficulty.totalWeights = _currentDifficulty.answerWeights;

		for(int i = 0; i < _allWeights.Length; i++)
		{
			// Falls back to the sprite name so that clones made later have a shape to copy.
			if(string.IsNullOrEmpty(_allWeights[i].shape))
			{
				_allWeights[i].shape = _allWeights[i].GetComponent<UISprite>().spriteName;
			}
		}


        // Masses follow list order, so whatever randomSubset returns, the weight at the last index
        // is the heaviest.
        _activeWeights        = this.randomSubset(_currentDifficulty.totalWeights, _allWeights);
		for( int w = 0; w < _activeWeights.Count; w++)
		{
			ArbitraryWeight weight = _activeWeights[w];
			if(!weight.gameObject.activeSelf)
			{
				weight.gameObject.SetActive(true);
			}

			weight.weight = (w + 1) * _currentDifficulty.massDifference;
		}
		// Hides every weight not chosen this round; the answer section hides more later.
		foreach(ArbitraryWeight weight in _allWeights)
		{
			if(!_activeWeights.Contains(weight))
			{
				weight.gameObject.SetActive(false);
			}
		}

		// generate a bunch of random problems to solve
		int maxWeightsOnSide = 80 - (_currentDifficulty.weightsPerBasketMax-1) * 20;

		// possibleGuesses totals the usable pairs across all basket sizes, while matchPool keeps
		// one list of pairs per size.
		int possibleGuesses = 0;
		var matchPool = new List<List<KeyValuePair<List<int>, List<int>>>>();

		// i is a zero-based basket size: with weightsPerBasketMin 1 and weightsPerBasketMax 2 it
		// runs over 0 and 1. Each pass draws on combination groups i - 1 and i, or only group 0
		// when i is 0.
		for(int i = _currentDifficulty.weightsPerBasketMin - 1; i < _currentDifficulty.weightsPerBasketMax; i++)
		{
			List<List<int>> combos = new List<List<int>>();
			for(int j = Mathf.Max(0, i - 1); j <= i; j++)
			{
				foreach(List<int> combo in _allWeightCombinations[j])
				{
					bool isValid = true;
					foreach(int k in combo)
					{
						// A combination is usable only if every index names an active weight, so
						// index 4 is dropped when four weights are active.
						isValid &= k < _activeWeights.Count;
					}
					if(isValid)
					{
						combos.Add(combo);
					}
				}
			}
			
			// Every ordered pair of usable combinations is tried, including a combination paired
			// with itself, which checkMatch rejects.
			var possibleMatches = new List<KeyValuePair<List<int>, List<int>>>();
			foreach(List<int> first in combos)
			{
				foreach(List<int> second in combos)
				{
					// the same weights will not balance the scales
					if(!checkMatch(first, second))
					{
						// Keeps only pairs that checkMatch does not treat as balancing; the copies
						// are reduced before the duplicate test below.
						List<int> firstCopy = new List<int>(first);
						List<int> secondCopy = new List<int>(second);
						reduceMatch(firstCopy, secondCopy);
						
						// build a list of unique sets of sequences
						foreach(var match in possibleMatches)
						{
							// A pair whose reduced sides equal an earlier stored pair's sides
							// swapped is marked as a duplicate by clearing firstCopy.
							if(checkMatch(match.Key, secondCopy, true) && checkMatch(firstCopy, match.Value, true))
							{
								firstCopy.Clear();
								break;
							}
						}
						
						// Skips duplicates and any pair that reduceMatch shortened on the first
						// side.
						if(firstCopy.Count < first.Count)
							continue;
						
						possibleMatches.Add(new KeyValuePair<List<int>, List<int>>(firstCopy, secondCopy));
					}
				}
			}
			
			// make sure this is something we can actually solve, or move on to the next
			if(possibleMatches.Count == 0)
				continue;
			
			// Basket sizes with no usable pair are left out of the pool.
			matchPool.Add(possibleMatches);
			possibleGuesses += possibleMatches.Count;
		}

        //get the max rounds, possible guesses, and maximum guesses possible
        int numberGuesses               = Mathf.Min(new int[] { possibleGuesses, _allScales.Length, _currentDifficulty.totalWeights * _currentDifficulty.weightsPerBasketMax });

		// numberGuesses is the smallest of the usable pair count, the scale count, and
		// totalWeights times weightsPerBasketMax: 30 pairs, 6 scales and 4 times 2 give 6. The two
		// arrays hold one accepted pair per slot and stay null where no pair is accepted.
		List<int>[] leftSide 			= new List<int>[numberGuesses];
		List<int>[] rightSide			= new List<int>[numberGuesses];

		var lighterPool					= new HashSet<int>();
		var heavierPool					= new HashSet<int>();

		// Index of the heaviest weight, since masses grow with the index.
		int heaviestIndex = _currentDifficulty.totalWeights - 1;

		// Per-weight records of accepted pairs. The counts track how often a weight sat on the
		// lighter or heavier side. heavies[x] holds the weights x outweighed, and lighters[x]
		// holds the weights that outweighed x.
		var lighterCount				= new int[_activeWeights.Count];
		var heavierCount				= new int[_activeWeights.Count];
		var lighters					= new HashSet<int>[_activeWeights.Count];
		var heavies						= new HashSet<int>[_activeWeights.Count];

		for(int i = 0; i < lighters.Length; i++)
		{
			lighters[i]	= new HashSet<int>();
			heavies[i]	= new HashSet<int>();
		}
        
        // attempts counts rejected draws over the whole generation and is never reset. After 200
        // rejections the loop ends, and the slots not yet filled stay null.
        int maxAttemptsPerRound = 200;
        // Caps how often one weight may appear on either side of accepted comparisons; four
        // weights and six slots give max(5, 3) = 5.
        int maxListUpdates = Mathf.Max(_activeWeights.Count+1, numberGuesses / 2);
		int listUpdates = 0;

		// i-- followed by the loop's i++ retries the same slot, and i = -1 restarts from slot 0.
		for(int attempts = 0, i = 0; i < numberGuesses && attempts < maxAttemptsPerRound; i++)
		{
            // Picks a random basket-size group, then a random pair from within it.
            var pool                        = this.randomValue(this.randomValue(matchPool));

            List<int> leftGuess             = new List<int>(pool.Key);
            List<int> rightGuess            = new List<int>(pool.Value);
			// An empty side skips the slot without a retry, which leaves that slot null.
			if(leftGuess.Count == 0 || rightGuess.Count == 0)
			{
				continue;
			}
			
			// The totals stop growing once they reach maxMassPerScale: with masses 10, 20 and 30
			// and a limit of 25, the sum stops at 30.
			int leftValue 						= 0;	
			for(int w = 0; w < leftGuess.Count && leftValue < _currentDifficulty.maxMassPerScale; w++)
			{
				ArbitraryWeight weight 			= _activeWeights[leftGuess[w]];
				
				leftValue 						+= weight.weight;
			}
			
			int rightValue 						= 0;
			for(int w = 0; w < rightGuess.Count && rightValue < _currentDifficulty.maxMassPerScale; w++)
			{
				ArbitraryWeight weight 			= _activeWeights[rightGuess[w]];
				rightValue 						+= weight.weight;
			}

			// Pairs that checkMatch treats as balancing are retried on the same slot.
			bool swap 							= checkMatch(leftGuess, rightGuess);
			
			if(swap && attempts < maxAttemptsPerRound)
			{
				i--;
				attempts++;
				continue;
			}

			// Rejects the pair if any of its weights already reached maxListUpdates on either
			// side.
			foreach(int s in leftGuess)
			{
				if(lighterCount[s] >= maxListUpdates || heavierCount[s] >= maxListUpdates)
				{
					swap = true;
				}
			}

			foreach(int s in rightGuess)
			{
				if(lighterCount[s] >= maxListUpdates || heavierCount[s] >= maxListUpdates)
				{
					swap = true;
				}
			}
			// Also rejects a pair that equals, side for side after reduction, any pair accepted in
			// an earlier slot.
			for(int j = 0; j < i && !swap; j++)
			{
				if(leftSide[j] == null || rightSide[j] == null)
				{
					continue;
				}

				List<int> leftCopy 			= new List<int>(leftSide[j]);
				List<int> rightCopy			= new List<int>(rightSide[j]);

				reduceMatch(leftCopy, rightCopy);

				swap |= checkMatch(leftGuess, leftCopy, true) && checkMatch(rightGuess, rightCopy, true);

				if(swap)
				{
					break;
				}
			}

			// A rejected pair records nothing in the pools or the sets.
			if(swap)
			{
				// didn't make more than one guess
			}
			else if(leftValue == rightValue)
			{
				// For balanced totals, only unequal weight counts are recorded: each weight on the
				// shorter side counts as outweighing every weight on the longer side. With masses
				// d, 2d and 3d, putting [2] against [0,1] adds 0 and 1 to heavies[2], and adds 2
				// to lighters[0] and to lighters[1].
				if(leftGuess.Count < rightGuess.Count)
				{
					// fewer weights on the left all equal to the right
					foreach(int weight in leftGuess)
					{
						heavierPool.Add(weight);
						foreach(int weight2 in rightGuess)
						{
							heavies[weight].Add(weight2);
						}
					}
					foreach(int weight in rightGuess)
					{
						foreach(int weight2 in leftGuess)
						{
							lighters[weight].Add(weight2);
						}
					}
				}
				else if(rightGuess.Count < leftGuess.Count)
				{
					// fewer weights on the right all equal to the left
					foreach(int weight in rightGuess)
					{
						heavierPool.Add(weight);
						foreach(int weight2 in leftGuess)
						{
							heavies[weight].Add(weight2);
						}
					}
					foreach(int weight in leftGuess)
					{
						foreach(int weight2 in rightGuess)
						{
							lighters[weight].Add(weight2);
						}
					}
				}
			}
			else if(leftValue < rightValue)
			{
				// Right side heavier. Having the heaviest weight on the lighter side, with fewer
				// weights than the other side, rejects the pair.
				if(leftGuess.Contains(heaviestIndex) && leftGuess.Count < rightGuess.Count)
				{
					swap = true;
				}

				// heaviestLighterSide is the largest index in heavierPool. Right-side indices
				// above it move to heavierPool and those below it move to lighterPool; left-side
				// indices below it also move to lighterPool.
				int heaviestLighterSide = Mathf.Max(new List<int>(heavierPool).ToArray());
				foreach(int index in rightGuess)
				{
					if(index > heaviestLighterSide)
					{
						lighterPool.Remove(index);
						heavierPool.Add(index);
					}
					else if(index < heaviestLighterSide)
					{
						heavierPool.Remove(index);
						lighterPool.Add(index);
					}

					foreach(int index2 in leftGuess)
					{
						heavies[index].Add(index2);
					}
				}

				foreach(int index in leftGuess)
				{
					if(index < heaviestLighterSide)
					{
						heavierPool.Remove(index);
						lighterPool.Add(index);
					}

					foreach(int index2 in rightGuess)
					{
						lighters[index].Add(index2);
					}
				}
			}
			else if(rightValue < leftValue)
			{
				// Left side heavier. Here the heaviest weight on the lighter side rejects the pair
				// whatever the counts, and only heavier-side indices above the threshold are
				// promoted.
				if(rightGuess.Contains(heaviestIndex))
				{
					swap = true;
				}

				int heaviestLighterSide = Mathf.Max(new List<int>(heavierPool).ToArray());
				foreach(int index in leftGuess)
				{
					if(index > heaviestLighterSide)
					{
						lighterPool.Remove(index);
						heavierPool.Add(index);
					}

					foreach(int index2 in rightGuess)
					{
						heavies[index].Add(index2);
					}
				}

				foreach(int index in rightGuess)
				{
					if(index < heaviestLighterSide)
					{
						heavierPool.Remove(index);
						lighterPool.Add(index);
					}
					
					foreach(int index2 in leftGuess)
					{
						lighters[index].Add(index2);
					}
				}
			}

			// Set when a complete set fails the final checks and must be regenerated.
			bool isFinalGuess = false;

			// Only accepted, unbalanced pairs are counted: each weight on the lighter side adds to
			// lighterCount, and each weight on the heavier side adds to heavierCount.
			for(int w = 0; w < _activeWeights.Count && !swap; w++)
			{
				if(!leftGuess.Contains(w) && !rightGuess.Contains(w))	// blank entry
					continue;

				if(leftGuess.Contains(w) && leftValue < rightValue)
				{
					lighterCount[w] += 1;

				}
				else if(leftGuess.Contains(w) && leftValue > rightValue)
				{
					heavierCount[w] += 1;
				}
				else if(rightGuess.Contains(w) && rightValue < leftValue)
				{
					lighterCount[w] += 1;
				}
				else if(rightGuess.Contains(w) && rightValue > leftValue)
				{
					heavierCount[w] += 1;
				}
			}

			// After the last slot is accepted, every weight other than the heaviest is checked. It
			// must have sat on a lighter side at least once. If it outweighed at least as many
			// weights as the heaviest did, the heaviest must be recorded outweighing it, and it
			// must not be recorded outweighing the heaviest.
			if(i == numberGuesses-1 && !swap)
			{
				for(int w = 0; w < _activeWeights.Count && !swap; w++)
				{
					if(w == heaviestIndex)
						continue;

					if(lighterCount[w] == 0)
					{
						isFinalGuess = true;
					}

					if(heavies[w].Count >= heavies[heaviestIndex].Count)
					{
						if(!heavies[heaviestIndex].Contains(w))
						{
							isFinalGuess = true;
						}

						if(heavies[heaviestIndex].Contains(w) && heavies[w].Contains(heaviestIndex))
						{
							// both think the other is heaviest
							isFinalGuess = true;
						}
					}
				}
			}
            
			// A rejection retries the slot. Every 50th rejection, or a failed final check,
			// discards all accepted pairs and per-weight records and starts again from slot 0.
			if((swap && attempts < maxAttemptsPerRound) || isFinalGuess)
			{
				i--;
				attempts++;
				if((attempts < maxAttemptsPerRound && attempts % 50 == 0) || isFinalGuess)
				{
					i = -1;

                    for (int w = 0; w < leftSide.Length; ++w)
                    {
                        leftSide[w] = null;
                        rightSide[w] = null;
                    }

					// listUpdates counts accepted pairs, so it restarts along with them.
					listUpdates = 0;
					for(int d = 0; d < _activeWeights.Count; d++)
					{
						lighterCount[d] = 0;
						heavierCount[d] = 0;
						lighters[d].Clear();
						heavies[d].Clear();
					}
				}
			}
			else
			{
				leftSide[i] 					= new List<int>(leftGuess);
				rightSide[i] 					= new List<int>(rightGuess);
				listUpdates++;
			}
		}

		_activeScales.Clear();
		// Scales go two per row once the accepted pairs exceed _maxPerColumn. With a spacing of
		// 100, _maxPerColumn 4 and 2 accepted pairs, the line below yields a cellHeight of 200.
		_scalesGrid.maxPerLine = (listUpdates > _maxPerColumn) ? 2 : 1;
		// Spacing stretches so that fewer scales fill the column height. The divisor is at least 1.
		_scalesGrid.cellHeight = _defaultScaleSpacing * _maxPerColumn / Mathf.Max(1, Mathf.Min(listUpdates, _maxPerColumn));

		// Only the first listUpdates scales are left active before the grid repositions.
		for(int a = 0; a < _allScales.Length; a++)
		{
			_allScales[a].gameObject.SetActive(a < listUpdates);
		}

		_scalesGrid.Reposition();
		// Each non-null slot i is placed on _allScales[i], which is activated if needed.
		for(int i = 0; i < numberGuesses; i++)
		{
			if(leftSide[i] == null || rightSide[i] == null)	// some of the guesses we can't handle will be null
			{
				continue;
			}
			
			ArbitraryScale a 					= _allScales[i];
			if(!a.gameObject.activeSelf)
			{
				a.gameObject.SetActive(true);
			}
			
			// Scales appear in order and start their rotation delay only after all have appeared:
			// with a delay of 0.1 and six slots, scale 0 gets 0.1 and 0.7, and scale 5 gets 0.6
			// and 1.2.
			a.tweenDelayOffset 					= (i+1) * _scaleTweenDelay;
			a.rotateTweenDelay					= (i+1) * _scaleTweenDelay + numberGuesses * _scaleTweenDelay;
			
			a.resetBaskets();
			
			// get the weights in random orders on the baskets
			this.shuffle(leftSide[i]);
			this.shuffle(rightSide[i]);
			
			// swap is never set here, so each side's weights go into its own basket.
			bool swap 							= false;	// easy way to split weights between left and right sides
			foreach(int weightIndex in leftSide[i])
			{
				ArbitraryWeight guessWeight 	= _activeWeights[weightIndex];
				// Each weight on a scale is a clone of an active weight. Start is invoked on it
				// through SendMessage before its fields are set, and its collider is disabled so
				// the clone takes no clicks.
				ArbitraryWeight newWeight 		= NGUITools.AddChild(a._leftBasket.gameObject, guessWeight.gameObject).GetComponent<ArbitraryWeight>();
				
				newWeight.SendMessage("Start");
				newWeight.collider.enabled 		= false;
				
				newWeight.weight 				= guessWeight.weight;
				newWeight.shapeNameFormat		= _scaleWeightShapeFormat;
				newWeight.shape 				= guessWeight.shape;
				
				if(swap)
				{
					a._rightBasket.addWeight(newWeight, maxWeightsOnSide);
				}
				else
				{
					// maxWeightsOnSide is 80 - (weightsPerBasketMax - 1) times 20: 80 for one
					// weight per basket, 60 for two, 40 for three and 20 for four.
					a._leftBasket.addWeight(newWeight, maxWeightsOnSide);
				}
			}
			foreach(int weightIndex in rightSide[i])
			{
				ArbitraryWeight guessWeight 	= _activeWeights[weightIndex];
				ArbitraryWeight newWeight	 	= NGUITools.AddChild(a._rightBasket.gameObject, guessWeight.gameObject).GetComponent<ArbitraryWeight>();
				
				newWeight.SendMessage("Start");
				newWeight.collider.enabled 		= false;
				
				newWeight.weight 				= guessWeight.weight;
				newWeight.shapeNameFormat		= _scaleWeightShapeFormat;
				newWeight.shape 				= guessWeight.shape;
				
				if(swap)
				{
					a._leftBasket.addWeight(newWeight, maxWeightsOnSide);
				}
				else
				{
					a._rightBasket.addWeight(newWeight, maxWeightsOnSide);
				}
			}

			_activeScales.Add(a);
			
			// Stays locked until ShowingTest releases every scale at once.
			a.rotationLocked 					= true;
		}

		for(int i = 0; i < _activeScales.Count; i++)
		{
			TweenScale ts					= _allScales[i].GetComponent<TweenScale>();
			// Scales shrink to _twoColumnScale when the slot count exceeds _maxPerColumn.
			ts.to.x = ts.to.y = (numberGuesses > _maxPerColumn) ? _twoColumnScale : 1.0f;
		}

		// The first answerWeights active weights are offered, and the heaviest is swapped in if
		// missing. With masses 2, 4, 6, 8 and 10 and answerWeights 3, the offer [2, 4, 6] becomes
		// [4, 6, 10].
		List<ArbitraryWeight> shownOptions 	= _activeWeights.GetRange(0, _currentDifficulty.answerWeights);
		_answerWeight 						= shownOptions[0];

		// Scans all active weights, not just the offered ones, for the largest mass.
		foreach(ArbitraryWeight weight in _activeWeights)
		{
			if(weight.weight > _answerWeight.weight)
			{
				_answerWeight 				= weight;
			}
		}

		if(!shownOptions.Contains(_answerWeight))
		{
			shownOptions.RemoveAt(0);
			shownOptions.Add(_answerWeight);
		}

		_promptBar.text = Localization.Get("Prompt_ArbitraryScales_Heaviest");
		foreach(ArbitraryWeight weight in _allWeights)
		{
			if(!shownOptions.Contains(weight))
			{
				weight.gameObject.SetActive(false);
			}
		}
		
		_weightsGrid.Reposition();
	}

	/// <summary>
	/// Clicking a scale releases its rotation at once instead of after its delay. Clicks count only
	/// while an answer is awaited.
	/// </summary>
	public void onScaleClicked(GameObject source)
	{
		if(_currentState != TestState.AwaitingInput)
			return;

		ArbitraryScale scale 			= source.GetComponent<ArbitraryScale>();

		scale.rotateTweenDelay 			= 0;
		scale.rotationLocked 			= false;

		_answerTween.PlayForward();
	}
	
	/// <summary>
	/// Ignored outside AwaitingInput. Otherwise it only sets the state, which gameRunner scores on
	/// its next pass.
	/// </summary>
	public void onAnswerClicked(GameObject source)
	{
		if(_currentState != TestState.AwaitingInput)
			return;

		if(_answerWeight == source.GetComponent<ArbitraryWeight>())
		{
			_currentState				= TestState.CorrectAnswer;
		}
		else
		{
			_currentState				= TestState.IncorrectAnswer;
		}
	}

	/// <summary>
	/// Drives one game frame by frame: each loop pass handles the current state once and then
	/// yields a frame, so click handlers and delegates take effect on the following pass.
	/// </summary>
	IEnumerator gameRunner()
	{
		// Waits one frame before reading the level.
		yield return 0;
		calculateCurrentDifficulty();
		
		_menuBar.scoreReset();
		_menuBar.maxRound		= _currentDifficulty.numRounds;
		_menuBar.round			= 1;
		
		_reserveTime			= _config.reserveTime;
		float responseTime		= 0;
		// Remains here until OnDismissIntro moves the state on.
		_currentState			= TestState.ShowingInfo;

		_infoPanel.show();

		while(_currentState != TestState.GameComplete)
		{
			switch(_currentState)
			{
			case TestState.Idle:
			case TestState.Starting:
				// Recomputed every round because evaluateScore may have changed the level.
				calculateCurrentDifficulty();
				setupTest();

				_promptBar.show();
				_currentState = TestState.ShowingTest;
				break;
				
			case TestState.ShowingTest:
				foreach(ArbitraryScale tile in _activeScales)
				{
					tile.visible				= true;
					tile.collider.enabled		= true;
				}	

				for(int i = 0; i < _activeScales.Count; i++)
				{
					_activeScales[i].rotationLocked = false;
				}
				
				// The last scale added has the largest rotateTweenDelay, so this waits out the
				// longest delay.
				if(_activeScales.Count > 0)
					yield return new WaitForSeconds(_activeScales[_activeScales.Count-1].rotateTweenDelay);
				
				_answerTween.PlayForward();
				
				_currentState		= TestState.AwaitingInput;
				responseTime		= Time.time;		// started on when scales done falling
				break;
			
			case TestState.AwaitingInput:
				break;
				
			case TestState.CorrectAnswer:
				OnRoundComplete();

				_audioPlayer.PlayOneShot(_correctClip);

				_stats.currentStreak++;
				if(_stats.currentStreak > _stats.longestStreak)
				{
					_stats.longestStreak = _stats.currentStreak;
				}
				
				_stats.correct++;

				//base score and bonus for taking less time
				float roundTime			= Time.time - responseTime;
				
				// The ratio of estimated to actual time decides the level counters. With estRound
				// 10, an answer at 5 seconds gives 2, which counts as correct if correctMult is
				// 1.5; an answer at 20 seconds gives 0.5, which counts as incorrect if
				// incorrectMult is 0.75. Between the two thresholds neither counter moves.
				if(_currentDifficulty.time.estRound / roundTime < _currentDifficulty.time.incorrectMult)
				{
					// incorrect by proxy of taking their time
					_stats.currentIncorrect++;
				}
				else if(_currentDifficulty.time.estRound / roundTime >= _currentDifficulty.time.correctMult)
				{
					// counts towards a level up if answered within the estimated time
					_stats.currentCorrect++;
				}
				
				// The score is correct times (1 + scoreMod times max(1 - roundTime / estRound,
				// -penaltyClamp)), truncated. With correct 100, scoreMod 0.5 and estRound 10, it
				// is 125 at 5 seconds, and with penaltyClamp 0.5 it is 75 at 30 seconds.
				onScoreEvent(_weightsGrid.gameObject, 
							(int)(_currentDifficulty.score.correct + _currentDifficulty.score.correct * _currentDifficulty.time.scoreMod * Mathf.Max(1f - roundTime / _currentDifficulty.time.estRound, -_currentDifficulty.time.penaltyClamp)),
							true);

				evaluateScore();
				
				// add stat to the pile for the visual percentage
				_stats.responseTimes.Add(roundTime);
				responseTime			= Time.time;
				
				// onto the next round
				_currentState			= TestState.Transitioning;
				break;
				
			case TestState.IncorrectAnswer:
				_audioPlayer.PlayOneShot(_incorrectClip);
				//no score for an incorrect answer
				onScoreEvent(_weightsGrid.gameObject, 0, true);

				_stats.currentStreak	= 0; // reset streak counter	
				_stats.incorrect++;
				
				_incorrectStreak++;
				// A second wrong pick sets currentIncorrect to the level-down threshold, so
				// evaluateScore lowers the level, and the game then moves on.
				if(_incorrectStreak >= 2)
				{
					//too many incorrect in a row, move down the levels
					_stats.currentIncorrect = _currentDifficulty.score.levelDown;
					evaluateScore();
					
					_currentState		= TestState.Transitioning;
				}
				else
				{
					// After a first wrong pick the same round stays open, and the response timer
					// keeps running from when the scales settled.
					_currentState		= TestState.AwaitingInput;
				}
				break;
				
			case TestState.Transitioning:
				_incorrectStreak							= 0;
				
				// Checked before the round advances, so the game ends after round maxRound.
				if(_menuBar.round >= _menuBar.maxRound)
				{
					_currentState		= TestState.GameComplete;
					break;
				}
				
				_answerTween.PlayReverse();
				
				// Waits for the longest scale fall before the next setup.
				yield return new WaitForSeconds(startFallOff());
				
				_menuBar.round		+= 1;
				_currentState			= TestState.Idle;
				break;
			}
			
			// GameComplete skips the frame wait and leaves the loop at once.
			if(_currentState != TestState.GameComplete)
			{
				yield return 0;
			}
		}
		OnRoundEndGameOver();
		
		_audioPlayer.PlayOneShot(_gameOverClip);

		_promptBar.exit();

		_answerTween.PlayReverse ();

		// Lets the answer tween finish reversing, then lets the scales fall, before the results
		// appear.
		yield return new WaitForSeconds(_answerTween.duration);

		yield return new WaitForSeconds(startFallOff());

		_resultsPanel.resetStats();
		_resultsPanel.addStat("Score", _menuBar.score.ToString ("N0"));
		float accuracy 			= 0;
		if(_stats.correct + _stats.incorrect != 0)
		{
			// Guarded against a game with no answers; 8 correct and 2 incorrect give 80%.
			accuracy			= (float)_stats.correct / (float)(_stats.incorrect + _stats.correct) * 100;
		}
		_resultsPanel.addStat("Accuracy", accuracy.ToString("N0") + "%");
		
		float response			=0;
		foreach(float time in _stats.responseTimes)
		{
			response			+= time;
		}
		if(_stats.responseTimes.Count > 0)
		{
			response			/= _stats.responseTimes.Count;
		}
		// Averages the correct-answer times, and leading zeros are trimmed, so 0.85 shows as .85.
		_resultsPanel.addStat("Avg Response", response.ToString("N2").TrimStart(new char[]{'0'}));
		
		_resultsPanel.addStat("Longest Streak", _stats.longestStreak.ToString("N0"));
		_resultsPanel.showResults();
		
		// Reports the final level and score when a session is attached.
		if(_currentSession != null)	{
			_currentSession.finishGame(_currentLevel, _menuBar.score);
		}
	}

	/// <summary>
	/// Level-down is checked first, so it wins when both thresholds are met, and either change
	/// clears both counters. levelDecrease is added, so it lowers the level only when configured
	/// negative. The result is clamped to the range 0 to maxLevel.
	/// </summary>
	void evaluateScore()
	{
		if(_stats.currentIncorrect >= _currentDifficulty.score.levelDown)
		{
			_stats.currentCorrect		= 0;
			_stats.currentIncorrect		= 0;
			_currentLevel				+= _config.levelDecrease;
		}
		else if(_stats.currentCorrect >= _currentDifficulty.score.levelUp)
		{
			_stats.currentCorrect		= 0;
			_stats.currentIncorrect		= 0;
			_currentLevel				+= _config.levelIncrease;
		}

		if(_currentLevel < 0)
			_currentLevel				= 0;

		if(_currentLevel > _config.maxLevel)
			_currentLevel				= _config.maxLevel;
	}
	
	/// <summary>
	/// Starts every active scale falling in reverse order, last scale first: with three scales and
	/// a delay of 0.2, they get 0.6, 0.4 and 0.2. Returns the longest fallOff time so that callers
	/// can wait it out.
	/// </summary>
	float startFallOff()
	{
		float totalTime		= 0;
		for(int a = 0; a < _activeScales.Count; a++)
		{
			ArbitraryScale s	= _activeScales[a];
			s.tweenDelayOffset 	= (_activeScales.Count - a) * _scaleTweenDelay;
			
			totalTime 			=	Mathf.Max(totalTime, s.fallOff());
		}

		return totalTime;
	}

	/// <summary>
	/// Clamps the level and maps it to 0 to 1, e.g. 5 of 20 gives 0.25. DifficultyHelper then
	/// blends the two ends with the weight curves at that point, and levelTime is rounded using
	/// levelTimeRounding.
	/// </summary>
	void calculateCurrentDifficulty()
	{
		_currentLevel = Mathf.Clamp(_currentLevel, 0, _config.maxLevel);
		float normLevel = (float)_currentLevel / (float)_config.maxLevel;

		_currentDifficulty = DifficultyHelper.AverageFields(_config.lowestDifficulty, _config.highestDifficulty, _config.difficultyWeights, normLevel); 
		DifficultyHelper.Round(ref _currentDifficulty.levelTime, _config.levelTimeRounding);
	}
}
