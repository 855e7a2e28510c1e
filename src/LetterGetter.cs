/*
 * Runs a timed word-building puzzle. Each board shows a word with some letters given and some
 * slots open, and the player drags or clicks tiles into the open slots to spell the required
 * number of listed words. Start loads the word list, connects tile and menu-bar callbacks and
 * calls startGame, which launches the gameRunner coroutine. gameRunner is a state machine on
 * _currentState: it waits for the intro, builds boards with setupTest, animates them in and out,
 * and reacts to the states that onLetterDropped and skipRemainingAnswers set. Finished boards go
 * through evaluateBoard and evaluateScore, which move _currentLevel, and
 * calculateCurrentDifficulty turns that level into the Difficulty used for the next board.
 */
using UnityEngine;
using System;
using System.Xml.Serialization;
using System.Collections;
using System.Collections.Generic;


using System.Text.RegularExpressions;

public class LetterGetter : GameFramework
{
	[HideInInspector]
	public Config _config;
	/// <summary>
	/// Recomputed from _currentLevel by calculateCurrentDifficulty before each board, so inspector
	/// edits to it are overwritten at runtime.
	/// </summary>
	public Config.Difficulty _currentDifficulty;
	
	//=====================================
	// answer board
	//=====================================
	public UIGrid _answerGrid;
	/// <summary>
	/// Answer slots in hierarchy order; index i is letter i of the word, and only the first
	/// _currentDifficulty.letters of them are active on a board.
	/// </summary>
	private LetterGetterDropContainer[] _answerLetters;
	
	public TweenPosition _answerTween;
	/// <summary>
	/// Stagger added per tile, so tile animations start one after another and the answer board
	/// waits for all of them.
	/// </summary>
	public float _fallTweenDelay;
	/// <summary>
	/// Resting local position of the answer board, captured before Start moves it to the tween's
	/// from point.
	/// </summary>
	private Vector3 _answerTweenStart;
	/// <summary>
	/// Offset from the tween's inspector from to to points; the board slides in by adding it back
	/// and slides out by adding it again.
	/// </summary>
	private Vector3 _answerTweenFallOff;
		
	public TweenAlpha[] _buttonTweens;
	
	//=====================================
	// word board
	//=====================================
	public UIGrid _letterGrid;
	/// <summary>
	/// Kept sorted by name ("tile 000", "tile 001", ...), and the tile order depends on that name
	/// order.
	/// </summary>
	private LetterGetterDraggableLetter[] _letters;

	//=====================================
	// colors
	//=====================================
	[Tooltip("Fill color of the correctly placed letters")]
	public Color _correctColor;
	/// <summary>
	/// Used for each of the three pauses after a correct word and for the last pause after a wrong
	/// one.
	/// </summary>
	public float _correctHoldTime;

	[Tooltip("Fill color of the incorrectly placed letters")]
	public Color _incorrectColor;
	public float _incorrectHoldTime;

	[Tooltip("Fill color of previously spelled correct words")]
	public Color _alreadyAnsweredColor;

	[Tooltip("Default fill color for placable letters")]
	public Color _fillColor;
	[Tooltip("Text color of the filled in words")]
	public Color _wordColor;
	
	[Tooltip("Text color of the draggable letters")]
	public Color _answerLettersColor;
	
	public UILabel _wordsFoundLabel;
	/// <summary>
	/// The label's original text, used afterwards as a localization key and followed by the count.
	/// </summary>
	private string _wordsFoundPrefix;
	public UILabel _wordsRemainingLabel;
	private string _wordsRemainingPrefix;
	
	//=====================================
	// misc
	//=====================================
	public TextAsset _wordsListFile;
	public TextAsset _commonLettersFile;
	
	private string _wordsListData;
	/// <summary>
	/// Every line of the word list in upper case, including any empty lines.
	/// </summary>
	private List<string> _allWords;
	/// <summary>
	/// Words the current board accepts; emptied by skipRemainingAnswers, which the IncorrectAnswer
	/// state reads as the board being over.
	/// </summary>
	private List<string> _possibleWords;
	/// <summary>
	/// Words already found on this board; a repeat goes to IncorrectAnswer but costs no score.
	/// </summary>
	private List<string> _answeredWords;
	private string _currentAnswer;
	
	private List<string> _commonLetters;

	/// <summary>
	/// Counts rerolls of the current board; gameRunner sets it to zero before each new board.
	/// </summary>
	private int _setupAttempts;
	
	/// <summary>
	/// Words needed to clear the board, worked out at the end of setupTest.
	/// </summary>
	private int _requiredWords;
	/// <summary>
	/// Per-board counts feeding evaluateBoard; they are reset when a new board is built.
	/// </summary>
	private int _correctWords;
	private int _incorrectWords;
	/// <summary>
	/// Extra time after the menu-bar timer reaches zero, spent only while waiting for input.
	/// </summary>
	private float _reserveTime;

	/// <summary>
	/// While a skip or reset confirmation window is open, the game does not end even when reserve
	/// time is used up.
	/// </summary>
	private bool _skipWindowVisible;
	private bool _resetWindowVisible;
	
	//=====================================
	// stats
	//=====================================
	private enum TestState
	{
		/// <summary>
		/// Starting and Idle both build a new board; ShowingInfo has no case in gameRunner, so the
		/// loop only waits each frame until OnDismissIntro moves it on.
		/// </summary>
		Starting,
		Idle,
		ShowingInfo,
		ShowingTest,
		AwaitingInput,
		CorrectAnswer,
		IncorrectAnswer,
		Transitioning,
		GameComplete
	};

	private TestState _currentState;
	
