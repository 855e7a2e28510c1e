/*
 * A Unity memory game that lights up a random path of tiles on a grid of buttons, then has the
 * player repeat it by tapping or dragging. The gameRunner coroutine drives play: on each pass it
 * dispatches on _state to a State* method, and that method returns how long to wait before the
 * next pass. Input callbacks only check the pressed tile against the path and switch _state to
 * CorrectAnswer or WrongAnswer; the loop does the visual and audio work on its next pass.
 * Difficulty is blended from the config by current level over maxLevel, and StateIdle moves the
 * level between rounds. Path builds each round's route as a random walk that never revisits a
 * cell.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.IO;

public class AMaze : GameFramework
{
	private const int kMinDifficulty = 0;
	private const int kMaxDifficulty = 100;
	/// <summary>
	/// Tile edge lengths in pixels; InitializeGrid uses the small size when the grid has more than
	/// six rows or more than four columns.
	/// </summary>
	private const int kNormalTileSize = 96;
	private const int kSmallTileSize = 80;
	private const float kSlideOnTime = 0.6f;
	private const float kSlideOffTime = 0.6f;
	private const float kTimeFlashFirstTile = 0.2f;
	private const float kTimeToShowAnswer = 1.5f;
	/// <summary>
	/// Seconds between successive tile bumps in the ripple that plays after a finished path
	/// (complete) or after a mistake (wrong), before StartRipple applies its speed-up factor.
	/// </summary>
	private const float kCompleteRippleInterval = 0.1f;
	private const float kWrongRippleInterval = 0.15f;
	private const float kRippleBumpTime = 0.1f;
	private const float kRippleBumpScale = 1.15f;

    [System.Serializable]
    public class Config : XmlConfig
    {
        [System.Serializable]
        public class Difficulty
        {
            [System.Serializable]
            public class GridSize
            {
                public int width;
                public int height;
            }

            [System.Serializable]
            public class Scoring
            {
                public int correct;
                public int incorrect;
                [Tooltip("Number of correct answers to trigger a level up")]
                public int levelUp;
                [Tooltip("Number of incorrect answers to trigger a level down")]
                public int levelDown;
            }

            [TooltipRange("Show Interval", 0, 1)]
            public float showInterval;
            [TooltipRange("Hide Fade Time", 0, 5)]
            public float pathHideTime;
            public int levelTime;

            public GridSize gridSize;
            public Scoring score;

            /// <summary>
            /// Requested number of tiles in a path; Path lowers it to the cell count of the grid.
            /// </summary>
            public int pathLength;
            public int tailLength;
            /// <summary>
            /// Passed to ApplyRestartOffset in StartGame to move the starting level.
            /// </summary>
            public int restartRankOffset;

            public Difficulty()
            {
                gridSize = new GridSize();
                score = new Scoring();
            }
        }

        [System.Serializable]
        public class Weights
        {
            [System.Serializable]
            public class GridSize
            {
                public AnimationCurve width;
                public AnimationCurve height;
            }

            [System.Serializable]
            public class Scoring
            {
                public AnimationCurve correct;
                public AnimationCurve incorrect;
                public AnimationCurve levelUp;
                public AnimationCurve levelDown;
            }

            public AnimationCurve showInterval;
            public AnimationCurve pathHideTime;
            public AnimationCurve levelTime;

            public GridSize gridSize;
            public Scoring score;

            public AnimationCurve pathLength;
            public AnimationCurve tailLength;
            public AnimationCurve restartRankOffset;
        }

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

        /// <summary>
        /// Extra seconds Update drains once the menu bar timer reaches zero, while the player is
        /// still entering a path.
        /// </summary>
        public float reserveTime;
        /// <summary>
        /// Added to the reserve for each correct tile pressed after the main timer has run out.
        /// </summary>
        public float additiveTimeOnInput;
        /// <summary>
        /// Cast to int and used as an integer divisor, so any value below 1 makes
        /// calculateCurrentDifficulty divide by zero.
        /// </summary>
        public float levelTimeRounding;

        public int scoreRounding;

        public bool difficultyVariable;

		[Tooltip("Prompt for Remembering Sequence Phase")]
		public string rememberPrompt;
		[Tooltip("Prompt for Repeating Sequence Phase")]
		public string repeatPrompt;

		[Tooltip("Start level for Fit Test version of game")]
		public int fitTestStartLevel;
		[Tooltip("Start time for Fit Test version of game")]
		public int fitTestStartTime;
    }

	/// <summary>
	/// Usual cycle: ShowingInfo, then Idle, SlideOn, ShowPath and AwaitingInput; each answer passes
	/// through CorrectAnswer (back to AwaitingInput, or on to SlideOff) or WrongAnswer (SlideOff),
	/// then back to Idle. GameComplete ends gameRunner's loop.
	/// </summary>
	enum State { Idle, ShowingInfo, SlideOn, ShowPath, AwaitingInput, CorrectAnswer, WrongAnswer, SlideOff, GameComplete };

	//
	// Configuration:
	//
    [HideInInspector]
    public Config _config;

    /// <summary>
    /// Rebuilt by calculateCurrentDifficulty; InitializeGrid then clamps its grid size.
    /// </summary>
    public Config.Difficulty _currentDifficulty;

	public UIGrid _grid;

	public Color _colorShowPath;
	public Color _colorCorrectTile;
	public Color _colorIncorrectTile;
	public Color _colorStartingTile;

	//
	// State:
	//
	bool _resetDifficulty;

	/// <summary>
	/// Links a cell to its button; _selected marks a tile already accepted this round, and
	/// OnButtonPress skips such tiles.
	/// </summary>
	class Tile
	{
		public Tile(UIButton button)
		{
			_button = button;
			_selected = false;
		}

		public UIButton      _button;
		public bool          _selected;
	}

    private bool _bumpedEndTime;
    private float _reserveTime;

    State _state;

	// Game variables
	bool _difficultyVariable;

	/// <summary>
	/// All buttons under the grid in hierarchy order; InitializeGrid uses the first width × height
	/// of them.
	/// </summary>
	UIButton[] _tileList;
	/// <summary>
	/// Indexed [x, y], filled row by row in InitializeGrid.
	/// </summary>
	Tile[,] _tiles;
	Path _path;

	/// <summary>
	/// Time.time when input opened; OnCompletedPath subtracts it to get the response time.
	/// </summary>
	float _currentResponseTime;
	List<float> _responseTimes;

	int _completedPaths;
	int _totalPaths;
	
	int _maxPathLength;

	Color _buttonHoverColor;
	Color _buttonDefaultColor;

	//
	// Art:
	//
	public UISprite _correctCheck;
	public UISprite _wrongCheck;

	//
	// Audio:
	//
	public AudioClip[]         _correctClips;
	public AudioClip           _incorrectClip;

	public AudioClip           _finishPathClip;
	public AudioClip           _endGameClip;
	public AudioClip           _slideClip;

	public AudioClip           _startShowPathClip;
	public AudioClip           _continueShowPathClip;

	TweenPosition              _gridPosTween;
	
	/// <summary>
	/// Only one sprite is bumped at a time; its scale is restored when _bumpSpriteExpiration passes
	/// or when another bump begins.
	/// </summary>
	UISprite _bumpSprite;

	float _bumpSpriteTime;
	float _bumpSpriteExpiration;
	Color _bumpColor;

	/// <summary>
	/// Index of the next path tile to bump in the ripple; -1 means no ripple is running.
	/// </summary>
	int _rippleTile;
	float _rippleFactor;
	float _rippleInterval;
	float _rippleTime;

	/// <summary>
	/// Set by drag events and cleared on release; while it is true StateAwaitingInput does not end
	/// the game.
	/// </summary>
	bool _dragging;

	[ContextMenu("Save Config Now")]
	protected override void SaveConfig()
	{
        _config.Save<Config>("aMazeConfig.xml");
	}

	[ContextMenu("Load Config Now")]
	protected override void LoadConfig()
	{
        // If the load returns null, the existing config is kept.
        Config	loadedConfig = _config.Load<Config>("aMazeConfig.xml", "lowestDifficulty", "highestDifficulty", "difficultyWeights");

        if (loadedConfig != null)
        {
            _config = loadedConfig;
        }
	}
	
	/// <summary>
	/// When a drag ends part-way through a path, turns back on the collider of the last accepted
	/// tile, which StateCorrectAnswer had turned off.
	/// </summary>
	public void OnRelease()
	{
		if (_dragging == true && _walker < _path.Length)
		{
			EnableCollider(_lastTilePos, true);
		}
		
		_dragging = false;
	}
	
	/// <summary>
	/// _dragging is set even when input is closed. A drag at the start of the path moves _walker to
	/// 1, so OnButtonPress compares the tile against the second path point and treats the start
	/// tile as already taken.
	/// </summary>
	public void OnDragOver(Object obj)
	{
		_dragging = true;
	
		if (_state != State.AwaitingInput)
		{
			return;
		}
		
		if (_walker == 0)
		{
			_walker++;
		}

		OnButtonPress(obj);
	}
	
	/// <summary>
	/// Finds the unselected tile whose button name matches obj; Awake gives every button a unique
	/// name. At _walker 0 the first path point is accepted, and so is the second, which skips the
	/// start tile; any other tile is ignored. After that, only path point _walker is accepted and
	/// any other unselected tile counts as a wrong answer. Already accepted tiles never match, so
	/// pressing one again does nothing.
	/// </summary>
	public void OnButtonPress(Object obj)
    {
		if (_state != State.AwaitingInput)
		{
			return;
		}
		
		for (int i = 0; i < _currentDifficulty.gridSize.width; i++)
        {
            for (int j = 0; j < _currentDifficulty.gridSize.height; j++)
            {
				Tile tile = GetTile(new Point2D(i, j));
                if (tile._selected == false)
				{
					UIButton button = GetButton(new Point2D(i, j));
					if (button != null && button.name == obj.name)
					{
						if (_walker == 0)
						{
							if (i == _path.GetPoint(_walker)._x && j == _path.GetPoint(_walker)._y)
							{
								OnCorrectAnswer(new Point2D(i, j));
							}
							else if (i == _path.GetPoint(_walker + 1)._x && j == _path.GetPoint(_walker + 1)._y)
							{
								_walker++;
								_tileCount++;
								OnCorrectAnswer(new Point2D(i, j));
							}
						}
						else
						{
							if (i == _path.GetPoint(_walker)._x && j == _path.GetPoint(_walker)._y)
							{
								OnCorrectAnswer(new Point2D(i, j));
							}
							else if (_walker != 0)
							{
								OnWrongAnswer(new Point2D(i, j));
							}
						}
						return;
					}
				}
			}
		}
	}

	/// <summary>
	/// The score event is raised on the button at _tilePos before it is replaced, that is, on the
	/// tile accepted before this one.
	/// </summary>
	void OnCorrectAnswer(Point2D pos)
    {
        AddScore(GetButton(_tilePos).gameObject, _currentDifficulty.score.correct);

		_tilePos = pos;
		_state = State.CorrectAnswer;
	}
	
	/// <summary>
	/// A wrong answer counts as an attempted path; _currentIncorrect feeds the level-down check in
	/// StateIdle.
	/// </summary>
	void OnWrongAnswer(Point2D pos)
	{
		_totalPaths++;
		
		_tilePos = pos;

        AddScore(GetButton(_tilePos).gameObject, _currentDifficulty.score.incorrect);

		_state = State.WrongAnswer;
        _currentIncorrect++;
	}

	void OnCompletedPath()
	{
		_responseTimes.Add(Time.time - _currentResponseTime);

		_completedPaths++;
		_totalPaths++;

		if (_path.Length > _maxPathLength)
		{
			_maxPathLength = _path.Length;
		}

        // Feeds the level-up check in StateIdle.
        _currentCorrect++;
    }

    void AddScore(Object source, int scoreDelta)
    {
        onScoreEvent(source, scoreDelta, string.Empty);
    }

	/// <summary>
	/// Only colliders are toggled, and only for cells inside the current grid.
	/// </summary>
	void SetGridActive(bool active)
	{
		for (int i = 0; i < _currentDifficulty.gridSize.width; i++)
		{
			for (int j = 0; j < _currentDifficulty.gridSize.height; j++)
			{
				EnableCollider(new Point2D(i, j), active);
			}
		}
    }

	/// <summary>
	/// Example: level 5 with maxLevel 20 gives t = 0.25. Scores are rounded to the nearest ten by
	/// integer division: 47 becomes (52 / 10) * 10 = 50, and 44 becomes 40. Level time is rounded
	/// down to a multiple of levelTimeRounding: 47 with rounding 5 gives (47 / 5) * 5 = 45.
	/// </summary>
	void calculateCurrentDifficulty()
	{
		float t = (float)_currentLevel / (float)_config.maxLevel;
		_currentDifficulty = DifficultyHelper.AverageFields<Config.Difficulty, Config.Weights>(_config.lowestDifficulty, _config.highestDifficulty, _config.difficultyWeights, t);

        _currentDifficulty.score.correct = ((_currentDifficulty.score.correct + 5) / 10) * 10;
		_currentDifficulty.score.incorrect = ((_currentDifficulty.score.incorrect + 5) / 10) * 10;

		_currentDifficulty.levelTime = (int)((Mathf.RoundToInt((float)_currentDifficulty.levelTime) / (int)_config.levelTimeRounding) * _config.levelTimeRounding);
	}

	Tile GetTile(Point2D tile)
	{
		return _tiles[tile._x, tile._y];
	}
	
	UIButton GetButton(Point2D tile)
	{
		return GetTile(tile)._button;
	}
	
	UISprite GetSprite(Point2D tile)
	{
        // Colours and scales are tweened on the sprite of the button's tweenTarget, not on the
        // button itself.
        return GetButton(tile).tweenTarget.GetComponent<UISprite>();
	}
	
	void EnableCollider(Point2D tile, bool enable)
	{
		UIButton button = GetButton(tile);
		button.gameObject.GetComponent<BoxCollider>().enabled = enable;
	}

	/// <summary>
	/// Setting both hover and default colour to the path colour keeps the tile lit until
	/// InitializeGrid restores the button colours.
	/// </summary>
	void OnTileSelected(Point2D tile)
	{
		GetTile(tile)._selected = true;
		
		UIButton button = GetButton(tile);
		
		button.hover = _colorShowPath;
		button.defaultColor = _colorShowPath;
	}

	/// <summary>
	/// Scales back to 1 over the same duration that was used for the bump.
	/// </summary>
	void ResetBumpSprite()
	{
		if (_bumpSprite != null)
		{	
			TweenScale tob = TweenScale.Begin(_bumpSprite.gameObject, _bumpSpriteTime, new Vector3(1.0f, 1.0f, 1.0f));
			tob.ignoreTimeScale = false;
			
			_bumpSprite = null;
			_bumpSpriteTime = 0;
			_bumpSpriteExpiration = 0;
		}
	}
	
	/// <summary>
	/// Any bump still active is reset first. The colour tween uses _bumpColor, so callers set
	/// _bumpColor before calling this.
	/// </summary>
	void BumpSprite(UISprite sprite, float duration, float scaleFactor, bool changeColor = true)
	{
		if (_bumpSprite != null)
		{
			ResetBumpSprite();
		}
		
		_bumpSprite = sprite;
		
		TweenScale tob = TweenScale.Begin(_bumpSprite.gameObject, duration, new Vector3(scaleFactor, scaleFactor, 1.0f));
		tob.ignoreTimeScale = false;
		
		_bumpSpriteExpiration = (Time.time + duration);
		_bumpSpriteTime = duration;
		
		if (changeColor)
		{
			TweenColor tc = TweenColor.Begin(_bumpSprite.gameObject, duration, _bumpColor);
			tc.ignoreTimeScale = false;
		}
	}

	void UpdateBumpSprite()
	{
		if (_bumpSprite != null && Time.time > _bumpSpriteExpiration)
		{
			ResetBumpSprite();
		}
	}

	void ResetRipple()
	{
		_rippleTile = -1;
		_rippleTime = 0.0f;
		_rippleInterval = 0.0f;
		_rippleFactor = 1.0f;
	}
	
	/// <summary>
	/// Runs every frame. Each step bumps path tile _rippleTile, advances it, and multiplies the
	/// interval by _rippleFactor. The ripple stops after the last path tile or once the state has
	/// returned to Idle.
	/// </summary>
	void UpdateRipple()
	{
		if (_rippleTile >= 0 && Time.time > _rippleTime)
		{
			if (_rippleTile >= _path.Length || _state == State.Idle)
			{
				ResetRipple();
			}
			else
			{
				UISprite sprite = GetSprite(_path.GetPoint(_rippleTile++));
					
				BumpSprite(sprite, kRippleBumpTime, kRippleBumpScale, true);
				
				_rippleInterval *= _rippleFactor;
				_rippleTime = Time.time + _rippleInterval;
			}
		}
	}

	/// <summary>
	/// kRippleBumpTime * 14 is 1.4 s. Example: interval 0.1 with _tileCount 20 gives 2.0 ≥ 1.4, so
	/// adjust is 0.7 and the factor is 0.935, and each gap shrinks. With _tileCount 10 the product
	/// is 1.0 &lt; 1.4, so the factor stays 1 and the spacing is even.
	/// </summary>
	void StartRipple(int start, float interval)
	{
		_rippleInterval = interval;

		if ((_rippleInterval * _tileCount) < (kRippleBumpTime * 14))
		{
			_rippleFactor = 1.0f;
		}
		else
		{
			float adjust = ((kRippleBumpTime * 14) / (_rippleInterval * _tileCount));
			_rippleFactor = 0.9f + ((adjust) * 0.05f);
		}

		_rippleTime = Time.time + interval;
		_rippleTile = start;
	}

	/// <summary>
	/// Builds a fresh round. Difficulty is recomputed from the current level, width is clamped to
	/// 2–5 and height to 2–7, and a new random Path is generated.
	/// </summary>
	void InitializeGrid()
	{
        OnRoundStart();

		_difficultyVariable = false;
		calculateCurrentDifficulty();

		if (_currentDifficulty.gridSize.width < 2)
			_currentDifficulty.gridSize.width = 2;
		else if (_currentDifficulty.gridSize.width > 5)
			_currentDifficulty.gridSize.width = 5;

		if (_currentDifficulty.gridSize.height < 2)
			_currentDifficulty.gridSize.height = 2;
		else if (_currentDifficulty.gridSize.height > 7)
			_currentDifficulty.gridSize.height = 7;

		_tiles = new Tile[_currentDifficulty.gridSize.width, _currentDifficulty.gridSize.height];

		int count = 0;
		
		int x = 0;
		int y = 0;

		//
		// Make the tiles smaller if there are more than six rows or four columns.
		//
		bool smallerTiles = false;
		if (_currentDifficulty.gridSize.height > 6 || _currentDifficulty.gridSize.width > 4)
		{
			smallerTiles = true;
		}
		
		//
		// Turn off any inactive tiles.
		//
		foreach (UIButton button in _tileList)
		{
			// Example: width 3 and height 4 activate the first 12 buttons. Button 0 becomes (0,0),
			// button 2 becomes (2,0) and button 3 wraps to (0,1). If _tileList has fewer buttons
			// than cells, some _tiles entries stay null.
			bool active = (count < _currentDifficulty.gridSize.width * _currentDifficulty.gridSize.height);
			
			button.gameObject.SetActive(active);

			if (active)
			{
				if (smallerTiles)
				{
					button.GetComponent<AMazeTile>().size = kSmallTileSize;
				}
				else
				{
					button.GetComponent<AMazeTile>().size = kNormalTileSize;  
				}


				_tiles[x, y] = new Tile(button);
				
				button.gameObject.SetActive(true);
				
				if (++x >= _currentDifficulty.gridSize.width)
				{
					x = 0;

					if (++y >= _currentDifficulty.gridSize.height)
					{
						y = 0;
					}
				}
			}

			count++;
			
			// Every button gets the colours captured in Awake again, which undoes OnTileSelected
			// from the last round.
			button.hover = _buttonHoverColor;
			button.defaultColor = _buttonDefaultColor;
		}

		// Colliders stay off while the path is shown; StateShowPath turns them on when input
		// opens.
		SetGridActive(false);
		
		_grid.maxPerLine = _currentDifficulty.gridSize.width;
		
		if (smallerTiles)
		{
			_grid.cellWidth = kSmallTileSize;
			_grid.cellHeight = kSmallTileSize;
		}
		else
		{
			_grid.cellWidth = kNormalTileSize;
			_grid.cellHeight = kNormalTileSize;
		}
		
		_path = new Path(_currentDifficulty.gridSize, _currentDifficulty.pathLength);
		_walker = 0;
        _tileCount = 0;

        // Portrait screens use a horizontal arrangement; maxPerLine is the grid width in either
        // case.
        if (Screen.width < Screen.height)
        {
            _grid.arrangement = UIGrid.Arrangement.Horizontal;
        }
        else
        {
            _grid.arrangement = UIGrid.Arrangement.Vertical;
        }
	}

	/// <summary>
	/// Difficulty is computed twice: first at the start level to read restartRankOffset, then at
	/// the level that offset produces. Counters and effects are reset, then gameRunner starts.
	/// </summary>
	void StartGame()
	{
		if (_currentSession != null)
		{
			_currentSession.startGame();
		}

		_currentLevel = StartLevel;
		calculateCurrentDifficulty();
		_currentLevel = ApplyRestartOffset(_currentLevel, _currentDifficulty.restartRankOffset, _config.maxLevel);
		calculateCurrentDifficulty();

        _reserveTime = _config.reserveTime;
		
		_state = State.Idle;
		
		_menuBar.scoreReset();
		
		_responseTimes = new List<float>();

		_completedPaths = 0;
		_totalPaths = 0;
		_maxPathLength = 0;
		_currentCorrect = 0;
		_currentIncorrect = 0;

        _bumpedEndTime = false;
		
		_bumpColor = _colorCorrectTile;
		
		_correctCheck.alpha = 0.0f;
		_wrongCheck.alpha = 0.0f;
		
		ResetRipple();
		ResetBumpSprite();

        StartCoroutine(gameRunner());
	}
	
	/// <summary>
	/// Questionnaire mode uses the fit-test time; otherwise the level time of the current
	/// difficulty is used.
	/// </summary>
	float StartTime
	{
		get
		{
			if (UserDataManager.instance.inQuestionnaire)
			{
				return _config.fitTestStartTime;
			}

			return _currentDifficulty.levelTime;
		}
	}

	int StartLevel
	{
		get
		{
			if (UserDataManager.instance.inQuestionnaire)
			{
				return _config.fitTestStartLevel;
			}

			return _currentLevel;
		}
	}

    public override void RestartGame()
    {
        _menuBar.maxTime = StartTime;
        StartGame();
    }

	/// <summary>
	/// Buttons are named Tile001, Tile002 and so on, so OnButtonPress can match by name. All are
	/// hidden, and the first button's colours become the defaults, so the grid needs at least one
	/// button.
	/// </summary>
	void Awake()
	{
		base.Awake();

		_tileList = _grid.gameObject.GetComponentsInChildren<UIButton>();
		
		int i = 1;
        foreach (UIButton button in _tileList)
        {
			button.name = "Tile" + i.ToString("D3");
			
			i++;
			
			button.gameObject.SetActive(false);

		}
			
			_buttonHoverColor = _tileList[0].hover;
			_buttonDefaultColor = _tileList[0].defaultColor;
	}

	// Use this for initialization
	void Start ()
	{
		_gridPosTween = _grid.GetComponent<TweenPosition>();

        StartGame();
	}

    /// <summary>
    /// gameRunner's loop spins in ShowingInfo until this moves the state to Idle.
    /// </summary>
    protected override void OnDismissIntro()
    {
        base.OnDismissIntro ();

        if (_state == State.ShowingInfo)
        {
            _menuBar.maxTime = StartTime;
            _state = State.Idle;
        }
    }
	
	// Update is called once per frame
	public void Update()
    {
        // The reserve drains only while the main timer is empty and the player is entering a path.
        if (_menuBar.time <= 0.0f && _reserveTime > 0.0f && _state == State.AwaitingInput)
        {
            _reserveTime -= Time.deltaTime;
        }

		UpdateBumpSprite();
		UpdateRipple();
	}

	/// <summary>
	/// _tilePos is the tile just pressed or accepted, and _lastTilePos is the one accepted before
	/// it. _walker is the index of the next path point to show in ShowPath, or to press in
	/// AwaitingInput.
	/// </summary>
	private Point2D	_tilePos;
	private Point2D	_lastTilePos;
	private int     _tileCount;
	private int		_pathCount;
	private int		_walker;
	private int		_hideWalker;
	private float	_hidePathTime;

    private int _currentCorrect;
    private int _currentIncorrect;

	/// <summary>
	/// Level changes are based on the counters from earlier rounds, and a level-down is checked
	/// first. Example: levelDown 2 with _currentIncorrect 2 adds levelDecrease. The level is
	/// clamped to 0..maxLevel, and InitializeGrid then recomputes difficulty at that level.
	/// </summary>
	float StateIdle()
    {
        if (_currentIncorrect >= _currentDifficulty.score.levelDown)
        {
            _currentLevel += _config.levelDecrease;

            _currentIncorrect = 0;
            _currentCorrect = 0;
        }
        else if (_currentCorrect >= _currentDifficulty.score.levelUp)
        {
            _currentLevel += _config.levelIncrease;
            
            _currentCorrect = 0;
            _currentIncorrect = 0;
        }

        if (_currentLevel < 0)
        {
            _currentLevel = 0;
        }

        if (_currentLevel > _config.maxLevel)
        {
            _currentLevel = _config.maxLevel;
        }

		_promptBar.text = Localization.Get(_config.rememberPrompt);
        _promptBar.enter();

		InitializeGrid();
		
		_dragging = false;

		_state = State.SlideOn;
		
		return 0.0f;
	}
	
	/// <summary>
	/// Time input opened; StateAwaitingInput plays a cue 0.1 s later and then sets this to -1 so
	/// the cue plays only once.
	/// </summary>
	private float _naturalTime = 0;

	/// <summary>
	/// _state is set before the slide begins. HidePath starts fading tiles two show intervals after
	/// the slide ends, and the returned slide time holds off the first ShowPath step.
	/// </summary>
	float StateSlideOn()
	{
		_state = State.ShowPath;
		
		_tilePos = new Point2D(0, 0);
		_lastTilePos = new Point2D(0, 0);

		_grid.Reposition();
		SlideGridOn();

		for (int i = 0; i < _currentDifficulty.gridSize.width; i++)
		{
			for (int j = 0; j < _currentDifficulty.gridSize.height; j++)
			{
				UIButton button = GetButton(new Point2D(i, j));
				button.enabled = true;
			}
		}

		_hideWalker = 0;
		StartCoroutine(HidePath(kSlideOnTime + (_currentDifficulty.showInterval * 2)));
		
		return kSlideOnTime;
	}

    /// <summary>
    /// Runs beside StateShowPath. From the _hideWalker index it fades each path tile back to its
    /// default colour, one show interval apart, in path order.
    /// </summary>
    IEnumerator HidePath(float delay)
    {
        yield return new WaitForSeconds(delay);

		for (; _hideWalker < _path.Length; )
		{
			UIButton button = GetButton(_path.GetPoint(_hideWalker));
			UISprite sprite = GetSprite(_path.GetPoint(_hideWalker));
			TweenColor tc = TweenColor.Begin(sprite.gameObject, _currentDifficulty.pathHideTime, button.defaultColor);

			_hideWalker++;
            
			yield return new WaitForSeconds(_currentDifficulty.showInterval);
		}
    }

	/// <summary>
	/// Each call reveals one path tile and returns showInterval, so gameRunner sets the pace. After
	/// the last tile it opens input, resets _walker to 0 and flashes the start tile.
	/// </summary>
	float StateShowPath()
    {
		if (_walker < _path.Length)
		{
			Point2D pt = _path.GetPoint(_walker++);

			if (_walker == 1)
            {
                EnableCollider(new Point2D(pt._x, pt._y), true);
			}
			
			UISprite sprite = GetSprite(pt);
			
			_bumpColor = _colorShowPath;
			BumpSprite(sprite, _currentDifficulty.showInterval / 2, kRippleBumpScale, true);
			
            _audioPlayer.PlayOneShot(_continueShowPathClip);

			if (_walker == _path.Length - 1)
			{
				_promptBar.exit();
			}

			if (_walker == _path.Length)
			{
				_promptBar.text = Localization.Get(_config.repeatPrompt);
				_promptBar.enter();

				_state = State.AwaitingInput;
				_walker = 0;
	
				SetGridActive(true);
				
				_naturalTime = Time.time;
				
				_lastTilePos = _path.GetPoint(_walker);

				UISprite lastTileSprite = GetSprite(_lastTilePos);
				TweenColor tc = TweenColor.Begin(lastTileSprite.gameObject, kTimeFlashFirstTile, _colorStartingTile);
				tc.ignoreTimeScale = false;
				tc.style = UITweener.Style.PingPong;
				
				_bumpColor = _colorShowPath;
				_tilePos = _path.GetPoint(_walker);
				
				_currentResponseTime = Time.time;
				
				return 0;
			}
		}
		
		return _currentDifficulty.showInterval;
	}
	
	/// <summary>
	/// Polled every frame because it returns 0. When the timer and the reserve are spent and no
	/// drag is active, it finishes the game directly, and the loop then exits on GameComplete.
	/// </summary>
	float StateAwaitingInput()
	{
        if (_menuBar.time <= 0.0f && _dragging == false && _reserveTime <= 0.0f)
		{
			_state = State.GameComplete;

			SlideGridOff();
			StateComplete();
        }
        
		if (_naturalTime > 0  && Time.time - _naturalTime > 0.1f)
		{
			_audioPlayer.PlayOneShot(_startShowPathClip);
			_naturalTime = -1;
		}

		return 0.0f;
	}
	
	/// <summary>
	/// Fades the previous tile, locks in the current one and advances _walker. When the path is
	/// complete it shows the check mark, ripples the whole path and moves to SlideOff after
	/// kTimeToShowAnswer.
	/// </summary>
	float StateCorrectAnswer()
    {
		_tileCount++;

		UISprite lastTileSprite = GetSprite(_lastTilePos);
		TweenColor tc = TweenColor.Begin(lastTileSprite.gameObject, _currentDifficulty.showInterval, _colorShowPath);

		OnTileSelected(_tilePos);

		EnableCollider(_tilePos, false);

        float	timeToWait = 0;
		
		if (++_walker < _path.Length)
		{
            // Example with 5 clips: _walker 1–4 play clips 0–3, then _walker 5, 6, 7 play clips 4,
            // 3, 2, and 10 wraps back to clip 4, so the pitch climbs once and then cycles
            // downward.
            if (_walker >= _correctClips.Length)
            {
                _audioPlayer.PlayOneShot(_correctClips[_correctClips.Length - (_walker % _correctClips.Length) - 1]);
            }
            else
            {
                _audioPlayer.PlayOneShot(_correctClips[(_walker - 1)]);
            }

			UISprite sprite = GetSprite(_tilePos);
			TweenColor tc2 = TweenColor.Begin(sprite.gameObject, _currentDifficulty.showInterval, _colorShowPath);
			tc2.style = UITweener.Style.PingPong;
			
			_lastTilePos = _tilePos;
			_bumpColor = _colorShowPath;
			
			_state = State.AwaitingInput;
		}
		else
		{
			SetGridActive(false);

			_audioPlayer.PlayOneShot(_finishPathClip);

			_bumpColor = _colorCorrectTile;
			
			UISprite sprite = GetSprite(_tilePos);
			TweenColor.Begin(sprite.gameObject, 0.75f, _colorCorrectTile);
			
			BumpSprite(sprite, _currentDifficulty.showInterval / 2, 1.2f, true);

            _correctCheck.gameObject.transform.parent = sprite.transform;
            _correctCheck.transform.localPosition = Vector3.zero;

			TweenAlpha.Begin(_correctCheck.gameObject, 0.75f, 1.0f);
			
			StartRipple(0, kCompleteRippleInterval);
			
			_state = State.SlideOff;
			
			OnCompletedPath();
			OnRoundComplete();

			timeToWait = kTimeToShowAnswer;
		}

		if (_menuBar.time <= 0.0f)
		{
			_reserveTime += _config.additiveTimeOnInput;
		}
		
		return timeToWait;
	}
	
	/// <summary>
	/// Marks the pressed tile red, flashes the tile that was expected, and ripples the rest of the
	/// path. Example: length 8 with _walker 3 becomes 4 and waits (8 − 4) × 0.15 + 1.5 = 2.1 s;
	/// with _walker 7 there is no ripple and the wait is 1.65 s.
	/// </summary>
	float StateWrongAnswer()
	{
        OnRoundFailed();

        SetGridActive(false);
		
		_state = State.SlideOff;
		
		_audioPlayer.PlayOneShot(_incorrectClip);

        OnTileSelected(_tilePos);

		UISprite sprite = GetSprite(_tilePos);
        _wrongCheck.gameObject.transform.parent = sprite.transform;
        _wrongCheck.transform.localPosition = Vector3.zero;

        TweenColor.Begin(sprite.gameObject, _currentDifficulty.showInterval, _colorIncorrectTile);
        TweenAlpha.Begin(_wrongCheck.gameObject, 0.75f, 1.0f);

		UISprite	nextTile = GetSprite(_path.GetPoint(_walker));
		TweenColor tc1 = TweenColor.Begin(nextTile.gameObject, _currentDifficulty.showInterval, _colorIncorrectTile);
		tc1.style = UITweener.Style.PingPong;

		if (_walker < _path.Length - 1)
		{
			_bumpColor = _colorIncorrectTile;
			StartRipple(++_walker, kWrongRippleInterval);
		}
		
		return (_path.Length - _walker) * kWrongRippleInterval + kTimeToShowAnswer; 
    }
	
	/// <summary>
	/// Returning to Idle means the next pass of StateIdle applies level changes and builds the next
	/// grid.
	/// </summary>
	float StateSlideOff()
    {
        SetGridActive(false);
        
		_state = State.Idle;
		
		_promptBar.exit();
		
		SlideGridOff();
		
		return kSlideOffTime;
	}
	
	/// <summary>
	/// The grid slides in from x = 1000 while every tile fades to its own default colour.
	/// </summary>
	void SlideGridOn()
	{
		_gridPosTween.from.x = 1000.0f;
		_gridPosTween.to.x = 0.0f;
		
		_gridPosTween.ResetToBeginning();
		_gridPosTween.PlayForward();
        
		_audioPlayer.PlayOneShot(_slideClip);
		       
		foreach (UIButton button in _tileList)
        {
            UISprite sprite = button.tweenTarget.GetComponent<UISprite>();
            TweenColor tc = TweenColor.Begin(sprite.gameObject, _currentDifficulty.showInterval, button.defaultColor);
		}
	}
	
	/// <summary>
	/// The grid slides out to x = −1000. Visible check marks fade out, and tiles fade to the
	/// default colour captured in Awake.
	/// </summary>
	void SlideGridOff()
    {
		_gridPosTween.from.x = 0.0f;
		_gridPosTween.to.x = -1000.0f;
		
		_gridPosTween.ResetToBeginning();
		_gridPosTween.PlayForward();

		if (_correctCheck.alpha > 0.0f)
        {
			TweenAlpha.Begin(_correctCheck.gameObject, 0.5f, 0.0f);
		}
		TweenScale.Begin(_correctCheck.gameObject, 0.5f, new Vector3(1.0f, 1.0f, 1.0f));
		
		if (_wrongCheck.alpha > 0.0f)
        {
			TweenAlpha.Begin(_wrongCheck.gameObject, 0.5f, 0.0f);
        }
		TweenScale.Begin(_wrongCheck.gameObject, 0.5f, new Vector3(1.0f, 1.0f, 1.0f));

		foreach (UIButton button in _tileList)
        {
            UISprite sprite = button.tweenTarget.GetComponent<UISprite>();
            TweenColor tc = TweenColor.Begin(sprite.gameObject, kSlideOffTime, _buttonDefaultColor);
		}
	}
	
	/// <summary>
	/// When the questionnaire continues, float.MaxValue is returned and no results are shown.
	/// Otherwise the average response time is formatted with a leading '0' removed, so 0.87 shows
	/// as ".87" while 1.25 is unchanged.
	/// </summary>
	float StateComplete()
	{
        OnRoundEndGameOver();

        SetGridActive(false);

        if (CheckQuestionnaireContinue())
        {
            return float.MaxValue;
        }
        
		_audioPlayer.PlayOneShot(_endGameClip);

		if (_resultsPanel != null)
		{
			_resultsPanel.gameObject.SetActive(true);

			_resultsPanel.resetStats();
			
			_resultsPanel.addStat("Score", _menuBar.score.ToString("N0"));
			_resultsPanel.addStat("Correct", _completedPaths.ToString("N0"));

			float avgResponse = 0.0f;
			foreach (float time in _responseTimes)
			{
				avgResponse += time;
			}
			
			if (_responseTimes.Count > 0)
            {
				avgResponse /= _responseTimes.Count;
            }

            string avgResponseText = avgResponse.ToString("N2");
            if (avgResponseText[0] == '0')
            {
                avgResponseText = avgResponseText.Remove(0, 1);
            }

            _resultsPanel.addStat("Avg Response", avgResponseText);
			_resultsPanel.addStat("Longest Path", _maxPathLength.ToString("N0"));

			_resultsPanel.showResults();
		}
		
		return 0;
	}

    /// <summary>
    /// Waits one frame, sets the timer and shows the info panel. ShowingInfo has no case, so the
    /// loop runs every frame with no delay until OnDismissIntro. Idle checks the timer before each
    /// round. When the loop ends, the level and score are reported to the session.
    /// </summary>
    IEnumerator gameRunner()
    {
        yield return 0;

		calculateCurrentDifficulty();
        _menuBar.time = StartTime;

        _infoPanel.show();

        _state = State.ShowingInfo;

        while (_state != State.GameComplete)
        {
			float timeLeft = _menuBar.time;

			float delay = 0.0f;
			switch (_state)
			{
            case State.Idle:
                if (timeLeft <= 0.0f)
                {
                    _menuBar.time = 0.0f;

                    _state = State.GameComplete;
                    delay = StateComplete();
                }
                else
                {
				    delay = StateIdle();
                }
				break;
				
			case State.SlideOn:
				delay = StateSlideOn();
				break;
				
			case State.ShowPath:
				delay = StateShowPath();
				break;
				
			case State.AwaitingInput:
				delay = StateAwaitingInput();
				break;
				
			case State.CorrectAnswer:
				delay = StateCorrectAnswer();
				break;
				
			case State.WrongAnswer:
				delay = StateWrongAnswer();
				break;
				
			case State.SlideOff:
				delay = StateSlideOff();
				break;

			case State.GameComplete:
				delay = StateComplete();
				break;
				
			default:
				break;
			}
			
            if (_state != State.GameComplete)
            {
			    yield return new WaitForSeconds(delay);
            }
		}

        if (_currentSession != null)
        {
            _currentSession.finishGame(_currentLevel, _menuBar.score);
        }
	}
	
	/// <summary>
	/// Grid coordinate value type; + adds the two components separately.
	/// </summary>
	public struct Point2D
	{
		public Point2D(int x, int y)
		{
			_x = x;
			_y = y;
		}
		
		public Point2D(Point2D other)
			: this(other._x, other._y)
		{
		}
		
		public static Point2D operator +(Point2D p1, Point2D p2)
		{
			return new Point2D(p1._x + p2._x, p1._y + p2._y);
		}
		
		public int _x, _y;
	}
	
	/// <summary>
	/// Builds a random walk over orthogonal neighbours that never visits a cell twice. It uses
	/// depth-first search with backtracking, capped at 5000 attempts in total. The longest walk
	/// seen is kept, so hitting the cap yields that walk instead of the requested length. _grid
	/// holds 0 for a free cell, otherwise the cell's 1-based step number.
	/// </summary>
	public class Path
	{
		const int	kSanityCheck = 5000;
		
		public Path(Config.Difficulty.GridSize gridSize, int length)
		{
			_gridWidth = gridSize.width;
			_gridHeight = gridSize.height;
			_pathLength = length;

			if (_pathLength > (gridSize.width * gridSize.height))
			{
				_pathLength = gridSize.width * gridSize.height;
			}

			_iterations = 0;
			
			_path = new List<Point2D>();
			_longestPath = new List<Point2D>();

			_grid = new int[gridSize.width, gridSize.height];
			for (int i = 0; i < gridSize.width; i++)
			{
				for (int j = 0; j < gridSize.height; j++)
				{
					_grid[i, j] = 0;
				}
			}
			
			Point2D[] kOffsets = {new Point2D(0, -1), new Point2D(0,  1), new Point2D(-1, 0), new Point2D(1,  0)};
			
			_start._x = Random.Range(0, gridSize.width);
			_start._y = Random.Range(0, gridSize.height);

			_grid[_start._x, _start._y] = 1;
			_path.Add(_start);

			GeneratePath(_start, kOffsets);

			// _longestPath includes the start cell, because it is copied from _path, which begins
			// with _start.
			_path = _longestPath;
		}

		int   [,] _grid;

		public Point2D        _start;
		List<Point2D>         _path;
		List<Point2D>         _longestPath;

		int _gridWidth, _gridHeight;
		int _pathLength;

		int _iterations, _longestIterations;

		public int Length
		{
			get { return _path.Count; }
		}
		
		public Point2D GetPoint(int i)
        {
            return _path[i];
		}
		
		/// <summary>
		/// Tries the four directions in random order. A rejected direction is swapped with the last
		/// untried one, so each is drawn at most once. An accepted cell is recursed into and undone
		/// if that branch fails. Returns true once the target length is reached.
		/// </summary>
		bool GeneratePath(Point2D point, Point2D[] offsets)
		{
			if (_iterations > kSanityCheck)
				return false;
			
			if (Length == _pathLength)
			{
				return true;
			}

			int[] indices = {0, 1, 2, 3};
			int available = 4;
			bool found = false;
			int index = -1;

			while (available > 0 && found == false && _iterations < kSanityCheck)
			{
				index = Random.Range(0, available);

				Point2D newPoint = new Point2D(point + offsets[indices[index]]);

				if (!CheckPoint(newPoint))
				{
					indices[index] = indices[available - 1];
				}
				else
				{
					_path.Add(newPoint);
					if (_path.Count > _longestPath.Count)
					{
						_longestPath.Clear();
						_longestPath.AddRange(_path);
						_longestIterations = _iterations;
					}

					_grid[newPoint._x, newPoint._y] = _path.Count;
					
					if (GeneratePath(newPoint, offsets) == false && _iterations < kSanityCheck)
					{
						indices[index] = indices[available - 1];
						// Remove drops the first equal point; a walk never holds a cell twice, so
						// that is the one just added.
						_path.Remove(newPoint);
                        
						_grid[newPoint._x, newPoint._y] = 0;
					}
					else
					{
						found = true;
					}
				}

				available--;

				_iterations++;
			}

			return found;
		}
		
        /// <summary>
        /// A cell is usable only when it lies inside the grid and has not been visited.
        /// </summary>
        bool CheckPoint(Point2D newPoint)
		{
			if (newPoint._x < 0 || newPoint._x >= _gridWidth || newPoint._y < 0 || newPoint._y >= _gridHeight)
			{
				return false;
			}

			if (_grid[newPoint._x, newPoint._y] != 0)
			{
				return false;
			}

			return true;
		}
	}
}
