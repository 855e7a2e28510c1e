/*
 * Runs a sliding-block puzzle round by round. Blocks of 2 or 3 cells sit on a square grid, and the
 * player drags them until the answer block has a clear path to an exit on the right edge. Start
 * builds a pool of block clones from the scene's answer block and subscribes to each block's move,
 * drag and drop callbacks. It also loads the XML layout list and hooks the menu bar's reset and
 * skip actions. The gameRunner coroutine then drives a TestState machine one step per frame:
 * setupTest places a layout whose par fits the current difficulty, the block callbacks clip drags
 * and record each move in _movementHistory, and a finished round goes through scoring.
 * evaluateScore moves _currentLevel, and calculateCurrentDifficulty blends the lowest and highest
 * config settings for that level.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using UnityEngine;

public class GridLock : GameFramework
{
	// =================================================================================================
	//	Config 
	// =================================================================================================
	[Serializable]
	public class Config : XmlConfig
	{
		/// <summary>
		/// One difficulty setting: the config keeps a lowest and a highest copy, and
		/// calculateCurrentDifficulty blends them into _currentDifficulty for the current level.
		/// </summary>
		[Serializable]
		public class Difficulty
		{
			/// <summary>
			/// Per-round scoring: a solved round earns correctHigh at par, falling toward the floor
			/// correctLow as extra moves grow. levelDown is the extra-move total at which
			/// evaluateScore lowers the level.
			/// </summary>
			[Serializable]
			public class Scoring
			{
				[Tooltip("Correct Score High")]
				public int correctHigh = default(int);
				[Tooltip("Correct Score Low")]
				public int correctLow = default(int);
				[Tooltip("Incorrect Score")]
				public int incorrect = default(int);
				[Tooltip("Number of extra moves to trigger a level down")]
				public int levelDown = default(int);
			}

			/// <summary>
			/// setupTest only picks stored layout groups whose par lies from targetMovesMin to
			/// targetMovesMax, both ends included.
			/// </summary>
			[TooltipRange("Minimum number of target moves", 5, 100)]
			public int targetMovesMin = default(int);
			[TooltipRange("Maximum number of target moves", 5, 100)]
			public int targetMovesMax = default(int);

			public Scoring score = default(Scoring);

			[Tooltip("The total time at the current difficulty level")]
			public float levelTime = default(float);
			[Tooltip("Time to complete round at current difficulty")]
			public float timeToComplete = default(float);

			/// <summary>
			/// gameRunner reads this once, when a game starts, as the menu bar's maximum round
			/// count.
			/// </summary>
			[TooltipRange("Number of rounds starting at this level", 1, 50)]
			public int numRounds = default(int);

			/// <summary>
			/// Passed by startGame to ApplyRestartOffset together with the level and maxLevel when
			/// a game begins.
			/// </summary>
			public int restartRankOffset = default(int);
		}

		/// <summary>
		/// Curves matching the Difficulty fields one to one; they are handed to
		/// DifficultyHelper.AverageFields together with the lowest and highest settings.
		/// </summary>
		[Serializable]
		public class Weights
		{
			[Serializable]
			public class Scoring
			{
				public AnimationCurve correctHigh = default(AnimationCurve);
				public AnimationCurve correctLow = default(AnimationCurve);
				public AnimationCurve incorrect = default(AnimationCurve);
				public AnimationCurve levelDown = default(AnimationCurve);
			}

			public AnimationCurve targetMovesMin = default(AnimationCurve);
			public AnimationCurve targetMovesMax = default(AnimationCurve);

			public Scoring score = default(Scoring);

			public AnimationCurve levelTime = default(AnimationCurve);
			public AnimationCurve timeToComplete = default(AnimationCurve);

			public AnimationCurve numRounds = default(AnimationCurve);

			public AnimationCurve restartRankOffset = default(AnimationCurve);
		}

		/// <summary>
		/// These three field names are also passed to Load by LoadConfig when it reads the XML
		/// file.
		/// </summary>
		[DifficultyAttribute(DifficultyAttribute.Difficulty.Lowest)]
		public Difficulty lowestDifficulty = default(Difficulty);
		[DifficultyAttribute(DifficultyAttribute.Difficulty.Highest)]
		public Difficulty highestDifficulty = default(Difficulty);
		[DifficultyAttribute(DifficultyAttribute.Difficulty.Weights)]
		public Weights difficultyWeights = default(Weights);

		/// <summary>
		/// Upper bound of _currentLevel; calculateCurrentDifficulty divides the level by it to get
		/// the blend fraction.
		/// </summary>
		[Tooltip("The maximum difficulty level")]
		public int maxLevel = default(int);
		/// <summary>
		/// evaluateScore adds both levelIncrease and levelDecrease to _currentLevel, so
		/// levelDecrease must be negative for a level drop to lower the level.
		/// </summary>
		[Tooltip("Number of levels to increase once the @Scoring.levelUp is triggered")]
		public int levelIncrease = default(int);
		[Tooltip("Number of levels to decrease once the @Scoring.levelUp is triggered")]
		public int levelDecrease = default(int);
		
		/// <summary>
		/// Seconds gameRunner waits after scoring a solved round before hiding the board.
		/// </summary>
		[Tooltip("The amount of time the completed solution is shown")]
		public float finishedHoldTime = default(float);
		/// <summary>
		/// Seconds autoSolveTimer waits, after another block has opened the path, before it slides
		/// the answer block out itself.
		/// </summary>
		[Tooltip("The amount of time before the answer block moves automatically")]
		public float autoFinishTime = default(float);
		
		[TooltipRange("Round the averaged time to N seconds", 1f, 120f)]
		public float levelTimeRounding = 5.0f;
		[TooltipRange("Round the current scoring to multiples of N", 1, 10000)]
		public int levelScoreRounding = 10;
	}

	// =================================================================================================
	//	Nested Types 
	// =================================================================================================
	/// <summary>
	/// Structure for easy xml serialization
	/// </summary>
	[Serializable]
	public class GridLockData
	{
		/// <summary>
		/// Par move count shared by every layout string in this entry. Each string is 36
		/// characters, or 6 lines of 6, with one uppercase letter per block cell; any other
		/// character leaves the cell empty.
		/// </summary>
		public int moves = default(int);
		public List<string> layouts = default(List<string>);
	}

	/// <summary>
	/// One placed block: row and col are its top-left cell, cells is its length (2 or 3), and
	/// rotated means it runs down the rows rather than across the columns.
	/// </summary>
	private class BlockLayout
	{
		public int row = default(int);
		public int col = default(int);
		public int cells = default(int);
		public bool rotated = default(bool);
	}

	/// <summary>
	/// The current state of the game 
	/// </summary>
	private enum TestState
	{
		/// <summary>
		/// Starting leads to the info panel before the first board, while Idle, used between
		/// rounds, goes straight to ShowingTest.
		/// </summary>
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

	/// <summary>
	/// currentCorrect and currentIncorrect add up par and extra moves since the last level change
	/// and are zeroed by evaluateScore; the other fields only grow during a game.
	/// </summary>
	[Serializable]
	private class Stats
	{
		public int currentCorrect = default(int);
		public int currentIncorrect = default(int);
		public int correct = default(int);
		public int incorrect = default(int);
		public int total = default(int);

		public List<float> responseTimes = default(List<float>);

		public int moves = default(int);
	}
	//	=================================================================================================
	//	Variables 
	//	=================================================================================================
	#region Variables
	// =================================================================================================
	//	Config Object, Accessor and Save/Load 
	// =================================================================================================
	[HideInInspector]
	public Config _config = default(Config);
	/// <summary>
	/// Rebuilt from the config by every calculateCurrentDifficulty call, so edits made to it do not
	/// last past the next call.
	/// </summary>
	public Config.Difficulty _currentDifficulty = default(Config.Difficulty);

	[ContextMenu("Save Config Now")]
	protected override void SaveConfig()
	{
		_config.Save<Config>("gridLockConfig.xml");
	}

	[ContextMenu("Load Config Now")]
	protected override void LoadConfig()
	{
		// When Load returns null, the config already in place is kept.
		Config tempConfig = _config.Load<Config>("gridLockConfig.xml",
				"lowestDifficulty",
				"highestDifficulty",
				"difficultyWeights");
		if (tempConfig != null) {
			_config = tempConfig;
		}
	}

	// =================================================================================================
	//	Layout 
	// =================================================================================================
	public TextAsset _levelData = default(TextAsset);
	/// <summary>
	/// Every stored layout group, read from _levelData in Start; setupTest chooses from it each
	/// round.
	/// </summary>
	private List<GridLockData> _allLayouts = default(List<GridLockData>);
	/// <summary>
	/// The round's blocks in placement order; entry 0 is the one placed as the answer block.
	/// </summary>
	private List<BlockLayout> _currentLayout = default(List<BlockLayout>);
	/// <summary>
	/// When not empty, setupTest uses this layout text instead of a stored one, whatever the
	/// difficulty.
	/// </summary>
	[Multiline]
	public string _useLayout = default(string);

	// animations
	public TweenPosition _answerTween = default(TweenPosition);
	public TweenPosition _buttonTween = default(TweenPosition);
	public float _fallTweenDelay = default(float);

	// cells 
	public UIGrid _cellGrid = default(UIGrid);
	private UISprite[] _cells = default(UISprite[]);
	/// <summary>
	/// Play area that onBlockMoved uses to keep blocks inside the grid; Start sets its size to the
	/// full grid of cells.
	/// </summary>
	private Bounds _cellGridBounds = default(Bounds);

	/// <summary>
	/// Zero while no automatic finish is pending. onBlockFinished stamps it when a block other than
	/// the answer block opens the path, and any move or drag resets it to 0. A non-zero value
	/// blocks undo and reset and makes gameRunner start autoSolveTimer.
	/// </summary>
	private float _solveTime = default(float);
	/// <summary>
	/// Holds the running autoSolveTimer so only one starts at a time; it is cleared when that timer
	/// gives up or when the answer block's exit spring finishes.
	/// </summary>
	private Coroutine _solveTimer = default(Coroutine);

	/// <summary>
	/// Par for the round, taken from the chosen layout group; it stays 0 when setupTest falls back
	/// to a layout with no matching group.
	/// </summary>
	private int _targetMoves = default(int);

	/// <summary>
	/// Pool of clones. The n-th non-answer block on the board is _blocks[n - 1], reached as
	/// _blocks[_activeBlocks.Count - 1] while the answer block sits first in _activeBlocks.
	/// </summary>
	private List<GridLockBlock> _blocks = default(List<GridLockBlock>);
	private List<GridLockBlock> _activeBlocks = default(List<GridLockBlock>);
	private GridLockBlock _answerBlock = default(GridLockBlock);

	private GameObject _blockPool = default(GameObject);

	public UISprite _exitSprite = default(UISprite);
	public UILabel _movesTakenLabel = default(UILabel);
	/// <summary>
	/// Format strings read once from the labels' starting text through Localization, then filled
	/// with move counts.
	/// </summary>
	private string _movesTakenFormat = default(string);
	public UILabel _movesParLabel = default(UILabel);
	private string _movesParFormat = default(string);

	// =================================================================================================
	//	Answer 
	// =================================================================================================
	private RushHourHeuristicSolver _heuristicSolver;
	/// <summary>
	/// One entry per move: the block and its position before that drag. Its count is the move count
	/// shown and scored, and undo pops the last entry.
	/// </summary>
	private List<KeyValuePair<GridLockBlock, Vector3>> _movementHistory = default(List<KeyValuePair<GridLockBlock, Vector3>>);
	/// <summary>
	/// Each block's placed position, used by reset. placeBlock adds with Dictionary.Add, so the
	/// dictionary must be cleared before a board is placed, or a repeated block throws.
	/// </summary>
	private Dictionary<GridLockBlock, Vector3> _startingGrid = default(Dictionary<GridLockBlock, Vector3>);

	// =================================================================================================
	//	Colors 
	// =================================================================================================
	public Color _answerColor = default(Color);
	public Color _cellGridExitColor = default(Color);
	/// <summary>
	/// Copied into separate vertical and horizontal lists for each board, so a colour is used at
	/// most once per direction. setupTest takes colours in array order, so it needs at least as
	/// many as there are vertical blocks, and as many as non-answer horizontal blocks.
	/// </summary>
	public Color[] _allShapeColors = default(Color[]);
	public Color[] _shapeHighlightColors = default(Color[]);
	private Color _cellGridDefaultColor = default(Color);

	// =================================================================================================
	//	Test 
	// =================================================================================================
	private GridSpace[,] _grid = default(GridSpace[,]);
	/// <summary>
	/// One GridSpace per cell, rebuilt by setupTest from the cell positions; blocks reach it
	/// through the Grid reference each is given in Start.
	/// </summary>
	public GridSpace[,] Grid
	{
		get { return _grid; }
	}

	/// <summary>
	/// Drives gameRunner; the menu bar callbacks, OnDismissIntro and the exit spring also switch
	/// it.
	/// </summary>
	private TestState _currentState = default(TestState);
	private Stats _stats = default(Stats);

	#region Audio
	public AudioClip[] _correctClips = default(AudioClip[]);
	public AudioClip _hornClip = default(AudioClip);
	public AudioClip _appearClip = default(AudioClip);
	public AudioClip _dropBlockClip = default(AudioClip);
	public AudioClip _moveBlockClip = default(AudioClip);
	public AudioClip _buttonPressClip = default(AudioClip);
	public AudioClip _sequenceCompleteClip = default(AudioClip);
	public AudioClip _gameOverClip = default(AudioClip);
	#endregion
	#endregion
	//	=================================================================================================
	//	Unity Methods 
	//	=================================================================================================
	#region UnityMethods
	private void Start()
	{
		// The move sound is the default clip, so the plain Play calls in onBlockMoved and
		// onBlockDragged play it, while PlayOneShot plays every other sound.
		_audioPlayer.clip = _moveBlockClip;
		_buttonTween.ResetToBeginning();
		_answerTween.ResetToBeginning();

		// Keeps the measured centre but sets the size to maxPerLine cells on each side; for
		// example, 6 cells of 100 give a 600 by 600 play area.
		_cellGridBounds = NGUIMath.CalculateRelativeWidgetBounds(_cellGrid.transform);
		_cellGridBounds.size = new Vector3(_cellGrid.maxPerLine * _cellGrid.cellWidth, _cellGrid.maxPerLine * _cellGrid.cellHeight);

		_cells = _cellGrid.GetComponentsInChildren<UISprite>();
		// D3 pads the index, so cell 7 is named cell 007.
		for (int i = 0; i < _cells.Length; i++) {
			_cells[i].name = "cell " + i.ToString("D3");
		}
		_cellGrid.Reposition();
		// Cells start with this colour, and generateLevel and setupTest restore it each board;
		// there must be at least one cell.
		_cellGridDefaultColor = _cells[0].color;

		// The scene's first GridLockBlock found becomes the answer block and the template that
		// every clone copies.
		_answerBlock = UnityEngine.Object.FindObjectOfType<GridLockBlock>();
		_blocks = new List<GridLockBlock>();

		// clone a bunch of blocks, put them in an inactive parent, and track them in a List
		_blockPool = NGUITools.AddChild(_answerTween.transform.parent.gameObject);
		_blockPool.name = "inactive blocks";

		// 17 clones plus the answer block cap a board at 18 blocks. setupTest takes the next clone
		// by board count, so a layout may use at most 18 letters.
		for (int block = 0; block < 17; block++) {
			GameObject go = NGUITools.AddChild(_blockPool, _answerBlock.gameObject);
			GridLockBlock newBlock = go.GetComponent<GridLockBlock>();

			// Parked blocks wait at the answer tween's start position, where generateLevel and
			// setupTest also return blocks between boards.
			newBlock.transform.localPosition = _answerTween.from;

			// Each clone reports drag steps, drag starts and drops to this object, which clips the
			// movement and records history.
			newBlock.onBlockMoved += onBlockMoved;
			newBlock.onBlockDragged += onBlockDragged;
			newBlock.onBlockFinished += onBlockFinished;

			newBlock.name = "block " + block.ToString("D2");
			newBlock.Grid = this;

			_blocks.Add(newBlock);
		}

		// setup the answer block
		_answerBlock.onBlockMoved += onBlockMoved;
		_answerBlock.onBlockDragged += onBlockDragged;
		_answerBlock.onBlockFinished += onBlockFinished;
		_answerBlock.Grid = this;

		_activeBlocks = new List<GridLockBlock>();

		// keep track of the block movement and starting positions
		_movementHistory = new List<KeyValuePair<GridLockBlock, Vector3>>();
		_startingGrid = new Dictionary<GridLockBlock, Vector3>();

		// load the level data
		_allLayouts = new XmlSerializer(typeof(List<GridLockData>))
						.Deserialize(new System.IO.MemoryStream(_levelData.bytes)) as List<GridLockData>;

		// reset the test when we receive a reset round action
		_menuBar.onRoundResettable += delegate() {
			// Reset is offered only while the player can act and has made at least one move;
			// onDoRoundReset checks the same before calling onResetPressed.
			return _currentState == TestState.AwaitingInput && _movementHistory.Count > 0;
		};
		_menuBar.onDoRoundReset += delegate() {
			if (_currentState == TestState.AwaitingInput && _movementHistory.Count > 0) {
				onResetPressed();
				return true;
			}
			return false;
		};

		// skip round
		_menuBar.onRoundSkippable += delegate() {
			return _currentState == TestState.AwaitingInput;
		};
		_menuBar.onDoRoundSkip += delegate() {
			// _currentLevel is passed through ApplyRestartOffset with -2 before the state check,
			// so it changes even when the skip is refused.
			_currentLevel = ApplyRestartOffset(_currentLevel, -2, _config.maxLevel);

			// Hiding the board and setting Skipping hands control to gameRunner, which waits,
			// rescores and returns to Idle without counting the round.
			if (_currentState == TestState.AwaitingInput) {
				_buttonTween.delay = 0;
				_buttonTween.PlayReverse();
				_answerTween.PlayReverse();
				_promptBar.exit();
				_currentState = TestState.Skipping;

				return true;
			}
			return false;
		};

		startGame();
	}
	#endregion
	//	=================================================================================================
	//	Public Methods 
	//	=================================================================================================
	#region Public
	public override void RestartGame()
	{
		// Only acts after gameRunner has reached GameComplete and left its loop.
		if (_currentState == TestState.GameComplete) {
			startGame();
		}
	}

	protected override void OnDismissIntro()
	{
		base.OnDismissIntro();
		// Leaving ShowingInfo lets gameRunner's ShowingTest branch enable the blocks; until then
		// the loop just yields each frame.
		if (_currentState == TestState.ShowingInfo) {
			_currentState = TestState.ShowingTest;
		}
	}
	#endregion
	//	=================================================================================================
	//	Private Methods 
	//	=================================================================================================
	#region None
	private void startGame()
	{
		// The difficulty is computed first, so the restart offset comes from the current level's
		// own settings.
		calculateCurrentDifficulty();
		_currentLevel = ApplyRestartOffset(_currentLevel, _currentDifficulty.restartRankOffset, _config.maxLevel);

		if (_currentSession != null) {
			_currentSession.startGame();
		}

		_stats = new Stats();
		// Stats leaves responseTimes null, so the list is made here before gameRunner adds to it.
		_stats.responseTimes = new List<float>();
		// Starting makes gameRunner show the info panel before the first board.
		_currentState = TestState.Starting;

		StartCoroutine(gameRunner());
	}

	/// <summary>
	/// Returns the board as text: maxPerLine rows, each ending in a newline, with _ for empty
	/// cells, A for block 0, and B, C and so on for the rest of _currentLayout. A 6 by 6 grid gives
	/// 42 characters.
	/// </summary>
	private string printCells()
	{
		char[] board = new char[_cellGrid.maxPerLine * (_cellGrid.maxPerLine + 1)];

		for (int row = 0; row < _cellGrid.maxPerLine; row++) {
			for (int col = 0; col < _cellGrid.maxPerLine; col++) {
				board[row * (_cellGrid.maxPerLine + 1) + col] = '_';
			}
			board[row * (_cellGrid.maxPerLine + 1) + _cellGrid.maxPerLine] = '\n';
		}

		// shape only advances after blocks past the first, so block 1 gets b and block 2 gets c.
		char shape = 'b';
		for (int block = 0; block < _currentLayout.Count; block++) {
			if (_currentLayout[block].rotated) {
				for (int cell = 0; cell < _currentLayout[block].cells; cell++) {
					board[(_currentLayout[block].row + cell) * (_cellGrid.maxPerLine + 1) + _currentLayout[block].col] = (block == 0) ? 'a' : shape;
				}
			} else {
				for (int cell = 0; cell < _currentLayout[block].cells; cell++) {
					board[_currentLayout[block].row * (_cellGrid.maxPerLine + 1) + _currentLayout[block].col + cell] = (block == 0) ? 'a' : shape;
				}
			}
			if (block > 0) {
				shape++;
			}
		}
		return new string(board).ToUpper();
	}

	/// <summary>
	/// Builds a random board instead of a stored one. It places the answer block, then a vertical
	/// blocker to its right, then horizontal blocks above and below that blocker. After that it
	/// tries to add the requested large and small blocks. Each placement is recorded in
	/// _currentLayout, and four counters track how many blocks of each size and direction are down,
	/// measured against the requested totals.
	/// </summary>
	private void generateLevel(int smallHorizontally, int smallVertically, int largeHorizontally, int largeVertically)
	{
		_currentLayout = new List<BlockLayout>();

		// The answer block is taken out first so only clones go back to the pool.
		_activeBlocks.Remove(_answerBlock);
		foreach (GridLockBlock activeBlock in _activeBlocks) {
			activeBlock.transform.parent = _blockPool.transform;
			activeBlock.transform.localPosition = _answerTween.from;
		}
		_activeBlocks.Clear();

		_movementHistory.Clear();
		_startingGrid.Clear();

		foreach (UISprite sprite in _cells) {
			sprite.color = _cellGridDefaultColor;
		}

		bool[,] grid = new bool[_cellGrid.maxPerLine, _cellGrid.maxPerLine];
		int smallHorizontal = 0;
		int smallVertical = 0;
		int largeHorizontal = 0;
		int largeVertical = 0;

		// answerBlock is row N col 0
		// create exit between columns 0 -> N 
		int row = UnityEngine.Random.Range(2, _cellGrid.maxPerLine - 3);
		// Random.Range with ints excludes the upper bound, so on a 6 by 6 grid the row above is
		// always 2 and col is 0, 1 or 2.
		int col = UnityEngine.Random.Range(0, Mathf.Max(1, _cellGrid.maxPerLine - 3));

		// The answer block is always 2 cells and counts against the small horizontal quota.
		_answerBlock.cells = 2;
		smallHorizontal++;

		_answerBlock.color = _answerColor;
		placeBlock(_answerBlock, row, col, grid, true);

		_activeBlocks.Add(_answerBlock);

		// set up and move the exit sprite into place
		_exitSprite.color = _cellGridExitColor;
		// Index of the last cell in the answer's row, taking _cells as row-major: row 2 on a
		// 6-wide grid gives cell 17. The exit sprite sits one cell width to its right.
		Vector3 exitPosition = _cells[(row + 1) * _cellGrid.maxPerLine - 1].transform.localPosition;
		_exitSprite.transform.localPosition = new Vector3(exitPosition.x + _cellGrid.cellWidth, exitPosition.y);

		// Tints the last cells - 1 cells of the row, so with a 2-cell answer block only the last
		// cell is tinted, for example cell 17.
		for (int cell = 1; cell < _answerBlock.cells; cell++) {
			_cells[(row + 1) * _cellGrid.maxPerLine - _answerBlock.cells + cell].color = _cellGridExitColor;
		}

		// set up unordered lists of colors so the trios and duos have unique colors (leave one color unused)
		List<Color> horizontalColors = new List<Color>(_allShapeColors);
		List<Color> verticalColors = new List<Color>(_allShapeColors);

		// first blocker: vertical
		GridLockBlock block = _blocks[_activeBlocks.Count - 1];
		block.color = randomValue(verticalColors);
		verticalColors.Remove(block.color);

		// With only the answer block on the board, the clone used here is _blocks[0].
		block.rotated = true;
		// A 3-cell blocker needs large vertical quota left and a coin flip.
		if (largeVertical < largeVertically && UnityEngine.Random.value >= 0.5f) {
			block.cells = 3;
			largeVertical++;
		} else {
			block.cells = 2;
			smallVertical++;
		}

		// Starting one row above the answer row for 2 cells, or two above for 3 cells, keeps the
		// answer row inside the blocker; from row 2 it covers rows 1 to 2 or 0 to 2.
		int blockerRow = Mathf.Max(0, row - (block.cells == 3 && UnityEngine.Random.value >= 0.5f ? 2 : 1));
		// Any column from just past the answer block's right end to the grid edge, so the blocker
		// stands in the path to the exit.
		int blockerCol = UnityEngine.Random.Range(col + _answerBlock.cells, _cellGrid.maxPerLine);

		placeBlock(block, blockerRow, blockerCol, grid, true);

		_activeBlocks.Add(block);

		// Ensure a solvable puzzle
		GridLockBlock firstVerticalBlock = block;
		GridLockBlock firstHorizontalBlock = null;
		List<int> horizontalEmptyCols = new List<int>();

		// Collects each row index whose cell in blockerCol is still empty.
		for (int c = 0; c < _cellGrid.maxPerLine; c++) {
			if (!grid[c, blockerCol]) {
				horizontalEmptyCols.Add(c);
			}
		}

		// With room above the blocker, a 2-cell horizontal block goes in a row above it.
		if (blockerRow > 0) {
			firstHorizontalBlock = _blocks[_activeBlocks.Count - 1];
			firstHorizontalBlock.rotated = false;
			firstHorizontalBlock.cells = 2;
			firstHorizontalBlock.color = randomValue(horizontalColors);
			horizontalColors.Remove(firstHorizontalBlock.color);

			// vertical block 1 occurs in {col, col + 1}
			// second vertical block col occurs in {col - 1, col, col + 1}
			int secondVerticalCol = blockerCol + UnityEngine.Random.Range(-1, 1);
			// Random.Range(-1, 1) gives -1 or 0, so the block starts in the blocker's column or
			// one to its left. A start in the last column is pulled left so both cells fit.
			if (secondVerticalCol == (_cellGrid.maxPerLine - 1)) {
				secondVerticalCol--;
			}

			// The row is between 1 and blockerRow - 1 when blockerRow is 2 or more. With
			// blockerRow 1, Random.Range(1, 1) returns 1 and the row is 0.
			int secondVerticalRow = blockerRow - UnityEngine.Random.Range(1, blockerRow);
			horizontalEmptyCols.Remove(secondVerticalRow);

			placeBlock(firstHorizontalBlock, secondVerticalRow, secondVerticalCol, grid, true);
			_activeBlocks.Add(firstHorizontalBlock);
			smallHorizontal++;

			// Also marks three cells of that row so later blocks stay out: leftward from the
			// block's column when there is room, else rightward when it lies left of the blocker.
			// For example, column 4 marks columns 4, 3 and 2.
			if (secondVerticalCol - 2 >= 0) {
				for (int i = 0; i <= 2; i++) {
					grid[secondVerticalRow, secondVerticalCol - i] = true;
				}
			} else if (secondVerticalCol < blockerCol) {
				for (int i = 0; i <= 2; i++) {
					grid[secondVerticalRow, secondVerticalCol + i] = true;
				}
			}
		}

		// if we're not going to generate an immovable vertical block
		if (blockerRow + firstVerticalBlock.cells <= _cellGrid.maxPerLine) {
			// vertical block 2 occurs in {col, col + 1}
			// second vertical block col occurs in {col - 1, col, col + 1}
			GridLockBlock secondHorizontalBlock = _blocks[_activeBlocks.Count - 1];
			// A second 2-cell horizontal block goes in a row below the blocker, with its column
			// chosen as for the first.
			secondHorizontalBlock.rotated = false;
			secondHorizontalBlock.cells = 2;
			secondHorizontalBlock.color = randomValue(horizontalColors);
			horizontalColors.Remove(secondHorizontalBlock.color);

			int thirdVerticalCol = blockerCol + UnityEngine.Random.Range(-1, 1);
			if (thirdVerticalCol == (_cellGrid.maxPerLine - 1)) {
				thirdVerticalCol--;
			}

			// The row counts down from the blocker's end. blockerRow 1 with a 2-cell blocker gives
			// Random.Range(2, 3) = 2, so row 3; blockerRow 0 with 3 cells also gives row 3.
			int thirdVerticalRow = blockerRow + UnityEngine.Random.Range(firstVerticalBlock.cells, _cellGrid.maxPerLine - blockerRow - firstVerticalBlock.cells);
			horizontalEmptyCols.Remove(thirdVerticalRow);

			placeBlock(secondHorizontalBlock, thirdVerticalRow, thirdVerticalCol, grid, true);
			_activeBlocks.Add(secondHorizontalBlock);
			smallHorizontal++;

			if (thirdVerticalCol - 2 >= 0) {
				for (int i = 0; i <= 2; i++) {
					grid[thirdVerticalRow, thirdVerticalCol - i] = true;
				}
			} else if (thirdVerticalCol < blockerCol) {
				for (int i = 0; i <= 2; i++) {
					grid[thirdVerticalRow, thirdVerticalCol + i] = true;
				}
			}
		}

		// if there are more rows available, we'll put another horizontal block
		if (horizontalEmptyCols.Count > 0) {
			// A further horizontal block goes in any row still left in horizontalEmptyCols.
			firstHorizontalBlock = _blocks[_activeBlocks.Count - 1];
			firstHorizontalBlock.rotated = false;
			firstHorizontalBlock.cells = 2;
			firstHorizontalBlock.color = randomValue(horizontalColors);
			horizontalColors.Remove(firstHorizontalBlock.color);

			// vertical block 3 occurs in {col, col + 1}
			// second vertical block col occurs in {col - 1, col, col + 1}
			int fourthVerticalCol = blockerCol + UnityEngine.Random.Range(-1, 1);
			if (fourthVerticalCol == (_cellGrid.maxPerLine - 1)) {
				fourthVerticalCol--;
			}
			int fourthVerticalRow = randomValue(horizontalEmptyCols);

			placeBlock(firstHorizontalBlock, fourthVerticalRow, fourthVerticalCol, grid, true);
			_activeBlocks.Add(firstHorizontalBlock);
			smallHorizontal++;

			// Here only the block's own two cells are marked when it starts left of the blocker;
			// otherwise three cells are marked leftward.
			if (fourthVerticalCol < blockerCol) {
				for (int i = 0; i < 2; i++) {
					grid[fourthVerticalRow, fourthVerticalCol + i] = true;
				}
			} else if (fourthVerticalCol - 2 >= 0) {
				for (int i = 0; i <= 2; i++) {
					grid[fourthVerticalRow, fourthVerticalCol - i] = true;
				}
			}
		}

		// mark the answer block as immovable
		for (int cell = 0; cell <= firstVerticalBlock.cells; cell++) {
			// Marks blockerCol from the answer row downward for cells + 1 cells; answer row 2 with
			// a 2-cell blocker marks rows 2, 3 and 4.
			grid[row + cell, blockerCol] = true;
		}

		// =============================================================================================
		// generate remainder of unique trios and duos from our remaining rows / columns
		// alternate between horizontal and vertical blocks until the min number have been set
		// =============================================================================================
		List<int> emptyColumns = new List<int>();
		// make a list of empty columns (except we don't want to bump blockerCol)
		for (int r = 0; r < _cellGrid.maxPerLine; r++) {
			if (r != blockerCol) {
				emptyColumns.Add(r);
			}
		}

		// Each large vertical block gets up to 99 random tries, since the pre-decrement stops at
		// 1. A block that never fits is dropped and the count stays short.
		for (int vertical = largeVertical; vertical < largeVertically; vertical++) {
			block = _blocks[_activeBlocks.Count - 1];
			block.rotated = true;
			block.cells = 3;

			int bucketCount = 100;
			while (--bucketCount > 0 && emptyColumns.Count > 0) {
				// Range(0, maxPerLine - 3) keeps the start row low enough for 3 cells: 0 to 2 on a
				// 6 grid.
				int testRow = UnityEngine.Random.Range(0, _cellGrid.maxPerLine - 3);
				int testCol = randomValue(emptyColumns);

				if (placeBlock(block, testRow, testCol, grid, true)) {
					_activeBlocks.Add(block);
					largeVertical++;
					// Removing the column allows one vertical block per column.
					emptyColumns.Remove(testCol);

					block.color = randomValue(verticalColors);
					verticalColors.Remove(block.color);

					break;
				}
			}
		}

		// make a list of empty rows (except we don't want to bump answerBlock if its column is < 3)
		List<int> emptyRows = new List<int>();
		// Candidate rows for horizontal blocks; the answer row is left out when the answer block
		// starts in columns 0 to 2.
		for (int c = 0; c < _cellGrid.maxPerLine; c++) {
			if (c == row && col < 3) {
				continue;
			}
			emptyRows.Add(c);
		}

		// Large horizontal blocks follow the same 99-try rule, one per row.
		for (int horizontal = largeHorizontal; horizontal < largeHorizontally; horizontal++) {
			block = _blocks[_activeBlocks.Count - 1];
			block.rotated = false;
			block.cells = 3;

			int bucketCount = 100;
			while (--bucketCount > 0 && emptyRows.Count > 0) {
				int testRow = randomValue(emptyRows);
				int testCol = UnityEngine.Random.Range(0, _cellGrid.maxPerLine - 3);

				if (placeBlock(block, testRow, testCol, grid, true)) {
					_activeBlocks.Add(block);
					largeHorizontal++;
					emptyRows.Remove(testRow);

					block.color = randomValue(horizontalColors);
					horizontalColors.Remove(block.color);

					break;
				}
			}
		}

		// add back immovable rows / columns 
		for (int c = 0; c < _cellGrid.maxPerLine; c++) {
			if (emptyColumns.Contains(c)) {
				emptyColumns.Add(c);
			}
		}
		for (int r = 0; r < _cellGrid.maxPerLine; r++) {
			if (emptyRows.Contains(r)) {
				emptyRows.Add(r);
			}
		}

		// alternate between horizontal and vertical blocks until the min number have been set
		for (int pair = smallHorizontal + smallVertical; pair < smallHorizontally + smallVertically; pair++) {
			block = _blocks[_activeBlocks.Count - 1];
			// A block goes vertical when vertical quota remains and a coin flip says so, or when
			// the horizontal quota is already met; && binds before ||.
			if (smallVertical < smallVertically && UnityEngine.Random.value >= 0.5f || smallHorizontal >= smallHorizontally) {
				block.rotated = true;
			} else {
				block.rotated = false;
			}
			block.cells = 2;

			int bucketCount = 100;
			while (--bucketCount > 0) {
				int testRow = -1;
				int testCol = -1;

				if (block.rotated && emptyColumns.Count > 0) {
					// Range(0, maxPerLine - 1) leaves room for 2 cells: rows 0 to 4 on a 6 grid.
					testRow = UnityEngine.Random.Range(0, _cellGrid.maxPerLine - 1);
					testCol = randomValue(emptyColumns);
				} else if (!block.rotated && emptyRows.Count > 0) {
					testRow = randomValue(emptyRows);
					testCol = UnityEngine.Random.Range(0, _cellGrid.maxPerLine - 1);

					// A horizontal candidate right of the answer block in its row is redrawn once;
					// the check below rejects it if the redraw lands there again.
					if (testCol > col && testRow == row) {
						testRow = randomValue(emptyRows);
					}
				}

				// An empty candidate list for this direction leaves -1, which just uses up a try.
				if (testRow == -1 || testCol == -1) {
					continue;
				}

				if (block.rotated && !emptyColumns.Contains(testCol)) {
					continue;
				} else if (!block.rotated && (!emptyRows.Contains(testRow) || (testCol > col && testRow == row))) {
					continue;
				}

				// Success uses up the column or row, so no two small blocks share one.
				if (placeBlock(block, testRow, testCol, grid, true)) {
					_activeBlocks.Add(block);
					if (block.rotated) {
						smallVertical++;
						block.color = randomValue(verticalColors);
						verticalColors.Remove(block.color);
						emptyColumns.Remove(testCol);
					} else {
						smallHorizontal++;
						block.color = randomValue(horizontalColors);
						horizontalColors.Remove(block.color);
						emptyRows.Remove(testRow);
					}
					break;
				}
			}
		}
	}

	/// <summary>
	/// Prepares one round from stored data: it resets par and history, rebuilds _grid, picks a
	/// layout string for the current difficulty, parses it into _currentLayout, and places the
	/// answer block and pool clones. It must run after calculateCurrentDifficulty, since the par
	/// range comes from _currentDifficulty.
	/// </summary>
	private void setupTest()
	{
		_solveTime = 0;
		_targetMoves = 0;

		_movementHistory.Clear();
		_startingGrid.Clear();

		_currentLayout = new List<BlockLayout>();

		float cellHeight = _cellGrid.cellWidth;
		float cellWidth = _cellGrid.cellHeight;

		float cellTop = _cells.OrderBy(cell => cell.transform.localPosition.x).First().transform.localPosition.x;
		float cellLeft = _cells.OrderBy(cell => cell.transform.localPosition.y).Last().transform.localPosition.y;

		_grid = new GridSpace[_cellGrid.maxPerLine, _cellGrid.maxPerLine];
		for (int col = 0; col < _grid.GetLength(1); col++) {
			for (int row = 0; row < _grid.GetLength(0); row++) {
				_grid[row, col] = new GridSpace(cellLeft - row * cellWidth, cellTop + col * cellHeight);
			}
		}

		foreach (UISprite sprite in _cells) {
			sprite.color = _cellGridDefaultColor;
		}

		// ========================================
		// stage the current exam
		// ========================================
		List<string> layouts = null;
		// setup a puzzle
		List<int> moves = new List<int>();
		// Each stored group whose par is in range adds one entry, so randomValue picks among
		// groups rather than among distinct pars.
		foreach (GridLockData gridLockData in _allLayouts) {
			if (gridLockData.moves >= _currentDifficulty.targetMovesMin && gridLockData.moves <= _currentDifficulty.targetMovesMax) {
				moves.Add(gridLockData.moves);
			}
		}
		// With no group in range, a random par is drawn. No group then matches it, so layouts
		// stays null, _targetMoves stays 0 and the built-in layout is used.
		if (moves.Count == 0) {
			moves.Add(UnityEngine.Random.Range(_currentDifficulty.targetMovesMin, _currentDifficulty.targetMovesMax + 1));
		}

		int pickedMoves = randomValue(moves);
		// Only the first group with the picked par supplies layouts.
		foreach (GridLockData gridLockData in _allLayouts) {
			if (gridLockData.moves == pickedMoves) {
				layouts = gridLockData.layouts;
				_targetMoves = gridLockData.moves;
				break;
			}
		}

		// Order of choice: _useLayout if set, else a random string from the group, else the
		// built-in 36-character layout.
		string layout = (_useLayout.Length == 0 )
			? (layouts != null && layouts.Count > 0) ? randomValue(layouts) : @"BBBCDEFGGCDEF_AADEGGH____IH_JJ_IKKLL"
			: _useLayout;
		// A single-line string is cut into rows by inserting a newline after every 6 characters
		// and trimming the last one, so 36 characters give 6 rows.
		string[] grid = (layout.Contains("\n") ? layout : Regex.Replace(layout, @"(.{6})", "$0\n").Trim()).Split('\n');
		// Any row count other than 6 falls back to the built-in layout.
		if (grid.Length != 6) {
			grid = Regex.Replace(@"BBBCDEFGGCDEF_AADEGGH____IH_JJ_IKKLL", @"(.{6})", "$0\n").Trim().Split('\n');
		}
		// Letters are scanned A to Z, so A becomes entry 0 and is placed as the answer block. A
		// letter's first hit in row order is its top-left cell, and letters absent from the layout
		// are skipped.
		for (char c = 'A'; c <= 'Z'; c++) {
			bool used = false;
			for (int r = 0; r < grid.Length && !used; r++) {
				for (int k = 0; k < grid[r].Length; k++) {
					if (grid[r][k] == c) {
						// A block is vertical when the same letter is directly below it. It has 3
						// cells when the letter also appears two below, or, for a horizontal
						// block, two to the right.
						bool rotated = r < grid.Length - 1 && grid[r + 1][k] == c;
						int cells = 2;
						if (rotated && (r < grid.Length - 2 && grid[r + 2][k] == c) || (!rotated && (k < grid.Length - 2 && grid[r][k + 2] == c))) {
							cells = 3;
						}
						_currentLayout.Add(new BlockLayout() { row = r, col = k, cells = cells, rotated = rotated });
						used = true;
						break;
					}
				}
			}
		}

		// Blocks from the last round go back to the pool, except the answer block.
		_activeBlocks.Remove(_answerBlock);
		foreach (GridLockBlock block in _activeBlocks) {
			block.transform.parent = _blockPool.transform;
			block.transform.localPosition = _answerTween.from;
		}
		_activeBlocks.Clear();

		_movementHistory.Clear();
		_startingGrid.Clear();

		// Layout entries already exist, so placement passes addToList false; board only serves
		// placeBlock's occupancy checks.
		bool[,] board = new bool[_cellGrid.maxPerLine, _cellGrid.maxPerLine];
		List<Color> horizontalColors = new List<Color>(_allShapeColors);
		List<Color> verticalColors = new List<Color>(_allShapeColors);
		for (int i = 0; i < _currentLayout.Count; i++) {
			// Entry 0 is the answer block; later entries take the next pool clone.
			GridLockBlock block = (i == 0) ? _answerBlock : _blocks[_activeBlocks.Count - 1];
			// Vertical blocks, including a vertical answer block, take colours from the front of
			// their list; a horizontal answer block keeps its current colour.
			if (_currentLayout[i].rotated) {
				block.color = verticalColors[0];
				verticalColors.RemoveAt(0);
			} else if (block != _answerBlock) {
				block.color = horizontalColors[0];
				horizontalColors.RemoveAt(0);
			}
			block.cells = _currentLayout[i].cells;
			block.rotated = _currentLayout[i].rotated;
			placeBlock(block, _currentLayout[i].row, _currentLayout[i].col, board, false);
			_activeBlocks.Add(block);
		}
	}

	/// <summary>
	/// Checks that every cell the block would cover is inside grid and free; on any conflict it
	/// returns false and changes nothing. Otherwise it marks the cells, moves the block under the
	/// grid's parent to the centre of those cells, and records that position in _startingGrid, and
	/// in _currentLayout if addToList is set. Only upper bounds are checked, so row and col must
	/// not be negative.
	/// </summary>
	private bool placeBlock(GridLockBlock block, int row, int col, bool[,] grid, bool addToList)
	{
		// Distance from the grid centre to the first column's centre: 6 cells of 100 give 300 - 50
		// = 250, so column 0 lands at x = -250 and row 0 at y = 0.
		float width = _cellGrid.cellWidth * _cellGrid.maxPerLine / 2 - _cellGrid.cellWidth / 2;

		float x = col * _cellGrid.cellWidth - width;
		float y = -row * _cellGrid.cellHeight;

		if (block.rotated) {
			for (int r = row; r < row + block.cells; r++) {
				if (r >= grid.GetLength(0) || grid[r, col]) {
					return false;
				}
			}
			for (int r = row; r < row + block.cells; r++) {
				grid[r, col] = true;
			}
			// Shifts to the block's centre by half its extra cells; for example, a 2-cell
			// horizontal block at column 0 ends at x = -250 + 50 = -200.
			y -= (block.cells - 1) * _cellGrid.cellHeight / 2;
		} else {
			for (int c = col; c < col + block.cells; c++) {
				if (c >= grid.GetLength(1) || grid[row, c]) {
					return false;
				}
			}
			for (int c = col; c < col + block.cells; c++) {
				grid[row, c] = true;
			}
			x += (block.cells - 1) * _cellGrid.cellWidth / 2;
		}
		block.transform.parent = _cellGrid.transform.parent;
		block.transform.localPosition = new Vector3(x, y);
		block.rotated = block.rotated;

		_startingGrid.Add(block, block.transform.localPosition);

		if (addToList) {
			_currentLayout.Add(new BlockLayout() { row = row, col = col, rotated = block.rotated, cells = block.cells });
		}

		return true;
	}

	/// <summary>
	/// Handles one drag step; delta is the proposed move and is shortened in place. If the nearest
	/// block along the path is still springing, delta becomes zero and false is returned. If the
	/// step had to be clipped at that block, the clipped step is applied and false is returned.
	/// Otherwise the step is clamped to the grid edges and applied, returning false only when a
	/// clamp was needed.
	/// </summary>
	private bool onBlockMoved(GridLockBlock block, ref Vector2 delta)
	{
		// Any drag step cancels a pending automatic finish.
		_solveTime = 0;
		Bounds blockSizeBeforeMove = NGUIMath.CalculateRelativeWidgetBounds(_cellGrid.transform, block.transform);
		Bounds blockSizeAfterMove = NGUIMath.CalculateRelativeWidgetBounds(_cellGrid.transform, block.transform);
		blockSizeAfterMove.center += new Vector3(delta.x, delta.y);

		// find any other blocks that the block will hit with delta move
		float targetDistance = float.MaxValue;
		// A ray from the block's centre along the drag direction finds the nearest other active
		// block it would hit.
		GridLockBlock targetBlock = null;
		foreach (GridLockBlock walls in _activeBlocks) {
			if (walls != block) {
				Bounds wallSize = NGUIMath.CalculateRelativeWidgetBounds(_cellGrid.transform, walls.transform);
				float distanceToWall = float.MaxValue;

				bool hitWall = wallSize.IntersectRay(new Ray(block.transform.localPosition, delta.normalized), out distanceToWall);
				if (hitWall && distanceToWall < targetDistance) {
					targetDistance = distanceToWall;
					targetBlock = walls;
				}
			}
		}

		// assume block.transform.localPosition is center of block
		float closeTolerance = Mathf.Round(Mathf.Min(blockSizeBeforeMove.extents.x, blockSizeBeforeMove.extents.y));
		// These are half the block's short and long sides, rounded; a 200 by 100 block gives close
		// 50 and far 100.
		float farTolerance = Mathf.Round(Mathf.Max(blockSizeBeforeMove.extents.x, blockSizeBeforeMove.extents.y));

		// We're colliding with another block, set our delta appropriately
		if (targetBlock != null) {
			// A neighbour still springing from undo or the exit slide is not pushed against; the
			// step is dropped.
			SpringPosition sp = targetBlock.GetComponent<SpringPosition>();
			if (sp != null && sp.enabled) {
				delta = Vector2.zero;
				return false;
			}
			Bounds targetBlockSizeAfterMove = NGUIMath.CalculateRelativeWidgetBounds(_cellGrid.transform, targetBlock.transform);

			float rawDistance = targetDistance;
			float distance = Mathf.Round(rawDistance);

			bool moveBlock = false;

			// we're restricted to horizontal movement
			if (block.restriction == UIDragDropItem.Restriction.Horizontal) {
				// we are colliding to the left and the distance overlaps the blows our move... clip
				if (rawDistance <= farTolerance + Mathf.Abs(delta.x)) {
					// The step would reach the wall, so it is cut to the gap between the block's
					// leading edge and the wall. For example, far 100, ray distance 130 and a step
					// of 50 give a step of 30.
					float clippedValue = Mathf.Abs(rawDistance - farTolerance);
					delta.x = Mathf.Sign(delta.x) * Mathf.Min(clippedValue, Mathf.Abs(delta.x));
					moveBlock = true;
				} else if (distance <= farTolerance) {
					// distance to the left (or right) is not small enough to accomodate the delta.x move
					if (Mathf.Abs(delta.x) > ((block.rotated == targetBlock.rotated) ? farTolerance : closeTolerance)) {
						// The threshold is far for blocks running the same direction and close
						// otherwise; a clip that rounds to zero is dropped.
						float clipDelta = Mathf.Sign(delta.x) * (rawDistance - farTolerance);
						if (Mathf.Round(clipDelta) == 0) {
							clipDelta = 0;
						}
						delta.x = clipDelta;
						moveBlock = true;
					}
				}
				// Infinite steps and steps smaller than 0.01 are zeroed.
				if (float.IsInfinity(delta.x) || Mathf.Abs(delta.x) < 0.01f) {
					delta.x = 0f;
				}
			} else {
				// Vertical movement follows the same clipping on y.
				if (rawDistance <= farTolerance + Mathf.Abs(delta.y)) {
					float clippedValue = Mathf.Abs(rawDistance - farTolerance);
					delta.y = Mathf.Sign(delta.y) * Mathf.Min(clippedValue, Mathf.Abs(delta.y));
					moveBlock = true;
				} else if (distance <= farTolerance) {
					// distance to the top (or bottom) is not small enough to accomodate the delta.y move
					if (Mathf.Abs(delta.y) > ((block.rotated == targetBlock.rotated) ? farTolerance : closeTolerance)) {
						float clipDelta = Mathf.Sign(delta.y) * (rawDistance - farTolerance);
						delta.y = clipDelta;
						moveBlock = true;
					}
				}
				if (float.IsInfinity(delta.y) || Mathf.Abs(delta.y) < 0.01f) {
					delta.y = 0f;
				}
			}
			// A clipped step is applied here and skips the grid-edge checks below.
			if (moveBlock) {
				block.transform.localPosition += new Vector3(delta.x, delta.y);
				return false;
			}
		}

		// check the bounds of the cellgrid
		bool moved = false;

		// moving left (max - currentMinX) = distance to move
		if (_cellGridBounds.min.x > blockSizeAfterMove.min.x && delta.x < 0) {
			moved = true;
			// Each edge clamp resizes the step so the block ends flush with the grid. With the
			// left edge at -300, a block spanning -280 to -80 and a step of -50, delta becomes
			// -300 + 80 + 200 = -20.
			delta.x = _cellGridBounds.min.x - blockSizeBeforeMove.max.x + blockSizeAfterMove.size.x;
		}
		// moving right
		if (_cellGridBounds.max.x < blockSizeAfterMove.max.x && delta.x > 0) {
			moved = true;
			delta.x = _cellGridBounds.max.x - blockSizeBeforeMove.min.x - blockSizeAfterMove.size.x;
		}
		// moving down
		if (_cellGridBounds.min.y > blockSizeAfterMove.min.y && delta.y < 0) {
			moved = true;
			delta.y = _cellGridBounds.min.y - blockSizeBeforeMove.max.y + blockSizeAfterMove.size.y;
		}
		// moving up
		if (_cellGridBounds.max.y < blockSizeAfterMove.max.y && delta.y > 0) {
			moved = true;
			delta.y = _cellGridBounds.max.y - blockSizeBeforeMove.min.y - blockSizeAfterMove.size.y;
		}
		// Components smaller than 0.001 are zeroed.
		if (float.IsInfinity(delta.x) || Mathf.Abs(delta.x) < 0.001f) {
			delta.x = 0;
		}
		if (float.IsInfinity(delta.y) || Mathf.Abs(delta.y) < 0.001f) {
			delta.y = 0;
		}

		// The move clip only starts when it is not already playing, so a long drag does not
		// restart it on every step.
		if (!_audioPlayer.isPlaying) {
			_audioPlayer.Play();
		}
		block.transform.localPosition += new Vector3(delta.x, delta.y);
		return !moved;
	}

	/// <summary>
	/// Runs when a drag starts and records the block's current position as a new move. If the last
	/// entry is the same block still within 1 unit of that spot, the drag counts as continuing that
	/// move instead. Always returns true.
	/// </summary>
	private bool onBlockDragged(GridLockBlock block)
	{
		_solveTime = 0;
		if (_movementHistory.Count > 0 && _movementHistory[_movementHistory.Count - 1].Key == block && (_movementHistory[_movementHistory.Count - 1].Value - block.transform.localPosition).sqrMagnitude < 1.0f) {
			// don't need to check because this is a continuance of the last movement we checked		
		} else {
			_audioPlayer.Play();
			_movementHistory.Add(new KeyValuePair<GridLockBlock, Vector3>(block, block.transform.localPosition));
		}
		return true;
	}

	/// <summary>
	/// Runs when a block is dropped: it settles the move count, then checks whether any other block
	/// still lies to the right of the answer block's centre. If none does, it either slides the
	/// answer block out or arms the automatic finish.
	/// </summary>
	private void onBlockFinished(GridLockBlock block)
	{
		_movesTakenLabel.text = string.Format(_movesTakenFormat, _movementHistory.Count);
		if (_movementHistory.Count > 0) {
			if (_movementHistory[_movementHistory.Count - 1].Key == block) {
				// A drop more than 1 unit from where the drag began is a real move and plays the
				// drop clip; a smaller one removes the entry so it is not counted.
				if ((_movementHistory[_movementHistory.Count - 1].Value - block.transform.localPosition).sqrMagnitude > 1.0f) {
					_audioPlayer.PlayOneShot(_dropBlockClip);
				} else {
					_movementHistory.RemoveAt(_movementHistory.Count - 1);
					_movesTakenLabel.text = string.Format(_movesTakenFormat, _movementHistory.Count);
				}
			}
		}

		// check if we've reached the exit
		Bounds exitBounds = NGUIMath.CalculateRelativeWidgetBounds(_cellGrid.transform, _answerBlock.transform);
		exitBounds.extents = new Vector3(exitBounds.extents.x * 0.95f, exitBounds.extents.y * 0.95f, exitBounds.extents.z);
		foreach (GridLockBlock wall in _activeBlocks) {
			if (wall != _answerBlock) {
				Bounds wallBounds = NGUIMath.CalculateRelativeWidgetBounds(_cellGrid.transform, wall.transform);
				float distanceToWall = 0f;
				// A ray from the answer block's centre to the right hits any block still in its
				// path; one hit ends the check.
				if (wallBounds.IntersectRay(new Ray(_answerBlock.transform.localPosition, Vector3.right), out distanceToWall)) {
					return;
				}
			}
		}

		// Dropping the answer block on a clear path finishes at once, with every block's collider
		// off. Dropping another block stamps _solveTime, so gameRunner starts autoSolveTimer.
		if (block == _answerBlock) {
			_solveTime = 0;
			foreach (GridLockBlock wall in _activeBlocks) {
				wall.collider.enabled = false;
			}
			moveAnswerBlockToExit();
		} else {
			_solveTime = Time.realtimeSinceStartup;
			_buttonTween.PlayReverse();
		}
	}

	/// <summary>
	/// Springs the answer block out to the right along its row and, if it arrives while the state
	/// is AwaitingInput, completes the round.
	/// </summary>
	private void moveAnswerBlockToExit()
	{
		float width = _cellGrid.cellWidth * _cellGrid.maxPerLine / 2 - _cellGrid.cellWidth / 2;

		// The target centre is one cell past the rightmost position inside the grid: 6 cells of
		// 100 and a 2-cell block give 250 - 50 + 100 = 300.
		float toX = width - (_answerBlock.cells - 1) * _cellGrid.cellWidth / 2 + _cellGrid.cellWidth;
		float y = _answerBlock.transform.localPosition.y;

		// Any existing spring on the block is destroyed and a new one is added for this slide.
		SpringPosition sp = _answerBlock.GetComponent<SpringPosition>();
		Destroy(sp);

		sp = _answerBlock.gameObject.AddComponent<SpringPosition>();
		sp.target = new Vector3(toX, y);
		// Strength is cellWidth / maxPerLine, for example 100 / 6, about 16.7.
		sp.strength = _cellGrid.cellWidth / _cellGrid.maxPerLine;
		// Arriving in AwaitingInput fires OnRoundComplete and hands scoring to gameRunner through
		// CorrectAnswer; _solveTimer is cleared either way.
		sp.onFinished += delegate {
			if (_currentState == TestState.AwaitingInput) {
				OnRoundComplete();
				_currentState = TestState.CorrectAnswer;
			}
			_solveTimer = null;
		};
		_answerBlock.collider.enabled = false;

		// The shown count adds one when the last recorded move is not the answer block's. The last
		// entry is read, so history must not be empty here.
		int moveCount = _movementHistory.Count;
		if (_movementHistory[moveCount - 1].Key != _answerBlock) {
			++moveCount;
		}
		_movesTakenLabel.text = string.Format(_movesTakenFormat, moveCount);
	}

	/// <summary>
	/// Springs the last moved block back to where that move started and drops the entry. It does
	/// nothing while an automatic finish is pending or outside AwaitingInput.
	/// </summary>
	public void onUndoPressed()
	{
		if (_movementHistory.Count > 0 && _solveTime == 0f && _currentState == TestState.AwaitingInput) {
			_audioPlayer.PlayOneShot(_buttonPressClip);
			// reverse the last movement
			GridLockBlock block = _movementHistory[_movementHistory.Count - 1].Key;
			Vector3 pos = _movementHistory[_movementHistory.Count - 1].Value;

			// The collider stays off during the spring so the block cannot be grabbed mid-return;
			// the spring's onFinished turns it back on.
			block.collider.enabled = false;
			Destroy(block.gameObject.GetComponent<SpringPosition>());
			SpringPosition sp = block.gameObject.AddComponent<SpringPosition>();
			sp.target = pos;
			sp.strength = _cellGrid.cellWidth / 2;
			sp.onFinished += delegate {
				block.collider.enabled = true;
			};
			_movementHistory.RemoveAt(_movementHistory.Count - 1);
			_movesTakenLabel.text = string.Format(_movesTakenFormat, _movementHistory.Count);
		}
	}

	/// <summary>
	/// Snaps every placed block straight back to its _startingGrid position and clears history,
	/// under the same conditions as undo.
	/// </summary>
	public void onResetPressed()
	{
		if (_movementHistory.Count > 0 && _solveTime == 0f && _currentState == TestState.AwaitingInput) {
			// reset all of the blocks to their initial state
			foreach (GridLockBlock block in _activeBlocks) {
				// Colliders turned off by undo springs or by the automatic finish are turned back
				// on.
				block.collider.enabled = true;
			}
			_movementHistory.Clear();

			_audioPlayer.PlayOneShot(_buttonPressClip);
			foreach (KeyValuePair<GridLockBlock, Vector3> blockAndPosition in _startingGrid) {
				blockAndPosition.Key.transform.localPosition = blockAndPosition.Value;
			}

			_movesTakenLabel.text = string.Format(_movesTakenFormat, _movementHistory.Count);
		}
	}

	/// <summary>
	/// Started by gameRunner once another block has opened the path. It sounds the horn, locks
	/// every block except the answer block, and waits autoFinishTime seconds.
	/// </summary>
	private IEnumerator autoSolveTimer()
	{
		_audioPlayer.PlayOneShot(_hornClip);
		foreach (GridLockBlock block in _activeBlocks) {
			if (_answerBlock != block) {
				block.collider.enabled = false;
			}
		}
		float prevSolveTime = _solveTime;
		// After the wait, an unchanged _solveTime means no block was moved or dragged meanwhile,
		// since both reset it to 0. The answer block's slide is then recorded as a move and
		// started; otherwise _solveTimer is cleared so a later clear path can start a new timer.
		yield return new WaitForSeconds(_config.autoFinishTime);

		// player probably started moving another block
		if (_solveTime == prevSolveTime) {
			_buttonTween.PlayReverse();
			_movementHistory.Add(new KeyValuePair<GridLockBlock, Vector3>(_answerBlock, _answerBlock.transform.localPosition));
			moveAnswerBlockToExit();
		} else {
			_solveTimer = null;
		}
	}

	/// <summary>
	/// Main loop of a game. After the screen fade, it handles one TestState per frame until
	/// GameComplete, then hides the board, shows results and reports the level and score to the
	/// session.
	/// </summary>
	private IEnumerator gameRunner()
	{
		// Waits out the UIRoot's TweenAlpha duration, so the scene must have a UIRoot carrying
		// one.
		yield return new WaitForSeconds(FindObjectOfType<UIRoot>().GetComponent<TweenAlpha>().duration);
		// The formats are captured only once, using the labels' first text as a Localization key,
		// because the labels are overwritten with numbers later.
		if (string.IsNullOrEmpty(_movesTakenFormat)) {
			_movesTakenFormat = Localization.Get(_movesTakenLabel.text);
		}
		if (string.IsNullOrEmpty(_movesParFormat)) {
			_movesParFormat = Localization.Get(_movesParLabel.text);
		}
		calculateCurrentDifficulty();

		// The round limit is fixed from the difficulty at game start, even if the level changes
		// later.
		_menuBar.maxRound = _currentDifficulty.numRounds;
		_menuBar.round = 1;
		_menuBar.scoreReset();

		float responseTime = 0;
		while (_currentState != TestState.GameComplete) {
			if (_currentState == TestState.Starting || _currentState == TestState.Idle) {
				// Coming from Idle, evaluateScore runs again before the difficulty for the new
				// board is computed.
				if (_currentState == TestState.Idle) {
					evaluateScore();
				}

				OnRoundStart();
				calculateCurrentDifficulty();
				setupTest();

				_movesTakenLabel.text = string.Format(_movesTakenFormat, 0);
				_movesParLabel.text = string.Format(_movesParFormat, _targetMoves);

				_promptBar.text = Localization.Get("Prompt_GridLock_DragCar");
				_promptBar.enter();
				_answerTween.PlayForward();

				// delay _buttonTween until the answer tween completes
				_buttonTween.delay = _answerTween.duration + _answerTween.delay;
				_buttonTween.PlayForward();

				// Only the first board waits for the info panel; OnDismissIntro moves ShowingInfo
				// on.
				if (_currentState == TestState.Starting) {
					_currentState = TestState.ShowingInfo;
					_infoPanel.show();
				} else {
					_currentState = TestState.ShowingTest;
				}
			} else if (_currentState == TestState.ShowingTest) {
				// Blocks stay inert until the answer tween has had time to bring the board in.
				yield return new WaitForSeconds(_answerTween.duration);

				foreach (GridLockBlock block in _activeBlocks) {
					block.collider.enabled = true;
				}
				_audioPlayer.PlayOneShot(_appearClip);
				_currentState = TestState.AwaitingInput;
				// responseTime marks when input opened; the solve time stored later is measured
				// from here.
				responseTime = Time.time;
			} else if (_currentState == TestState.AwaitingInput) {
				// A clear path opened by another block starts one autoSolveTimer; _solveTimer
				// prevents a second.
				if (_solveTime > 0f && _solveTimer == null) {
					_solveTimer = StartCoroutine(autoSolveTimer());
				}
			} else if (_currentState == TestState.CorrectAnswer) {
				// Stats use the recorded move count. Extra moves are moves taken minus par, which
				// goes negative when the player beats par.
				_stats.total++;
				_stats.moves += _movementHistory.Count;
				_stats.correct += _targetMoves;
				_stats.incorrect += _movementHistory.Count - _targetMoves;
				_stats.currentCorrect += _targetMoves;
				_stats.currentIncorrect += _movementHistory.Count - _targetMoves;
				_stats.responseTimes.Add(Time.time - responseTime);

				responseTime = Time.time;


				int movesTaken = _movementHistory.Count;

				int deltaScore = _currentDifficulty.score.correctHigh - _currentDifficulty.score.correctLow;
				// Score falls linearly from correctHigh at par to correctLow; e.g. high 100, low
				// 50, par 10, 15 moves taken gives 100 - 50*5/10 = 75. Integer division truncates,
				// and the result is floored at correctLow below. A zero _targetMoves (no known
				// par) gives correctHigh.
				int score = (_targetMoves > 0)
					? _currentDifficulty.score.correctHigh - deltaScore * (movesTaken - _targetMoves) / _targetMoves
					: _currentDifficulty.score.correctHigh;

				// Only a floor applies, so beating par scores above correctHigh: high 100, low 50,
				// par 10 and 8 moves give 100 - 50 * -2 / 10 = 110.
				if (score < _currentDifficulty.score.correctLow) {
					score = _currentDifficulty.score.correctLow;
				}

				onScoreEvent(_answerBlock.gameObject, score, string.Empty);
				_audioPlayer.PlayOneShot(_correctClips[0]);
				// Holds the solved board, then hides the buttons first and the board half a button
				// tween later.
				yield return new WaitForSeconds(_config.finishedHoldTime);

				// transition to new round
				_buttonTween.delay = 0f;
				_buttonTween.PlayReverse();
				_answerTween.delay = _buttonTween.duration * 0.5f;
				_answerTween.PlayReverse();
				_promptBar.exit();

				_audioPlayer.PlayOneShot(_sequenceCompleteClip);

				yield return new WaitForSeconds(_answerTween.duration);

				_currentState = TestState.Transitioning;
			} else if (_currentState == TestState.IncorrectAnswer) {
				OnRoundFailed();
				_currentState = TestState.AwaitingInput;
			} else if (_currentState == TestState.Transitioning || _currentState == TestState.Skipping) {
				yield return new WaitForSeconds(_answerTween.duration);
				evaluateScore();
				calculateCurrentDifficulty();
				if (_currentState == TestState.Transitioning) {
					if (_menuBar.round >= _menuBar.maxRound) {
						_currentState = TestState.GameComplete;
					} else {
						_menuBar.round++;
						_currentState = TestState.Idle;
					}
				} else {
					_currentState = TestState.Idle;
				}
			}
			// There is no yield after GameComplete, so the end sequence runs in the same frame
			// that the loop exits.
			if (_currentState != TestState.GameComplete) {
				yield return 0;
			}
		}

		_buttonTween.delay = 0f;
		_buttonTween.PlayReverse();
		_answerTween.delay = _buttonTween.duration * 0.5f;
		_answerTween.PlayReverse();
		_promptBar.exit();

		OnRoundEndGameOver();
		_audioPlayer.Stop();
		_audioPlayer.PlayOneShot(_gameOverClip);
		yield return new WaitForSeconds(_answerTween.duration + _buttonTween.duration * 0.5f);
		_resultsPanel.resetStats();
		_resultsPanel.addStat("Score", _menuBar.score.ToString("N0"));
		_resultsPanel.addStat("Rounds Cleared", _stats.total.ToString("N0"));
		// Average time to solve is overall time / solved levels (since we only evaluate successful completions)
		float responseSum = 0f;
		// Average seconds over solved rounds, or 0 with none. TrimStart removes a leading zero, so
		// 0.75 shows as .75.
		foreach(float time in _stats.responseTimes) {
			responseSum += time;
		}
		if (_stats.responseTimes.Count > 0) {
			responseSum /= _stats.responseTimes.Count;
		}
		_resultsPanel.addStat("Avg Solve Time", responseSum.ToString("N2").TrimStart(new char[] { '0' }));
		_resultsPanel.addStat("Moves Made", _stats.moves.ToString("N0"));
		_resultsPanel.showResults();

		if (_currentSession != null) {
			// The session receives the final level and menu bar score.
			_currentSession.finishGame(_currentLevel, _menuBar.score);
		}
	}

	/// <summary>
	/// Adjusts _currentLevel from the counters. The level drops when extra moves since the last
	/// change reach levelDown; otherwise it rises when currentCorrect equals this round's par. For
	/// example, with par 10 and levelDown 5, 12 moves add 2 extra and raise the level, while 16
	/// moves add 6 and lower it.
	/// </summary>
	private void evaluateScore()
	{
		if (_stats.currentIncorrect >= _currentDifficulty.score.levelDown) {
			_stats.currentCorrect = 0;
			_stats.currentIncorrect = 0;
			_currentLevel += _config.levelDecrease;
		} else if (_stats.currentCorrect == _targetMoves) {
			// Either change zeroes both counters before the level moves.
			_stats.currentCorrect = 0;
			_stats.currentIncorrect = 0;
			_currentLevel += _config.levelIncrease;
		}

		// The level is then kept within 0 to maxLevel.
		if (_currentLevel < 0) {
			_currentLevel = 0;
		}
		if (_currentLevel > _config.maxLevel) {
			_currentLevel = _config.maxLevel;
		}
	}

	/// <summary>
	/// Clamps the level, then blends the lowest and highest difficulty settings through the weight
	/// curves into _currentDifficulty.
	/// </summary>
	private void calculateCurrentDifficulty()
	{
		_currentLevel = Mathf.Clamp(_currentLevel, 0, _config.maxLevel);
		// The fraction of the way to maxLevel; level 3 of 10 gives 0.3.
		float percent = (float)_currentLevel / _config.maxLevel;
		_currentDifficulty = DifficultyHelper.AverageFields(_config.lowestDifficulty, _config.highestDifficulty, _config.difficultyWeights, percent);
	}
	#endregion
}