	private class Stats
	{
		/// <summary>
		/// Boards passed and failed since the last level change; evaluateScore clears both when it
		/// changes the level.
		/// </summary>
		public int currentCorrect;
		public int currentIncorrect;
		
		/// <summary>
		/// Word totals across the game, used for the accuracy result.
		/// </summary>
		public int correct;
		public int incorrect;
		public int totalWords;
		
		public List<float> responseTimes;
	};
	
	private Stats _stats;
	
	//=====================================
	// sounds
	//=====================================
	public AudioClip[] _correctClips;
	public AudioClip _incorrectClip;
	
	public AudioClip _letterSlotInWord;
	public AudioClip _letterDropToGrid;

	public AudioClip _wordsClearedClip;
	public AudioClip _gameOverClip;
	
	//=====================================
	// config
	//=====================================
	[Serializable]
	public class Config : XmlConfig
	{
		/// <summary>
		/// One curve per Difficulty field, with matching names and the nested scoring values;
		/// calculateCurrentDifficulty passes it to DifficultyHelper.AverageFields together with the
		/// lowest and highest settings.
		/// </summary>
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
			
			public AnimationCurve width;
			public AnimationCurve height;
			public AnimationCurve letters;
			public AnimationCurve lettersFilled;
			public AnimationCurve requiredFactor;
			public AnimationCurve hardCap;
			public AnimationCurve variety;
			public AnimationCurve percentageFail;
			public AnimationCurve percentageSucceed;
			
			public Scoring score;
			
			public AnimationCurve levelTime;
			public AnimationCurve restartRankOffset;
		}
		
		/// <summary>
		/// Settings for one level; the configured lowest and highest instances are blended into
		/// _currentDifficulty for the current level.
		/// </summary>
		[Serializable]
		public class Difficulty
		{
			[TooltipRange("Columns", 3, 5)]
			public int width;
			[TooltipRange("Rows", 2, 3)]
			public int height;
			[TooltipRange("Number of letters in total", 4, 7)]
			public int letters;
			[TooltipRange("Number of letters filled in", 1, 7)]
			public int lettersFilled;
			[TooltipRange("Percentage of remaining words required", 0.1f, 1f)]
			public float requiredFactor;
			[TooltipRange("Hard cap of required words", 5, 100)]
			public int hardCap;
			[TooltipRange("How obscure the words will be", 0, 4)]
			public int variety;
			[TooltipRange("Under this percentage level down increments", 0f, 1f)]
			public float percentageFail;
			[TooltipRange("Above this percentage level up increments", 0f, 1f)]
			public float percentageSucceed;
			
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
		};
		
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
		[Tooltip("Number of levels to decrease once the @Scoring.levelUp is triggered")]
		public int levelDecrease;
		public float reserveTime;

		[TooltipRange("Round the averaged time to N seconds", 1f, 120f)]
		public float levelTimeRounding = 5f;

