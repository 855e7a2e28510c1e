/*
 * Runs a sliding-row puzzle round after round. A target pattern of colored tiles is built by
 * scrambling a random start pattern with wrapping row and column moves. The player drags rows or
 * columns of a play grid that repeats the start pattern, until its top-left block matches the
 * target. Start wires the menu-bar and tile callbacks, records slot positions and calls startGame,
 * which launches the gameRunner coroutine to step _currentState through setup, showing, waiting,
 * scoring and transitions. The tile callbacks and menu-bar delegates change _currentState from
 * outside the coroutine, and gameRunner reacts on its next frame. Each solved round is scored
 * against _currentDifficulty, evaluateScore moves _currentLevel, and calculateCurrentDifficulty
 * rebuilds the difficulty from that level before the next setup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Serialization;
using UnityEngine;

public class RubiksFace : GameFramework {
    # region Config data
    /// <summary>
    /// Settings saved to and loaded from rubiksFaceConfig.xml. evaluateScore adds levelDecrease and
    /// levelIncrease to the level, and maxLevel both bounds the level and divides it to get the
    /// difficulty position.
    /// </summary>
    [Serializable]
    public class Config : XmlConfig {
        public int levelDecrease;
        public int levelIncrease;

        /// <summary>
        /// The lowest, highest and weights fields are passed together to
        /// DifficultyHelper.AverageFields in calculateCurrentDifficulty.
        /// </summary>
        [Difficulty(DifficultyAttribute.Difficulty.Lowest)]
        public Difficulty lowestDifficulty;
        [Difficulty(DifficultyAttribute.Difficulty.Highest)]
        public Difficulty highestDifficulty;
        [Difficulty(DifficultyAttribute.Difficulty.Weights)]
        public Weights difficultyWeights;

        /// <summary>
        /// Also the divisor in calculateCurrentDifficulty, so reaching this level gives a
        /// difficulty position of 1.
        /// </summary>
        [Tooltip("The maximum difficulty level")]
        public int maxLevel = 50;

        /// <summary>
        /// One full set of tuning values. _currentDifficulty is an instance of this class, rebuilt
        /// from the level before each round is set up.
        /// </summary>
        [Serializable]
        public class Difficulty {
            // Common settings
            public int ColorCount;
            /// <summary>
            /// Number of accepted scramble moves setupTest tries to apply. ColorCount is clamped to
            /// 2..number of _tileColors before use.
            /// </summary>
            public int Swaps;
            public Timing time;

            [Serializable]
            public class Timing {
                [Tooltip("Estimated round time")]
                public int estRound;

                /// <summary>
                /// Scales how far the time factor moves a round's score above or below
                /// correctScore.
                /// </summary>
                [Tooltip("Score modifier")]
                public float scoreMod;

                /// <summary>
                /// In the score formula the time factor 1 - roundTime / estRound is floored at
                /// minus this value. The lowest possible score is therefore correctScore * (1 -
                /// scoreMod * penaltyClamp).
                /// </summary>
                [Tooltip("Percentage difference for 'incorrect' answer")]
                public float penaltyClamp;

                /// <summary>
                /// A solved round adds to the correct streak when estRound / roundTime is at least
                /// this value.
                /// </summary>
                [Tooltip("Percentage difference needed for 'correct' answer")]
                public float correctMult;

                /// <summary>
                /// A solved round adds to the incorrect streak when estRound / roundTime is below
                /// this value. That test runs first, and a ratio between the two multipliers counts
                /// as neither.
                /// </summary>
                [Tooltip("Percentage difference for 'incorrect' answer")]
                public float incorrectMult;
            }

            // Advance
            public int levelDown;
            /// <summary>
            /// evaluateScore compares the running correct and incorrect streaks against levelUp and
            /// levelDown.
            /// </summary>
            public int levelUp;

            [TooltipRange("Length of each game in seconds", 10, 600)]
            public float levelTime;

            // Session only
            public float timeToComplete;
            /// <summary>
            /// correctScore is the base points for a solved round, and numRounds becomes the menu
            /// bar's maxRound.
            /// </summary>
            public int correctScore;
            public int numRounds;
            public int restartRankOffset; // How many indexes to move back on restart
        }

        /// <summary>
        /// Holds an AnimationCurve for each field of Difficulty, with the same names and including
        /// the nested Timing block. It goes to AverageFields along with the lowest and highest
        /// sets.
        /// </summary>
        [Serializable]
        public class Weights {
            // Common settings
            public AnimationCurve ColorCount;
            public AnimationCurve Swaps;
            public Timing time;
            [Serializable]
            public class Timing {
                public AnimationCurve estRound;
                public AnimationCurve scoreMod;
                public AnimationCurve penaltyClamp;
                public AnimationCurve correctMult;
                public AnimationCurve incorrectMult;
            }

            // Advance
            public AnimationCurve levelDown;
            public AnimationCurve levelUp;
            public AnimationCurve levelTime;

            // Session Only
            public AnimationCurve timeToComplete;
            public AnimationCurve correctScore;
            public AnimationCurve numRounds;
            public AnimationCurve restartRankOffset; // How many indexes to move back on restart
        }
    }
# endregion

    /// <summary>
    /// Per-game tallies, created fresh by startGame. currentCorrect and currentIncorrect are
    /// streaks that evaluateScore zeroes whenever the level changes, while correct and incorrect
    /// keep running. responseTimes gets one entry per solved round and feeds the average shown on
    /// the results panel.
    /// </summary>
    private class Stats {
        // Advance
        public int currentCorrect;
        public int currentIncorrect;

        // Results
        public int correct;
        public int incorrect;
        public int total;

        public List<float> responseTimes;

        // Specific
        public int shapesPlaced;
    }

    /// <summary>
    /// States of the gameRunner loop. ShowingInfo, AwaitingInput and IncorrectAnswer do nothing
    /// inside the loop; they wait for OnDismissIntro, a tile drop or a menu-bar action to move the
    /// state on.
    /// </summary>
    private enum TestState {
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

    [HideInInspector]
    public Config _config;
    /// <summary>
    /// Rebuilt by calculateCurrentDifficulty. setupTest writes the clamped ColorCount back into it.
    /// </summary>
    public Config.Difficulty _currentDifficulty;
    /// <summary>
    /// Shared by the coroutine, the tile callbacks and the menu-bar delegates. Reset and skip act
    /// only while it is AwaitingInput.
    /// </summary>
    private TestState _currentState;

    private Stats _stats;

    public UIGrid _answerGrid;
    /// <summary>
    /// Start picks these out of the grid's TweenPosition components: tweenGroup 0 is taken as the
    /// show tween, and any other group as the hide tween.
    /// </summary>
    private TweenPosition _answerGridShowTween;
    private TweenPosition _answerGridHideTween;
    /// <summary>
    /// Target tiles, sorted by name in Start and read row-major as y * n + x, where n is
    /// _answerGrid.maxPerLine.
    /// </summary>
    private RubiksTile[] _answerTiles;

    /// <summary>
    /// The play grid is square, with _tilesGrid.maxPerLine slots per side. Its colors repeat the
    /// answer-sized pattern through the modulo in setStartColors.
    /// </summary>
    public UIGrid _tilesGrid;
    private TweenPosition _tilesGridShowTween;
    private TweenPosition _tilesGridHideTween;
    private RubiksTile[] _allTiles;

    /// <summary>
    /// _lastTileLocations holds the local position of each slot [y, x] and is fixed after Start.
    /// _lastTileLayout keeps the tile order from Start. _currentTileLayout records which tile sits
    /// in each slot now and is rewritten on every drop.
    /// </summary>
    private Vector3[,] _lastTileLocations;
    private RubiksTile[,] _lastTileLayout;
    private RubiksTile[,] _currentTileLayout;

    private Vector4 _tileBounds; // Starting from top left. Start X, start Y, end X, end Y

    public Color[] _tileColors;
    /// <summary>
    /// Color indices of the unscrambled pattern from setupTest. The play grid is painted from it
    /// when a round is set up and again on a menu-bar reset.
    /// </summary>
    private int[,] _startColors;

    public AudioClip _slideClip;
    public AudioClip _correctClip;
    public AudioClip _incorrectClip;
    public AudioClip _gameOverClip;

    public float _delayBetweenRounds;

    /// <summary>
    /// Time.time at the start of the current attempt. It is set when the round is shown, when it is
    /// solved and on a reset.
    /// </summary>
    private float _responseTime;

    [ContextMenu("Save Config Now")]
    protected override void SaveConfig() {
        _config.Save<Config>("rubiksFaceConfig.xml");
    }

    [ContextMenu("Load Config Now")]
    protected override void LoadConfig() {
        // When Load returns null, the current _config is kept.
        Config c = _config.Load<Config>("rubiksFaceConfig.xml", "lowestDifficulty", "highestDifficulty", "difficultyWeights");
        if (c != null) {
            _config = c;
        }
    }

    public override void RestartGame() {
        // Only a finished game restarts. By then gameRunner has left its loop and run to its end,
        // so two runners never overlap.
        if (_currentState == TestState.GameComplete) {
            startGame();
        }
    }

    protected override void OnDismissIntro() {
        base.OnDismissIntro();

        // Only the first round goes through ShowingInfo. gameRunner waits in that state until this
        // moves it to ShowingTest.
        if (_currentState == TestState.ShowingInfo) {
            _menuBar.maxRound = _currentDifficulty.numRounds;
            _menuBar.round = 1;
            _currentState = TestState.ShowingTest;
        }
    }

    private void Start() {
        _promptBar.text = Localization.Get("Prompt_RubiksFace");

        // The menu bar asks whether reset and skip are allowed. Both are refused during a drag, a
        // spring settle or a transition.
        _menuBar.onRoundResettable += delegate {
            return _currentState == TestState.AwaitingInput;
        };

        _menuBar.onDoRoundReset += delegate {
            if (_currentState != TestState.AwaitingInput) {
                return false;
            }

            // Repaints the play slots from _startColors without moving any tile. The response
            // timer restarts so the round time counts from the reset.
            setStartColors();

            _responseTime = Time.time;

            return true;
        };

        _menuBar.onRoundSkippable += delegate {
            return _currentState == TestState.AwaitingInput;
        };

        _menuBar.onDoRoundSkip += delegate {
            if (_currentState != TestState.AwaitingInput) {
                return false;
            }

            // gameRunner picks up SkippingRound on its next frame, hides the grids and sets up a
            // new round without advancing the round number.
            _currentState = TestState.SkippingRound;

            return true;
        };

        foreach (TweenPosition tween in _answerGrid.GetComponents<TweenPosition>()) {
            if (tween.tweenGroup == 0) { // Show
                _answerGridShowTween = tween;
            } else {
                _answerGridHideTween = tween;
            }
        }

        foreach (TweenPosition tween in _tilesGrid.GetComponents<TweenPosition>()) {
            if (tween.tweenGroup == 0) { // Show
                _tilesGridShowTween = tween;
            } else {
                _tilesGridHideTween = tween;
            }
        }

        // Sorting by name gives _answerTiles the order used by the y * n + x indexing in setupTest
        // and onTileDropped.
        _answerTiles = _answerGrid.GetComponentsInChildren<RubiksTile>();
        Array.Sort(_answerTiles, delegate(RubiksTile left, RubiksTile right) {
            return left.name.CompareTo(right.name);
        });

        _allTiles = _tilesGrid.GetComponentsInChildren<RubiksTile>();

        _lastTileLayout = new RubiksTile[_tilesGrid.maxPerLine, _tilesGrid.maxPerLine];
        _lastTileLocations = new Vector3[_tilesGrid.maxPerLine, _tilesGrid.maxPerLine];
        _currentTileLayout = new RubiksTile[_tilesGrid.maxPerLine, _tilesGrid.maxPerLine];

        int x = 0;
        int y = 0;
        // Children are numbered row-major in the order GetComponentsInChildren returns them. With
        // 4 per line, the sixth tile gets y 1, x 1 and the name "tile 1 1". Each tile's child
        // label is destroyed and its drag, drop and move events are wired here.
        foreach (RubiksTile tile in _allTiles) {
            tile.index.x = x;
            tile.index.y = y;
            tile.name = "tile " + y + " " + x;
            Destroy(tile.GetComponentInChildren<UILabel>().gameObject);

            _lastTileLayout[y, x] = tile;

            if (++x == _tilesGrid.maxPerLine) {
                x = 0;
                y++;
            }

            tile.onTileDragged += onTileDragged;
            tile.onTileDropped += onTileDropped;
            tile.onTileMoved += onTileMoved;
        }

        // Names compare as strings, so this sort is row-major only while maxPerLine is at most 10.
        Array.Sort(_allTiles, delegate(RubiksTile left, RubiksTile right) {
            return left.name.CompareTo(right.name);
        });

        // Reposition lays the children out before their local positions are recorded as slot
        // locations.
        _tilesGrid.Reposition();

        foreach (RubiksTile tile in _allTiles) {
            _lastTileLocations[tile.index.y, tile.index.x] = tile.transform.localPosition;
        }

        // Bounds are taken from the top-left and bottom-right slot positions. onTileMoved wraps
        // tiles against them, so they must be read after Reposition.
        _tileBounds = new Vector4(_lastTileLocations[0, 0].x, _lastTileLocations[0, 0].y,
                                  _lastTileLocations[_tilesGrid.maxPerLine - 1, _tilesGrid.maxPerLine - 1].x,
                                  _lastTileLocations[_tilesGrid.maxPerLine - 1, _tilesGrid.maxPerLine - 1].y);

        // Both layouts start with the same tile references. Only _currentTileLayout changes after
        // this.
        Array.Copy(_lastTileLayout, _currentTileLayout, _lastTileLayout.Length);

        startGame();
    }

    private void startGame() {
        // Rewinds both show tweens so the first ShowingTest plays them forward from their start.
        _tilesGridShowTween.ResetToBeginning();
        _answerGridShowTween.ResetToBeginning();

        calculateCurrentDifficulty();
        // startGame runs from both Start and RestartGame, so every new game begins from the offset
        // level.
        _currentLevel = ApplyRestartOffset(_currentLevel, _currentDifficulty.restartRankOffset, _config.maxLevel);

        if (_currentSession != null) {
            _currentSession.startGame();
        }

        // Stats start fresh for each game; the menu-bar score is reset later in gameRunner.
        _stats = new Stats();
        _stats.responseTimes = new List<float>();

        _currentState = TestState.Starting;
        StartCoroutine(gameRunner());
    }

    /// <summary>
    /// Shifts row y one place left with wrap-around, reading prevColors and writing colors. The
    /// wrapped value is read from colors before any write, so both arrays must hold the same row on
    /// entry. Example: [a, b, c] becomes [b, c, a].
    /// </summary>
    private void rotateLeft(int[,] colors, int[,] prevColors, int y) {
        int temp = colors[y, 0];
        for (int i = 1; i < _answerGrid.maxPerLine; i++) {
            colors[y, i - 1] = prevColors[y, i];
        }
        colors[y, _answerGrid.maxPerLine - 1] = temp;
    }

    /// <summary>
    /// Mirror of rotateLeft with the same precondition: [a, b, c] becomes [c, a, b].
    /// </summary>
    private void rotateRight(int[,] colors, int[,] prevColors, int y) {
        int temp = colors[y, _answerGrid.maxPerLine - 1];
        for (int i = 0; i < _answerGrid.maxPerLine - 1; i++) {
            colors[y, i + 1] = prevColors[y, i];
        }
        colors[y, 0] = temp;
    }

    /// <summary>
    /// Column x moves up one place; the top value wraps to the bottom.
    /// </summary>
    private void rotateUp(int[,] colors, int[,] prevColors, int x) {
        int temp = colors[0, x];
        for (int i = 1; i < _answerGrid.maxPerLine; i++) {
            colors[i - 1, x] = prevColors[i, x];
        }
        colors[_answerGrid.maxPerLine - 1, x] = temp;
    }

    /// <summary>
    /// Column x moves down one place; the bottom value wraps to the top.
    /// </summary>
    private void rotateDown(int[,] colors, int[,] prevColors, int x) {
        int temp = colors[_answerGrid.maxPerLine - 1, x];
        for (int i = 0; i < _answerGrid.maxPerLine - 1; i++) {
            colors[i + 1, x] = prevColors[i, x];
        }
        colors[0, x] = temp;
    }

    private void setupTest() {
        // curColors holds the scramble in progress, and prevColors1 the state before the current
        // move. prevColors2 receives that state shifted two steps in the opposite direction, and
        // prevColors3 is scratch space for the second shift.
        int[,] curColors = new int[_answerGrid.maxPerLine, _answerGrid.maxPerLine];
        int[,] prevColors1 = new int[_answerGrid.maxPerLine, _answerGrid.maxPerLine];
        int[,] prevColors2 = new int[_answerGrid.maxPerLine, _answerGrid.maxPerLine];
        int[,] prevColors3 = new int[_answerGrid.maxPerLine, _answerGrid.maxPerLine];

        int swapCount = 0;

        // Clamped in place, so with 5 tile colors a ColorCount of 7 becomes 5 and a ColorCount of
        // 1 becomes 2.
        _currentDifficulty.ColorCount = Mathf.Clamp(_currentDifficulty.ColorCount, 2, _tileColors.Length);

        // The first ColorCount entries are 0..ColorCount-1 so each color appears at least once,
        // and the rest of the n*n cells are random. With n = 3 and 4 colors, 4 fixed and 5 random
        // indices are shuffled together.
        List<int> indices = new List<int>();
        for (int i = 0; i < _currentDifficulty.ColorCount; i++) {
            indices.Add(i);
        }
        for (int i = indices.Count; i < _answerGrid.maxPerLine * _answerGrid.maxPerLine; i++) {
            indices.Add(UnityEngine.Random.Range(0, _currentDifficulty.ColorCount));
        }
        shuffle(indices);

        for (int y = 0; y < _answerGrid.maxPerLine; y++) {
            for (int x = 0; x < _answerGrid.maxPerLine; x++) {
                curColors[y, x] = indices[y * _answerGrid.maxPerLine + x];
            }
        }

        _startColors = new int[_answerGrid.maxPerLine, _answerGrid.maxPerLine];
        Array.Copy(curColors, _startColors, curColors.Length);

        Array.Copy(curColors, prevColors1, curColors.Length);
        Array.Copy(curColors, prevColors2, curColors.Length);
        Array.Copy(curColors, prevColors3, curColors.Length);

        // Records the start state and every accepted state, so a move that returns to any of them
        // is rejected.
        List<int[,]> prevStates = new List<int[,]>();
        prevStates.Add(_startColors);

        // prevMove is the last attempted move, accepted or not, and twoMovesAgo is the last
        // accepted one. A move string equal to either is skipped before it is applied.
        string prevMove = string.Empty;
        string twoMovesAgo = string.Empty;
        // Capped at 1000 attempts. If enough new states are not found, the loop ends with fewer
        // than Swaps accepted moves.
        for (int sanityCheck = 0; sanityCheck < 1000; sanityCheck++) {
            // Keep track of the move
            string move = string.Empty;

            // A move is a row or column index plus a direction, kept as a string such as "_2_L_"
            // for comparison.
            int index = UnityEngine.Random.Range(0, _answerGrid.maxPerLine);

            // Do a random move
            switch (UnityEngine.Random.Range(0, 4)) {
                case 0: {
                        move += "_" + index + "_L_";
                        if (move == prevMove || move == twoMovesAgo) {
                            continue;
                        }

                        // curColors takes the move, while prevColors2 takes the pre-move state
                        // rotated twice the other way, using prevColors3 as the copy it reads
                        // from.
                        rotateLeft(curColors, prevColors1, index);

                        rotateRight(prevColors2, prevColors1, index);
                        Array.Copy(prevColors2, prevColors3, prevColors3.Length);
                        rotateRight(prevColors2, prevColors3, index);

                        break;
                    }
                case 1: {
                        move += "_" + index + "_R_";
                        if (move == prevMove || move == twoMovesAgo) {
                            continue;
                        }

                        rotateRight(curColors, prevColors1, index);

                        rotateLeft(prevColors2, prevColors1, index);
                        Array.Copy(prevColors2, prevColors3, prevColors3.Length);
                        rotateLeft(prevColors2, prevColors3, index);

                        break;
                    }
                case 2: {
                        move += "_" + index + "_U_";
                        if (move == prevMove || move == twoMovesAgo) {
                            continue;
                        }

                        rotateUp(curColors, prevColors1, index);

                        rotateDown(prevColors2, prevColors1, index);
                        Array.Copy(prevColors2, prevColors3, prevColors3.Length);
                        rotateDown(prevColors2, prevColors3, index);

                        break;
                    }
                case 3: {
                        move += "_" + index + "_D_";
                        if (move == prevMove || move == twoMovesAgo) {
                            continue;
                        }

                        rotateDown(curColors, prevColors1, index);

                        rotateUp(prevColors2, prevColors1, index);
                        Array.Copy(prevColors2, prevColors3, prevColors3.Length);
                        rotateUp(prevColors2, prevColors3, index);

                        break;
                    }
            }

            prevMove = move;
            
            // The move is rejected if either curColors or prevColors2 equals any recorded state.
            bool isPrevMove = false;
            foreach (int[,] state in prevStates) {
                bool algo1 = true;
                for (int y = 0; y < _answerGrid.maxPerLine; y++) {
                    for (int x = 0; x < _answerGrid.maxPerLine; x++) {
                        algo1 &= curColors[y, x] == state[y, x];
                    }
                }
                
                bool algo2 = true;
                for (int y = 0; y < _answerGrid.maxPerLine; y++) {
                    for (int x = 0; x < _answerGrid.maxPerLine; x++) {
                        algo2 &= prevColors2[y, x] == state[y, x];
                    }
                }
                
                isPrevMove |= algo1 || algo2;
            }

            // The count rises before it is tested, so the loop stops after the first accepted move
            // even when Swaps is 0 or less.
            if (!isPrevMove) {
                twoMovesAgo = move;

                if (++swapCount >= _currentDifficulty.Swaps) {
                    break;
                }

                // The accepted state becomes the base for the next move. It is stored as a fresh
                // array because curColors keeps changing.
                Array.Copy(curColors, prevColors1, curColors.Length);
                Array.Copy(curColors, prevColors2, curColors.Length);
                Array.Copy(curColors, prevColors3, curColors.Length);

                int[,] temp = new int[_answerGrid.maxPerLine, _answerGrid.maxPerLine];
                Array.Copy(curColors, temp, temp.Length);
                prevStates.Add(temp);
            } else {
                // A rejected move is undone by copying the pre-move state back into every working
                // array.
                Array.Copy(prevColors1, curColors, curColors.Length);
                Array.Copy(prevColors1, prevColors2, curColors.Length);
                Array.Copy(prevColors1, prevColors3, curColors.Length);
            }
        }

        // The answer grid shows the scrambled colors while the play grid gets the start pattern.
        // The player's drags must turn one into the other.
        for (int y = 0; y < _answerGrid.maxPerLine; y++) {
            for (int x = 0; x < _answerGrid.maxPerLine; x++) {
                _answerTiles[y * _answerGrid.maxPerLine + x].color = _tileColors[curColors[y, x]];
            }
        }

        setStartColors();
    }

    /// <summary>
    /// Paints by slot through _currentTileLayout, repeating the n×n start pattern. With n = 3 and 5
    /// slots per line, slot (4, 3) takes start color (1, 0).
    /// </summary>
    private void setStartColors() {
        for (int y = 0; y < _tilesGrid.maxPerLine; y++) {
            int yI = y % _answerGrid.maxPerLine;
            for (int x = 0; x < _tilesGrid.maxPerLine; x++) {
                int xI = x % _answerGrid.maxPerLine;
                _currentTileLayout[y, x].color = _tileColors[_startColors[yI, xI]];
            }
        }
    }

    /// <summary>
    /// Editor context-menu helper that numbers and names the play tiles row-major like Start does.
    /// It neither removes labels nor wires events, and it repositions the grid afterwards.
    /// </summary>
    [ContextMenu("blah")]
    private void indexAndNameTiles() {
        int x = 0;
        int y = 0;
        foreach (RubiksTile tile in _tilesGrid.GetComponentsInChildren<RubiksTile>()) {
            tile.index.x = x;
            tile.index.y = y;
            tile.name = "tile " + y + " " + x;

            if (++x == _tilesGrid.maxPerLine) {
                x = 0;
                y++;
            }
        }

        _tilesGrid.Reposition();
    }

    /// <summary>
    /// Returns the tiles that move with the dragged one, leaving out the dragged tile itself. A
    /// vertical drag takes every tile in a column whose x matches modulo n, and a horizontal drag
    /// every tile in a row whose y matches modulo n. With n = 3 on a 6-wide grid, dragging column 1
    /// also moves column 4.
    /// </summary>
    private List<RubiksTile> onTileDragged(RubiksTile tile) {
        List<RubiksTile> linkedTiles = new List<RubiksTile>();

        if (tile.restriction == UIDragDropItem.Restriction.Vertical) {
            for (int y = 0; y < _tilesGrid.maxPerLine; y++) {
                for (int x = 0; x < _tilesGrid.maxPerLine; x++) {
                    if (tile.index.x == x && tile.index.y == y) { // Don't add & affect the current tile
                        continue;
                    }

                    if (tile.index.x % _answerGrid.maxPerLine == x % _answerGrid.maxPerLine) {
                        linkedTiles.Add(_currentTileLayout[y, x]);
                    }
                }
            }
        }

        if (tile.restriction == UIDragDropItem.Restriction.Horizontal) {
            for (int y = 0; y < _tilesGrid.maxPerLine; y++) {
                for (int x = 0; x < _tilesGrid.maxPerLine; x++) {
                    if (tile.index.x == x && tile.index.y == y) { // Don't add & affect the current tile
                        continue;
                    }

                    if (tile.index.y % _answerGrid.maxPerLine == y % _answerGrid.maxPerLine) {
                        linkedTiles.Add(_currentTileLayout[y, x]);
                    }
                }
            }
        }

        // Leftover springs are removed, and only the dragged tile stays interactable until its
        // drop settles.
        foreach (RubiksTile t in _allTiles) {
            NGUITools.Destroy(t.GetComponent<SpringPosition>());
            t.interactable = t == tile;
        }

        // IncorrectAnswer is a holding state here. gameRunner does nothing in it and the menu bar
        // refuses reset and skip, until the settled drop sets AwaitingInput or CorrectAnswer.
        _currentState = TestState.IncorrectAnswer;

        return linkedTiles;
    }

    /// <summary>
    /// Wraps a tile across the grid when a move would reach the outer slot, shifting the delta by
    /// the span plus one cell. Example with slots at x 0 to 400 and cellWidth 100: a tile at 390
    /// moved +20 reaches 410, so delta becomes 20 + 0 - 400 - 100 = -480 and the tile lands at -90.
    /// Only one axis is corrected per call.
    /// </summary>
    private Vector2 onTileMoved(RubiksTile tile, Vector2 delta) {
        Vector3 endPos = tile.transform.localPosition + (Vector3)delta;

        if (delta.x > 0 && endPos.x >= _tileBounds.z) { // Snap to left
            delta.x += _tileBounds.x - _tileBounds.z - _tilesGrid.cellWidth;
        } else if (delta.x < 0 && endPos.x <= _tileBounds.x) { // Snap to right
            delta.x += _tileBounds.z - _tileBounds.x + _tilesGrid.cellWidth;
        } else if (delta.y < 0 && endPos.y <= _tileBounds.w) { // Snap to top
            delta.y += _tileBounds.y - _tileBounds.w + _tilesGrid.cellHeight;
        } else if (delta.y > 0 && endPos.y >= _tileBounds.y) { // Snap to bottom
            delta.y += _tileBounds.w - _tileBounds.y - _tilesGrid.cellHeight;
        }

        return delta;
    }

    /// <summary>
    /// Returns the moved tiles to slots. The dragged tile joins its linked tiles and all are sorted
    /// along the drag axis. In each row or column, the sorted order then gives every tile its new
    /// index, spring target and layout entry.
    /// </summary>
    private void onTileDropped(RubiksTile tile, List<RubiksTile> linkedTiles) {
        bool rotatedProperly = true;
        linkedTiles.Add(tile);

        // Sorted left to right, so each row's tiles take slots 0, 1, 2 and so on in screen order.
        if (tile.restriction == UIDragDropItem.Restriction.Horizontal) {
            linkedTiles.Sort(delegate(RubiksTile left, RubiksTile right) {
                return left.transform.localPosition.x.CompareTo(right.transform.localPosition.x);
            });

            for (int y = 0; y < _tilesGrid.maxPerLine; y++) {
                List<RubiksTile> tilesInLine = new List<RubiksTile>();
                foreach (RubiksTile t in linkedTiles) {
                    if (t.index.y == y) {
                        tilesInLine.Add(t);
                    }
                }

                for (int x = 0; x < tilesInLine.Count; x++) {
                    rotatedProperly = tilesInLine[x].index.x != x;
                    tilesInLine[x].index.x = x;
                    SpringPosition.Begin(tilesInLine[x].gameObject, _lastTileLocations[y, x], 15f);
                    _currentTileLayout[y, x] = tilesInLine[x];
                }
            }
        } else if (tile.restriction == UIDragDropItem.Restriction.Vertical) {
            // Sorted by descending y, which is top to bottom.
            linkedTiles.Sort(delegate(RubiksTile left, RubiksTile right) {
                return right.transform.localPosition.y.CompareTo(left.transform.localPosition.y);
            });

            for (int x = 0; x < _tilesGrid.maxPerLine; x++) {
                List<RubiksTile> tilesInLine = new List<RubiksTile>();
                foreach (RubiksTile t in linkedTiles) {
                    if (t.index.x == x) {
                        tilesInLine.Add(t);
                    }
                }

                for (int y = 0; y < tilesInLine.Count; y++) {
                    rotatedProperly = tilesInLine[y].index.y != y;
                    tilesInLine[y].index.y = y;
                    SpringPosition.Begin(tilesInLine[y].gameObject, _lastTileLocations[y, x], 15f);
                    _currentTileLayout[y, x] = tilesInLine[y];
                }
            }
        }

        if (rotatedProperly) {
            _stats.shapesPlaced++;
        }

        tile.interactable = false;
        // When the dragged tile's spring finishes, every tile is snapped to its spring target, the
        // springs are removed and input is enabled again.
        tile.GetComponent<SpringPosition>().onFinished += delegate {
            foreach (RubiksTile t in _allTiles) {
                SpringPosition spring = t.GetComponentInChildren<SpringPosition>();
                if (spring != null) {
                    t.transform.localPosition = spring.target;
                    Destroy(spring);
                }
                t.interactable = true;
            }

            // Colors are compared rather than tiles, so any arrangement showing the target pattern
            // in the top-left n×n slots counts as solved.
            bool answerCorrect = true;
            for (int y = 0; y < _answerGrid.maxPerLine; y++) {
                for (int x = 0; x < _answerGrid.maxPerLine; x++) {
                    answerCorrect &= _answerTiles[y * _answerGrid.maxPerLine + x].color.Equals(_currentTileLayout[y, x].color);
                }
            }

            if (answerCorrect) {
                _currentState = TestState.CorrectAnswer;
            } else {
                _currentState = TestState.AwaitingInput;
            }
        };
    }

    /// <summary>
    /// Drives a whole game one frame at a time. The first yield puts the difficulty and menu-bar
    /// setup one frame after startGame.
    /// </summary>
    private IEnumerator gameRunner() {
        yield return 0;

        calculateCurrentDifficulty();

        _menuBar.scoreReset();
        _menuBar.maxRound = _currentDifficulty.numRounds;
        _menuBar.round = 1;

        _responseTime = 0;

        // Each pass handles the current state and then waits a frame, except once GameComplete is
        // set.
        while (_currentState != TestState.GameComplete) {
            switch (_currentState) {
                case TestState.Starting:
                case TestState.Idle: {
                        // Recalculated each round because evaluateScore or a skip may have changed
                        // _currentLevel.
                        calculateCurrentDifficulty();

                        setupTest();

                        yield return 0; // Prevent the tween from happening too early

                        // Only the first round shows the info panel; later rounds go straight to
                        // ShowingTest.
                        if (_currentState == TestState.Starting) {
                            _currentState = TestState.ShowingInfo;
                            _infoPanel.show();
                        } else {
                            _currentState = TestState.ShowingTest;
                        }

                        break;
                    }
                case TestState.ShowingTest: {
                        _promptBar.enter();

                        _answerGridShowTween.ResetToBeginning();
                        _answerGridShowTween.PlayForward();
                        _tilesGridShowTween.ResetToBeginning();
                        _tilesGridShowTween.PlayForward();

                        // The round time is measured from here, after the show tweens start.
                        _responseTime = Time.time;

                        _currentState = TestState.AwaitingInput;

                        break;
                    }
                case TestState.AwaitingInput: {
                        break;
                    }
                case TestState.CorrectAnswer: {
                        float roundTime = Time.time - _responseTime;
                        _stats.responseTimes.Add(roundTime);
                        _responseTime = Time.time;

                        _audioPlayer.PlayOneShot(_correctClip);

                        // Example with correctScore 100, scoreMod 0.5, estRound 10 and
                        // penaltyClamp 0.5: a 5-second solve gives 100 + 100 * 0.5 * 0.5 = 125. A
                        // 30-second solve gives a factor of -2, floored to -0.5, so the score is
                        // 75. The cast truncates.
                        int roundScore = (int)(_currentDifficulty.correctScore + (_currentDifficulty.correctScore * _currentDifficulty.time.scoreMod * Mathf.Max(1f - (roundTime / _currentDifficulty.time.estRound), -_currentDifficulty.time.penaltyClamp)));

                        // With estRound 10 and a 20-second solve, the ratio is 0.5. If
                        // incorrectMult is 0.75, this counts toward the incorrect streak even
                        // though the round was solved.
                        if (_currentDifficulty.time.estRound / roundTime < _currentDifficulty.time.incorrectMult) {
                            _stats.currentIncorrect++;
                            _stats.incorrect++;
                        } else if (_currentDifficulty.time.estRound / roundTime >= _currentDifficulty.time.correctMult) {
                            _stats.currentCorrect++;
                            _stats.correct++;
                        }

                        onScoreEvent(null, roundScore, true);

                        // Evaluate score
                        evaluateScore();

                        // The tiles bounce for a fixed 1.5 seconds before the grids are hidden.
                        foreach (RubiksTile tile in _allTiles) {
                            tile.Bounce();
                        }
                        yield return new WaitForSeconds(1.5f);
                        foreach (RubiksTile tile in _allTiles) {
                            tile.StopBouncing();
                        }

                        _currentState = TestState.Transitioning;
                        break;
                    }
                case TestState.IncorrectAnswer: {
                        break;
                    }
                case TestState.Transitioning: {
                        _tilesGridHideTween.ResetToBeginning();
                        _tilesGridHideTween.PlayForward();
                        _answerGridHideTween.ResetToBeginning();
                        _answerGridHideTween.PlayForward();
                        
                        yield return new WaitForSeconds(_answerGridHideTween.duration + _delayBetweenRounds);

                        // The round number advances only here, so a skipped round keeps its
                        // number.
                        if (_menuBar.round + 1 <= _menuBar.maxRound) {
                            foreach (RubiksTile tile in _allTiles) {
                                tile.collider.enabled = true;
                            }
                            _menuBar.round++;
                            _currentState = TestState.Idle;
                        } else {
                            _currentState = TestState.GameComplete;
                            break;
                        }

                        break;
                    }
                case TestState.SkippingRound: {
                        _tilesGridHideTween.ResetToBeginning();
                        _tilesGridHideTween.PlayForward();
                        _answerGridHideTween.ResetToBeginning();
                        _answerGridHideTween.PlayForward();

                        // Moves the level by restartRankOffset within 0..maxLevel.
                        _currentLevel = ApplyRestartOffset(_currentLevel, _currentDifficulty.restartRankOffset, _config.maxLevel);
                        
                        yield return new WaitForSeconds(_answerGridHideTween.duration + _delayBetweenRounds);
                        foreach (RubiksTile tile in _allTiles) {
                            tile.collider.enabled = true;
                        }

                        _currentState = TestState.Idle;

                        break;
                    }
                case TestState.GameComplete: {
                        // Stop this loop to finish the game
                        break;
                    }
            }

            if (_currentState != TestState.GameComplete) {
                yield return 0;
            }
        }

        // Only solved rounds add response times, so the average covers solved rounds alone.
        _audioPlayer.PlayOneShot(_gameOverClip);

        _promptBar.exit();

        // Display the results
        _resultsPanel.resetStats();
        _resultsPanel.addStat("Score", _menuBar.score.ToString("N0"));
        float responseSum = 0;
        foreach (float time in _stats.responseTimes) {
            responseSum += time;
        }
        if (_stats.responseTimes.Count > 0) {
            responseSum /= _stats.responseTimes.Count;
        }
        // N2 with leading zeros trimmed turns 0.75 into ".75". With no solved round, the average
        // stays 0 and prints ".00".
        _resultsPanel.addStat("Avg Response", responseSum.ToString("N2").TrimStart(new char[] { '0' }));
        _resultsPanel.addStat("Shapes Placed", _stats.shapesPlaced.ToString("N0"));
        _resultsPanel.showResults();

        if (_currentSession != null) {
            _currentSession.finishGame(_currentLevel, _menuBar.score);
        }
    }

    /// <summary>
    /// The incorrect streak is checked first. Reaching levelDown or levelUp zeroes both streaks and
    /// adds levelDecrease or levelIncrease, then the level is held within 0..maxLevel. Example:
    /// with levelDown 2 and levelDecrease -3, a second slow solve at level 1 gives -2, which is
    /// clamped to 0.
    /// </summary>
    private void evaluateScore() {
        if (_stats.currentIncorrect >= _currentDifficulty.levelDown) {
            _stats.currentCorrect = 0;
            _stats.currentIncorrect = 0;

            _currentLevel += _config.levelDecrease;
        } else if (_stats.currentCorrect >= _currentDifficulty.levelUp) {
            _stats.currentCorrect = 0;
            _stats.currentIncorrect = 0;

            _currentLevel += _config.levelIncrease;
        }

        // Check lower bounds
        if (_currentLevel < 0) {
            _currentLevel = 0;
        }

        // Check upper bounds
        if (_currentLevel > _config.maxLevel) {
            _currentLevel = _config.maxLevel;
        }
    }

    /// <summary>
    /// Clamps the level and maps it to xVal in 0..1, so level 25 of maxLevel 50 gives 0.5. It then
    /// takes a new Difficulty from AverageFields for that point. setupTest and the scoring read
    /// this instance until the next call.
    /// </summary>
    private void calculateCurrentDifficulty() {
        _currentLevel = Mathf.Clamp(_currentLevel, 0, _config.maxLevel);
        float xVal = (float)_currentLevel / (float)_config.maxLevel;
        _currentDifficulty = DifficultyHelper.AverageFields(_config.lowestDifficulty,
                                                            _config.highestDifficulty,
                                                            _config.difficultyWeights,
                                                            xVal);
    }
}
