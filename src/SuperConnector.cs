/*
 * Runs a Unity puzzle game in which shape "words" are laid out crossword-style on a grid, some of
 * them left as blank slots for the player to fill by dragging answer words onto them. The
 * gameRunner coroutine is a frame-by-frame state machine: it builds each round with setupTest,
 * waits for input, then scores, slides the board out and starts the next round. onWordDropped and
 * onWordPressed are event handlers on each SuperWord; they validate placements, keep the per-cell
 * hints current through updateIncorrect, and set the CorrectAnswer state once every slot holds its
 * own word. Difficulty values are interpolated between the lowest and highest config entries from
 * the current level, which moves with the player's solve speed.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using LinqTools;

/// <summary>
/// Normal Connecting game
/// </summary>
public class SuperConnector : GameFramework
{
	/// <summary>
	/// States of the round loop in gameRunner; drops are accepted, and the menu bar allows reset or
	/// skip, only in AwaitingInput.
	/// </summary>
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
		SkippingRound,
		GameComplete
	}

	/// <summary>
	/// Settings read from and written to an XML file by LoadConfig and SaveConfig; the Difficulty
	/// entries are combined per level in calculateCurrentDifficulty.
	/// </summary>
	[System.Serializable]
	public class Config : XmlConfig
	{
#region Difficulty Structures
		/// <summary>
		/// One curve per Difficulty field, passed with the lowest and highest entries and a level
		/// ratio to DifficultyHelper.AverageFields.
		/// </summary>
		[System.Serializable]
		public class Weights
		{
			public AnimationCurve width;
			public AnimationCurve height;
			public AnimationCurve words;
			public AnimationCurve answers;
			public AnimationCurve minWordLength;
			public AnimationCurve maxWordLength;

			[System.Serializable]
			public class Scoring
			{
				public AnimationCurve correct;
				public AnimationCurve incorrect;
				public AnimationCurve levelUp;
				public AnimationCurve levelDown;
			}

			[System.Serializable]
			public class Timing
			{
				public AnimationCurve estRound;
				public AnimationCurve scoreMod;
				public AnimationCurve penaltyClamp;
				public AnimationCurve correctMult;
				public AnimationCurve incorrectMult;
			}

			public Scoring score;
			public Timing time;
			public AnimationCurve levelTime;
			public AnimationCurve timeToComplete;
			public AnimationCurve numRounds;
			public AnimationCurve restartRankOffset;
		}

		/// <summary>
		/// A complete set of round parameters; _currentDifficulty is one of these produced from the
		/// lowest and highest entries.
		/// </summary>
		[System.Serializable]
		public class Difficulty
		{
			[TooltipRange("Columns", 6, 12)]
			public int width;
			[TooltipRange("Rows", 6, 12)]
			public int height;
			
			[TooltipRange("Number of shape \"words\" in total for this round", 0, 20)]
			public int words;

			[TooltipRange("Number of answers to fit into place", 2, 12)]
			public int answers;

			[TooltipRange("Shortest \"word\" generated", 3, 6)]
			public int minWordLength;

			[TooltipRange("Maximum \"word\" generated", 3, 6)]
			public int maxWordLength;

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

			[System.Serializable]
			public class Timing
			{
				[Tooltip("Estimated round time")]
				public int estRound;

				[Tooltip("Score modifier")]
				public float scoreMod;

				[Tooltip("Percentage difference for 'incorrect' answer")]
				public float penaltyClamp;

				/// <summary>
				/// Compared with estRound / roundTime in gameRunner: e.g. estRound 30 solved in 20
				/// s gives 1.5, which counts as fast if this is 1.2 or less; solved in 40 s gives
				/// 0.75, which counts as slow when incorrectMult is above 0.75.
				/// </summary>
				[Tooltip("Percentage difference needed for 'correct' answer")]
				public float correctMult;

				[Tooltip("Percentage difference for 'incorrect' answer")]
				public float incorrectMult;
			}
			public Timing time;

			[Tooltip("The total time at the current difficulty level")]
			public float levelTime;
			[Tooltip("Time to complete round at current difficulty")]
			public float timeToComplete;

			[TooltipRange("Number of rounds starting at the current level", 1, 50)]
			public int numRounds;

			/// <summary>
			/// Passed to ApplyRestartOffset in startGame to move the starting level of a new game.
			/// </summary>
			public int restartRankOffset;
		}
#endregion // Difficulty Structures

		[DifficultyAttribute( DifficultyAttribute.Difficulty.Lowest )]
		public Difficulty lowestDifficulty;

		[DifficultyAttribute( DifficultyAttribute.Difficulty.Highest )]
		public Difficulty highestDifficulty;

		[DifficultyAttribute( DifficultyAttribute.Difficulty.Weights )]
		public Weights difficultyWeights;

		[Tooltip("The maximum difficulty level")]
		public int maxLevel;

		[Tooltip("Number of levels to increase once the @Scoring.levelUp is triggered")]
		public int levelIncrease;

		/// <summary>
		/// evaluateScore adds this value to the level rather than subtracting it, so lowering the
		/// level needs a negative value.
		/// </summary>
		[Tooltip("Number of levels to decrease once the @Scoring.levelUp is triggered")]
		public int levelDecrease;

		[TooltipRange("Display time for correct/incorrect answers", 0f, 10f)]
		public float answerDisplayTime;

		/// <summary>
		/// Used by calculateCurrentDifficulty to round the interpolated levelTime.
		/// </summary>
		[TooltipRange("Round the averaged time to N seconds", 1f, 120f)]
		public float levelTimeRounding = 5;

		[TooltipRange("Round the current scoring to multiples of N", 1, 10000)]
		public int levelScoreRounding = 10;
	}

	/// <summary>
	/// Replaced on every calculateCurrentDifficulty call; setupTest and gameRunner read it for grid
	/// size, word counts, timing and scoring.
	/// </summary>
	public Config.Difficulty _currentDifficulty;

	[HideInInspector]
    public Config _config;
	[ContextMenu("Save Config Now")]
	protected override void SaveConfig()
	{
		_config.Save<Config>("superConnectorConfig.xml");
	}
	[ContextMenu("Load Config Now")]
	protected override void LoadConfig()
	{
		// If loading yields null, the existing _config, such as values set in the inspector, stays
		// in use.
		Config conf = _config.Load<Config>("superConnectorConfig.xml", "lowestDifficulty", "highestDifficulty", "difficultyWeights");

		if (conf != null)
		{
			_config = conf;
		}
	}

    public UIGrid _cellGrid;
	public TweenPosition _cellTween;

	private UIWidget _cellWidget;
	/// <summary>
	/// Fixed pool of every cell under the grid; a round uses the first width*height of them in
	/// row-major order, so cell (col,row) is at row*width+col and the pool must hold at least that
	/// many.
	/// </summary>
	private SuperCell[] _cells;
	/// <summary>
	/// The cells used this round, in the same row-major order; onWordDropped scans it to find the
	/// row and column of the cell a word was dropped on.
	/// </summary>
	private List<SuperCell> _activeCells;

	public UIGrid _answerGrid;
	public TweenPosition _answerTween;
	/// <summary>
	/// Pool of answer words; a round uses the first Difficulty.answers of them, so answers must not
	/// exceed the pool length.
	/// </summary>
	private SuperWord[] _answers;

	/// <summary>
	/// Answer words bound to a generated slot; each word's shapes list holds the grid cells of its
	/// slot, and rotatedAnswer tells whether that slot runs vertically.
	/// </summary>
	private List<SuperWord> _correctAnswers;
	/// <summary>
	/// Pool words left over when fewer words were generated than answers were requested.
	/// </summary>
	private List<SuperWord> _additionalAnswers;
	/// <summary>
	/// Words currently placed on a slot; the round completes when its count equals
	/// _correctAnswers.Count and each placed word sits on its cloneSource.
	/// </summary>
	private List<SuperWord> _currentAnswers;

	private bool _suspendingGameComplete;

	public string[] _shapeNames;
	public Color _inactiveGridColor;
	public Color _answerGridColor;
	/// <summary>
	/// Read from the first cell's background in Start with alpha forced to 1, and used as the fill
	/// for locked cells that show their shape.
	/// </summary>
	private Color _activeGridColor;

	private TestState _currentState = TestState.Starting;

	////////////////////////
	/// Stats

	private class Stats
	{
		public int currentCorrect;
		public int currentIncorrect;
		public int correct;
		public int incorrect;
		public int total;
		public List<float> responseTimes;
		public int roundsCleared;
	}

	private Stats _stats;

	public AudioClip _correctClip;
	public AudioClip _incorrectClip;
	public AudioClip _answerSlottedGridClip;
	public AudioClip _answerRemovedClip;
	public AudioClip _answersAppearClip;
	public AudioClip _stageCompleteClip;
	public AudioClip _gameOverClip;

	void Start()
	{
		_answerTween.ResetToBeginning();
		_cellTween.ResetToBeginning();

		_cellWidget = _cellGrid.GetComponent<UIWidget>();
		_cells = _cellGrid.GetComponentsInChildren<SuperCell>();
		_answers = _answerGrid.GetComponentsInChildren<SuperWord>();

		_promptBar.text = Localization.Get( "Prompt_SuperConnector" );

		for (int c = 0; c < _cells.Length; ++c)
		{
			// Names cells by pool index with three digits, so index 5 becomes "cell 005".
			_cells[c].name = "cell " + c.ToString("D3");
		}

		// Needs the _cells lookup above and at least one cell in the grid.
		_activeGridColor = _cells[0].backgroundColor;

		if (_activeGridColor.a == 0)
			_activeGridColor.a = 1;

		// Reset is offered only while input is awaited and at least one word is placed.
		_menuBar.onRoundResettable += () =>
		{
			return _currentState == TestState.AwaitingInput
				&& _currentAnswers.Count > 0;
		};

		// Unplaces every placed word, resets it and clears the placed list; it returns false when
		// nothing could be reset.
		_menuBar.onDoRoundReset += () =>
		{
			if (_currentState != TestState.AwaitingInput
				|| _currentAnswers.Count == 0)
			{
				return false;
			}

			foreach (SuperWord answer in _currentAnswers)
			{
				answer.allowInput = false;
				answer.reset();
			}
			_currentAnswers.Clear();
			
			return true;
		};

		_menuBar.onRoundSkippable += () =>
		{
			return _currentState == TestState.AwaitingInput;
		};

		// Only switches the state; gameRunner handles the skip on its next frame.
		_menuBar.onDoRoundSkip += () =>
		{
			if (_currentState == TestState.AwaitingInput)
			{
				_currentState = TestState.SkippingRound;
				return true;
			}
			return false;
		};

		startGame();
	}

	public override void RestartGame()
	{
		if (_currentState == TestState.GameComplete)
		{
			startGame();
		}
	}

	/// <summary>
	/// The only way out of ShowingInfo: gameRunner has no branch for that state and just yields
	/// each frame until the intro is dismissed.
	/// </summary>
	protected override void OnDismissIntro()
	{
		base.OnDismissIntro();

		if (_currentState == TestState.ShowingInfo)
		{
			_currentState = TestState.ShowingTest;
			_promptBar.enter();
		}
	}

	/// <summary>
	/// Works out the difficulty first so that restartRankOffset is known, then adjusts the level
	/// and resets the stats before starting the round loop.
	/// </summary>
	void startGame()
	{
		calculateCurrentDifficulty();

		// The offset comes from the difficulty at the level before the adjustment; gameRunner
		// recalculates the difficulty at the new level after one frame.
		_currentLevel = ApplyRestartOffset(_currentLevel, _currentDifficulty.restartRankOffset, _config.maxLevel);

		// Start Logging
		if (_currentSession != null)
		{
			_currentSession.startGame();
		}

		_stats = new Stats();
		_stats.responseTimes = new List<float>();
		
		_currentState = TestState.Starting;
		StartCoroutine( gameRunner() );
	}

#region Core Logic
	/// <summary>
	/// Builds one round: activates and resets the cell block, picks answer words, then places
	/// random shape words by trial, alternating horizontal and vertical, each new word crossing an
	/// existing one. The first Difficulty.answers words become unlocked slots bound to answer
	/// words; the rest are locked cells that show their shapes. It finishes by setting the vertical
	/// flags, trimming the answer list to the words actually generated and laying out the answer
	/// grid.
	/// </summary>
	IEnumerator setupTest()
	{
		OnRoundStart();

		_cellGrid.maxPerLine = _currentDifficulty.width;
		_activeCells = new List<SuperCell>();
		// Indexes _cells directly, so the pool must hold width*height cells.
		for (int i = 0; i < _currentDifficulty.width * _currentDifficulty.height; ++i)
		{
			SuperCell cell = _cells[i];

			_activeCells.Add(cell);

			if (!cell.gameObject.activeSelf)
				cell.gameObject.SetActive(true);

			cell.locked = true;
			cell.visible = true;
			cell.vertical = false;

			cell.words = new List<int>();
			cell.shapeName = string.Empty;
			cell.correctShape = string.Empty;
			cell.incorrectShape = string.Empty;
			cell.backgroundColor = _inactiveGridColor;
			
			// Destroy labels (used for debugging)
			NGUITools.Destroy(cell.GetComponentInChildren<UILabel>());
		}
		for (int i = _activeCells.Count; i < _cells.Length; ++i)
		{
			_cells[i].gameObject.SetActive(false);
		}

		_cellGrid.Reposition();
		_cellWidget.width = Mathf.RoundToInt(_cellGrid.maxPerLine * _cellGrid.cellWidth);
		_cellWidget.height = Mathf.RoundToInt(_currentDifficulty.height * _cellGrid.cellHeight);

		_currentAnswers = new List<SuperWord>();
		_correctAnswers = new List<SuperWord>();
		_additionalAnswers = new List<SuperWord>();

		for (int i = 0; i < _currentDifficulty.answers; ++i)
		{
			SuperWord word = _answers[i];

			_correctAnswers.Add(word);

			// Handlers are added only while the delegate is null, so pool words reused across
			// rounds are not subscribed twice.
			if (word.onWordDropped == null)
				word.onWordDropped += onWordDropped;
			if (word.onWordPressed == null)
				word.onWordPressed += onWordPressed;

			if (!word.gameObject.activeSelf)
				word.gameObject.SetActive(true);
		}
		for (int i = _correctAnswers.Count; i < _answers.Length; ++i)
		{
			_answers[i].gameObject.SetActive(false);
		}

		// Shuffling means the word bound to each generated slot is drawn at random from the active
		// pool.
		this.shuffle(_correctAnswers);

		// Shape index per [col,row], with -1 for an empty cell; the second table records cells
		// where two words cross.
		int[,] wordTable = new int[_currentDifficulty.width, _currentDifficulty.height];
		int[,] wordTableFixedLetters = new int[_currentDifficulty.width, _currentDifficulty.height];
		for (int col = 0; col < _currentDifficulty.width; ++col)
		{
			for (int row = 0; row < _currentDifficulty.height; ++row)
			{
				wordTable[col, row] = -1;
				wordTableFixedLetters[col, row] = -1;
			}
		}

		// Marks the cell just before and just after each placed word so no later word can run into
		// a word's end.
		bool[,] blockedTiles = new bool[_currentDifficulty.width, _currentDifficulty.height];

		// The get helpers return the neighbour's shape, or -1 off the grid; the check helpers are
		// true only when the neighbour is on the grid, not blocked and empty, so checkLeft(0,row)
		// is false.
		Func<int, int, int> getLeft = (col, row) => { return (col > 0 && row >= 0 && row < _currentDifficulty.height) ? wordTable[col - 1, row] : -1; };
		Func<int, int, bool> checkLeft = (col, row) => { return (col < 1
			|| row < 0 || row >= _currentDifficulty.height) ?
				false : (!blockedTiles[col - 1, row] && wordTable[col - 1, row] == -1); };
		Func<int, int, int> getRight = (col, row) => { return (col + 1 < _currentDifficulty.width && row >= 0 && row < _currentDifficulty.height) ? wordTable[col + 1, row] : -1; };
		Func<int, int, bool> checkRight = (col, row) => { return (col + 1 >= _currentDifficulty.width 
			|| row < 0 || row >= _currentDifficulty.height) ?
				false : (!blockedTiles[col + 1, row] && wordTable[col + 1, row] == -1); };
		Func<int, int, int> getAbove = (col, row) => { return (row > 0 && col >= 0 && col < _currentDifficulty.width) ? wordTable[col, row - 1] : -1; };
		Func<int, int, bool> checkAbove = (col, row) => { return (row < 1
			|| col < 0 || col >= _currentDifficulty.width) ?
				false : (!blockedTiles[col, row - 1] && wordTable[col, row - 1] == -1); };
		Func<int, int, int> getBelow = (col, row) => { return (row + 1 < _currentDifficulty.height && col >= 0 && col < _currentDifficulty.width) ? wordTable[col, row + 1] : -1; };
		Func<int, int, bool> checkBelow = (col, row) => { return (row + 1 >= _currentDifficulty.height 
			|| col < 0 || col >= _currentDifficulty.width) ?
				false : (!blockedTiles[col, row + 1] && wordTable[col, row + 1] == -1); };

		Action<int, int, Color> tintCell = (int col, int row, Color color) =>
		{
			 _cells[row * _currentDifficulty.width + col].visible = true;
			 _cells[row * _currentDifficulty.width + col].backgroundColor = color;
		};

		// Candidate start cells; cells next to word ends and around crossings are removed as words
		// are placed.
		List<Vector2> locationPool = new List<Vector2>();
		for (int col = 0; col < _currentDifficulty.width; ++col)
		{
			for (int row = 0; row < _currentDifficulty.height; ++row)
			{
				locationPool.Add(new Vector2(col, row));
			}
		}

		List<List<int>> generatedWords = new List<List<int>>();
		// horizontal flips after each accepted word; retrying is set after the first restart and
		// switches to the direction rule below.
		bool horizontal = true, retrying = false;

		int prevRow = 0, prevHeight = _currentDifficulty.height;
		int prevCol = 0, prevWidth = _currentDifficulty.width;

		// Iteration budget: an 8x8 grid with 10 words allows 640 passes; a rejected candidate uses
		// one pass through continue or by not being accepted.
		int entropy = _currentDifficulty.width * _currentDifficulty.height * _currentDifficulty.words;
		int lastMatch = 0;

		int attempts = _currentDifficulty.answers;

		while (generatedWords.Count < _currentDifficulty.words && locationPool.Count > 0
			&& --entropy > 0)
		{
			// When the budget runs down, everything is wiped and the budget refilled; attempts is
			// decremented before the test, so there are at most answers-1 restarts, and after that
			// the loop ends with whatever words were placed.
			if (entropy == 1 && --attempts > 0)
			{
				retrying = true;

				generatedWords.Clear();
				locationPool.Clear();

				for (int resetCol = 0; resetCol < _currentDifficulty.width; ++resetCol)
				{
					for (int resetRow = 0; resetRow < _currentDifficulty.height; ++resetRow)
					{
						locationPool.Add(new Vector2(resetCol, resetRow));
						wordTable[resetCol, resetRow] = -1;
						wordTableFixedLetters[resetCol, resetRow] = -1;
						blockedTiles[resetCol, resetRow] = false;

						SuperCell cell = _cells[resetRow * _currentDifficulty.width + resetCol];
						cell.vertical = false;
						cell.shapeName = string.Empty;
						cell.words = new List<int>();
						cell.correctShape = string.Empty;
						cell.backgroundColor = _inactiveGridColor;
					}
				}

				entropy = _currentDifficulty.width * _currentDifficulty.height * _currentDifficulty.words;
			}

			// Random.Range on ints excludes the upper bound, hence the +1 to allow maxWordLength.
			int wordLength = UnityEngine.Random.Range(_currentDifficulty.minWordLength, _currentDifficulty.maxWordLength + 1);

			Vector2 randomPos = this.randomValue(locationPool);
			
			if (generatedWords.Count == 0)
			{
				// The first word starts near the top-left corner: with minWordLength 4 both
				// coordinates are 0, 1 or 2.
				randomPos = new Vector2(UnityEngine.Random.Range(0, 1 + _currentDifficulty.minWordLength / 2), UnityEngine.Random.Range(0, 1 + _currentDifficulty.minWordLength / 2));
			}
			else 
			{
				// Tries up to poolSize squared random starts for one where the word fits with at
				// least one spare cell after it; if none is found the last pick stands and the
				// walk below stops at the grid edge.
				int posEntropy = locationPool.Count * locationPool.Count;

				while (--posEntropy > 0)
				{
					randomPos = this.randomValue(locationPool);

					// With width 8 and length 4 a horizontal start needs x of 3 or less, since x+4
					// must stay below 8.
					if (!(horizontal && randomPos.x + wordLength >= _currentDifficulty.width
						|| !horizontal && randomPos.y + wordLength >= _currentDifficulty.height))
						break;
				}
			}
			
			int row = (int)randomPos.y;
			int col = (int)randomPos.x;

			List<int> currentWord = new List<int>();
			bool found = true;
			int overlaps = 0;

			// After a restart the direction is chosen from the start cell: horizontal if the cell
			// to its left is free, else vertical if the cell below is free, else unchanged.
			if (retrying)
			{
				if (checkLeft(col, row))
				{
					horizontal = true;
				}
				else if (checkBelow(col, row))
				{
					horizontal = false;
				}
			}

			if (horizontal)
			{
				// On the first attempt a start is rejected if a shape sits directly to its left,
				// which would lengthen that word, or if the start is occupied and the next cell is
				// not free; after a restart it is rejected if either side neighbour holds a shape.
				if ((!retrying && (col == _currentDifficulty.width || getLeft(col, row) != -1 || (wordTable[col, row] != -1 && !checkRight(col, row))))
					|| (retrying && ((getLeft(col, row) != -1 || getRight(col, row) != -1))))
					continue;

				// Walks the word's cells and stops at the grid edge, so a word may come out
				// shorter than wordLength.
				for (int c = col; c < (col + wordLength) && c < _currentDifficulty.width; ++c)
				{
					int current = wordTable[c, row];

					// An empty cell with a shape right after it ends the walk and drops the
					// previous cell as well; an empty cell with a shape beside it across the
					// word's direction ends the walk without dropping; an occupied cell is a
					// crossing whose shape is reused; any other cell gets a random shape.
					if (current == -1 && getRight(c, row) != -1)
					{
						found = false;
						if (currentWord.Count > 0)
							currentWord.RemoveAt(currentWord.Count - 1);
						break;
					}
					else if (current == -1 &&
							(getAbove(c, row) != -1
							|| getBelow(c, row) != -1))
					{
						found = false;
						break;
					}
					else if (current != -1)
					{
						currentWord.Add(current);
						++overlaps;
					}
					else
					{
						currentWord.Add(UnityEngine.Random.Range(0, _shapeNames.Length));
					}
				}

				// A truncated word still counts if it crossed something and kept at least
				// minWordLength cells: length 5, crossing at cell 1, side neighbour at cell 3
				// keeps cells 0 to 2, which passes with minWordLength 3.
				if (!found && overlaps > 0)
				{
					found = currentWord.Count >= _currentDifficulty.minWordLength;
					wordLength = currentWord.Count;
				}
			}
			else
			{
				if ((!retrying && (row == _currentDifficulty.height || getAbove(col, row) != -1 || (wordTable[col, row] != -1 && !checkBelow(col, row))))
					|| (retrying && ((getAbove(col, row) != -1 || getBelow(col, row) != -1))))
					continue;

				for (int r = row; r < (row + wordLength) && r < _currentDifficulty.height; ++r)
				{
					int current = wordTable[col, r];

					if (current == -1 && getBelow(col, r) != -1)
					{
						found = false;
						if (currentWord.Count > 0)
							currentWord.RemoveAt(currentWord.Count - 1);
						break;
					}
					else if (current == -1 &&
							(getLeft(col, r) != -1
							|| getRight(col, r) != -1))
					{
						found = false;
						break;
					}
					else if (current != -1)
					{
						currentWord.Add(current);
						++overlaps;
					}
					else
					{
						currentWord.Add(UnityEngine.Random.Range(0, _shapeNames.Length));
					}
				}

				if (!found && overlaps > 0)
				{
					found = currentWord.Count >= _currentDifficulty.minWordLength;
					wordLength = currentWord.Count;
				}
			}

			// Every word after the first must cross an existing one, which keeps the puzzle
			// connected.
			if (generatedWords.Count > 0 && overlaps == 0)
			{
				found = false;
			}

			// Make sure it isn't an exact duplicate
			if (found)
			{
				// A candidate is rejected if it has the same length as an existing word and shares
				// any shape at the same index: [1,2,3] against [4,2,5] is rejected because of the
				// 2 in position 1.
				foreach (List<int> existingWord in generatedWords)
				{
					if (existingWord.Count != currentWord.Count)
						continue;

					for (int i = 0; i < existingWord.Count; ++i)
					{
						found &= existingWord[i] != currentWord[i];
					}

					if (!found)
						break;
				}
			}

			// Requires minWordLength again because a walk cut short with no crossing can still
			// leave found true on the first word.
			if (found && currentWord.Count >= _currentDifficulty.minWordLength)
			{
				lastMatch = entropy;
				prevRow = row;
				prevCol = col;

				SuperWord answer = null;
				// Words are bound to answers in the order they are generated, so the earliest
				// words become the player's slots.
				if (generatedWords.Count < _currentDifficulty.answers )
				{
					answer = _correctAnswers[generatedWords.Count];
					answer.reset();
				}

                generatedWords.Add(currentWord);

				// The writes below start from the start cell and advance col or row with each
				// shape, so after the loop they point one cell past the word.
				if (horizontal)
				{
					//Overwrite the surrounding table tiles with "blocked" flags
					if (col > 0)
					{
						locationPool.Remove(new Vector2(col - 1, row));
						blockedTiles[col - 1, row] = true;
					}
					if (col + wordLength < _currentDifficulty.width)
					{
						locationPool.Remove(new Vector2(col + wordLength, row));
						blockedTiles[col + wordLength, row] = true;
					}

					// Recorded for the last accepted word.
					prevWidth = currentWord.Count;
					prevHeight = _currentDifficulty.height;
					foreach (int w in currentWord)
					{
						_cells[row * _currentDifficulty.width + col].visible = true;
						_cells[row * _currentDifficulty.width + col].correctShape = _shapeNames[w];
						// Slot cells are unlocked and collected into the answer's shapes; other
						// cells are locked and show their shape. A later locked word crossing an
						// earlier slot locks that cell and shows its shape, which onWordDropped
						// then checks against.
						if (answer != null)
						{
							_cells[row * _currentDifficulty.width + col].words.Add(currentWord.Count);
							_cells[row * _currentDifficulty.width + col].locked = false;
							_cells[row * _currentDifficulty.width + col].backgroundColor = _answerGridColor;
							answer.addShape(_cells[row * _currentDifficulty.width + col]);
						}
						else
						{
							_cells[row * _currentDifficulty.width + col].locked = true;
							_cells[row * _currentDifficulty.width + col].shapeName = _shapeNames[w];
							_cells[row * _currentDifficulty.width + col].backgroundColor = _activeGridColor;
						}

						// The table already holding this shape means this cell is a crossing, so
						// it and its four diagonal neighbours leave the start pool.
						if (wordTable[col, row] == w)
						{
							wordTableFixedLetters[col, row] = w;
							locationPool.Remove(new Vector2(col - 1, row - 1));
							locationPool.Remove(new Vector2(col + 1, row - 1));
							locationPool.Remove(new Vector2(col, row));
							locationPool.Remove(new Vector2(col - 1, row + 1));
							locationPool.Remove(new Vector2(col + 1, row + 1));
						}

						wordTable[col++, row] = w;
					}
				}
				else
				{
					//Overwrite the surrounding table tiles with "blocked" flags
					if (row > 0)
					{
						locationPool.Remove(new Vector2(col, row - 1));
						blockedTiles[col, row - 1] = true;
					}
					if (row + wordLength < _currentDifficulty.height)
					{
						locationPool.Remove(new Vector2(col, row + wordLength));
						blockedTiles[col, row + wordLength] = true;
					}

					prevHeight = currentWord.Count;
					prevWidth = _currentDifficulty.width;
					foreach (int w in currentWord)
					{
						_cells[row * _currentDifficulty.width + col].visible = true;
						_cells[row * _currentDifficulty.width + col].correctShape = _shapeNames[w];
						if (answer != null)
						{
							_cells[row * _currentDifficulty.width + col].words.Add(currentWord.Count);
							_cells[row * _currentDifficulty.width + col].locked = false;
							_cells[row * _currentDifficulty.width + col].backgroundColor = _answerGridColor;
							answer.addShape(_cells[row * _currentDifficulty.width + col]);
						}
						else
						{
							_cells[row * _currentDifficulty.width + col].words.Add(currentWord.Count);
							_cells[row * _currentDifficulty.width + col].locked = true;
							_cells[row * _currentDifficulty.width + col].shapeName = _shapeNames[w];
							_cells[row * _currentDifficulty.width + col].backgroundColor = _activeGridColor;
						}

						if (wordTable[col, row] == w)
						{
							wordTableFixedLetters[col, row] = w;
							locationPool.Remove(new Vector2(col - 1, row - 1));
							locationPool.Remove(new Vector2(col + 1, row - 1));
							locationPool.Remove(new Vector2(col, row));
							locationPool.Remove(new Vector2(col - 1, row + 1));
							locationPool.Remove(new Vector2(col + 1, row + 1));
						}

						wordTable[col, row++] = w;
					}
				}

				if (answer != null)
				{
					// A vertical slot needs the answer word rotated; each answer starts unrotated.
					answer.rotatedAnswer = !horizontal;
					answer.rotated = false;
				}

				horizontal = !horizontal;
			}
		}
			
		// After generation, each shape cell that has a shape above or below it gets vertical set
		// to true when its left, right or lower neighbour is empty.
		for (int row = 0; row < _currentDifficulty.height; row++)
		{
			for (int col = 0; col < _currentDifficulty.width; col++)
			{
				SuperCell cell = _cells[row * _currentDifficulty.width + col];

				if (wordTable[col, row] != -1)
				{
					if (getAbove(col, row) != -1 || getBelow(col, row) != -1)
					{
						cell.vertical = getLeft(col, row) == -1 ||
							getRight(col, row) == -1 || getBelow(col, row) == -1;
					}
				}
			}
		}

		for (int i = 0; i < _correctAnswers.Count && i < generatedWords.Count; ++i)
		{
			SuperWord word = _correctAnswers[i];
			
			if (!word.gameObject.activeSelf)
				word.gameObject.SetActive(true);
		}

		for (int i = Mathf.Min(_correctAnswers.Count, generatedWords.Count); i < _correctAnswers.Count; ++i)
		{
			_correctAnswers[i].gameObject.SetActive(false);
		}

		// With 6 answers requested and only 4 words generated, the last 2 pool words move to
		// _additionalAnswers.
		int extras = _correctAnswers.Count - generatedWords.Count;
		if (extras > 0)
		{
			_additionalAnswers.AddRange(_correctAnswers.GetRange(_correctAnswers.Count - extras, extras));
			_correctAnswers.RemoveRange(_correctAnswers.Count - extras, extras);
		}

		for (int i = Mathf.Min(_correctAnswers.Count, generatedWords.Count); i < _correctAnswers.Count; ++i)
		{
			_correctAnswers[i].gameObject.SetActive(false);
		}

		// Uses one column when no more than half the pool is in play: 5 of 12 gives one column, 7
		// of 12 gives two.
		if (_correctAnswers.Count <= _answers.Length / 2)
		{
			_answerGrid.maxPerLine = 1;
		}
		else
		{
			_answerGrid.maxPerLine = 2;
		}

		_answerGrid.Reposition();

		// gameRunner waits on this coroutine, so the round starts one frame after setup.
		yield return null;
	}
#endregion

	/// <summary>
	/// Recomputes the incorrectShape value on grid cells, which onWordDropped treats as the shape
	/// currently showing there. Correctly placed words write their slot's shapes first, then
	/// misplaced words write the shapes they carry, so a misplaced word's shapes win where the two
	/// overlap. Passing a word leaves that word out and clears the cells it was on.
	/// </summary>
	void updateIncorrect(SuperWord wordToRemove = null)
	{
		if (wordToRemove != null && wordToRemove.droppedAnswer != null)
		{
			foreach (SuperCell shape in wordToRemove.droppedAnswer.shapes)
			{
				shape.incorrectShape = string.Empty;
			}
		}

		foreach (SuperWord answer in _currentAnswers)
		{
			if (answer.droppedAnswer == null || answer == wordToRemove)
				continue;

			//Answer is matched and in place
			if (answer.droppedAnswer == answer.cloneSource)
			{
				foreach (SuperCell shape in answer.droppedAnswer.shapes)
				{
					shape.incorrectShape = shape.correctShape;
				}
			}
		}

		// Runs after the correct-placement pass so that misplaced shapes take precedence.
		foreach (SuperWord answer in _currentAnswers)
		{
			if (answer.droppedAnswer == null || answer == wordToRemove)
				continue;

			if (answer.droppedAnswer != answer.cloneSource)
			{
				for (int i = 0; i < answer.shapes.Count; ++i)
				{
					answer.droppedAnswer.shapes[i].incorrectShape = answer.shapes[i].correctShape;
				}
			}
		}
	}

	/// <summary>
	/// On press, the word's own hints are cleared so they cannot block its next drop, and placed
	/// words go behind it at depth -3. On release, outside a completed round, every answer and
	/// placed word accepts input again at depth 0.
	/// </summary>
	void onWordPressed(SuperWord currentWord, bool down)
	{
		if (down)
		{
			// Cleared again at the start of every drop.
			_suspendingGameComplete = true;
		}

		if (!down && _currentState != TestState.CorrectAnswer)
		{
			//allowInput only happens during the first pickUp post-answer. this adds additional ability to grab when using entire
			//drag motion to propogate the event.
			foreach (var answer in _correctAnswers)
			{
				answer.allowInput = true;
			}

			foreach (SuperWord answer in _currentAnswers)
			{
				answer.allowInput = true;
				answer.GetComponent<UIWidget>().depth = 0;
			}
		}
		else if (down)
		{
			updateIncorrect(currentWord);
			foreach (SuperWord answer in _currentAnswers)
			{
				answer.GetComponent<UIWidget>().depth = -3;
			}
		}
	}

	/// <summary>
	/// Returns true when the word is accepted onto a slot, with target set to the snap point;
	/// otherwise target is the word's current position. Acceptance needs a slot of the same length
	/// and orientation through the dropped-on cell, where every cell agrees with any shape already
	/// showing and any locked shape.
	/// </summary>
	bool onWordDropped(SuperWord word, SuperCell cell, out Vector3 target)
	{
		_suspendingGameComplete = false;

		target = word.transform.position;

		// Dropping outside the grid, or outside AwaitingInput, always unplaces the word.
		if (cell == null || _currentState != TestState.AwaitingInput)
		{
			_currentAnswers.Remove(word);
			updateIncorrect(word);

			// Don't track if they put it back
			if (cell == null && _currentState == TestState.AwaitingInput)
			{
				++_stats.total;
			}

			// Audio
			_audioPlayer.PlayOneShot( _answerRemovedClip );

			return false;
		}

		bool highlight = false;
		bool correct = false;

		SuperCell answeredCell = null;
		// Finds the row and column of the target cell by scanning the active cells; both loops
		// stop once a placement is accepted.
		for (int row = 0; row < _currentDifficulty.height && !highlight; ++row)
		{
			for (int col = 0; col < _currentDifficulty.width && !highlight; ++col)
			{
				if (_activeCells[row * _currentDifficulty.width + col] != cell)
					continue;

				SuperWord matchElement = null;

				//Find
				foreach (SuperWord answerElement in _correctAnswers)
				{
					// A crossing cell belongs to two slots of different orientation, so the word's
					// current rotation decides which slot is tried; the first match is used.
					if (answerElement.shapes.Contains(cell) && answerElement.shapes.Count == word.shapes.Count && answerElement.rotatedAnswer == word.rotated)
					{
						matchElement = answerElement;

						break;
					}
				}

				// The break leaves only the column loop; the row loop goes on scanning, but no
				// other cell equals the target.
				if (matchElement == null || word.rotated != matchElement.rotatedAnswer)
					break;

				// The slot's first cell is matchIndex cells before the target: in a vertical slot
				// on rows 2 to 5, dropping on row 4 gives matchIndex 2 and a start at row 2.
				int matchIndex = matchElement.shapes.IndexOf(cell);

				//Verify
				if (matchIndex >= 0)
				{
					if (matchElement.rotatedAnswer)
					{
						answeredCell = _activeCells[(row - matchIndex) * _currentDifficulty.width + col];
						for (int verticalShape = row - matchIndex, droppedShape = 0;
							verticalShape < row - matchIndex + word.shapes.Count;
							++verticalShape, ++droppedShape)
						{
							SuperCell gridCell = _activeCells[verticalShape * _currentDifficulty.width + col];

							// A cell fails if it shows a different placed shape, or is locked with
							// a different shape; any failing cell clears answeredCell and rejects
							// the drop.
							bool invalidAnswer = !string.IsNullOrEmpty(gridCell.incorrectShape)
								&& word.shapes[droppedShape].correctShape != gridCell.incorrectShape;

							invalidAnswer = invalidAnswer || (gridCell.locked && gridCell.shapeName != word.shapes[droppedShape].correctShape);

							if (invalidAnswer)
							{
								answeredCell = null;
							}
						}
					}
					else
					{
						answeredCell = _activeCells[row * _currentDifficulty.width + (col - matchIndex)];
						for (int horizontalShape = col - matchIndex, droppedShape = 0;
							horizontalShape < col - matchIndex + word.shapes.Count;
							++horizontalShape, ++droppedShape)
						{
							SuperCell gridCell = _activeCells[row * _currentDifficulty.width + horizontalShape];

							bool invalidAnswer = !string.IsNullOrEmpty(gridCell.incorrectShape)
								&& word.shapes[droppedShape].correctShape != gridCell.incorrectShape;

							invalidAnswer = invalidAnswer || (gridCell.locked && gridCell.shapeName != word.shapes[droppedShape].correctShape);

							if (invalidAnswer)
							{
								answeredCell = null;
							}
						}
					}

					// The placement is correct only if the word's shapes are the slot's own cell
					// objects, compared by reference; matching cells lose their hint.
					if (answeredCell != null)
					{
						correct = true;

						for (int shapeIndex = 0; shapeIndex < matchElement.shapes.Count; ++shapeIndex)
						{
							if (matchElement.shapes[shapeIndex] != word.shapes[shapeIndex])
							{
								correct = false;
							}
							else
							{
								matchElement.shapes[shapeIndex].incorrectShape = string.Empty;
							}
						}
					}

					highlight = answeredCell != null;
					if (highlight)
					{
						// A word moved from one slot to another first gives up its old placement.
						if (word.droppedAnswer != null)
						{
							_currentAnswers.Remove(word);
							updateIncorrect(word);
						}

						word.droppedAnswer = matchElement;
					}
				}
			}
		}

		if (highlight)
		{
			// Snaps to the point half a cell left and half a cell up from the first slot cell's
			// position, in world space.
			target = answeredCell.transform.TransformPoint(new Vector3(-_cellGrid.cellWidth * 0.5f, _cellGrid.cellHeight * 0.5f));

			// Audio
			_audioPlayer.PlayOneShot( _answerSlottedGridClip );

			// Removing, recomputing and re-adding keeps the list free of duplicates and clears the
			// hints from the word's previous place.
			_currentAnswers.Remove(word);
			updateIncorrect(word);
			_currentAnswers.Add(word);
		}
		else
		{
			_currentAnswers.Remove(word);
			updateIncorrect(word);

			if (word.cloneSource == null)
			{
				// Audio
				_audioPlayer.PlayOneShot( _incorrectClip );
			}
		}

		// An accepted correct drop adds to correct, an accepted wrong one adds to incorrect, and a
		// rejected drop adds only to total.
		++_stats.total;
		if (correct)
		{
			++_stats.correct;
		}
		else if (highlight)
		{
			++_stats.incorrect;
		}

		// A full recompute with no exclusion so the word just placed writes its own hints.
		updateIncorrect();

		// The round completes only when every slot is filled and every placed word is on its
		// cloneSource slot; correct starts from this drop's result, so the drop that completes the
		// set must itself be correct.
		if (_currentAnswers.Count == _correctAnswers.Count)
		{
			foreach (SuperWord answer in _currentAnswers)
			{
				correct &= answer.droppedAnswer == answer.cloneSource;
			}

			if (correct)
			{
				_currentState = TestState.CorrectAnswer;
			}
		}

		return highlight;
	}

	/// <summary>
	/// Main loop: runs at most one state branch per frame until GameComplete, then shows the
	/// summary and ends the session.
	/// </summary>
	IEnumerator gameRunner()
	{
		// Waits a frame before reading the difficulty.
		yield return null;

		calculateCurrentDifficulty();

		_menuBar.scoreReset();
		// The round limit comes from numRounds at the starting level and stays fixed for the rest
		// of the game.
		_menuBar.maxRound = _currentDifficulty.numRounds;
		_menuBar.round = 1;
		
		float responseTime = 0;

		while (_currentState != TestState.GameComplete)
		{
			if (_currentState == TestState.Starting || _currentState == TestState.Idle)
			{
				calculateCurrentDifficulty();
				yield return StartCoroutine(setupTest());

				_cellTween.PlayForward();
				_answerTween.PlayForward();

				// Only the first round shows the info panel and waits for OnDismissIntro; later
				// rounds go straight to ShowingTest.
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
				// Audio
				_audioPlayer.PlayOneShot( _answersAppearClip );

				// Input is enabled only after the slide-in, and the timer starts here, so solve
				// times leave out the animation.
				yield return new WaitForSeconds(_answerTween.duration);

				foreach (SuperWord answer in _correctAnswers)
				{
					answer.allowInput = true;
				}

				_currentAnswers.Clear();
				responseTime = Time.time;

				
				_currentState = TestState.AwaitingInput;
			}
			else if (_currentState == TestState.AwaitingInput)
			{
				//Nothing for now
			}
			else if (_currentState == TestState.CorrectAnswer)
			{
				OnRoundComplete();
				
				// estRound is an int, but dividing it by the float roundTime gives a float ratio;
				// a ratio between incorrectMult and correctMult counts as neither fast nor slow.
				float roundTime = Time.time - responseTime;
				if (_currentDifficulty.time.estRound / roundTime < _currentDifficulty.time.incorrectMult)
				{
					++_stats.currentIncorrect;
				}
				else if (_currentDifficulty.time.estRound / roundTime >= _currentDifficulty.time.correctMult)
				{
					++_stats.currentCorrect;
				}
				// Runs before this round's stats are recorded, so the new level applies from the
				// next difficulty calculation.
				evaluateScore();

				++_stats.roundsCleared;
				_stats.responseTimes.Add(roundTime);
				responseTime = Time.time;

				// Audio
				_audioPlayer.PlayOneShot( _correctClip );

				// Adjust score
				int roundScore = (int)(_currentDifficulty.score.correct + _currentDifficulty.score.correct *
					_currentDifficulty.time.scoreMod *
					Mathf.Max(1 - roundTime / _currentDifficulty.time.estRound, -_currentDifficulty.time.penaltyClamp));

				// roundScore is correct*(1 + scoreMod*max(1 - t/est, -penaltyClamp)), truncated:
				// with correct 100, scoreMod 0.5 and est 30, 15 s gives 125, and 60 s with
				// penaltyClamp 0.5 gives 75.
				onScoreEvent(_cellWidget, roundScore, true);


				foreach (SuperWord word in _currentAnswers)
				{
					word.allowInput = false;
				}

				// Placed words stay locked while the result is on show.
				yield return new WaitForSeconds(_config.answerDisplayTime);

				_currentState = TestState.Transitioning;
			}
			else if (_currentState == TestState.IncorrectAnswer)
			{
				_stats.responseTimes.Add(Time.time - responseTime);
				responseTime = Time.time;

				// Audio
				_audioPlayer.PlayOneShot( _incorrectClip );

				yield return new WaitForSeconds(_config.answerDisplayTime);

				_currentState = TestState.Transitioning;
			}
			else if (_currentState == TestState.Transitioning)
			{
				// Slides the board out, recalculates the difficulty for the level evaluateScore
				// set, then ends the game or starts the next round.
				_answerTween.PlayReverse();
				_cellTween.PlayReverse();

				yield return new WaitForSeconds(_answerTween.duration);

				calculateCurrentDifficulty();

				// Only here does the round counter move, so skipped rounds do not count toward the
				// limit.
				if (_menuBar.round >= _menuBar.maxRound)
				{
					_currentState = TestState.GameComplete;
				}
				else
				{
					_menuBar.round++;
					// Destroys every SuperWord under the cell grid and resets the placed pool
					// words before the next build.
					foreach(var word in _cellGrid.GetComponentsInChildren<SuperWord>())
					{
						NGUITools.Destroy(word.gameObject);
					}

					foreach (SuperWord answer in _currentAnswers)
					{
						answer.reset();
					}

					_currentState = TestState.Idle;
				}
			}
			else if (_currentState == TestState.SkippingRound)
			{
				_answerTween.PlayReverse();
				_cellTween.PlayReverse();

				// A skip asks ApplyRestartOffset to move the level by -1 and rebuilds without
				// advancing the round counter.
				_currentLevel = ApplyRestartOffset(_currentLevel, -1, _config.maxLevel);

				yield return new WaitForSeconds(_answerTween.duration);

				foreach(var word in _cellGrid.GetComponentsInChildren<SuperWord>())
				{
					NGUITools.Destroy(word.gameObject);
				}

				foreach (SuperWord answer in _currentAnswers)
				{
					answer.reset();
				}

				_currentState = TestState.Idle;
			}

			// Once the game is complete the loop exits without waiting another frame.
			if (_currentState != TestState.GameComplete)
				yield return null;
		}

		// Audio
		_audioPlayer.PlayOneShot( _gameOverClip );

		yield return new WaitForSeconds(0.3f);
		_promptBar.exit();

		_cellTween.PlayReverse();
		_answerTween.PlayReverse();

		yield return new WaitForSeconds(_answerTween.duration);

		// game summary
		_resultsPanel.resetStats();
		_resultsPanel.addStat("Score", _menuBar.score.ToString("N0"));
		_resultsPanel.addStat("Correct", _stats.correct.ToString("N0"));

		// Averages the per-round solve times, and shows 0 when no round finished: 12.5 s and 17.5
		// s give 15.00.
		float responseSum = 0;
		foreach (float time in _stats.responseTimes)
		{
			responseSum += time;
		}

		if (_stats.responseTimes.Count > 0)
		{
			responseSum /= _stats.responseTimes.Count;
		}
		// Leading zeros are trimmed, so an average of 0.75 shows as ".75".
		_resultsPanel.addStat("Avg Solve Time", responseSum.ToString("N2").TrimStart('0'));
		_resultsPanel.addStat("Puzzles Solved", _stats.roundsCleared.ToString("N0"));
		_resultsPanel.showResults();

		if (_currentSession != null)
		{
			// Reports the final level and score to the session.
			_currentSession.finishGame(_currentLevel, _menuBar.score);
		}
	}

	/// <summary>
	/// Level-down is checked first, so if both thresholds are met the level goes down; the streak
	/// counters reset only when a threshold is reached, and the result is clamped to 0 to maxLevel.
	/// </summary>
	private void evaluateScore()
	{
		if (_stats.currentIncorrect >= _currentDifficulty.score.levelDown)
		{
			_stats.currentCorrect = 0;
			_stats.currentIncorrect = 0;
			// With levelDown 2 and levelDecrease -1, the second slow round moves level 5 to 4.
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
	/// Clamps the level, turns it into a ratio of maxLevel and interpolates every difficulty field
	/// from that ratio.
	/// </summary>
	private void calculateCurrentDifficulty()
	{
		_currentLevel = Mathf.Clamp(_currentLevel, 0, _config.maxLevel);
		
		// Level 3 with maxLevel 12 gives a ratio of 0.25.
		float ratio = (float)_currentLevel/ (float)_config.maxLevel;

		_currentDifficulty = DifficultyHelper.AverageFields(_config.lowestDifficulty, _config.highestDifficulty, _config.difficultyWeights, ratio);

		// Only levelTime is rounded here, using levelTimeRounding.
		DifficultyHelper.Round(ref _currentDifficulty.levelTime, _config.levelTimeRounding);
	}
}