		[TooltipRange("Round the current scoring to multiples of N", 1, 10000)]
		public int levelScoreRounding = 10;
	};
	
	//=====================================
	// unity
	//=====================================
	private class LetterWeight
	{
		/// <summary>
		/// Number of candidate words that have this letter at a given filled slot, or at any open
		/// slot when building the tile pool.
		/// </summary>
		public char letter;
		public int count;
		
		public LetterWeight(char l, int c) { letter = l; count = c; }
	}
	
	/// <summary>
	/// Orders entries by count from highest to lowest. Entries with the same letter compare as
	/// equal, and different letters with equal counts return 1.
	/// </summary>
	private class LetterWeightSorter: IComparer<LetterWeight> {
		public int Compare(LetterWeight first, LetterWeight second) {
			if(first.letter == second.letter) return 0;
			else if(first.count == second.count) return 1;
			else return second.count.CompareTo(first.count);
		}
	}
	
	//=====================================
	// methods
	//=====================================
	[ContextMenu("Save Config Now")]
	protected override void SaveConfig()
	{ _config.Save<Config>("letterGetterConfig.xml"); }
	
	[ContextMenu("Load Config Now")]
	protected override void LoadConfig()
	{
		// The three names tell Load which fields to read from the XML; when it returns null the
		// current config stays in use.
		Config config = _config.Load<Config>("letterGetterConfig.xml",
			"lowestDifficulty",
			"highestDifficulty",
			"difficultyWeights"
		);
		
		if(config != null) _config = config;
	}
	
	void Start () {
		// The board's scene position is stored first, because the next lines move it to the
		// tween's from point so that it starts out of view.
		_answerTweenStart = _answerTween.transform.localPosition;
		_answerTweenFallOff = _answerTween.to - _answerTween.from;
		
		_answerTween.value = _answerTween.from;
		_answerTween.transform.localPosition = _answerTween.from;
		
		foreach(TweenAlpha button in _buttonTweens)
		{
			button.value = 0f;
		}

		// Slot names are 1-based, and every slot starts empty.
		_answerLetters = _answerGrid.GetComponentsInChildren<LetterGetterDropContainer>();
		
		for(int i = 0; i < _answerLetters.Length; ++i)
		{
			_answerLetters[i].name = "letter " + (i + 1);
			
			_answerLetters[i].currentLetter = string.Empty;
		}
		
		_letters = _letterGrid.GetComponentsInChildren<LetterGetterDraggableLetter>();
		
		for(int i = 0; i < _letters.Length; ++i)
		{
			// Zero-padded names make text order match index order, for example "tile 002" before
			// "tile 010". Without padding, "tile 10" would sort before "tile 2".
			_letters[i].name = "tile " + i.ToString("D3");
			
			_letters[i].onLetterDropped += onLetterDropped;
			_letters[i].onLetterClicked += onLetterClicked;
		}
		
		// Sorts the tiles into name order so that _letters index i is "tile i".
		Array.Sort(_letters, (left, right) => { return left.name.CompareTo(right.name); } );
		
		// Removing carriage returns first lets both CRLF and LF files split into clean lines on
		// '\n'.
		_wordsListData = _wordsListFile.text.Replace("\r", string.Empty);
		_allWords = new List<string>(_wordsListData.Split('\n'));
		
		for(int i = 0; i < _allWords.Count; ++i)
		{
			_allWords[i] = _allWords[i].ToUpper();
		}
		
		// Reads the comma-separated letter list in upper case.
		_commonLetters = new List<string>(
			_commonLettersFile.text.Replace("\r", string.Empty).ToUpper().Split(',')
		);
		
		// Keeps the label text as a localization key and clears the label until a board sets the
		// counts.
		_wordsFoundPrefix = _wordsFoundLabel.text;
		_wordsFoundLabel.text = string.Empty;
		
		_wordsRemainingPrefix = _wordsRemainingLabel.text;
		_wordsRemainingLabel.text = string.Empty;

		// Reset is offered only while input is awaited and at least one tile sits in the answer
		// grid.
		_menuBar.onRoundResettable += () => {
			return _currentState == TestState.AwaitingInput &&
				_answerGrid.GetComponentsInChildren<LetterGetterDraggableLetter>().Length > 0;
		};
		
		// Sends every tile in the answer grid back. The handler refuses when the timer is out or
		// when there is nothing to reset.
		_menuBar.onDoRoundReset += () => {
			//This checks to ensure the game isn't over
			if(_menuBar.time <= 0f) return false;
			
			LetterGetterDraggableLetter[] answeredLetters = _answerGrid.GetComponentsInChildren<LetterGetterDraggableLetter>();
			if(_currentState != TestState.AwaitingInput || answeredLetters.Length == 0) return false;
			foreach(LetterGetterDraggableLetter letter in answeredLetters)
			{
				letter.reset();
			}
			return true;
		};
		_menuBar.onRoundSkippable += () => {
			return _currentState == TestState.AwaitingInput;
		};
		// Skipping hands off to skipRemainingAnswers, which counts the board as failed and moves
		// to Transitioning.
		_menuBar.onDoRoundSkip += () => {
			if(_currentState != TestState.AwaitingInput) return false;
			skipRemainingAnswers();
			return true;
		};
		
		//Keep track of which menu windows are currently open
		_skipWindowVisible = false;
		_resetWindowVisible = false;
		// These flags keep AwaitingInput from ending the game while a confirmation window is open.
		_menuBar.onSkipWindowToggled += (bool visible) => {
			_skipWindowVisible = visible;
		};
		_menuBar.onResetWindowToggled += (bool visible) => {
			_resetWindowVisible = visible;
		};
		
		// Start ends by beginning the first game.
		startGame();
	}
	
	public override void RestartGame()
	{
		// Ignored unless the previous game has finished, so a running gameRunner is never joined
		// by a second one.
		if(_currentState == TestState.GameComplete)
		{
			startGame();
		}
	}
	
	protected override void OnDismissIntro()
	{
		base.OnDismissIntro();
		
		// The first board is built only after the intro closes: Starting makes gameRunner call
		// setupTest, and the menu bar's maximum time is the level time for this difficulty.
		if(_currentState == TestState.ShowingInfo)
		{
			_menuBar.maxTime = _currentDifficulty.levelTime;
			_currentState = TestState.Starting;
		}
	}
	
	private void startGame()
	{
		calculateCurrentDifficulty();
		
		// The level is first clamped and turned into a difficulty, so restartRankOffset comes from
		// the current level before the offset is applied.
		_currentLevel = ApplyRestartOffset(_currentLevel,
			_currentDifficulty.restartRankOffset,
			_config.maxLevel
		);
		
		if(_currentSession != null)
		{
			_currentSession.startGame();
		}
		
		_stats = new LetterGetter.Stats();
		_stats.responseTimes = new List<float>();
		
		_promptBar.text = Localization.Get("Prompt_LetterGetter");
		_currentState = TestState.Starting;
		
		// All board flow from here runs in gameRunner; the other methods only change
		// _currentState.
		this.StartCoroutine(gameRunner());
	}
	
	private void setupTest()
	{
		// Each reroll runs this whole method again, so OnRoundStart is called once per attempt.
		OnRoundStart();
		
		//ensure there are at least a couple possible words on the board
		string pattern = "^";
		
		// Builds "^" plus one \w per letter plus "$". With 5 letters this keeps only 5-character
		// words.
		for(int i = 0; i < _currentDifficulty.letters; ++i)
		{
			pattern += "\\w";
		}
		
		List<string> possibleWords = matchPattern(_allWords, pattern + "$");
		
		//figure out empty and filled letter locations
		bool[] lettersFilled = binarySequence(
			_currentDifficulty.lettersFilled,
			_currentDifficulty.letters
		).ToArray();
		
		// Draws again until the first or the last slot is filled, so a board never has both ends
		// open.
		while(!lettersFilled[0] && !lettersFilled[_currentDifficulty.letters - 1])
		{
			lettersFilled = binarySequence(
				_currentDifficulty.lettersFilled,
				_currentDifficulty.letters
			).ToArray();
		}

		//set up possible letters for each slot
		List<List<LetterWeight>> letterVarieties = new List<List<LetterWeight>>();
		for(int i = 0; i < _currentDifficulty.letters; ++i)
		{
			letterVarieties.Add(new List<LetterWeight>());
		}
		
		//this is for computing how often each letter
		//would be chosen to make at least one other word
		//better to choose a letter that allows for four words
		//than a letter that allows for one
		foreach(string item in possibleWords)
		{
			char other = ' ';
			for(int i = 0; i < item.Length; ++i)
			{
				// Only filled slots are counted; letterVarieties[i] ends up listing each letter
				// seen at slot i with the number of candidate words that have it there.
				if(!lettersFilled[i]) continue;
				
				other = item[i];
				
				LetterWeight options = null;
				
				foreach(LetterWeight option in letterVarieties[i])
				{
					if(option.letter == other) options = option;
				}
				
				if(options == null)
				{
					options = new LetterWeight(other, 1);
					
					letterVarieties[i].Add(options);
				}
				else
				{
					options.count++;
				}
			}
		}

		//pick a random letter from the highest options
		int numberOfVariety = _currentDifficulty.variety;
		string filledLetters = string.Empty;
		for(int i = 0; i < _currentDifficulty.letters; ++i)
		{
			if(lettersFilled[i])
			{
				// Integer Random.Range excludes the upper bound, and the budget shrinks by each
				// pick. With variety 3, if the first filled slot takes index 2, the budget drops
				// to 1, so every later filled slot takes its most common letter.
				int varietyIndex = UnityEngine.Random.Range(0, numberOfVariety);
				numberOfVariety -= varietyIndex;
				
				letterVarieties[i].Sort(new LetterWeightSorter());
				
				filledLetters += letterVarieties[i][varietyIndex].letter;
			}
			else
			{
				// Open slots get a placeholder; filledLetters is read only where lettersFilled is
				// true.
				filledLetters += "Z";
			}
		}
		//filter by filled indeces (rest are placeholders)
		pattern = "^";
		string words = string.Empty;
		
		int fillCount = 0;
		for(int i = 0; i < filledLetters.Length; ++i)
		{
			// Activates slots up to the word length. Given letters are written into their slots
			// and open slots are cleared; the pattern gets the letter or \w.
			_answerLetters[i].gameObject.SetActive(true);
			
			if(lettersFilled[i])
			{
				words += " " + filledLetters[i];
				pattern += filledLetters[i];
				
				fillCount ++;
				
				_answerLetters[i].currentLetter = filledLetters[i].ToString();
				_answerLetters[i].filled = false;
			}
			else
			{
				_answerLetters[i].currentLetter = string.Empty;
				_answerLetters[i].filled = false;
				
				words += " _";
				pattern += "\\w";
			}
		}
		for(int i = filledLetters.Length; i < _answerLetters.Length; ++i)
		{
			_answerLetters[i].gameObject.SetActive(false);
		}
		
		_answerGrid.Reposition();

		// No "$" is needed here because possibleWords already holds only words of exactly this
		// length.
		List<string> filteredMatches = matchPattern(possibleWords, pattern);
		// With at most one playable word the board is rolled again, up to 10 times. After that it
		// goes on with the words it has.
		if(filteredMatches.Count <= 1)
		{
			if(_setupAttempts < 10)
			{
				_setupAttempts++;
				setupTest();
				return;
			}
		}
		else if(filteredMatches.Count < 20 && _setupAttempts < 2)
		{
			_setupAttempts++;
			setupTest();
			return;
		}
		
		string logMsg = string.Empty;
		logMsg += ", words: ";
		foreach(string word in filteredMatches) logMsg += word + " ";
		
		//compile the letter blocks
		List<LetterWeight> allLetters = new List<LetterWeight>();
		// Counts every letter that any matching word needs at an open slot; these counts decide
		// which letters become tiles.
		foreach(string word in filteredMatches)
		{
			for(int i = 0; i < word.Length; ++i)
			{
				if(lettersFilled[i]) continue;
				
				char other = word[i];
				
				LetterWeight options = null;
				
				foreach(LetterWeight option in allLetters)
				{
					if(option.letter == other) options = option;
				}
				
				if(options == null)
				{
					options = new LetterWeight(other, 1);
					
					allLetters.Add(options);
				}
				else
				{
					options.count++;
				}
			}
		}
		
		allLetters.Sort(new LetterWeightSorter());
		
		//Figure out if all the words need to be in the active set
		List<string> wordsToRemove = new List<string>();

		List<LetterWeight> activeLetterSetSorter = new List<LetterWeight>();
		string activeLetterSet = string.Empty;
		
		// activeLetterSet lists each distinct needed letter once, most common first.
		for(int i = 0; i < allLetters.Count; ++i)
		{
			activeLetterSet += allLetters[i].letter;
			activeLetterSetSorter.Add(allLetters[i]);
		}
		
		int sequenceIndex = 0;
		
		List<string> shuffledActiveLetterSet = new List<string>();
		
		// Fills min(tile count, width * height) tiles by cycling the letters in count order. For
		// example, with letters A B C and 5 tiles the result is A B C A B.
		for(int i = 0;
			i < _letters.Length && i < _currentDifficulty.width * _currentDifficulty.height;
			++i)
		{
			// When the tiles outnumber the distinct letters, the common letters repeat. When the
			// letters outnumber the tiles, the rarest are left out, and the check below drops
			// words that need them.
			if(sequenceIndex >= activeLetterSetSorter.Count)
				sequenceIndex = 0;
			
			shuffledActiveLetterSet.Add(activeLetterSetSorter[sequenceIndex++].letter.ToString());
		}

		// Shuffling hides the count order from the player.
		shuffle(shuffledActiveLetterSet);
		
		string boardLetterSet = string.Empty;
		for(int i = 0; i < _letters.Length; ++i)
		{
			// Tiles past the chosen letters are hidden for this board.
			if(i >= shuffledActiveLetterSet.Count)
			{
				_letters[i].gameObject.SetActive(false);
				continue;
			}
			
			_letters[i].gameObject.SetActive(true);
			_letters[i].currentLetter = shuffledActiveLetterSet[i];
			boardLetterSet += _letters[i].currentLetter;
		}
		
		//filter by unformfilled answer spots (filled answers are re-added)
		pattern = "^";
		words = string.Empty;
		
		// Open slots become a class of every tile letter; with letters E, A and T a slot becomes
		// "[EAT]".
		for(int i = 0; i < filledLetters.Length; ++i)
		{
			if(lettersFilled[i])
			{
				words += filledLetters[i];
				pattern += filledLetters[i];
				
				fillCount ++;
			}
			else
			{
				words += activeLetterSet;
				pattern += "[" + activeLetterSet + "]";
			}
		}
		
		//test all possibilities against the actual letters available
		List<string> filteredMatches2 = matchPattern(possibleWords, pattern);
		List<string> removedItems = new List<string>();
		foreach(string word in filteredMatches2)
		{
			// Each word is spelled from a copy of the board's tiles, and each open-slot letter
			// uses up one tile. With a single E on the board, a word needing E in two open slots
			// fails and is removed.
			List<char> activeLetters = new List<char>(boardLetterSet.ToCharArray());
			for(int i = 0; i < word.Length; ++i)
			{
				if(lettersFilled[i]) continue;
				
				char currentLetter = word[i];
				if(activeLetters.Contains(currentLetter))
				{
					activeLetters.Remove(currentLetter);
				}
				else
				{
					removedItems.Add(word);
					break;
				}
			}
		}
		
		logMsg = (filteredMatches2.Count - removedItems.Count) + "/" + filteredMatches.Count + " chosen: ";
		
		// The filter removes these from filteredMatches, which becomes _possibleWords.
		foreach(string item in removedItems)
		{
			filteredMatches.Remove(item);
		}
		
		_possibleWords = filteredMatches;

		foreach(string word in _possibleWords) logMsg += word + " ";
		
		_currentAnswer = string.Empty;
		_answeredWords = new List<string>();
		
		// Rounds down to a multiple of 5. Factor 0.5 with 23 words gives 11.5 / 5 = 2.3, which
		// becomes 2 and then 10.
		_requiredWords = (int)(_currentDifficulty.requiredFactor * _possibleWords.Count / 5f) * 5;
		
		// A board below 5 after rounding needs all of its words when it has fewer than 5, and
		// otherwise 5; for example, factor 0.2 with 12 words gives 0, which becomes 5.
		if(_requiredWords == 0)
		{
			if(_possibleWords.Count < 5)
			{
				_requiredWords = _possibleWords.Count;
			}
			else
			{
				_requiredWords = 5;
			}
		}
		
		// hardCap has the last word, even over the fallback above.
		if(_requiredWords > _currentDifficulty.hardCap)
		{
			_requiredWords = _currentDifficulty.hardCap;
		}
		
		_stats.totalWords += _requiredWords;
		
		// Localization.Get turns the stored label text into the localized prefix.
		_wordsFoundLabel.text = Localization.Get(_wordsFoundPrefix) + " 0";
		_wordsRemainingLabel.text = Localization.Get(_wordsRemainingPrefix) + " " + _requiredWords;
		
		_correctWords = 0;
		_incorrectWords = 0;
	}

	IEnumerator gameRunner()
	{
		yield return 0;
		
		calculateCurrentDifficulty();
		
		_menuBar.scoreReset();
		// The game clock starts at this level's time; _reserveTime adds the configured grace
		// period after it.
		_menuBar.time = _currentDifficulty.levelTime;
		_reserveTime = _config.reserveTime;
		
		float responseTime = 0f;
		
		// The loop has no case for ShowingInfo, so it spins until OnDismissIntro sets Starting.
		_currentState = TestState.ShowingInfo;
		_infoPanel.show();
		
		while(_currentState != TestState.GameComplete)
		{
			switch(_currentState)
			{
				case TestState.Starting:
				case TestState.Idle:
					calculateCurrentDifficulty();
					
					_setupAttempts = 0;
					setupTest();

					float fallDelay = 0f;
					yield return 0;
					// Tiles appear from last to first with growing delays. With 12 tiles and a
					// 0.05 stagger, the last tile starts at 0.05 and the first at 0.6, and the
					// answer board waits 12 * 0.05 = 0.6.
					for(int i = _letters.Length - 1; i >= 0; --i)
					{
						fallDelay += _fallTweenDelay;
						_letters[i].show(fallDelay);
					}
					
					_answerTween.from = _answerTweenStart - _answerTweenFallOff;
					_answerTween.to = _answerTweenStart;
					_answerTween.value = _answerTween.from;
					_answerTween.delay = _letters.Length * _fallTweenDelay;
					_answerTween.ResetToBeginning();
        			_answerTween.PlayForward();
					
					yield return new WaitForSeconds(_answerTween.duration + _answerTween.delay);
					
					// Input opens only once the board has fully arrived.
					foreach(LetterGetterDraggableLetter letter in _letters)
					{
						letter.allowInput = true;
					}
					
					foreach(TweenAlpha tween in _buttonTweens)
					{
						tween.PlayForward();
					}
					
					_currentState = TestState.ShowingTest;
					break;
				
				case TestState.ShowingTest:
					_promptBar.enter();
					
					// Response times are measured from this point or from the previous answer.
					responseTime = Time.time;
					
					if(_menuBar.time <= 0f)
					{
						_currentState = TestState.GameComplete;
						foreach(LetterGetterDraggableLetter letter in _letters)
						{
							letter.allowInput = false;
						}
					}
					else
					{
						_currentState = TestState.AwaitingInput;
					}
					break;
				
				case TestState.AwaitingInput:
					if(_menuBar.time <= 0f)
					{
						// After the clock ends, reserve time drains one frame's deltaTime at a
						// time. The game ends only once it is used up and no confirmation window
						// is open.
						if(_reserveTime <= 0f && !_skipWindowVisible && !_resetWindowVisible)
						{
							_currentState = TestState.GameComplete;
						}
						else _reserveTime -= Time.deltaTime;
					}
					break;
				
				case TestState.CorrectAnswer:
					_stats.responseTimes.Add(Time.time - responseTime);
					responseTime = Time.time;
					
					foreach(LetterGetterDraggableLetter letter in _letters)
					{
						letter.allowInput = false;
					}
					
					// The tiles now in the answer grid make up the word just checked.
					LetterGetterDraggableLetter[] answeredLetters =
						_answerGrid.GetComponentsInChildren<LetterGetterDraggableLetter>();
					
					foreach(LetterGetterDraggableLetter letter in answeredLetters)
					{
						letter.color = _correctColor;
						letter.textColor = _answerLettersColor;
					}
					
					// Three pauses of _correctHoldTime: show the correct color, return to the fill
					// color, and send the tiles back before input reopens.
					yield return new WaitForSeconds(_correctHoldTime);
					
					_wordsFoundLabel.text = Localization.Get(_wordsFoundPrefix) + " " + _correctWords;
					_wordsRemainingLabel.text = Localization.Get(_wordsRemainingPrefix) + " " + (_requiredWords - _correctWords);
					
					foreach(LetterGetterDraggableLetter letter in answeredLetters)
					{
						letter.color = _fillColor;
						letter.textColor = _answerLettersColor;
					}
					
					yield return new WaitForSeconds(_correctHoldTime);
					
					foreach(LetterGetterDraggableLetter letter in answeredLetters)
					{
						letter.reset();
					}
					
					yield return new WaitForSeconds(_correctHoldTime);
					
					foreach(LetterGetterDraggableLetter letter in _letters)
					{
						letter.allowInput = true;
					}
					
					// Once enough distinct words are found, the board is scored, the level may
					// change, and Transitioning clears it.
					if(_answeredWords.Count >= _requiredWords)
					{
						OnRoundComplete();
						
						evaluateBoard();
						evaluateScore();
						
						_audioPlayer.PlayOneShot(_wordsClearedClip);
						
						_currentState = TestState.Transitioning;
					}
					else
					{
						_currentState = TestState.AwaitingInput;
					}
					break;
				
				case TestState.IncorrectAnswer:
					_stats.responseTimes.Add(Time.time - responseTime);
					responseTime = Time.time;
					
					foreach(LetterGetterDraggableLetter letter in _letters)
					{
						letter.allowInput = false;
					}
					
					answeredLetters = _answerGrid.GetComponentsInChildren<LetterGetterDraggableLetter>();
					// An empty _possibleWords means the board is finished, so the color flash is
					// skipped and every draggable tile in the scene is reset.
					if(_possibleWords.Count > 0)
					{
						foreach(LetterGetterDraggableLetter letter in answeredLetters)
						{
							// A repeated word flashes the already-answered color instead of the
							// incorrect color.
							if(_answeredWords.Contains(_currentAnswer))
							{
								letter.color = _alreadyAnsweredColor;
							}
							else
							{
								letter.color = _incorrectColor;
							}
							letter.textColor = _answerLettersColor;
						}
						
						yield return new WaitForSeconds(_incorrectHoldTime);
						
						foreach(LetterGetterDraggableLetter letter in answeredLetters)
						{
							letter.color = _fillColor;
							letter.textColor = _answerLettersColor;
						}
						
						yield return new WaitForSeconds(_incorrectHoldTime);
					}
					else
					{
						foreach(LetterGetterDraggableLetter clonedLetter in FindObjectsOfType
							<LetterGetterDraggableLetter>()){
							clonedLetter.reset();
						}
					}
					
					foreach(LetterGetterDraggableLetter letter in answeredLetters)
					{
						letter.reset();
					}
					
					yield return new WaitForSeconds(_correctHoldTime);
					
					foreach(LetterGetterDraggableLetter letter in _letters)
					{
						letter.allowInput = true;
					}
					
					// With no words left, the board leaves instead of waiting for more input.
					if(_possibleWords.Count > 0)
					{
						_currentState = TestState.AwaitingInput;
					}
					else
					{
						_currentState = TestState.Transitioning;
					}
					break;
				
				case TestState.Transitioning:
					// Waits for the tiles to fall and for the answer board's slide; Idle then
					// builds the next board.
					yield return new WaitForSeconds(startFallOff() + _answerTween.duration);
					
					_currentState = TestState.Idle;
					break;
			}
			
			// One state step per frame; on GameComplete the loop exits at once.
			if(_currentState != TestState.GameComplete) yield return 0;
		}
		
		OnRoundEndGameOver();
		_promptBar.exit();
		
		_audioPlayer.PlayOneShot(_gameOverClip);
		
		foreach(LetterGetterDraggableLetter clonedLetter in FindObjectsOfType
			<LetterGetterDraggableLetter>()){
			clonedLetter.reset();
		}
		
		yield return new WaitForSeconds(_correctHoldTime);
		
		yield return new WaitForSeconds(startFallOff());
		
		// Tiles are reset and marked filled, and the slots are emptied, so the finished board
		// shows nothing.
		foreach(LetterGetterDraggableLetter letter in _letters)
		{
			letter.reset();
			letter.filled = true;
		}
		
		foreach(LetterGetterDropContainer letter in _answerLetters)
		{
			letter.filled = false;
			letter.currentLetter = string.Empty;
		}
		
		_resultsPanel.resetStats();
		
		_resultsPanel.addStat("Score" , _menuBar.score.ToString("N0"));
		
		// Accuracy is word-level. For example, 8 correct and 2 incorrect give 80%, and no answers
		// give 0%.
		float accuracy = 0f;
		if((_stats.correct + _stats.incorrect) != 0)
		{
			accuracy = ((float)_stats.correct / (float)(_stats.incorrect + _stats.correct)) * 100f;
		}
		
		_resultsPanel.addStat("Accuracy" , accuracy.ToString("N0") + "%");
		
		// Mean time per answer; 0.75 shows as ".75" because TrimStart removes leading zeros.
		float responseSum = 0f;
		foreach(float time in _stats.responseTimes)
			responseSum += time;
		if(_stats.responseTimes.Count > 0)
			responseSum /= _stats.responseTimes.Count;
		
		_resultsPanel.addStat("Avg Response" , responseSum.ToString("N2").TrimStart('0'));
		
		_resultsPanel.addStat("Words Made" , _stats.correct.ToString("N0"));

		_resultsPanel.showResults();
		
		// The session gets the final level and score.
		if(_currentSession != null)
		{
			_currentSession.finishGame(_currentLevel, _menuBar.score);
		}
	}
	
	void evaluateBoard()
	{
		// Net share of the required words. With 10 required, 10 correct and 3 wrong give 0.7;
		// values below percentageFail count a failed board, values at or above percentageSucceed
		// count a passed one, and values in between count neither.
		float score = (float)(_correctWords - _incorrectWords) / (float)_requiredWords;
		if(score < _currentDifficulty.percentageFail)
			_stats.currentIncorrect++;
		else if(score >= _currentDifficulty.percentageSucceed)
			_stats.currentCorrect++;
	}

	void evaluateScore()
	{
		// A level-down takes priority over a level-up. Both clear the counters so that the next
		// change starts from zero.
		if(_stats.currentIncorrect >= _currentDifficulty.score.levelDown)
		{
			_stats.currentCorrect = 0;
			_stats.currentIncorrect = 0;
			
			// levelDecrease is added as it stands; the clamps below keep the level within 0 to
			// maxLevel.
			_currentLevel += _config.levelDecrease;
		}
		else if(_stats.currentCorrect >= _currentDifficulty.score.levelUp)
		{
			_stats.currentCorrect = 0;
			_stats.currentIncorrect = 0;
			
			_currentLevel += _config.levelIncrease;
		}

		if(_currentLevel < 0) _currentLevel = 0;
		if(_currentLevel > _config.maxLevel) _currentLevel = _config.maxLevel;
	}

	public void skipRemainingAnswers()
	{
		// With the clock out, a skip only counts a failed board and leaves the state alone.
		if(_menuBar.time <= 0f)
		{
			_stats.currentIncorrect ++;
			return;
		}
		
		if(_currentState == TestState.AwaitingInput)
		{
			// Clearing _possibleWords marks the board as over. The tiles in the answer grid go
			// back, and the skip counts one failed board, and evaluateBoard may count a second if
			// the score is low.
			_currentState = TestState.Transitioning;
			_possibleWords.Clear();
			_answeredWords.Clear();

			LetterGetterDraggableLetter[] answeredLetters = _answerGrid.GetComponentsInChildren<LetterGetterDraggableLetter>();
			foreach(LetterGetterDraggableLetter letter in answeredLetters)
			{
				letter.reset();
			}
			
			_stats.currentIncorrect ++;
			evaluateBoard();
			evaluateScore();
		}
	}
	
	public void shuffleRemainingAnswers()
	{
		if(_currentState == TestState.AwaitingInput)
		{
			foreach(TweenAlpha button in _buttonTweens)
			{
				button.collider.enabled = false;
			}
		
			List<LetterGetterDraggableLetter> unusedLetters = new List<LetterGetterDraggableLetter>();
			List<LetterGetterDraggableLetter> usedLetters = new List<LetterGetterDraggableLetter>();
			// Tiles with a letter are shuffled and put first, and tiles with an empty letter go
			// last. The new "tile NNN" names then set the order used by name sorts.
			foreach(LetterGetterDraggableLetter letter in _letters)
			{
				if(letter.currentLetter == string.Empty)
				{
					unusedLetters.Add(letter);
				}
				else
				{
					usedLetters.Add(letter);
				}
			}
			
			shuffle(usedLetters);
			usedLetters.AddRange(unusedLetters);
			
			for(int i = 0; i < usedLetters.Count; ++i)
			{
				usedLetters[i].name = "tile " + i.ToString("D3");
			}
			
			_letterGrid.Reposition();
			
			// Buttons were disabled above and come back after half a second.
			this.StartCoroutine(resetButtons(0.5f));
		}
	}
	
	IEnumerator resetButtons(float delay)
	{
		yield return new WaitForSeconds(delay);
		foreach(TweenAlpha button in _buttonTweens)
		{
			button.collider.enabled = true;
		}
	}
	
	public void onLetterDragged()
	{
		// Buttons stay disabled during a drag; onLetterDropped turns them back on.
		if(_currentState == TestState.AwaitingInput)
		{
			foreach(TweenAlpha button in _buttonTweens)
			{
				button.collider.enabled = false;
			}
		}
	}
	
	void onLetterClicked(LetterGetterDraggableLetter letter, out LetterGetterDropContainer target)
	{
		target = null;
		
		if(_currentState != TestState.AwaitingInput) return;
		
		foreach(TweenAlpha button in _buttonTweens)
		{
			button.collider.enabled = false;
		}
		
		// Hands the clicked letter the first empty active slot through the out parameter. When
		// every slot is full, or input is not awaited, it gets null.
		for(int i = 0; i < _currentDifficulty.letters; ++i)
		{
			if(_answerLetters[i].currentLetter == string.Empty)
			{
				target = _answerLetters[i];
				return;
			}
		}
	}
	
	void onLetterDropped(LetterGetterDraggableLetter letter)
	{
		if(_currentState != TestState.AwaitingInput) return;
		
		foreach(TweenAlpha button in _buttonTweens)
		{
			button.collider.enabled = true;
		}
		
		//sound stuff
		LetterGetterDropContainer container = letter.transform.parent.GetComponent
			<LetterGetterDropContainer>();
		bool openContainer = false;
		if(container != null)
		{
			openContainer = true;
			letter.allowInput = true;
		}
		
		//logic
		string word = string.Empty;
		// The word is read left to right, and any empty slot ends the method after the drop sound.
		// A word is checked only when every active slot holds a letter.
		for(int i = 0; i < _currentDifficulty.letters; ++i)
		{
			if(_answerLetters[i].currentLetter == string.Empty)
			{
				if(openContainer)
				{
					_audioPlayer.PlayOneShot(_letterSlotInWord);
				}
				else
				{
					_audioPlayer.PlayOneShot(_letterDropToGrid);
				}
				return;
			}
			
			word += _answerLetters[i].currentLetter;
		}
		
		_currentAnswer = word;
		
		// A word scores only once per board; repeats fall to the else branch.
		if(_possibleWords.Contains(word) && !_answeredWords.Contains(word))
		{
			// The first clips play in order for the early words. After that the pick is random,
			// with integer Random.Range excluding the upper bound; with 6 clips this gives index 3
			// or 4.
			if(_correctWords >= _correctClips.Length)
			{
				_audioPlayer.PlayOneShot(_correctClips[UnityEngine.Random.Range(
					_correctClips.Length / 2, _correctClips.Length - 1
				)]);
			}
			else
			{
				_audioPlayer.PlayOneShot(_correctClips[_correctWords]);
			}
			
			_correctWords ++;
			_answeredWords.Add(word);
			
			onScoreEvent(_letterGrid.gameObject, _currentDifficulty.score.correct, true);
			
			_stats.correct ++;
			
			_currentState = TestState.CorrectAnswer;
		}
		else
		{
			// A repeated word costs no score and is not counted wrong, but it still goes to
			// IncorrectAnswer to flash and return the tiles.
			if(!_answeredWords.Contains(word))
			{
				_audioPlayer.PlayOneShot(_incorrectClip);

				onScoreEvent(_letterGrid.gameObject, _currentDifficulty.score.incorrect, true);

				_stats.incorrect ++;

				_incorrectWords ++;
			}
			
			_currentState = TestState.IncorrectAnswer;
		}
	}
	
	float startFallOff()
	{
		foreach(TweenAlpha button in _buttonTweens)
		{
			button.PlayReverse();
		}
		
		// Sorts by name so the fall-off runs in the order set in Start or by
		// shuffleRemainingAnswers.
		Array.Sort(_letters, (left, right) => { return left.name.CompareTo(right.name);	} );
		
		float delay = 0f;
		float totalDelay = 0f;
		_letterGrid.Reposition();
		
		// Tiles fall from last to first with growing delays, and totalDelay keeps the largest
		// value fallOff returns.
		for(int i = _letters.Length - 1; i >= 0; --i)
		{
			delay += _fallTweenDelay;
			totalDelay = Mathf.Max(totalDelay, _letters[i].fallOff(delay));
		}
		
		
		// The answer board slides out from where it is by the stored offset, after the last tile's
		// delay.
		_answerTween.delay = delay;
		_answerTween.from = _answerTween.transform.localPosition;
		_answerTween.to = _answerTween.from + _answerTweenFallOff;
		_answerTween.value = _answerTween.from;
		_answerTween.ResetToBeginning();
        _answerTween.PlayForward();
		
		// Callers wait this long before building the next board or showing results.
		return totalDelay;
	}
	
	List<string> matchPattern(List<string> words, string pattern)
	{
		// Case-insensitive with ECMAScript rules, so \w matches only ASCII letters, digits and
		// underscores.
		Regex regExp = new Regex(pattern, RegexOptions.IgnoreCase| RegexOptions.ECMAScript);
		List<string> matches = new List<string>();
		foreach(string word in words)
		{
			if(regExp.IsMatch(word))
			{
				// The matched text is added rather than the word, which is the same when the
				// pattern spans the whole word.
				matches.Add(regExp.Match(word).Value);
			}
		}
		
		return matches;
	}
	
	private void calculateCurrentDifficulty()
	{
		_currentLevel = Mathf.Clamp(_currentLevel, 0, _config.maxLevel);
		
		// Level as a fraction of maxLevel; level 5 of 20 gives 0.25.
		float levelPercent = (float)_currentLevel / (float)_config.maxLevel;
		
		// DifficultyHelper.AverageFields receives both difficulty settings, the weight curves and
		// the fraction, and builds the Difficulty that every board and score check reads.
		_currentDifficulty = DifficultyHelper.AverageFields<LetterGetter.Config.Difficulty,
			LetterGetter.Config.Weights>(
			_config.lowestDifficulty,
			_config.highestDifficulty,
			_config.difficultyWeights,
			levelPercent
		);
		
		// Only levelTime is rounded, to the step set by levelTimeRounding.
		DifficultyHelper.Round(ref _currentDifficulty.levelTime, _config.levelTimeRounding);
	}
}
