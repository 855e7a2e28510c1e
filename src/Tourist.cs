/*
 * Runs a shape-completion puzzle round by round. setupTest packs randomly chosen four-cell layouts
 * into a grid sized from the current difficulty, turns some of them into pre-filled locked pieces
 * and offers the rest as draggable answers. gameRunner is a coroutine that advances _currentState
 * once per frame: it shows the grid, idles while drag callbacks and menu-bar delegates change the
 * state, then animates the cells away and moves to the next round or to the results panel.
 * validateAnswer scores a solved grid by speed, and evaluateScore moves _currentLevel.
 * calculateCurrentDifficulty turns that level into _currentDifficulty by blending the lowest and
 * highest config settings. Start must run first, because it creates the lists and the shape pool
 * that every other method uses.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

// Tourist game
// -- Complete a given shape
public class Tourist : GameFramework
{
    /// <summary>
    /// Settings loaded from touristConfig.xml. Difficulty holds one set of tunables, stored twice
    /// as the lowest and highest difficulty, and Weights mirrors it field by field with
    /// AnimationCurves used for blending the two.
    /// </summary>
    [System.Serializable]
    public class Config : XmlConfig
    {
        [System.Serializable]
        public class Difficulty
        {
            [System.Serializable]
            public class Scoring
            {
                /// <summary>
                /// validateAnswer adds correct, scaled by timing, to the score, and evaluateScore
                /// compares the streak counters in Stats against levelUp and levelDown.
                /// </summary>
                [Tooltip("Correct Score")]
                public int correct;
                [Tooltip("Incorrect Score")]
                public int incorrect;
                [Tooltip("Number of correct answers to trigger a level up")]
                public int levelUp;
                [Tooltip("Number of incorrect answers to trigger a level down")]
                public int levelDown;
            }

            /// <summary>
            /// validateAnswer divides estRound by the seconds taken and compares that ratio with
            /// correctMult and incorrectMult; scoreMod and penaltyClamp shape the time bonus or
            /// penalty in the awarded points.
            /// </summary>
            [System.Serializable]
            public class Timing
            {
                [Tooltip("Estimated round time")]
                public int estRound;
                [Tooltip("Score modifier")]
                public float scoreMod;
                [Tooltip("Percentage difference for 'incorrect' answer")]
                public float penaltyClamp;
                [Tooltip("Percentage difference needed for 'correct' answer")]
                public float correctMult;
                [Tooltip("Percentage difference for 'incorrect' answer")]
                public float incorrectMult;
            }

            /// <summary>
            /// setupTest builds a grid of shapes * 4 cells, so the scene must hold at least that
            /// many cells under _grid.
            /// </summary>
            [TooltipRange("Total Shapes", 2, 16)]
            public int shapes;
            /// <summary>
            /// Number of generated shapes that setupTest turns into locked, pre-filled pieces; it
            /// must not exceed the number of shapes the packer stores.
            /// </summary>
            [TooltipRange("Placed Shapes", 0, 16)]
            public int placedShapes;
            [TooltipRange("Number of rounds to give when starting on this level", 1, 100)]
            public int numRounds;
            public Scoring score;
            public Timing time;
            [Tooltip("The total time at the current difficulty level")]
            public float levelTime;
            /// <summary>
            /// Passed to ApplyRestartOffset in startGame to shift _currentLevel when a game begins.
            /// </summary>
            public int restartRankOffset;
        }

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

            public AnimationCurve shapes;
            public AnimationCurve placedShapes;
            public AnimationCurve numRounds;
            public Scoring score;
            public Timing time;
            public AnimationCurve levelTime;
            public AnimationCurve restartRankOffset;
        }

        /// <summary>
        /// These two, together with difficultyWeights, are handed to DifficultyHelper.AverageFields
        /// along with a progress value derived from _currentLevel.
        /// </summary>
        [DifficultyAttribute(DifficultyAttribute.Difficulty.Lowest)]
        public Difficulty lowestDifficulty;
        [DifficultyAttribute(DifficultyAttribute.Difficulty.Highest)]
        public Difficulty highestDifficulty;
        [DifficultyAttribute(DifficultyAttribute.Difficulty.Weights)]
        public Weights difficultyWeights;

        /// <summary>
        /// Upper clamp for _currentLevel in evaluateScore and calculateCurrentDifficulty, and the
        /// divisor for progress, so it must be above zero.
        /// </summary>
        [Tooltip("The maximum difficulty level")]
        public int maxLevel;                    // maximum difficulty level
        /// <summary>
        /// evaluateScore adds this to _currentLevel once currentCorrect reaches levelUp.
        /// </summary>
        [Tooltip("Number of levels to increase once the @Scoring.levelUp is triggered")]
        public int levelIncrease;
        /// <summary>
        /// evaluateScore adds this value to _currentLevel once currentIncorrect reaches levelDown;
        /// the result is then clamped to 0..maxLevel.
        /// </summary>
        [Tooltip("Number of levels to decrease once the @Scoring.levelUp is triggered")]
        public int levelDecrease;
        [TooltipRange("Display time for correct/incorrect answers", 0f, 10f)]
        public float answerDisplayTime;
        [Tooltip("Prompt to show when awaiting answers")]
        public string awaintingAnswersPrompt;
        [Tooltip("Reserve Time to input")]
        public float reserveTime;
        /// <summary>
        /// Passed with levelTime to DifficultyHelper.Round after every difficulty blend.
        /// </summary>
        [TooltipRange("Round the averaged time to N seconds", 1f, 120f)]
        public float levelTimeRounding = 5;
        [TooltipRange("Round the current scoring to multiples of N", 1, 10000)]
        public int levelScoreRounding = 10;
    }

    // instance of the xml config
    [HideInInspector]
    public Config _config;
    // the current difficulty after weights have been applied
    public Config.Difficulty _currentDifficulty;

    /// <summary>
    /// States of the round loop in gameRunner. The menu-bar delegates, OnDismissIntro and
    /// validateAnswer also write _currentState, and gameRunner reacts on its next frame.
    /// </summary>
    enum TestState
    {
        Starting,           // initiated a new starting game state
        Idle,               // idle state (transitioning to next round)
        ShowingInfo,        // show info state (waiting for info panel dismissal)
        ShowingTest,        // showing the test (blank shape)
        AwaitingInput,      // awaiting user input
        CorrectAnswer,      // the player answered correctly
        IncorrectAnswer,    // the user answered incorrectly
        Transitioning,      // transitioning (ending animations) to next round
        SkippingRound,      // the user is skipping the round
        GameComplete,       // the entire game is completed
    }
    private TestState _currentState;

    /// <summary>
    /// Per-game tallies, replaced in startGame. currentCorrect and currentIncorrect are streak
    /// counters that evaluateScore zeroes on every level change, while responseTimes feeds the
    /// average shown on the results panel.
    /// </summary>
    class Stats
    {
        public int currentCorrect;
        public int currentIncorrect;
        public int correct;
        public int incorrect;
        public int total;
        public List<float> responseTimes;
        public int shapesPlaced;
    }
    Stats _stats;

    /// <summary>
    /// _answerShapes and _lockedShapes hold the shapes generated for the round; _placedShapes lists
    /// the answers currently dropped on the grid.
    /// </summary>
    TouristShape _shape;                            // the touristshape prefab
    List<TouristShape> _shapePool;                  // a cache of shapes
    List<TouristShape> _answerShapes;               // the proposed answers
    List<TouristShape> _placedShapes;               // the players placed answers
    List<TouristShape> _lockedShapes;               // the locked answers
    /// <summary>
    /// Gathered once in Start. setupTest activates the first columns * rows of them as
    /// _activeCells, where index x * rows + y is grid cell (x, y).
    /// </summary>
    TouristCell[] _allCells;                        // all cells
    List<TouristCell> _activeCells;                 // the used cells
    public UIGrid _grid;                            // the grid to place cells under
    public UIScrollView _answersScrollView;         // the container for the shapes (drag source)
    UIGrid _answersGrid;
    public TweenPosition _answersTween;             // tweens the answers on screen
    /// <summary>
    /// Per-cell step for the staggered show animation and the base delay for the fall-off
    /// animation.
    /// </summary>
    public float _cellFallDelay;                    // delay between animating the cells

    public Color _gridColor;                        // color for grid cells
    public Color[] _shapeColors;                    // the shape colors
    List<Color> _availableColors;                   // the available colors

    public AudioClip _correctClip;                  // correct sound clip
    public AudioClip _incorrectClip;                // incorrect sound clip
    public AudioClip _placeAnswerClip;              // place answer sound clip
    public AudioClip _swapAnswersClip;              // swapping answers sound clip
    public AudioClip _snapBackAnswerClip;           // mistake clip (answer snap back)
    public AudioClip _stageCompleteClip;            // stage complete clip
    public AudioClip _gameOverClip;                 // when we reach the end of the trial

    float _responseTime;
    float _reserveTime;

    // shapes, defined by placement order (from 0...3, 4 degrees). From left->right, top->bottom
    readonly char[][,] _shapeData = new char[][,]
        { 
            // T shape
            new char[,]{
                { 'T', 'T', 'T'},
                { '_', 'T', '_'},
                { '_', '_', '_'}},
            // O shape
            new char[,]{
                { 'O', 'O' },
                { 'O', 'O' }},
            // J shape
            new char[,]{
                { 'J', 'J', 'J'},
                { '_', '_', 'J'},
                { '_', '_', '_'}},
            // L shape
            new char[,]{
                { 'L', 'L', 'L'},
                { 'L', '_', '_'},
                { '_', '_', '_'}},
            // I shape
            new char[,]{
                { 'I', 'I', 'I', 'I'},
                { '_', '_', '_', '_'},
                { '_', '_', '_', '_'},
                { '_', '_', '_', '_'}},
            // S shape
            new char[,]{
                { '_', 'S', 'S'},
                { 'S', 'S', '_'},
                { '_', '_', '_'}},
            // Z shape
            new char[,]{
                { 'Z', 'Z', '_'},
                { '_', 'Z', 'Z'},
                { '_', '_', '_'}},
        };

    /// <summary>
    /// Serializes _config to touristConfig.xml; it can also be called from the component's context
    /// menu.
    /// </summary>
    [ContextMenu("Save Config Now")]
    protected override void SaveConfig()
    {
        _config.Save<Config>("touristConfig.xml");
    }

    [ContextMenu("Load Config Now")]
    protected override void LoadConfig()
    {
        // When loading yields null, the existing _config is kept, so the game runs on the
        // serialized values.
        Config config = _config.Load<Config>("touristConfig.xml", "lowestDifficulty", "highestDifficulty", "difficultyWeights");
        if (config != null)
            _config = config;
    }

    /// <summary>
    /// Builds the shape pool, wires the menu-bar delegates and starts the first game.
    /// </summary>
    void Start()
    {
        _promptBar.text = Localization.Get("Prompt_Tourist");
        _shapePool = new List<TouristShape>();
        _answerShapes = new List<TouristShape>();
        _placedShapes = new List<TouristShape>();
        _lockedShapes = new List<TouristShape>();
        _allCells = _grid.GetComponentsInChildren<TouristCell>();
        _answersGrid = _answersScrollView.GetComponent<UIGrid>();
        _answersTween.ResetToBeginning();
        _activeCells = new List<TouristCell>();
        _shape = FindObjectOfType<TouristShape>();
        // One pooled shape for every four cells, since each shape covers four cells; for example,
        // 64 cells give 16 shapes.
        for (int i = 0; i < _allCells.Length / 4; i++)
        {
            TouristShape add = NGUITools.AddChild(_answersGrid.transform.gameObject, _shape.gameObject).GetComponent<TouristShape>();
            add.onShapeDropped += onAnswerDropped;
            add.onShapeDragged += onAnswerDragged;
            add.onShapeReturning += onAnswerReturning;
            add.onShapeReturned += onAnswerReturned;
            // Start is sent by hand to the clone and its blocks before the clone is deactivated,
            // so their setup runs here while the clone is still active.
            add.gameObject.SendMessage("Start");
            foreach (TouristBlock block in add.GetComponentsInChildren<TouristBlock>())
                block.SendMessage("Start");
            _shapePool.Add(add);
            add.gameObject.SetActive(false);
        }

        // The scene template is hidden once cloned; only the pooled copies take part in play.
        _shape.gameObject.SetActive(false);

        // menu bar events
        _menuBar.onRoundResettable += delegate()
        {
            // Reset is offered only while waiting for input and once at least one shape is on the
            // grid.
            return _currentState == TestState.AwaitingInput && _placedShapes.Count > 0;
        };

        _menuBar.onDoRoundReset += delegate()
        {
            if (_currentState != TestState.AwaitingInput || _placedShapes.Count == 0)
                return false;
            foreach (TouristShape shape in _placedShapes)
                shape.reset();
            _placedShapes.Clear();
            // Restarting the timer here leaves the time spent before the reset out of
            // validateAnswer's speed score.
            _responseTime = Time.time;    // reset the response time
            return true;
        };

        _menuBar.onRoundSkippable += delegate()
        {
            return _currentState == TestState.AwaitingInput;
        };

        _menuBar.onDoRoundSkip += delegate()
        {
            if (_currentState != TestState.AwaitingInput)
                return false;
            // gameRunner picks up SkippingRound on its next frame and builds a new round without
            // advancing the round counter.
            _currentState = TestState.SkippingRound;
            return true;
        };

        startGame();
    }

    public override void RestartGame()
    {
        // Only a finished game can be restarted; calls made in any other state are ignored.
        if (_currentState == TestState.GameComplete)
            startGame();
    }

    protected override void OnDismissIntro()
    {
        base.OnDismissIntro();
        // Only a dismissal made while in ShowingInfo moves the game on; the round counter is set
        // from the current difficulty before the test is shown.
        if (_currentState == TestState.ShowingInfo)
        {
            _menuBar.maxRound = _currentDifficulty.numRounds;
            _menuBar.round = 1;
            _currentState = TestState.ShowingTest;
        }
    }

    void startGame()
    {
        // Order matters here. The difficulty is blended before ApplyRestartOffset reads
        // restartRankOffset from it, and _stats is replaced before gameRunner starts, so the new
        // game counts from zero.
        calculateCurrentDifficulty();

        // apply rank offset from starting the level via second chances
        _currentLevel = ApplyRestartOffset(_currentLevel, _currentDifficulty.restartRankOffset, _config.maxLevel);

        // start the game
        if (_currentSession != null)
            _currentSession.startGame();
        _stats = new Stats();
        _stats.responseTimes = new List<float>();

        _currentState = TestState.Starting;
        StartCoroutine(gameRunner());
    }

    /// <summary>
    /// Returns the layout as text, one line for each value of the first index, with cells in order
    /// of the second index.
    /// </summary>
    string printShape(char[,] shape)
    {
        string text = string.Empty;
        for (int r = 0; r < shape.GetLength(0); r++)
        {
            for (int c = 0; c < shape.GetLength(1); c++)
            {
                text += shape[r, c];
            }
            text += "\n";
        }
        return text;
    }

    // rotate a 2D array of characters in place 90 degrees clockwise
    void rotate(char[,] input)
    {
        // Moves four cells at a time around each ring, so every (i, j) in the top-left quadrant is
        // cycled once, and the centre of an odd N stays put. Example: the T layout's top row
        // becomes its right column while the centre stem stays, giving a T that points left.
        int n = input.GetLength(0); // assume input is NxN
        for (int i = 0; i < n / 2; i++)
        {
            for (int j = 0; j < ((n + 1) / 2); j++)
            {
                char temp = input[i, j];
                char bottomLeft = input[n - 1 - j, i];
                char bottomRight = input[n - 1 - i, n - 1 - j];
                char topRight = input[j, n - 1 - i];
                input[i, j] = bottomLeft;
                input[n - 1 - j, i] = bottomRight;
                input[n - 1 - i, n - 1 - j] = topRight;
                input[j, n - 1 - i] = temp;
            }
        }
    }

    // setup the test by generating the starting cells and how they're laid out + the sequence they're in
    void setupTest()
    {
        // destroy old shapes
        foreach (TouristShape shape in _placedShapes)
            NGUITools.Destroy(shape.gameObject);
        // Answer and locked shapes go back to the pool, and every pooled shape is hidden before
        // addShape below reuses them.
        _shapePool.AddRange(_answerShapes);
        _shapePool.AddRange(_lockedShapes);
        foreach (TouristShape shape in _shapePool)
            shape.gameObject.SetActive(false);
        _placedShapes.Clear();
        _answerShapes.Clear();
        _lockedShapes.Clear();

        // calculate the columns
        int total = _currentDifficulty.shapes * 4;
        int hcf;

        // divisible by 4 yields larger square
        hcf = 0;
        // Each of the three loops below is Euclid's algorithm, leaving the greatest common divisor
        // of total with 4, 6 and 8 in l, a and k.
        int l = total, i = 4;
        while (i != 0)
        {
            hcf = l % i;
            l = i;
            i = hcf;
        }

        // divisible by 6 yields vertical rectangle
        int a = total;
        i = 6;
        while (i != 0)
        {
            hcf = a % i;
            a = i;
            i = hcf;
        }
        // divisible by 8 yields horizontal rectangle
        int k = total;
        i = 8;
        while (i != 0)
        {
            hcf = k % i;
            k = i;
            i = hcf;
        }

        // Chooses k when there are more than 8 shapes and k > l, otherwise the larger of l and a.
        // Because total is a multiple of 4, l is always 4; a is 6 when shapes is a multiple of 3
        // and 2 otherwise; k is 8 for an even shape count and 4 for an odd one. Example: 6 shapes
        // give total 24, l=4, a=6, k=8, so 6.
        _grid.maxPerLine = _currentDifficulty.shapes > 8 && k > l ? k : l > a ? l : a;
        // Keeps maxPerLine no larger than total / maxPerLine. Example: 24 / 6 = 4 < 6, so 4 per
        // line and 6 lines; with 10 shapes, 40 / 8 = 5 < 8, so 5 per line and 8 lines.
        if (total / _grid.maxPerLine < _grid.maxPerLine)
            _grid.maxPerLine = total / _grid.maxPerLine;

        // columns is the number of lines and rows is the number of cells per line; both working
        // grids are indexed [column, row].
        int columns = total / _grid.maxPerLine;
        int rows = _grid.maxPerLine;
        char[,] workingGrid = new char[columns, rows];
        char[,] placeGrid = new char[columns, rows];

        // reset all cells
        foreach (TouristCell cell in _activeCells)
            cell.shape = '_';
        _activeCells.Clear();
        // bring in the cells we'll work with
        for (int x = 0; x < columns; x++)
        {
            for (int y = 0; y < rows; y++)
            {
                // Cells are taken in order, so _activeCells[x * rows + y] is grid cell (x, y), and
                // the locked-shape fill and startFallOff both rely on that mapping.
                if (!_allCells[x * rows + y].gameObject.activeSelf)
                    _allCells[x * rows + y].gameObject.SetActive(true);
                _allCells[x * rows + y].name = "cell " + x + "," + y;
                _allCells[x * rows + y].shape = '_';
                _allCells[x * rows + y].color = _gridColor;
                _allCells[x * rows + y].collider.enabled = true;
                _activeCells.Add(_allCells[x * rows + y]);
            }
        }
        // deactivate the leftover cells
        foreach (TouristCell cell in _allCells)
        {
            // Cells beyond columns * rows are hidden for this round.
            if (!_activeCells.Contains(cell))
                cell.gameObject.SetActive(false);
        }
        _grid.Reposition();

        // now reset all active cells
        foreach (TouristCell cell in _activeCells)
            cell.reset();

        // tetris time!
        List<int> firstPick = new List<int>() { 0, 1, 2, 3, 4, 5, 6 };
        // The first shape of each attempt is drawn from solution, which leaves out index 5 (the S
        // layout); later picks use all seven.
        List<int> solution = new List<int>() { 0, 1, 2, 3, 4, 6 };
        List<char[,]> results = new List<char[,]>();
        List<Vector2> offsets = new List<Vector2>();
        bool found = false;
        // Up to 1000 attempts, each starting from an empty grid; an attempt ends after 200 picks
        // or when the grid is full (found). If no attempt fills the grid, results and offsets keep
        // whatever the final attempt stored.
        int tryCount = 1000; // max number of times to try
        int j;
        while (--tryCount > -1 && !found)
        {
            for (int y = 0; y < columns; y++)
            {
                for (int x = 0; x < rows; x++)
                {
                    workingGrid[y, x] = '_';
                }
            }
            results.Clear();
            offsets.Clear();

            // lastX, lastY is the cell the next shape must cover: the first open cell in scan
            // order after the last kept placement, starting at (0, 0).
            int lastX = 0;
            int lastY = 0;
            List<int> picks = new List<int>();
            for (j = 0; j < 200 && !found; j++)
            {
                // placeGrid snapshots the grid before this pick, so a placement that leaves an
                // unfillable hole can be undone.
                for (int y = 0; y < placeGrid.GetLength(0); y++)
                {
                    for (int x = 0; x < placeGrid.GetLength(1); x++)
                    {
                        placeGrid[y, x] = workingGrid[y, x];
                    }
                }

                int placeX = lastX;
                int placeY = lastY;

                // Once picks runs out it is refilled, and the drawn index is removed, so within
                // one refill each layout is tried at most once.
                if (picks.Count == 0)  // pick a block at random
                    picks.AddRange(results.Count == 0 ? solution : firstPick);
                int index = randomValue(picks);
                picks.Remove(index);
                // Layouts in _shapeData are rotated in place below, so a layout keeps whatever
                // orientation it was left in for later picks and rounds.
                char[,] shape = _shapeData[index];

                // rot stays -1 unless one of the four orientations fits; the layout is then left
                // in that orientation.
                int rot = -1;

                int outX = -1, outY = -1;
                bool placed = false;
                // rotate back around to zero
                for (int rotation = 0; rotation < 4; rotation++)
                {
                    // reset the shape's origin in the super space
                    int offsetX = shape.GetLength(0);
                    // The anchor is the first filled cell in scan order, for example (0, 1) for
                    // the S layout as listed. Starting offsetX at the row count doubles as a
                    // not-found mark, which ends the outer loop once an anchor is set.
                    int offsetY = shape.GetLength(1);
                    for (int z = 0; z < shape.GetLength(0) && offsetX == shape.GetLength(0); z++)
                    {
                        for (int w = 0; w < shape.GetLength(1); w++)
                        {
                            if (shape[z, w] != '_')
                            {
                                offsetX = z;
                                offsetY = w;
                                break;
                            }
                        }
                    }

                    // first try to place next to the last placed shape
                    bool fits = true;
                    // First try: put the anchor on (placeX, placeY), so the target open cell gets
                    // covered. Any filled cell that lands off the grid or on an occupied cell
                    // rejects this position.
                    for (int y = 0; y < shape.GetLength(0) && fits; y++)
                    {
                        for (int x = 0; x < shape.GetLength(1) && fits; x++)
                        {
                            if (shape[y, x] == '_') continue;
                            int newX = placeX + y - offsetX;
                            int newY = placeY + x - offsetY;
                            if (newX < 0 || newY < 0 || newX >= columns || newY >= rows)
                            {
                                fits = false;
                                continue;
                            }
                            if (workingGrid[newX, newY] != '_')
                                fits = false;
                        }
                    }

                    // if we didn't fit that way, try to find a place to fit this shape
                    bool anyWay = !fits;
                    // Fallback, run only if the anchored try failed: put the layout's top-left
                    // corner on the target cell instead, which may leave the target open.
                    for (int y = 0; y < shape.GetLength(0) && anyWay; y++)
                    {
                        for (int x = 0; x < shape.GetLength(1) && anyWay; x++)
                        {
                            if (shape[y, x] == '_') continue;
                            int newX = placeX + y;
                            int newY = placeY + x;
                            if (newX < 0 || newY < 0 || newX >= columns || newY >= rows)
                            {
                                anyWay = false;
                                continue;
                            }
                            if (workingGrid[newX, newY] != '_')
                                anyWay = false;
                        }
                    }
                    // Blank cells are skipped before indexing, so blank parts of a layout hanging
                    // past the grid edge cause no out-of-range write.
                    placed = anyWay || fits;
                    if (placed)
                    {
                        // figure out which direction it fits
                        if (!fits)
                        {
                            offsetX = 0;
                            offsetY = 0;
                        }

                        for (int y = 0; y < shape.GetLength(0); y++)
                        {
                            for (int x = 0; x < shape.GetLength(1); x++)
                            {
                                int newX = placeX + y - offsetX;
                                int newY = placeY + x - offsetY;
                                if (newX < 0 || newY < 0)
                                    continue;
                                if (shape[y, x] != '_')
                                    workingGrid[newX, newY] = shape[y, x];
                            }
                        }
                        // outX, outY is where the layout's [0, 0] lands on the grid; the stored
                        // offset later adds the trimmed blank margin to it.
                        outX = placeX - offsetX;
                        outY = placeY - offsetY;
                        rot = rotation;
                        break;
                    }
                    // can't fit, rotate
                    rotate(shape);
                }
                if (rot != -1)
                {
                    // find next open space
                    bool lastPlace = true;
                    // Scans in [column, row] order for the first open cell; found stays true only
                    // if none is left, which ends both loops.
                    found = true;
                    for (int y = 0; y < columns && found; y++)
                    {
                        for (int x = 0; x < rows; x++)
                        {
                            if (workingGrid[y, x] == '_')
                            {
                                found = false;
                                // The first open cell is a one-cell hole when its neighbours at
                                // x-1 and x+1 are filled or off the grid and cell [y+1, x] is
                                // filled. Cell [y-1, x] comes earlier in the scan, so it is
                                // already filled. No four-cell shape can cover such a hole, so
                                // lastPlace becomes false.
                                if (!(x > 0 && workingGrid[y, x - 1] == '_'))
                                    if (!(x < rows - 1 && workingGrid[y, x + 1] == '_'))
                                        if (y < columns - 1 && workingGrid[y + 1, x] != '_')
                                            lastPlace = false;

                                placeX = y;
                                placeY = x;
                                break;
                            }
                        }
                    }
                    // A full grid is always kept. Otherwise, once a shape has been stored, a
                    // placement that moved the first open cell away from lastX, lastY is kept even
                    // when the hole test failed.
                    if (found)
                        lastPlace = true;
                    else if (results.Count > 0)
                        lastPlace |= !(placeX == lastX && placeY == lastY);
                    // For a rejected placement the grid is restored from placeGrid, and the next
                    // pick starts again from lastX, lastY.
                    if (!lastPlace)
                    {
                        for (int y = 0; y < columns; y++)
                        {
                            for (int x = 0; x < rows; x++)
                            {
                                workingGrid[y, x] = placeGrid[y, x];
                            }
                        }
                    }
                    else
                    {
                        lastX = placeX;
                        lastY = placeY;
                        // copy is the layout shifted so its first filled row and column sit at
                        // index 0. Example: the T rotated once has filled cells only in columns 1
                        // and 2, so minimumY is 1 and everything moves one column left.
                        char[,] copy = new char[shape.GetLength(0), shape.GetLength(1)];
                        int minimumX = shape.GetLength(0);
                        int minimumY = shape.GetLength(1);
                        for (int y = 0; y < shape.GetLength(0); y++)
                        {
                            for (int x = 0; x < shape.GetLength(1); x++)
                            {
                                copy[y, x] = '_';
                                if (shape[y, x] != '_')
                                {
                                    minimumX = Mathf.Min(minimumX, y);
                                    minimumY = Mathf.Min(minimumY, x);
                                }
                            }
                        }
                        for (int y = minimumX; y < shape.GetLength(0); y++)
                        {
                            for (int x = minimumY; x < shape.GetLength(1); x++)
                            {
                                copy[y - minimumX, x - minimumY] = shape[y, x];
                            }
                        }
                        // store a copy of the successful solution
                        results.Add(copy);
                        // offsets[i] is the grid cell of results[i][0, 0]; setupTest uses it below
                        // to pre-fill locked shapes.
                        offsets.Add(new Vector2(outX + minimumX, outY + minimumY));
                    }
                }
            }
        }
        // Colors are drawn without replacement, so the shapes in one round get distinct colors.
        // addShape runs once per result in order, which keeps _answerShapes index-aligned with
        // offsets.
        _availableColors = new List<Color>(_shapeColors);
        foreach (char[,] result in results)
        {
            _answerShapes.Add(addShape(result));
        }
        // Moves placedShapes random shapes from the answers to the locked list, removing the same
        // index from offsets to keep both lists aligned; each pass needs at least one answer left.
        for (i = 0; i < _currentDifficulty.placedShapes; i++)
        {
            int index = Random.Range(0, _answerShapes.Count);
            TouristShape shape = _answerShapes[index];
            _answerShapes.RemoveAt(index);
            Vector2 point = offsets[index];
            offsets.RemoveAt(index);
            _lockedShapes.Add(shape);
            for (int x = 0; x < shape.shape.GetLength(0); x++)
            {
                for (int y = 0; y < shape.shape.GetLength(1); y++)
                {
                    if (shape.shape[x, y] != '_')
                    {
                        // Uses the same mapping as the cell setup: column point.x + x, row point.y
                        // + y. The cell takes the shape's letter and color, its collider is turned
                        // off, and occupiedCells lets startFallOff treat it as part of the shape.
                        int xy = ((int)point.x + x) * rows + (int)point.y + y;
                        _activeCells[xy].shape = shape.shape[x, y];
                        _activeCells[xy].color = shape.color;
                        _activeCells[xy].collider.enabled = false;
                        shape.occupiedCells.Add(_activeCells[xy]);
                    }
                }
            }
            // A locked shape exists only as filled cells; its TouristShape object stays hidden.
            shape.gameObject.SetActive(false);
        }
        _answersGrid.Reposition();
    }
    // adds a sub-shape given a char array representing the shape to add
    TouristShape addShape(char[,] layout)
    {
        // Returns null once the pool is empty. Otherwise it activates the first pooled shape and
        // gives it the layout, a cleared occupiedCells list and a color not yet used this round.
        TouristShape shape = null;
        // ensure this function doesn't fail
        if (_shapePool.Count > 0)
        {
            shape = _shapePool[0];
            _shapePool.RemoveAt(0);
        }
        else
            return null;

        shape.gameObject.SetActive(true);
        shape.occupiedCells.Clear();
        shape.shape = layout;

        shape.color = randomValue(_availableColors);
        _availableColors.Remove(shape.color);

        // Names shapes 1, 2, 3 and so on, in the order their colors were taken.
        shape.name = "shape " + (_shapeColors.Length - _availableColors.Count);

        return shape;
    }

    // called when we receive a valid answer
    public void validateAnswer()
    {
        // Ignored outside AwaitingInput, so a second drop after the round is solved scores
        // nothing.
        if (_currentState != TestState.AwaitingInput) return;
        _stats.correct++;
        _stats.total++;

        // The speed ratio estRound / diff drives the streak counters. Below incorrectMult it
        // counts as slow, at or above correctMult as fast, and in between as neither. Example:
        // estRound 20 with 10 s taken gives 2, which is fast when correctMult is 1.5.
        float diff = (Time.time - _responseTime);
        if (_currentDifficulty.time.estRound / diff < _currentDifficulty.time.incorrectMult)
            _stats.currentIncorrect++;
        else if (_currentDifficulty.time.estRound / diff >= _currentDifficulty.time.correctMult)
            _stats.currentCorrect++;

        // notify of point scoring
        onScoreEvent(_grid, (int)(_currentDifficulty.score.correct +
            (_currentDifficulty.score.correct * _currentDifficulty.time.scoreMod)
            * Mathf.Max(1 -(diff / _currentDifficulty.time.estRound), -_currentDifficulty.time.penaltyClamp)), true);

        // The points above are correct + correct * scoreMod * max(1 - diff / estRound,
        // -penaltyClamp), truncated to int. Example: with correct 100, scoreMod 0.5, estRound 20
        // and penaltyClamp 0.5, 10 s gives 125, while 60 s gives max(-2, -0.5), so 75.
        evaluateScore();
        _currentState = TestState.CorrectAnswer;
    }

    /// <summary>
    /// Picking a shape up takes it off the placed list, whether or not it was on the grid.
    /// </summary>
    void onAnswerDragged(TouristShape answer)
    {
        _audioPlayer.PlayOneShot(_swapAnswersClip);
        _placedShapes.Remove(answer);
        _answersScrollView.ResetPosition();
    }

    void onAnswerReturning(TouristShape answer)
    {
        if (_placedShapes.Contains(answer))
            _audioPlayer.PlayOneShot(_incorrectClip);
    }

    /// <summary>
    /// Remove returns true only if the shape was listed, so the snap-back sound plays only for a
    /// shape that was placed.
    /// </summary>
    void onAnswerReturned(TouristShape answer)
    {
        if (_placedShapes.Remove(answer))
            _audioPlayer.PlayOneShot(_snapBackAnswerClip);
        _answersScrollView.ResetPosition();
    }

    /// <summary>
    /// Each drop re-checks every active cell, and the round counts as solved only when none holds
    /// '_'; locked cells were already filled by setupTest.
    /// </summary>
    void onAnswerDropped(TouristShape answer)
    {
        _audioPlayer.PlayOneShot(_placeAnswerClip);
        if (!_placedShapes.Contains(answer))
            _placedShapes.Add(answer);
        // validate all the cells are complete
        foreach (TouristCell cell in _activeCells)
        {
            if (cell.shape == '_')
                return;
        }
        validateAnswer();
    }

    // animation tween to remove the cells
    float startFallOff()
    {
        // Picks the round's shapes one at a time: a shape qualifies when no cell of another shape
        // remains in any of its columns at a larger first index. Each removed shape's cells are
        // cleared to '_' so the remaining shapes can qualify. Returns the last delay from fallOff,
        // which gameRunner waits on.
        int maxRows = _activeCells.Count / _grid.maxPerLine;
        float fallOffTime = _cellFallDelay;
        List<TouristShape> sorted = new List<TouristShape>();
        List<TouristShape> todo = new List<TouristShape>();
        List<TouristCell> filled = new List<TouristCell>();
        todo.AddRange(_placedShapes);
        todo.AddRange(_lockedShapes);
        // rank caps the passes at n cubed so the loop ends even if no remaining shape ever
        // qualifies; with 4 shapes that is 63 passes.
        int rank = todo.Count * todo.Count * todo.Count;
        while (todo.Count != 0 && --rank > 0)
        {
            TouristShape current = null;
            foreach (TouristShape shape in todo)
            {

                List<TouristCell> cells = new List<TouristCell>(shape.occupiedCells);
                cells.Sort(delegate(TouristCell left, TouristCell right)
                {
                    return left.transform.position.y.CompareTo(right.transform.position.y);
                });
                bool fits = true;
                foreach (TouristCell cell in cells)
                {
                    // index / maxPerLine and index % maxPerLine undo the x * rows + y mapping from
                    // setupTest, where rows equals maxPerLine.
                    int index = _activeCells.IndexOf(cell);
                    int x = index / _grid.maxPerLine;
                    int y = index % _grid.maxPerLine;
                    for (int rowCheck = x; rowCheck < maxRows && fits; rowCheck++)
                    {
                        TouristCell checker = _activeCells[rowCheck * _grid.maxPerLine + y];
                        if (!shape.occupiedCells.Contains(checker))
                        {
                            if (checker.shape != '_')
                                fits = false;
                        }
                    }
                }
                if (fits)
                {
                    current = shape;
                    break;
                }
            }
            if (current != null)
            {
                foreach (TouristCell cell in current.occupiedCells)
                    cell.shape = '_';
                filled.AddRange(current.occupiedCells);
                todo.Remove(current);
                sorted.Add(current);
            }
        }
        // rank reaches 0 only when the cap ran out with shapes still waiting; those are appended
        // in their current order.
        if (rank == 0)
            sorted.AddRange(todo);
        // When fewer shapes are being removed than the round holds, as after a skip, each shape
        // gets the base delay. Otherwise each call receives the value returned by the previous
        // one.
        foreach (TouristShape cell in sorted)
            fallOffTime = cell.fallOff(sorted.Count < _answerShapes.Count + _lockedShapes.Count ? _cellFallDelay : fallOffTime);

        // Cells not covered by any removed shape fall with the base delay.
        foreach (TouristCell cell in _activeCells)
        {
            if (filled.Contains(cell))
                continue;
            fallOffTime = cell.fallOff(_cellFallDelay);
        }
        return fallOffTime;
    }

    /// <summary>
    /// Started by startGame, this drives one whole game: each pass handles the current state and
    /// yields a frame, and after GameComplete it shows the results.
    /// </summary>
    IEnumerator gameRunner() {
        // Waits one frame before the first difficulty read.
        yield return 0;
        calculateCurrentDifficulty();
        _menuBar.scoreReset();
        _menuBar.maxRound = _currentDifficulty.numRounds;
        _menuBar.round = 1;
        _reserveTime = _config.reserveTime;
        _responseTime = 0;

        while (_currentState != TestState.GameComplete) {
            if (_currentState == TestState.Starting || _currentState == TestState.Idle) {
                calculateCurrentDifficulty();
                setupTest();
                yield return 0;
                // Only the first round waits on the info panel; OnDismissIntro moves ShowingInfo
                // on to ShowingTest.
                if (_currentState == TestState.Starting) {
                    _currentState = TestState.ShowingInfo;
                    _infoPanel.show();
                    // hide the test till we've read the info
                    // after done reading, set the test state
                }
                else
                    _currentState = TestState.ShowingTest;
            }
            else if (_currentState == TestState.ShowingTest) {
                _promptBar.enter();
                _answersScrollView.ResetPosition();
                // Cells appear with delays counting down from _cellFallDelay * count to
                // _cellFallDelay, and the answers become draggable only after the longest delay.
                // Example: 16 cells at 0.05 s start at 0.8 s, and the wait is 0.8 s.
                float delay = _cellFallDelay * _activeCells.Count;
                foreach (TouristCell cell in _activeCells) {
                    cell.show(delay);
                    delay -= _cellFallDelay;
                }
                _answersTween.PlayForward();
                foreach (TouristShape shape in _answerShapes)
                    shape.draggable = false;

                yield return new WaitForSeconds(_cellFallDelay * _activeCells.Count);

                foreach (TouristShape shape in _answerShapes) {
                    foreach (BoxCollider collider in shape.GetComponents<BoxCollider>())
                        collider.enabled = true;
                    shape.draggable = true;
                }
                // Timing starts only once the answers are usable, so the show animation is not
                // counted.
                _responseTime = Time.time;

                _currentState = TestState.AwaitingInput;
            }
            else if (_currentState == TestState.AwaitingInput) {
                // waits on user input (validateAnswer sets _currentState)
            }
            else if (_currentState == TestState.CorrectAnswer) {
                // A solved round records the shapes placed and the time since the timer last
                // restarted.
                _stats.shapesPlaced += _placedShapes.Count;
                _stats.responseTimes.Add(Time.time - _responseTime);
                _responseTime = Time.time;
                _audioPlayer.PlayOneShot(_correctClip);

                _currentState = TestState.Transitioning;
            }
            else if (_currentState == TestState.IncorrectAnswer) {
                _stats.responseTimes.Add(Time.time - _responseTime);
                _responseTime = Time.time;
                _audioPlayer.PlayOneShot(_incorrectClip);

                // This records a time but keeps the round open for more input.
                _currentState = TestState.AwaitingInput;
            }
            else if (_currentState == TestState.Transitioning) {
                foreach (TouristShape shape in _placedShapes)
                    foreach (BoxCollider collider in shape.GetComponents<BoxCollider>())
                        collider.enabled = false;
                foreach (TouristShape shape in _answerShapes)
                    foreach (BoxCollider collider in shape.GetComponents<BoxCollider>())
                        collider.enabled = false;
                // The answers are locked first; the tween and then the fall-off run in sequence
                // before the round advances, and the last round ends the game.
                _answersTween.PlayReverse();

                yield return new WaitForSeconds(_answersTween.duration);
                yield return new WaitForSeconds(startFallOff());

                if (_menuBar.round + 1 <= _menuBar.maxRound) {
                    _menuBar.round++;
                    _currentState = TestState.Idle;
                }
                else
                    _currentState = TestState.GameComplete;
            }
            else if (_currentState == TestState.SkippingRound) {
                foreach (TouristShape shape in _placedShapes)
                    foreach (BoxCollider collider in shape.GetComponents<BoxCollider>())
                        collider.enabled = false;
                foreach (TouristShape shape in _answerShapes)
                    foreach (BoxCollider collider in shape.GetComponents<BoxCollider>())
                        collider.enabled = false;
                _answersTween.PlayReverse();

                yield return new WaitForSeconds(_answersTween.duration);

                // A skip passes -1 to ApplyRestartOffset and returns to Idle without advancing the
                // round number, so a new round is built in its place.
                _currentLevel = ApplyRestartOffset(_currentLevel, -1, _config.maxLevel);
                yield return new WaitForSeconds(startFallOff());

                _currentState = TestState.Idle;
            }
            // There is no frame yield once the game is complete, so the results follow at once.
            if (_currentState != TestState.GameComplete)
                yield return 0;
        }

        _audioPlayer.PlayOneShot(_gameOverClip);
        // The end-of-game fall-off is started but not waited on.
        startFallOff();
        _promptBar.exit();

        _resultsPanel.resetStats();
        _resultsPanel.addStat("Score", _menuBar.score.ToString("N0"));
        float responseSum = 0;
        foreach (float time in _stats.responseTimes)
            responseSum += time;
        // Average of all response times, left at 0 when none were recorded. TrimStart then removes
        // leading zeros from the N2 text: 0.75 shows as ".75", while 12.50 stays "12.50".
        if (_stats.responseTimes.Count > 0)
            responseSum /= _stats.responseTimes.Count;
        _resultsPanel.addStat("Avg Response", responseSum.ToString("N2").TrimStart(new char[] { '0' }));
        _resultsPanel.addStat("Shapes Placed", _stats.shapesPlaced.ToString("N0"));
        _resultsPanel.showResults();
        // The session receives the final level and score.
        if (_currentSession != null)
            _currentSession.finishGame(_currentLevel, _menuBar.score);
    }



    /// <summary>
    /// The level-down test runs first, so it wins when both thresholds are met, and either change
    /// zeroes both streak counters. A threshold of 0 triggers on every call, and the level is then
    /// clamped to 0..maxLevel.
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
            _currentLevel = 0;
        if (_currentLevel > _config.maxLevel)
            _currentLevel = _config.maxLevel;
    }

    /// <summary>
    /// Blends the lowest and highest difficulty by progress = level / maxLevel, for example level 3
    /// of 10 gives 0.3. It is recomputed at each game start and each new round, so level changes
    /// from evaluateScore take effect at the next setupTest.
    /// </summary>
    void calculateCurrentDifficulty()
    {
        _currentLevel = Mathf.Clamp(_currentLevel, 0, _config.maxLevel);
        float progress = (float)_currentLevel / (float)_config.maxLevel;

        // apply the difficulty weights to the highest, lowest and current difficulty
        _currentDifficulty = DifficultyHelper.AverageFields(_config.lowestDifficulty, _config.highestDifficulty,
                                                            _config.difficultyWeights, progress);
        DifficultyHelper.Round(ref _currentDifficulty.levelTime, _config.levelTimeRounding);
    }
}
