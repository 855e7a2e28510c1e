/*
 * Runs a timed Latin-squares puzzle in Unity: each round the player fills the empty cells of a
 * colored grid with the numbers 1 to size so that no number repeats in a row, a column or a color
 * group, by tapping an answer then a cell, tapping a cell then an answer, or dragging. Start wires
 * the menu callbacks and starts gameRunner, a coroutine that advances a TestState machine once per
 * frame until the game completes and then fills the results panel. Every placement goes through
 * evaluateBoard, which switches the state to CorrectAnswer or IncorrectAnswer once the grid is
 * full, and through getConflictingSquares, whose duplicates collect in a shared list that
 * shakeRunner shakes. Between rounds evaluateScore moves _currentLevel from the correct and
 * incorrect streaks, and calculateCurrentDifficulty turns that level into the settings setupTest
 * uses to pick and lay out a stored puzzle.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using System.Linq;

/// <summary>
/// Uses members it does not declare (_currentLevel, _menuBar, _promptBar, _audioPlayer,
/// _currentSession, onScoreEvent and others), so these come from GameFramework; _currentLevel is
/// the one value that carries difficulty from round to round.
/// </summary>
public class LatinSquares : GameFramework
{
	/// <summary>
	/// Settings read from latinSquaresConfig.xml; the Difficulty actually used in play is blended
	/// between lowestDifficulty and highestDifficulty by calculateCurrentDifficulty.
	/// </summary>
	[System.Serializable]
	public class Config : XmlConfig
	{
		/// <summary>
		/// One complete set of per-level settings; each field here has a curve of the same name in
		/// Weights.
		/// </summary>
		[System.Serializable]
		public class Difficulty
		{
			/// <summary>
			/// Points and streak thresholds: correct is the base of the solved-round score in
			/// gameRunner, incorrect is the amount passed to onScoreEvent each time a full grid is
			/// wrong, and levelUp and levelDown are compared in evaluateScore with the
			/// currentCorrect and currentIncorrect streaks.
			/// </summary>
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
			};

			/// <summary>
			/// Round-speed settings applied only when a round is solved: estRound / roundTime is
			/// compared with incorrectMult and correctMult to move a streak, and scoreMod with
			/// penaltyClamp shapes the time bonus or penalty on the score.
			/// </summary>
			[System.Serializable]
			public class Timing
			{
				/// <summary>
				/// Seconds; compared with the measured round time both for the streak ratio and in
				/// the score's time term.
				/// </summary>
				[Tooltip("Estimated round time")]
				public int estRound;

				/// <summary>
				/// Scales the time term: with correct 100, scoreMod 0.5, estRound 60 and a 30 s
				/// round the score is 100 + 100 * 0.5 * (1 - 30 / 60) = 125.
				/// </summary>
				[Tooltip("Score modifier")]
				public float scoreMod;

				/// <summary>
				/// Used negated as the floor of the time term 1 - roundTime / estRound; with 0.5, a
				/// 120 s round against estRound 60 gives max(-1, -0.5) = -0.5, so correct 100 and
				/// scoreMod 0.5 score 75 instead of 50.
				/// </summary>
				[Tooltip("Percentage difference for 'incorrect' answer")]
				public float penaltyClamp;

				/// <summary>
				/// A solved round adds to the correct streak when estRound / roundTime is at least
				/// this value; estRound 60 and a 30 s round give a ratio of 2.
				/// </summary>
				[Tooltip("Percentage difference needed for 'correct' answer")]
				public float correctMult;

				/// <summary>
				/// A solved round adds to the incorrect streak when estRound / roundTime is below
				/// this value; this test runs first, and a ratio between the two thresholds changes
				/// neither streak.
				/// </summary>
				[Tooltip("Percentage difference for 'incorrect' answer")]
				public float incorrectMult;
			};

			/// <summary>
			/// Grid side length and count of active answer buttons; setupTest reads
			/// randomLevel[size - 1, complexity], so size 4 uses first index 3.
			/// </summary>
			[TooltipRange("Number of sides and colors", 3, 9)]
			public int size;

			/// <summary>
			/// Second index into randomLevel; when that entry is null, setupTest tries each lower
			/// complexity down to 0.
			/// </summary>
			[TooltipRange("Level complexity", 0, 3)]
			public int complexity;

			/// <summary>
			/// Number of generateHint calls in setupTest; extra calls do nothing once no open cell
			/// is left.
			/// </summary>
			[TooltipRange("Additional baked numbers", 0, 20)]
			public int additionalBaked;

			/// <summary>
			/// Copied into _menuBar.maxRound once at the start of gameRunner, so level changes
			/// during a game do not change the round count.
			/// </summary>
			[TooltipRange("Number of rounds starting at this level", 1, 50)]
			public int numRounds;

			public Scoring score;

			public Timing time;

			/// <summary>
			/// Rounded to _config.levelTimeRounding after each blend.
			/// </summary>
			[Tooltip("The total time at the current difficulty level")]
			public float levelTime;

			/// <summary>
			/// Seconds gameRunner waits after the solved-grid note sequence before moving on to
			/// Transitioning.
			/// </summary>
			[Tooltip("The amount of time the completed solution is shown")]
			public float finishedHoldTime;

			[Tooltip("Time to complete round at current difficulty")]
			public float timeToComplete;

			/// <summary>
			/// Passed with the current level to ApplyRestartOffset when a game starts, which sets
			/// the starting level.
			/// </summary>
			public int restartRankOffset;
		};

		/// <summary>
		/// Curves paired by name with the Difficulty fields, handed to
		/// DifficultyHelper.AverageFields together with the normalized level t.
		/// </summary>
		[System.Serializable]
		public class Weights
		{
			[System.Serializable]
			public class Scoring
			{
				public AnimationCurve correct;
				public AnimationCurve incorrect;
				public AnimationCurve levelUp;
				public AnimationCurve levelDown;
			};

			[System.Serializable]
			public class Timing
			{
				public AnimationCurve estRound;
				public AnimationCurve scoreMod;
				public AnimationCurve penaltyClamp;
				public AnimationCurve correctMult;
				public AnimationCurve incorrectMult;
			};

			public AnimationCurve size;
			public AnimationCurve complexity;
			public AnimationCurve additionalBaked;
			public AnimationCurve numRounds;
			public Scoring score;
			public Timing time;
			public AnimationCurve levelTime;
			public AnimationCurve finishedHoldTime;
			public AnimationCurve timeToComplete;
			public AnimationCurve restartRankOffset;
		};

		/// <summary>
		/// Settings at level 0 and at maxLevel; these field names are also passed to Load in
		/// LoadConfig.
		/// </summary>
		[DifficultyAttribute(DifficultyAttribute.Difficulty.Lowest)]
		public Difficulty lowestDifficulty;
		[DifficultyAttribute(DifficultyAttribute.Difficulty.Highest)]
		public Difficulty highestDifficulty;
		[DifficultyAttribute(DifficultyAttribute.Difficulty.Weights)]
		public Weights difficultyWeights;

		/// <summary>
		/// Top of the level range and divisor for the blend position; level 3 of 12 gives t = 0.25.
		/// </summary>
		[Tooltip("The maximum difficulty level")]
		public int maxLevel;

		/// <summary>
		/// Added to _currentLevel when the correct streak reaches levelUp.
		/// </summary>
		[Tooltip("Number of levels to increase once the @Scoring.levelUp is triggered")]
		public int levelIncrease;

		/// <summary>
		/// Also added, not subtracted, to _currentLevel when the incorrect streak reaches
		/// levelDown, so the level falls only when this holds a negative value.
		/// </summary>
		[Tooltip("Number of levels to decrease once the @Scoring.levelUp is triggered")]
		public int levelDecrease;

		/// <summary>
		/// Step handed to DifficultyHelper.Round for levelTime.
		/// </summary>
		[TooltipRange("Round the averaged time to N seconds", 1.0f, 120.0f)]
		public float levelTimeRounding = 5.0f;

		[TooltipRange("Round the current scoring to multiples of N", 1, 10000)]
		public int levelScoreRounding = 10;
	};

	/// <summary>
	/// Per-game counters, created fresh by startGame.
	/// </summary>
	[System.Serializable]
	class Stats
	{
		/// <summary>
		/// Streak counters that evaluateScore compares with levelUp and levelDown and resets to
		/// zero only when the level changes; a skip also adds one to currentIncorrect.
		/// </summary>
		public int currentCorrect;
		public int currentIncorrect;
		/// <summary>
		/// correct counts solved rounds and is reported as Rounds Cleared.
		/// </summary>
		public int correct;
		public int incorrect;
		public int total;

		/// <summary>
		/// Durations of solved rounds only, averaged into Avg Solve Time.
		/// </summary>
		public List<float> responseTimes;
		/// <summary>
		/// A Time.time timestamp marking when the current round's timer started, not a duration;
		/// set when input opens, after each solved round and on restart.
		/// </summary>
		public float responseTime;

		/// <summary>
		/// Incremented on each evaluateBoard call, that is, each number placed by tap or successful
		/// drop; reported as Numbers Slotted.
		/// </summary>
		public int moves;
	};

	[HideInInspector]
    public Config _config;
    public Config.Difficulty _currentDifficulty;

    /// <summary>
    /// Slide the answer panel and buttons in and out; reset to their start in Start and replayed
    /// each round.
    /// </summary>
    public TweenPosition _answerTween;
    public TweenPosition _buttonTween;
    /// <summary>
    /// Per-cell step for the staggered fallOff delays, also used to derive the answer tween delay.
    /// </summary>
    public float _fallTweenDelay;

    public UIGrid _answerGrid;
    /// <summary>
    /// All answer buttons under _answerGrid; a round activates the first size of them and numbers
    /// them 1 to size.
    /// </summary>
    LatinSquaresAnswer[] _answers;
    public UIGrid _squaresGrid;
    /// <summary>
    /// Width of the grid's parent widget, divided by size to get the cell size.
    /// </summary>
    int _squaresGridWidth;
    /// <summary>
    /// All cell components under _squaresGrid in child order; a round uses the first size * size as
    /// a row-major grid at index row * size + col, the same index as _currentData.cells.
    /// </summary>
    LatinSquaresCell[] _squares;
    /// <summary>
    /// Cells in use this round, rebuilt by setupTest.
    /// </summary>
    List<LatinSquaresCell> _activeSquares;
    /// <summary>
    /// Empty cells the player may fill; generateHint draws from it, placements remove from it and
    /// clearings add back.
    /// </summary>
    List<LatinSquaresCell> _openSquares;
    /// <summary>
    /// Cells currently part of a duplicate; shakeRunner keeps running while it is non-empty.
    /// </summary>
    List<LatinSquaresCell> _conflictingSquares;
    LatinSquaresData _levelData;
    /// <summary>
    /// Puzzle for the round; each entry of cells gives a color, whether it starts filled, and the
    /// solution number that evaluateBoard checks against.
    /// </summary>
    LatinSquaresData.LevelData _currentData;

    bool _canResetRound;
    bool _canSkipRound;

    /// <summary>
    /// Clamp bounds for the cell size computed in setupTest.
    /// </summary>
    public int _minSquareSize;
    public int _maxSquareSize;
    public int _squarePadding;
    /// <summary>
    /// Sizes above _maxAnswersPerRow wrap the answers onto two rows; _minAnswersPerRow is the lower
    /// bound for the wrapped row length.
    /// </summary>
    public int _minAnswersPerRow;
    public int _maxAnswersPerRow;
    public Color _focusedAnswerColor;
    /// <summary>
    /// Read in Start from the first answer's sprite and used to unhighlight answers.
    /// </summary>
    Color _defaultAnswerColor;
    public Color _defaultNumberColor;
    public Color _bakedNumberColor;

    /// <summary>
    /// Tap selection state; the click handlers set one only while the other is null.
    /// </summary>
    LatinSquaresAnswer _activeAnswer;
    LatinSquaresCell _activeCell;

    /// <summary>
    /// Both indexed by a cell's color value; cells sharing the same color form a group checked by
    /// getConflictingSquares.
    /// </summary>
    public Color[] _allShapeColors;
	public Color[] _shapeHighlightColors;

    /// <summary>
    /// Steps of gameRunner: ShowingInfo waits for OnDismissIntro, Starting and Idle build a round,
    /// ShowingTest opens input, evaluateBoard sets CorrectAnswer or IncorrectAnswer, onSkipClicked
    /// sets Skipping, and Transitioning and Skipping clear the board before Idle or GameComplete.
    /// </summary>
    enum TestState
	{
		Starting,
		Idle, // waiting to be shown test
		ShowingInfo,
	    ShowingTest, // presenting test
        AwaitingInput,
        CorrectAnswer,
        IncorrectAnswer,
        Transitioning,
        Skipping,
		GameComplete
	};
	TestState _currentState;

	Stats _stats;

	/// <summary>
	/// _correctClips play back and forth, one per player-filled cell, while a solved grid is
	/// celebrated.
	/// </summary>
	public AudioClip[] _correctClips;
	public AudioClip _incorrectClip;
	public AudioClip _appearClip;
	public AudioClip _slotNumberClip;
	public AudioClip _clearNumberClip;
	public AudioClip _buttonPressClip;
	public AudioClip _sequenceCompleteClip;
	public AudioClip _gameOverClip;

	/// <summary>
	/// Writes the current _config to latinSquaresConfig.xml; also callable from the inspector
	/// context menu.
	/// </summary>
	[ContextMenu("Save Config Now")]
	protected override void SaveConfig()
	{
		_config.Save<Config>("latinSquaresConfig.xml");
	}

	/// <summary>
	/// Keeps the existing _config whenever Load returns null.
	/// </summary>
	[ContextMenu("Load Config Now")]
	protected override void LoadConfig()
	{
		Config config = _config.Load<Config>("latinSquaresConfig.xml",
											 "lowestDifficulty",
											 "highestDifficulty",
											 "difficultyWeights");
		if (config != null)
		{
			_config = config;
		}
	}

	// Use this for initialization
	void Start()
    {
    	// Tweens start hidden; gameRunner plays them forward once a round is laid out. Start then
    	// hooks the menu, loads level data, caches cells and answers, and calls startGame.
    	_buttonTween.ResetToBeginning();
        _answerTween.ResetToBeginning();

        _menuBar.onDoRoundReset += onRestartClicked;
        _menuBar.onDoRoundSkip += onSkipClicked;
        // Reset and skip are offered only while the round waits for input.
        _menuBar.onRoundResettable += () => {
            return _currentState == TestState.AwaitingInput;
        };
        _menuBar.onRoundSkippable += () => {
            return _currentState == TestState.AwaitingInput;
        };

        // Expects a LatinSquaresData in the scene; its data is loaded before any round is built.
        _levelData = FindObjectOfType<LatinSquaresData>();
        _levelData.DoLoad();

        // Cell and answer arrays are gathered once and reused by setupTest for every grid size.
        _squares = _squaresGrid.GetComponentsInChildren<LatinSquaresCell>();
        _answers = _answerGrid.GetComponentsInChildren<LatinSquaresAnswer>();

		_squaresGridWidth = _squaresGrid.transform.parent.GetComponent<UIWidget>().width;

        _conflictingSquares = new List<LatinSquaresCell>();
        // Needs at least one answer child to read the default color.
        _defaultAnswerColor = _answers[0].GetComponentInChildren<UISprite>().color;

        startGame();
    }

	/// <summary>
	/// Ignored unless the previous game reached GameComplete.
	/// </summary>
	public override void RestartGame()
	{
		if (_currentState == TestState.GameComplete)
			startGame();
	}

	protected override void OnDismissIntro()
	{
		base.OnDismissIntro();

		// In ShowingInfo the gameRunner loop only yields, so this switch to Starting is what lets
		// it build the first round.
		if (_currentState == TestState.ShowingInfo)
			_currentState = TestState.Starting;
	}

	/// <summary>
	/// Blends the difficulty first so that restartRankOffset belongs to the current level, then
	/// moves the level by it; the new Stats and the Starting state must be in place before
	/// gameRunner starts.
	/// </summary>
	void startGame()
	{
		// fetch & setup current difficulty
		calculateCurrentDifficulty();

		_currentLevel = ApplyRestartOffset(_currentLevel, _currentDifficulty.restartRankOffset, _config.maxLevel);

		if (_currentSession != null)
		{
			_currentSession.startGame();
		}

		// stats
		_stats = new Stats();
		_stats.responseTimes = new List<float>();

		_currentState = TestState.Starting;
		StartCoroutine(gameRunner());
	}

	/// <summary>
	/// Lays out one round from _currentDifficulty, so calculateCurrentDifficulty must run first: it
	/// picks a stored puzzle, sizes and fills the cells, adds hints, hides unused cells and
	/// answers, and arranges the answer buttons.
	/// </summary>
	void setupTest()
	{
        OnRoundStart();

		// determine which level to use based on difficulty
		int level = _currentDifficulty.complexity;

		// if the current level is null, find the first level in the array that isn't null
		_currentData = _levelData.randomLevel[_currentDifficulty.size - 1, level];
        // Falls back to lower complexities at the same size, stopping at the first non-null entry.
        if (_currentData == null)
        {
            for (int i = level - 1; i >= 0; --i)
            {
                _currentData = _levelData.randomLevel[_currentDifficulty.size - 1, i];

                if (_currentData != null)
                    break;
            }
        }

		// calculate the cell size
		int cellSize = Mathf.Clamp(_squaresGridWidth / _currentDifficulty.size, _minSquareSize, _maxSquareSize);

        // reset cached lists
        _activeSquares = new List<LatinSquaresCell>();
        _openSquares = new List<LatinSquaresCell>();

        // setup the grid parent for squares
        _squaresGrid.maxPerLine = _currentDifficulty.size;
        // The cell size is the width share clamped to the bounds, e.g. a 600 wide parent at size 4
        // gives 150; the grid pitch adds _squarePadding and is square.
        _squaresGrid.cellWidth = cellSize + _squarePadding;
        _squaresGrid.cellHeight = _squaresGrid.cellWidth;

        // setup squares
        int size = _currentDifficulty.size;
		for (int row = 0; row < size; ++row)
		{
			for (int col = 0; col < size; ++col)
			{
				// Grid cell and puzzle entry share the row-major index.
				LatinSquaresCell square = _squares[row * size + col];
                if (!square.gameObject.activeSelf)
                    square.gameObject.SetActive(true);

                square.color = _allShapeColors[(int)_currentData.cells[row * size + col].color];
				square._highlightColor = _shapeHighlightColors[(int)_currentData.cells[row * size + col].color];

				if (_currentData.cells[row * size + col].filled)
				{
                    // Collider state marks prefilled cells (off) versus player cells (on);
                    // onRestartClicked and the solved-grid animation rely on it.
                    square.collider.enabled = false;
					square.bake();
					square.number = _currentData.cells[row * size + col].number;
				}
				else
                {
                    square.collider.enabled = true;
                    square.number = 0;
                    square.numberColor = _defaultNumberColor;

                    // Row, column and color indices are stored only for open cells, because
                    // generateHint reads them only from _openSquares.
                    square.rowIndex = row;
                    square.columnIndex = col;
                    square.colorIndex = _currentData.cells[row * size + col].color;

					_openSquares.Add(square);
				}

				square.size = cellSize;
                _activeSquares.Add(square);
			}
		}

        // add additional hints based on difficulty
        for (int i = 0; i < _currentDifficulty.additionalBaked; ++i)
        {
            // Hints run after all open cells are listed, since each one removes a cell from that
            // list.
            generateHint();
        }

        // disable extra squares
        for (int i = _activeSquares.Count; i < _squares.Length; ++i)
        {
            // Cells past size * size are hidden; getConflictingSquares skips inactive cells.
            _squares[i].gameObject.SetActive(false);
        }

        // update grid
        _squaresGrid.Reposition();

        // setup answers
        for (int i = 0; i < _currentDifficulty.size; ++i)
        {
            LatinSquaresAnswer answer = _answers[i];
            if (!answer.gameObject.activeSelf)
                answer.gameObject.SetActive(true);

            answer.number = i + 1;
            answer.name = answer.number.ToString();
        }

        // disable extra answers
        for (int i = _currentDifficulty.size; i < _answers.Length; ++i)
        {
            _answers[i].gameObject.SetActive(false);
        }

        // update answer grid
        // Make sure the number of answers per line is never an odd number when it reaches the max 
        if (_currentDifficulty.size > _maxAnswersPerRow)
        {
            // Wraps to two rows of about half the answers, e.g. size 7 with a maximum of 5 and a
            // minimum of 3 gives ceil(3.5) = 4 per line.
            _answerGrid.maxPerLine =Mathf.CeilToInt(Mathf.Max(_minAnswersPerRow, _currentDifficulty.size * 0.5f));
        }
        else
        {
            _answerGrid.maxPerLine = _maxAnswersPerRow;
        }
        
        _answerGrid.Reposition();

        // Offset "odd-ness"
        if (_currentDifficulty.size >= _maxAnswersPerRow && (_currentDifficulty.size % 2 == 1) )
        {
            // Moves the shorter second row right by half a cell to center it; size 7 with 4 per
            // line shifts answers 4 to 6. When size equals _maxAnswersPerRow, maxPerLine equals
            // size and the loop does nothing.
            float offsetX = _answerGrid.cellWidth * 0.5f;
            for (int i = _answerGrid.maxPerLine; i < _currentDifficulty.size; ++i)
            {
                Vector3 pos = _answers[i].transform.localPosition;
                pos.x += offsetX;
                _answers[i].transform.localPosition = pos;
            }
        }

        // cache the modifiers
        _canResetRound = false;
        _canSkipRound = false;
	}

    /// <summary>
    /// Reveals one open cell, preferring the row, column and color group that hold the most open
    /// cells (ties keep all); each open cell scores one point per match, 0 to 3, and a random top
    /// scorer is baked with its solution number. At size 3, open cells (0,0) red, (0,1) red and
    /// (2,2) blue give rows {0}, columns {0,1,2} and colors {red}, so they score 3, 3 and 1 and one
    /// of the first two is revealed.
    /// </summary>
    void generateHint()
    {
        // Nothing to reveal once every cell is filled or baked.
        if (_openSquares.Count == 0) return;

        List<int> columnCount = new List<int>(new int[_currentDifficulty.size]);
        List<int> rowCount = new List<int>(new int[_currentDifficulty.size]);
        List<int> colorCount = new List<int>(new int[9]); // the arrays only allow up to 9

        foreach (LatinSquaresCell cell in _openSquares)
        {
            columnCount[cell.columnIndex]++;
            rowCount[cell.rowIndex]++;
            colorCount[cell.colorIndex]++;
        }

        // Starting from 0, a zero count ties at first, but it is cleared as soon as any larger
        // count appears, and a non-empty open list always has one.
        int greatestRowCount = 0;
        List<int> rows = new List<int>();
        int greatestColumnCount = 0;
        List<int> columns = new List<int>();
        for (int i = 0; i < _currentDifficulty.size; ++i)
        {
            if (rowCount[i] > greatestRowCount)
            {
                rows.Clear();
                greatestRowCount = rowCount[i];
                rows.Add(i);
            }
            else if (rowCount[i] == greatestRowCount)
            {
                rows.Add(i);
            }

            if (columnCount[i] > greatestColumnCount)
            {
                columns.Clear();
                greatestColumnCount = columnCount[i];
                columns.Add(i);
            }
            else if (columnCount[i] == greatestColumnCount)
            {
                columns.Add(i);
            }                      
        }

        int greatestColorCount = 0;
        List<int> colors = new List<int>();
        for (int i = 0; i < 9; ++i)
        {
            if (colorCount[i] > greatestColorCount)
            {
                colors.Clear();
                greatestColorCount = colorCount[i];
                colors.Add(i);
            }
            else if (colorCount[i] == greatestColorCount)
            {
                colors.Add(i);
            }
        }

        // figure out which square has most sets of items
        List<int> squareCount = new List<int>();
        // squareCount[i] lines up with _openSquares[i], so the indices chosen below point into
        // _openSquares.
        for (int i = 0; i < _openSquares.Count; ++i)
        {
            squareCount.Add(0);

            if (columns.Contains(_openSquares[i].columnIndex)) ++squareCount[i];
            if (rows.Contains(_openSquares[i].rowIndex)) ++squareCount[i];
            if (colors.Contains(_openSquares[i].colorIndex)) ++squareCount[i];
        }

        int greatestSquareCount = 0;
        List<int> squares = new List<int>();
        for (int i = 0; i < squareCount.Count; ++i)
        {
            if (squareCount[i] > greatestSquareCount)
            {
                squares.Clear();
                greatestSquareCount = squareCount[i];
                squares.Add(i);
            }
            else if (squareCount[i] == greatestSquareCount)
            {
                squares.Add(i);
            }
        }

        LatinSquaresCell baked = _openSquares[randomValue(squares)];
        int bakedIndex = baked.rowIndex * _currentDifficulty.size + baked.columnIndex;

        // Turning the collider off makes the hint behave like a prefilled cell for restart and for
        // the solved-grid animation.
        baked.collider.enabled = false;
        baked.bake();
        baked.number = _currentData.cells[bakedIndex].number;

        // remove from open list
        _openSquares.Remove(baked);
    }

    /// <summary>
    /// Clears the current selection, the cell taking priority over the answer.
    /// </summary>
    public void onBackClicked()
    {
        if (_activeCell != null)
        {
            _activeCell.dim();
            _activeCell = null;
        }
        else if (_activeAnswer != null)
        {
            _activeAnswer.color = _defaultAnswerColor;
            _activeAnswer = null;
        }

        _promptBar.text = Localization.Get("Prompt_LatinSquares_DragOrTapNumber");
    }

    /// <summary>
    /// When a cell is selected this writes the answer into it; otherwise it toggles which answer is
    /// selected.
    /// </summary>
    public void onAnswerClicked(GameObject source)
    {
        LatinSquaresAnswer answer = source.GetComponent<LatinSquaresAnswer>();

        // The component is fetched first, but nothing changes outside AwaitingInput.
        if (_currentState != TestState.AwaitingInput)
            return;

        if (_activeCell != null)
        {
            _promptBar.text = Localization.Get("Prompt_LatinSquares_DragOrTapNumber");
            _audioPlayer.PlayOneShot(_buttonPressClip);

            // assign this number
            _activeCell.number = answer.number;
            // The cell is written before evaluateBoard, so a filled board can switch state right
            // here.
            _activeCell.dim();

            // remove from array
            _openSquares.Remove(_activeCell);

            // check for valid configuration
            evaluateBoard();

            // The count before adding decides whether shakeRunner must start; it stops when the
            // list empties, so it is started only when the list goes from empty to non-empty.
            int conflictingCountStart = _conflictingSquares.Count;

            List<LatinSquaresCell> conflictingSquares = getConflictingSquares(_activeCell);
            foreach (LatinSquaresCell conflict in conflictingSquares)
            {
                if (!_conflictingSquares.Contains(conflict))
                {
                    _conflictingSquares.Add(conflict);
                    conflict.shaking = true;
                }
            }

            if (conflictingCountStart == 0 && _conflictingSquares.Count > 0)
            {
                // start shake loop
                StartCoroutine(shakeRunner());
            }

            _activeCell = null;
            _canResetRound = true;
            _canSkipRound = true;
        }
        else if (_activeAnswer != answer)
        {
            // clear out previously clicked
            if (_activeAnswer != null)
            {
                _activeAnswer.color = _defaultAnswerColor;
                _activeAnswer = null;
            }

			_audioPlayer.PlayOneShot(_buttonPressClip);
            _promptBar.text = Localization.Get("Prompt_LatinSquares_TapTileToSlot");
            // Picking a different answer unhighlights the previous one first.
            answer.color = _focusedAnswerColor;
            _activeAnswer = answer;
        }
        else if (_activeAnswer == answer)
        {
			_audioPlayer.PlayOneShot(_buttonPressClip);
            _promptBar.text = Localization.Get("Prompt_LatinSquares_DragOrTapNumber");
            _activeAnswer.color = _defaultAnswerColor;
            _activeAnswer = null;
        }
    }

    /// <summary>
    /// With an answer selected, a tap writes it into the cell or, if the cell already holds it,
    /// clears the cell; with none selected, a tap on a filled cell clears it and a tap on an empty
    /// cell selects or deselects it.
    /// </summary>
    public void onSquareClicked(GameObject source)
    {
        LatinSquaresCell square = source.GetComponent<LatinSquaresCell>();

        if (_currentState != TestState.AwaitingInput)
            return;

        if (_activeAnswer != null)
        {
            // see if we clicked on an existing guess
            if (square.number == _activeAnswer.number)
            {
                // Tapping a cell that already holds the selected answer clears it instead of
                // writing the same number again.
                _audioPlayer.PlayOneShot(_clearNumberClip);
                // clear it out
                _openSquares.Add(square);
                square.number = 0;

                // remove from conflict pool
                if (_conflictingSquares.Contains(square))
                {
                    square.shaking = false;
                    _conflictingSquares.Remove(square);
                }

                // check if any of the removed squares can be cleared

                // store previously conflicting squares
                List<LatinSquaresCell> currentConflicts = new List<LatinSquaresCell>(_conflictingSquares);
                // Rebuilds the list from its former members: each is re-checked against the board,
                // cells still in a duplicate stay, and the rest stop shaking. The cleared cell now
                // holds 0, so nothing matches through it.
                _conflictingSquares.Clear();

                // get all conflicts of conflicts
                foreach (LatinSquaresCell removedSquare in currentConflicts)
                {
                    List<LatinSquaresCell> conflictList = getConflictingSquares(removedSquare);
                    foreach (LatinSquaresCell conflictedSquare in conflictList)
                    {
                        if (!_conflictingSquares.Contains(conflictedSquare))
                            _conflictingSquares.Add(conflictedSquare);
                    }
                }
                // remove conflicts that have no conflicts
                foreach (LatinSquaresCell removedSquare in currentConflicts)
                {
                    if (!_conflictingSquares.Contains(removedSquare))
                        removedSquare.shaking = false;
                }
            }
            else
            {
				_audioPlayer.PlayOneShot(_buttonPressClip);
				// replace it with this number
				square.number = _activeAnswer.number;
                _openSquares.Remove(square);

                // check for conflicts
                evaluateBoard();

                // Same shakeRunner start rule as in onAnswerClicked.
                int conflictingCountStart = _conflictingSquares.Count;

                List<LatinSquaresCell> conflictingSquares = getConflictingSquares(square);
                foreach (LatinSquaresCell conflict in conflictingSquares)
                {
                    if (!_conflictingSquares.Contains(conflict))
                    {
                        _conflictingSquares.Add(conflict);
                        conflict.shaking = true;
                    }
                }

                // check if any "conflicts" no longer have a conflict
                bool hasChecked = true;
                // Removing from a list inside foreach throws, so each removal breaks out and the
                // scan restarts until a full pass removes nothing.
                while (hasChecked)
                {
                    hasChecked = false;
                    foreach (LatinSquaresCell conflict in _conflictingSquares)
                    {
                        if (getConflictingSquares(conflict).Count == 0)
                        {
                            conflict.shaking = false;
                            _conflictingSquares.Remove(conflict);
                            hasChecked = true;
                            break;
                        }
                    }
                }

                if (conflictingCountStart == 0 && _conflictingSquares.Count > 0)
                {
                    // start shake loop
                    StartCoroutine(shakeRunner());
                }

                _canResetRound = true;
                _canSkipRound = true;
            }
        }
        else if (square.number != 0) // user clicks a non-empty square with no answer selected
        {
            // With no answer selected, tapping a filled cell empties it and puts it back in the
            // open list; the conflict rebuild below matches the one above.
            _promptBar.text = Localization.Get("Prompt_LatinSquares_DragOrTapNumber");
			_audioPlayer.PlayOneShot(_clearNumberClip);
            // put it back in the pool
            _openSquares.Add(square);
            square.number = 0;

			if (_conflictingSquares.Contains(square))
			{
				square.shaking = false;

				_conflictingSquares.Remove(square);
			}

			// check if any of the removed squares can be cleared

			// store previously conflicting squares
			List<LatinSquaresCell> currentConflicts = new List<LatinSquaresCell>(_conflictingSquares);
			_conflictingSquares.Clear();

			// get all conflicts of conflicts
			foreach (LatinSquaresCell removedSquare in currentConflicts)
			{
				List<LatinSquaresCell> conflictList = getConflictingSquares(removedSquare);
				foreach (LatinSquaresCell conflictedSquare in conflictList)
				{
					if (!_conflictingSquares.Contains(conflictedSquare))
						_conflictingSquares.Add(conflictedSquare);
				}
			}
			// remove conflicts that have no conflicts
			foreach (LatinSquaresCell removedSquare in currentConflicts)
			{
				if (!_conflictingSquares.Contains(removedSquare))
					removedSquare.shaking = false;
			}
        }
        else if (square != _activeCell) // user clicks a new tile
        {
            // Only one cell stays highlighted at a time.
            if (_activeCell != null)
            {
                _activeCell.dim();
                _activeCell = null;
            }

			_audioPlayer.PlayOneShot(_buttonPressClip);
            _promptBar.text = Localization.Get("Prompt_LatinSquares_TapNumberToSlot");
            square.highlight(true);
            _activeCell = square;
        }
        else if (square == _activeCell) // user clicks on selected square
        {
			_audioPlayer.PlayOneShot(_buttonPressClip);
            _promptBar.text = Localization.Get("Prompt_LatinSquares_DragOrTapNumber");
            square.dim();
            _activeCell = null;
        }
    }

    /// <summary>
    /// Answer colliders are off during a drag so no answer tap fires mid-drag, and onDropped turns
    /// them back on; any tap selection is cleared.
    /// </summary>
    public void onDragStart()
    {
        _canResetRound = false;
        _canSkipRound = false;
		_audioPlayer.PlayOneShot(_slotNumberClip);
        _promptBar.text = Localization.Get("Prompt_LatinSquares_DropTileToSlot");

        foreach (LatinSquaresAnswer answer in _answers)
        {
            answer.color = _defaultAnswerColor;
            answer.collider.enabled = false;
        }

        if (_activeCell != null)
        {
            _activeCell.dim();
            _activeCell = null;
        }
        else if (_activeAnswer != null)
        {
            _activeAnswer = null;
        }
    }

    /// <summary>
    /// Restores the idle prompt when the dragged number is let go.
    /// </summary>
    public void onDrop()
    {
        _promptBar.text = Localization.Get("Prompt_LatinSquares_DragOrTapNumber");
		_audioPlayer.PlayOneShot(_buttonPressClip);
    }

    /// <summary>
    /// Re-enables the answers after any drag and, when the drop put a number into square, runs the
    /// same board check and conflict update as a tap placement.
    /// </summary>
    public void onDropped(bool successful, LatinSquaresCell square)
    {
        if (successful)
        {
            _canResetRound = true;
        }
        // re-enable dragging now
        _canSkipRound = true;
        foreach (LatinSquaresAnswer answer in _answers)
        {
            answer.collider.enabled = true;
        }

        _promptBar.text = Localization.Get("Prompt_LatinSquares_DragOrTapNumber");

        if (successful)
        {
            // check for valid configuration
            evaluateBoard();
            int conflictingCountStart = _conflictingSquares.Count;

            // check for new conflicts      
            List<LatinSquaresCell> conflictingSquares = getConflictingSquares(square);
            foreach (LatinSquaresCell conflict in conflictingSquares)
            {
                if (!_conflictingSquares.Contains(conflict))
                {
                    _conflictingSquares.Add(conflict);
                    conflict.shaking = true;
                }
            }

            bool hasChecked = true;
            while (hasChecked)
            {
                hasChecked = false;
                foreach (LatinSquaresCell conflict in _conflictingSquares)
                {
                    if (getConflictingSquares(conflict).Count == 0)
                    {
                        conflict.shaking = false;
                        _conflictingSquares.Remove(conflict);
                        hasChecked = true;
                        break;
                    }
                }
            }

            if (conflictingCountStart == 0 && _conflictingSquares.Count > 0)
            {
                // start shake loop
                StartCoroutine(shakeRunner());
            }
        }
    }

    /// <summary>
    /// Counts a move, then compares each puzzle entry with the grid cell at the same index. The
    /// state is left alone while any cell is 0, so a partly filled board is never judged; since
    /// this runs after every placement, each change that leaves a full board wrong sets
    /// IncorrectAnswer again.
    /// </summary>
    void evaluateBoard()
    {
        ++_stats.moves;

        // check if every square is the correct answer
        bool correct = true;
        bool filled = true;
        // Prefilled and hint cells already hold solution numbers, so only player-filled cells can
        // differ.
        for (int i = 0; i < _currentData.cells.Length; ++i)
        {
            correct &= _currentData.cells[i].number == _squares[i].number;

            filled &= (_squares[i].number != 0);
        }

        // if the answer is incorrect, and the grid is filled, show incorrect feedback
        if (filled && !correct)
        {
            _currentState = TestState.IncorrectAnswer;
        }
        // check if grid is filled AND every cell is the correct answer
        else if (filled && correct)
        {
            _currentState = TestState.CorrectAnswer;
        }
    }

    /// <summary>
    /// Returns check followed by every active cell with the same number in its row, its column or
    /// its color group, or an empty list when there is no duplicate. A cell holding 0 matches each
    /// empty cell in its lines or color group, so callers pass filled cells.
    /// </summary>
    private List<LatinSquaresCell> getConflictingSquares(LatinSquaresCell check)
    {
        List<LatinSquaresCell> duplicates = new List<LatinSquaresCell>();

        // find the index in the grid
        int index = -1;
        for (int i = 0; i < _squares.Length; ++i)
        {
            if (check == _squares[i])
            {
                index = i;
                break;
            }
        }

        // try to find shape sets
        Color shape = check.color;

        // Row and column come from check's place in _squares; at size 4, index 6 gives row 1 and
        // column 2.
        int row = Mathf.FloorToInt((float)index / (float)_currentDifficulty.size);
        int col = index % _currentDifficulty.size;

        for (int i = 0; i < _squares.Length; ++i)
        {
            // if the index is different
            // and it's on the same row/column
            // or it has the same color
            if (i != index && _squares[i].gameObject.activeSelf
                && (i % _currentDifficulty.size == col 
                || Mathf.FloorToInt((float)i / (float)_currentDifficulty.size) == row
                || _squares[i].color == shape) )
            {
				// check is added only before the first match, so it appears once however many
				// duplicates exist.
				if (_squares[i].number == check.number)
				{
					// add the clicked check once, if theres a match
                    if (duplicates.Count == 0)
					    duplicates.Add(check);
					// add duplicate
					duplicates.Add(_squares[i]);
				}
            }
        }
        
        return duplicates;
    }

    /// <summary>
    /// Shakes every conflicting cell once a second and ends by itself when the list is empty at the
    /// next check.
    /// </summary>
    IEnumerator shakeRunner()
    {
        while (_conflictingSquares.Count > 0)
        {
            foreach (LatinSquaresCell square in _conflictingSquares)
            {
                square.shake();
            }

            yield return new WaitForSeconds(1.0f);
        }
    }

    /// <summary>
    /// Clears only cells whose collider is on, i.e. cells open at setup, leaving prefilled and hint
    /// cells; it also resets answers and conflicts, sets responseTime to now so the round timer
    /// starts over, and returns true to the menu bar.
    /// </summary>
    public bool onRestartClicked()
    {
        _canResetRound = false;
        _canSkipRound = false;
        // reset the open cells of the active grid
        for (int i = 0; i < _currentDifficulty.size * _currentDifficulty.size; ++i)
        {
            if (_squares[i].collider.enabled)
                _squares[i].number = 0;
        }

        // turn on answer squares
        for (int i = 0; i < _currentDifficulty.size; ++i)
        {
            _answers[i].color = _defaultAnswerColor;
            _answers[i].collider.enabled = true;
        }

        // un shake all squares
        foreach (LatinSquaresCell square in _conflictingSquares)
            square.shaking = false;

        // clear all variables
        _conflictingSquares.Clear();

        _activeAnswer = null;

        // stats
        _stats.responseTime = Time.time;

        _audioPlayer.PlayOneShot(_clearNumberClip);
        return true;
    }

    /// <summary>
    /// Counts as a miss toward levelDown; gameRunner then clears the board in its Skipping branch,
    /// which goes back to Idle without advancing the round number.
    /// </summary>
    public bool onSkipClicked()
    {
        _canResetRound = false;
        _canSkipRound = false;

        // force an incorrect answer
        _stats.currentIncorrect++;
        _currentState = TestState.Skipping;

        return true;
    }

    /// <summary>
    /// Drops every active cell at once with zero delay, unlike the staggered fall at round setup.
    /// </summary>
    void startFallOff()
    {
        foreach (LatinSquaresCell square in _activeSquares)
        {
            square.fallOff(0.0f);
        }
    }

	/// <summary>
	/// Waits out the root fade, shows the info panel, then handles one state per frame until
	/// GameComplete, and finally hides the board and fills the results panel.
	/// </summary>
	IEnumerator gameRunner()
	{
		TweenAlpha rootTween = FindObjectOfType<UIRoot>().GetComponent<TweenAlpha>();
		yield return new WaitForSeconds(rootTween.duration);

        // fetch the current difficulty
        calculateCurrentDifficulty();

        // setup the ui
        _menuBar.maxRound = _currentDifficulty.numRounds;
        // The round counts up to maxRound, which stays fixed for the whole game.
        _menuBar.round = 1;
        _menuBar.scoreReset();
		
		_stats.responseTime = 0.0f;

		// This overrides the Starting state set by startGame; no branch handles ShowingInfo, so
		// the loop only yields until OnDismissIntro switches it back.
		_currentState = TestState.ShowingInfo;
		_infoPanel.show();

		while (_currentState != TestState.GameComplete)
		{
			if (_currentState == TestState.Starting ||
				_currentState == TestState.Idle)
			{
				int prevLevel = _currentLevel;

				// Idle follows a finished round and runs evaluateScore again; Starting is the
				// first round and brings in the prompt bar.
				if (_currentState == TestState.Idle)
				{
					evaluateScore();
				}
				else
				{
					_promptBar.text = Localization.Get("Prompt_LatinSquares_DragOrTapNumber");
					_promptBar.enter();
				}

				// get new difficulty
				calculateCurrentDifficulty();

				// setup new round
				setupTest();

				// offset for the falling sequence
				float delayOffset = 0.0f;
				// Delays grow from the last cell to the first: at size 3 with a 0.05 step, cell 8
				// gets 0.05 and cell 0 gets 0.45.
				for (int i = _currentDifficulty.size * _currentDifficulty.size - 1; i >= 0; --i)
				{
					delayOffset += _fallTweenDelay;
					_squares[i].fallOff(delayOffset);
				}
				
				// play sequence highlight
				for (int i = 0; i < _currentDifficulty.size * _currentDifficulty.size; ++i)
				{
					_squares[i].show();
				}

				// The answer panel starts halfway through the fall sequence, and the buttons
				// follow once it has finished sliding.
				_answerTween.delay = _currentDifficulty.size * _currentDifficulty.size * _fallTweenDelay * 0.5f; // hack
				_answerTween.PlayForward();

				_buttonTween.delay = _answerTween.duration + _answerTween.delay;
				_buttonTween.PlayForward();

				_currentState = TestState.ShowingTest;
			}
			else if (_currentState == TestState.ShowingTest)
			{
				// Input opens one frame after setup, which is also when the round timer starts.
				_currentState = TestState.AwaitingInput;
				_stats.responseTime = Time.time;
			}
			else if (_currentState == TestState.AwaitingInput)
			{

			}
			else if (_currentState == TestState.CorrectAnswer)
			{
                OnRoundComplete();
				++_stats.total;

				++_stats.correct;

				// Measured from the last timer start, which a restart moves forward; the timer
				// then restarts here.
				float roundTime = Time.time - _stats.responseTime;
				_stats.responseTimes.Add(roundTime);
				_stats.responseTime = Time.time;

				// Streak changes come from speed alone; a solved grid always counts as correct in
				// _stats.correct.
				if (_currentDifficulty.time.estRound / roundTime < _currentDifficulty.time.incorrectMult)
					++_stats.currentIncorrect;
				else if (_currentDifficulty.time.estRound / roundTime >= _currentDifficulty.time.correctMult)
					++_stats.currentCorrect;


				// The time term is positive for rounds faster than estRound and floored at
				// -penaltyClamp; the int cast truncates toward zero.
				onScoreEvent(_squaresGrid.gameObject,
					(int)(_currentDifficulty.score.correct + _currentDifficulty.score.correct * _currentDifficulty.time.scoreMod
							* Mathf.Max(1.0f - roundTime / _currentDifficulty.time.estRound, -_currentDifficulty.time.penaltyClamp)),
					true);

                _buttonTween.delay = 0.0f;
                _buttonTween.PlayReverse();
                _answerTween.delay = _buttonTween.duration * 0.5f;
				_answerTween.PlayReverse();

                int index = 0;
				int direction = 1;
				// Goes over the active cells in the order randomSubset returns, highlighting only
				// player cells, since prefilled and hint cells have their colliders off.
				List<LatinSquaresCell> randomAnswers = randomSubset(_activeSquares.Count, _activeSquares);
				float delay = 0.2f;
                foreach (LatinSquaresCell answer in randomAnswers)
                {
				  if (answer.collider.enabled)
				  {
                      answer.highlight(false);
                      // The clip index bounces between the ends; with 3 clips it plays 0, 1, 2, 1,
                      // 0, 1, 2 and so on.
                      _audioPlayer.PlayOneShot(_correctClips[index]);

                      // going back/forth in an infinite loop
                      index += direction;
                      if (index + 1 == _correctClips.Length && direction == 1)
                      {
                          direction = -1;
                      }
                      else if (index == 0 && direction == -1)
                      {
                          direction = 1;
                      }

                      // Gaps start at 0.2 s and shrink by 0.01 s per note down to 0.1 s.
                      yield return new WaitForSeconds(delay);

                      // delay for faster sequence, 100 ms per note at most
                      delay -= 0.01f;
                      if (delay < 0.1f) delay = 0.1f;
                  }
                    
                }
                yield return new WaitForSeconds(_currentDifficulty.finishedHoldTime);

                _currentState = TestState.Transitioning;
			}
			else if (_currentState == TestState.IncorrectAnswer)
			{
				// play incorrect animation
				onScoreEvent(_answerGrid.gameObject,
					_currentDifficulty.score.incorrect,
					string.Empty);
				// The incorrect score and sound do not touch the streaks; input resumes on the
				// same grid.
				_audioPlayer.PlayOneShot(_incorrectClip);
				// revert back to idle state
				_currentState = TestState.AwaitingInput;
			}
			else if (_currentState == TestState.Transitioning ||
						_currentState == TestState.Skipping)
			{
				startFallOff();
				_audioPlayer.PlayOneShot(_sequenceCompleteClip);

				// The board is reset only after the fall has had one answer-tween duration to
				// play.
				yield return new WaitForSeconds(_answerTween.duration);
				
				foreach (LatinSquaresCell square in _activeSquares)
				{
					square.dim();
					square.reset();
				}

				_activeAnswer = null;

				foreach (LatinSquaresAnswer otherAnswers in _answers)
				{
					otherAnswers.color = _defaultAnswerColor;
					otherAnswers.collider.enabled = true;
				}

				// The level can change here, before the next round is built; the Idle branch calls
				// evaluateScore again.
				evaluateScore();
				calculateCurrentDifficulty();

				foreach (LatinSquaresCell square in _conflictingSquares)
				{
					square.shaking = false;
				}
				_conflictingSquares.Clear();

				if (_currentState == TestState.Transitioning)
				{
					// Only a solved round advances the round number; reaching maxRound ends the
					// game.
					if (_menuBar.round < _menuBar.maxRound)
					{
						++_menuBar.round;
						_currentState = TestState.Idle;
					}
					else
					{
						_currentState = TestState.GameComplete;
					}
				}
				else
				{
					// A skip returns to Idle with the round number unchanged.
					_currentState = TestState.Idle;
				}
				
			}

			// wait for other coroutines to finish
			if (_currentState != TestState.GameComplete)
				yield return 0;
		}

        // Game over: hides the panels, plays the end sound, resets and drops the board, then
        // reports the stats.
        _buttonTween.delay = 0.0f;
        _buttonTween.PlayReverse();
        _answerTween.delay = _buttonTween.duration * 0.5f;
		_answerTween.PlayReverse();
		_promptBar.exit();

        OnRoundEndGameOver();

		// Stop cuts any note still sounding before the game-over clip.
		_audioPlayer.Stop();
		_audioPlayer.PlayOneShot(_gameOverClip);

		yield return new WaitForSeconds(_answerTween.duration);
		foreach (LatinSquaresCell square in _activeSquares)
		{
			square.dim();
			square.reset();
		}

		// wait for next sequence highlight to finish
		startFallOff();
        yield return new WaitForSeconds(_fallTweenDelay); // fade duration

		// fill out the stats
		_resultsPanel.resetStats();

		_resultsPanel.addStat("Score", _menuBar.score.ToString("N0"));
		_resultsPanel.addStat("Rounds Cleared", _stats.correct.ToString("N0"));

		float responseSum = 0.0f;
		foreach (float time in _stats.responseTimes)
		{
			responseSum += time;
		}
		// Guard for a game with no solved rounds, which reports zero.
		if (_stats.responseTimes.Count > 0)
		{
			responseSum /= _stats.responseTimes.Count;
		}
		// Leading zeros are trimmed, so an average of 0.75 shows as .75.
		_resultsPanel.addStat("Avg Solve Time", responseSum.ToString("N2").TrimStart(new char[]{'0'}));
		_resultsPanel.addStat("Numbers Slotted", _stats.moves.ToString("N0"));

		_resultsPanel.showResults();

		if (_currentSession != null)
		{
			// Reports the final level, after any changes made during the game.
			_currentSession.finishGame(_currentLevel, _menuBar.score);
		}
    }

	/// <summary>
	/// levelDown is checked first, so it wins when both thresholds are met; streaks reset only when
	/// a change is applied, then the level is clamped to 0..maxLevel.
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

		// clamp to level range
		if (_currentLevel < 0)
			_currentLevel = 0;
		
		if (_currentLevel > _config.maxLevel)
			_currentLevel = _config.maxLevel;
    }

    /// <summary>
    /// Clamps the level, maps it to t in 0..1 and rebuilds _currentDifficulty from the lowest and
    /// highest settings and the weight curves.
    /// </summary>
    void calculateCurrentDifficulty()
	{
		// clamp to level range
		_currentLevel = Mathf.Clamp(_currentLevel, 0, _config.maxLevel);

		// Level 5 with maxLevel 20 gives t = 0.25.
		float t = (float)_currentLevel / (float)_config.maxLevel;

		_currentDifficulty = DifficultyHelper.AverageFields<
											Config.Difficulty,
											Config.Weights>(
																_config.lowestDifficulty,
																_config.highestDifficulty,
																_config.difficultyWeights,
																t);

		// Only levelTime is rounded here; the other blended fields are used as AverageFields
		// returns them.
		DifficultyHelper.Round(ref _currentDifficulty.levelTime, _config.levelTimeRounding);
	}
}
