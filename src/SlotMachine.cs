/*
 * Runs a slot-machine number puzzle. A square grid of fruit symbols hides numbers, and only the
 * row and column sums are shown; the player sets one number wheel per fruit to that fruit's value.
 * Start wires up the UI and starts the gameRunner coroutine, which steps through TestState from
 * frame to frame. setupTest builds each puzzle, and onCheckAnswer (a UI callback) grades a
 * submission and pushes the state forward. Answer speed moves _currentLevel through
 * onLevelCountChange, and calculateCurrentDifficulty turns that level into the _currentDifficulty
 * settings the next round reads.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using UnityEngine;
using Random = UnityEngine.Random;

#region SlotMachine


/// <summary>
/// Runs one game session at a time: startGame resets the counters and stats, and the coroutine then
/// runs until the round count set from numRounds is used up.
/// </summary>
public class SlotMachine : GameFramework
{
    [HideInInspector]
    public Config _config;

    /// <summary>
    /// Running totals of rank-change amounts from fast and slow correct answers; crossing the
    /// matching rankChangeCount threshold applies a rank change and clears both totals.
    /// </summary>
    private int _levelUpCount;
    private int _levelDownCount;

    /// <summary>
    /// Recalculated from _currentLevel by calculateCurrentDifficulty, so edits to it last only
    /// until the next recalculation.
    /// </summary>
    public Config.Difficulty _currentDifficulty;

    public AudioClip _correctClip;
    public AudioClip _incorrectClip;
    public AudioClip _endGameClip;
    public AudioClip _gameOverClip;
    public AudioClip _spinningClip;
    public AudioClip _clickClip;

    /// <summary>
    /// Shared with the menu-bar callbacks and onCheckAnswer, which change it from outside the
    /// coroutine; gameRunner checks it once per frame.
    /// </summary>
    private TestState _currentState = TestState.Starting;

    private Stats _stats;
    /// <summary>
    /// Holds the Time.time at which input opened, not a duration; elapsed times are taken as
    /// Time.time minus this value.
    /// </summary>
    private float _responseTime;

    public string[] _fruitSpriteNames;
    public UIGrid _fruitsGrid;
    /// <summary>
    /// Indexed as a row-major square grid, row * size + col, with size equal to
    /// _fruitsGrid.maxPerLine.
    /// </summary>
    private SlotMachineFruit[] _fruit;

    public UIGrid _answerGrid;
    private SlotMachineWheel[] _answerWheels;

    public UILabel[] _rowSums;
    public UILabel[] _colSums;
    /// <summary>
    /// Row-sum tweens first, then column-sum tweens; they are all played forward and in reverse
    /// together.
    /// </summary>
    private List<TweenPosition> _sumTweens;

    public TweenPosition _submitTween;

    /// <summary>
    /// Stagger in seconds between successive wheel and fruit tweens, and the delay before the
    /// spinning sound starts.
    /// </summary>
    public float _fallTweenDelay;

    #region Config

    /// <summary>
    /// Tunable settings loaded from XML; the three difficulty-tagged fields give the two end points
    /// and the per-field curves that calculateCurrentDifficulty blends between.
    /// </summary>
    [System.Serializable]
    public class Config : XmlConfig
    {
        [Difficulty(GameFramework.DifficultyAttribute.Difficulty.Lowest)]
        public Difficulty lowestDifficulty;

        [Difficulty(GameFramework.DifficultyAttribute.Difficulty.Highest)]
        public Difficulty highestDifficulty;

        [Difficulty(GameFramework.DifficultyAttribute.Difficulty.Weights)]
        public Weights difficultyWeights;

        public int maxRank;
        public int maxIncorrectAnswers;

        public int levelTimeRounding;
        public int scoreRounding;

        [Tooltip("Start level for Fit Test version of game")]
        public int fitTestStartLevel;

        [Tooltip("Start time for Fit Test version of game")]
        public int fitTestStartTime;

        public float reserveTime;

        /// <summary>
        /// One full set of round settings: curAnswer is the number of answer wheels, extSymbols the
        /// number of extra values that appear only in the grid, and threeInARow is a 0/1 switch for
        /// whether the grid must contain a full row or column of equal values.
        /// </summary>
        [System.Serializable]
        public class Difficulty
        {
            [TooltipRange("Curent Answers", 2, 4)]
            public int curAnswer;
            public int extSymbols;
            public int maxValue;

            [TooltipRange("Curent Answers", 0, 1)]
            public int threeInARow;

            [TooltipRange("Length of each game in seconds", 10, 600)]
            public float levelTime;

            [Tooltip("Time to complete round at current difficulty")]
            public float timeToComplete;

            [TooltipRange("Number of rounds starting at this difficulty", 1, 50)]
            public int numRounds;
            public Scoring score = new Scoring();

            [System.Serializable]
            public class Scoring
            {
                [Tooltip("Correct Score")]
                public int correct;

                [Tooltip("Incorrect Score")]
                public int incorrect;
            }

            public Timing time;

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
            /// Signed amounts: up is added to the level and its total on fast answers, and down on
            /// slow answers, in onLevelCountChange.
            /// </summary>
            public RankChange rankChange = new RankChange();

            [System.Serializable]
            public class RankChange
            {
                public int up;
                public int down;
            }

            /// <summary>
            /// How much accumulated rank change it takes before the level actually moves.
            /// </summary>
            public RankChangeCount rankChangeCount;
            
            [System.Serializable]
            public class RankChangeCount
            {
                public int correct;
                public int incorrect;
            }

            /// <summary>
            /// Applied to the level once in startGame, before the first round.
            /// </summary>
            public int restartRankOffset;
        }

        /// <summary>
        /// One curve per Difficulty field, mirroring its layout, passed with the end points to
        /// DifficultyHelper.AverageFields.
        /// </summary>
        [System.Serializable]
        public class Weights
        {
            public AnimationCurve curAnswer;
            public AnimationCurve extSymbols;
            public AnimationCurve maxValue;
            public AnimationCurve threeInARow;
            public AnimationCurve levelTime;
            public AnimationCurve timeToComplete;
            public AnimationCurve numRounds;
            public Scoring score;

            [System.Serializable]
            public class Scoring
            {
                public AnimationCurve correct;
                public AnimationCurve incorrect;
            }

            public Timing time;

            [System.Serializable]
            public class Timing
            {
                public AnimationCurve estRound;
                public AnimationCurve scoreMod;
                public AnimationCurve penaltyClamp;
                public AnimationCurve correctMult;
                public AnimationCurve incorrectMult;
            }

            public RankChange rankChange;

            [System.Serializable]
            public class RankAdjustment
            {
                public AnimationCurve correct;
                public AnimationCurve incorrect;
            }

            [System.Serializable]
            public class RankChange
            {
                public AnimationCurve up;
                public AnimationCurve down;
            }

            public RankChangeCount rankChangeCount;

            [System.Serializable]
            public class RankChangeCount
            {
                public AnimationCurve correct;
                public AnimationCurve incorrect;
            }

            public AnimationCurve restartRankOffset;
        }
    }

    #endregion

    [ContextMenu("Save Config Now")]
    protected override void SaveConfig()
    {
        _config.Save<Config>("slotMachineKingConfig.xml");
    }

    /// <summary>
    /// Replaces the config only when loading returns a result, so the inspector values stay in use
    /// if the load fails.
    /// </summary>
    [ContextMenu("Load Config Now")]
    protected override void LoadConfig()
    {
        var config = _config.Load<Config>("slotMachineKingConfig.xml", "lowestDifficulty", "highestDifficulty", "difficultyWeights");

        if (config != null)
        {
            _config = config;
        }
    }

    #endregion
    
    #region Initialization

    

    /// <summary>
    /// Clears the sum labels and rewinds their tweens to the start position, collects the wheels
    /// and fruit, sets the looping spin sound and registers the menu-bar callbacks before the first
    /// game starts.
    /// </summary>
    void Start()
    {
        _sumTweens = new List<TweenPosition>();

        foreach (var label in _rowSums)
        {
            label.text = string.Empty;
            var tween = label.GetComponent<TweenPosition>();
            tween.ResetToBeginning();
            _sumTweens.Add(tween);
        }

        foreach (var label in _colSums)
        {
            label.text = string.Empty;
            var tween = label.GetComponent<TweenPosition>();
            tween.ResetToBeginning();
            _sumTweens.Add(tween);
        }

        _answerWheels = _answerGrid.GetComponentsInChildren<SlotMachineWheel>();
        _fruit = _fruitsGrid.GetComponentsInChildren<SlotMachineFruit>();

        _submitTween.ResetToBeginning();

        _audioPlayer.clip = _spinningClip;
        _audioPlayer.loop = true;

        // On resume, the spin sound restarts only while the reels are still animating: state
        // ShowingTest with the submit button not yet moved (tweenFactor 0).
        _menuBar.onPauseOrResume += (paused) => 
        {
            if (paused) {
                _audioPlayer.Pause();
            } else {
                if( _currentState == TestState.ShowingTest && _submitTween.tweenFactor == 0.0f ){
                    _audioPlayer.Play();
                }
            }
        };

        // A skip is offered only while the player is being asked for an answer.
        _menuBar.onRoundSkippable += () => 
        {
            return _currentState == TestState.AwaitingInput;
        };

        // Only records the request; gameRunner handles SkippingRound on its next pass.
        _menuBar.onDoRoundSkip += () => 
        {
            if (_currentState != TestState.AwaitingInput) { return false; }
            _currentState = TestState.SkippingRound;
            return true;
        };

        startGame();
    }

    /// <summary>
    /// Restarts only from GameComplete, after the previous gameRunner loop has exited.
    /// </summary>
    public override void RestartGame()
    {
        if (_currentState == TestState.GameComplete)
        {
            startGame();
        }
    }
    
    /// <summary>
    /// Moves from the info panel to the first round; the Idle path in gameRunner skips ShowingInfo,
    /// so only the first round of a game passes through here.
    /// </summary>
    protected override void OnDismissIntro()
    {
        base.OnDismissIntro();

        if (_currentState == TestState.ShowingInfo)
        {
            _menuBar.maxRound = _currentDifficulty.numRounds;
            _menuBar.round = 1;
            _currentState = TestState.ShowingTest;
        }
    }

    /// <summary>
    /// The first difficulty calculation is needed to read restartRankOffset for the current level;
    /// gameRunner recalculates after the offset is applied.
    /// </summary>
    private void startGame()
    {
        calculateCurrentDifficulty();
        _currentLevel = ApplyRestartOffset(_currentLevel, _currentDifficulty.restartRankOffset, _config.maxRank);

        if (_currentSession != null)
        {
            _currentSession.startGame();
        }

        _stats = new Stats();
        _stats.responseTimes = new List<float>();
        _levelUpCount = 0;
        _levelDownCount = 0;

        _currentState = TestState.Starting;
        StartCoroutine(gameRunner());
    }
    #endregion
    #region Core

    /// <summary>
    /// Builds one puzzle: picks the values, fills the grid, writes the row and column sums, assigns
    /// a sprite to each value, and sets the wheel ranges and the target values for the active
    /// wheels.
    /// </summary>
    private void setupTest()
    {
        _fruitsGrid.Reposition();

        var fruitIndexes = new int[_fruitsGrid.maxPerLine, _fruitsGrid.maxPerLine];

        // The 1 to 4 answer values plus the extra values, shifted up by one below so none is zero.
        var valueOptions = randomSubset(_currentDifficulty.curAnswer + _currentDifficulty.extSymbols, _currentDifficulty.maxValue);
        var valuePool = new List<int>();

        for (int i = 0; i < valueOptions.Count; ++i)  //account for 0-based random
        {
            valueOptions[i]++;
        }

        // Repeats the options as many whole times as fit in the grid, for example 2 copies of 4
        // options for a 3x3 grid (9 / 4 = 2).
        for (int i = 0; i < (fruitIndexes.Length / valueOptions.Count); ++i)
        {
            valuePool.AddRange(valueOptions);
        }

        // Takes grid-size-minus-options values from those copies and appends one of each option,
        // so every option is on the board; for a 3x3 grid with 4 options that is 5 + 4 = 9 values.
        valuePool = randomSubset(fruitIndexes.Length - valueOptions.Count, valuePool);
        valuePool.AddRange(valueOptions);

        IEnumerator<int> valueEnumerator = valuePool.GetEnumerator();

        // Reshuffles up to 1000 times and stops early on the first layout that matches
        // threeInARow: 1 needs at least one uniform row or column, and 0 needs none. If no shuffle
        // matches, the last one is used.
        for (int i = 0; i < 1000; ++i)
        {
            shuffle(valuePool);

            // A fresh enumerator (the shuffle has changed the list) then MoveNext puts it on the
            // first pooled value of this shuffle.
            valueEnumerator = valuePool.GetEnumerator();
            valueEnumerator.MoveNext();

            bool inARow = false;

            // A row counts as uniform when every cell equals the one to its left; a single-column
            // grid would count every row.
            for (int row = 0; row < fruitIndexes.GetLength(0); ++row)
            {
                bool inARowH = true;
                for (int col = 0; col < fruitIndexes.GetLength(1); ++col)
                {
                    fruitIndexes[row, col] = valueEnumerator.Current;
                    valueEnumerator.MoveNext();

                    if (col > 0)
                    {
                        inARowH &= (fruitIndexes[row, col] == fruitIndexes[row, col - 1]);
                    }
                }
                inARow |= inARowH;
            }

            // Same test down each column, comparing each cell with the one above it.
            for (int col = 0; col < fruitIndexes.GetLength(1); ++col)
            {
                bool inARowV = true;
                for (int row = 1; row < fruitIndexes.GetLength(0); ++row)
                {
                    inARowV &=
                        (fruitIndexes[row, col] ==
                         fruitIndexes[row - 1, col]);
                }
                inARow |= inARowV;
            }

            //good combination
            if (inARow && _currentDifficulty.threeInARow == 1)
                break;

            //random combination, no repeats
            if (!inARow && _currentDifficulty.threeInARow == 0)
                break;
        }

        // One sprite name per option, looked up through the option's index, so equal values always
        // share a sprite.
        var fruitPool = randomSubset(valueOptions.Count, _fruitSpriteNames);
        var test = string.Empty;
        for (var row = 0; row < fruitIndexes.GetLength(0); ++row)
        {
            var rowSum = 0;
            for (var col = 0; col < fruitIndexes.GetLength(1); ++col)
            {
                // Sprites are assigned while the fruit is hidden and its tween is reset to the
                // off-screen start, ready for the entrance in ShowingTest.
                _fruit[(row * fruitIndexes.GetLength(0)) + col].spriteName = fruitPool[valueOptions.IndexOf(fruitIndexes[row, col])];
                _fruit[(row * fruitIndexes.GetLength(0)) + col].hide();
                _fruit[(row * fruitIndexes.GetLength(0)) + col].reset();

                test += fruitIndexes[row, col] + " ";
                rowSum += fruitIndexes[row, col];
            }

            // Each sum label shows only the total, which is all the player gets to work from.
            _rowSums[row].text = rowSum.ToString();
            test += rowSum + "\n";
        }

        for (var col = 0; col < fruitIndexes.GetLength(1); ++col)
        {
            var colSum = 0;
            for (var row = 0; row < fruitIndexes.GetLength(0); ++row)
            {
                colSum += fruitIndexes[row, col];
            }

            _colSums[col].text = colSum.ToString();
            test += colSum + " ";
        }

        // The wheel range goes beyond the true values so the answers cannot be read from the ends
        // of the wheels.
        var wheelMin = Mathf.Min(valueOptions.ToArray());
        var wheelMax = Mathf.Max(valueOptions.ToArray());

        // Example: options 2..7 give diff 5, so the range is drawn from 2 up to 7 (Random.Range
        // with ints leaves out 8); a draw of 4 makes the wheels span 0 (after clamping -2) to 11.
        var diff = Mathf.Max(3, wheelMax - wheelMin);
        var range = Random.Range(Mathf.FloorToInt(diff * 0.5f), Mathf.CeilToInt(diff * 1.5f));
        wheelMax += range;
        wheelMin -= range;

        if (wheelMin < 0) wheelMin = 0;

        // Wheels beyond curAnswer are turned off, and the active ones take the first curAnswer
        // options as their targets, so the extra values never get a wheel.
        for (var i = 0; i < _answerWheels.Length; ++i)
        {
            if (i >= _currentDifficulty.curAnswer)
            {
                _answerWheels[i].gameObject.SetActive(false);
                continue;
            }

            if( !_answerWheels[i].gameObject.activeSelf )
            {
                _answerWheels[i].gameObject.SetActive(true);
            }

            _answerWheels[i]._fruit.spriteName = fruitPool[i];
            _answerWheels[i]._fruit.value = valueOptions[i];

        }

        // Repositioning before reset matters because reset builds each wheel's slide tweens from
        // its current local position.
        _answerGrid.Reposition();

        for (var i = 0; i < _currentDifficulty.curAnswer; ++i)
        {
            _answerWheels[i].reset(wheelMin, wheelMax);
        }
    }

    /// <summary>
    /// Grades a submission: every active wheel must show its fruit's value. A correct answer ends
    /// the round with a time-based score and rank adjustment. A wrong one ends the round only after
    /// more than maxIncorrectAnswers misses in a row.
    /// </summary>
    public void onCheckAnswer()
    {
        var success = true;

        foreach (var wheel in _answerWheels)
        {
            if (!wheel.gameObject.activeSelf)
            {
                continue;
            }
            // Centering each wheel on the label it already has snaps a half-scrolled wheel into
            // place before its value is compared.
            var selector = wheel.GetComponentInChildren<UICenterOnChild>();
            selector.CenterOn(selector.centeredObject.transform);

            success &= wheel.value == wheel._fruit.value;
        }

        // Measured from when input opened, so retries after wrong answers count toward the same
        // time.
        var responseTime = Time.time - _responseTime;

        if (success)
        {
            OnRoundComplete();

            _stats.correct++;
            _stats.total++;
            _stats.currentIncorrect = 0;

            // Speed ratio is estRound / responseTime; with estRound 10, an answer in 8 s gives
            // 1.25, which passes correctMult 1.2 and adds rankChange.up. A ratio below
            // incorrectMult adds rankChange.down, and one in between changes nothing.
            if (((float)_currentDifficulty.time.estRound / responseTime) < _currentDifficulty.time.incorrectMult) {
                onLevelCountChange(_currentDifficulty.rankChange.down);
            } else if (((float)_currentDifficulty.time.estRound / responseTime) >= _currentDifficulty.time.correctMult) {
                onLevelCountChange(_currentDifficulty.rankChange.up);
            }

            // Score = correct * (1 + scoreMod * max(1 - rt / estRound, -penaltyClamp)), cut to an
            // int. With correct 100, scoreMod 0.5 and estRound 10: 5 s gives 125, and 30 s with
            // penaltyClamp 0.5 gives 75.
            onScoreEvent(null, (int)(_currentDifficulty.score.correct + (_currentDifficulty.score.correct * _currentDifficulty.time.scoreMod * Mathf.Max(1.0f - (responseTime / _currentDifficulty.time.estRound), -_currentDifficulty.time.penaltyClamp))), true);
            _currentState = TestState.CorrectAnswer;
            _audioPlayer.PlayOneShot(_correctClip);
        }
        else
        {
            _stats.incorrect++;
            _stats.total++;

            // The pre-increment counts this miss first; with maxIncorrectAnswers 2, the third miss
            // in a row ends the round.
            if (++_stats.currentIncorrect > _config.maxIncorrectAnswers)
            {
                _stats.currentIncorrect = 0;
                OnRoundComplete();

                _currentState = TestState.IncorrectAnswer;
                onScoreEvent(null, (int)(_currentDifficulty.score.incorrect + (_currentDifficulty.score.incorrect * _currentDifficulty.time.scoreMod * Mathf.Max(1.0f - (responseTime / _currentDifficulty.time.estRound), -_currentDifficulty.time.penaltyClamp))), true);
            }
            else
            {
                // A non-final miss leaves the state at AwaitingInput so the player can try again,
                // and sends a zero score event.
                onScoreEvent(null, 0, true);
            }
            _audioPlayer.PlayOneShot(_incorrectClip);
        }
    }

    #endregion

    #region Coroutines

    /// <summary>
    /// Drives the whole game as a state machine, moving through at most one state step per frame.
    /// </summary>
    IEnumerator gameRunner()
    {
        // Waiting one frame lets the wheels' and fruit's own Start methods run first, since
        // setupTest uses the sprites and tweens they fetch there.
        yield return 0;

        calculateCurrentDifficulty();

        _menuBar.scoreReset();
        _menuBar.maxRound = _currentDifficulty.numRounds;
        _menuBar.round = 1;
        _responseTime = 0;

        // CorrectAnswer, IncorrectAnswer and SkippingRound are entered from onCheckAnswer or the
        // menu bar, and ShowingTest is also entered from OnDismissIntro; the loop picks these up
        // on its next pass.
        while (_currentState != TestState.GameComplete)
        {
            if (_currentState == TestState.Starting || _currentState == TestState.Idle)
            {
                calculateCurrentDifficulty();
                setupTest();
                // Only the first round of a game waits on the info panel; later rounds go straight
                // to the reels.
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

                _promptBar.text = Localization.Get("Prompt_SlotMachine");
                _promptBar.enter();


                // Wheels enter from last to first, each _fallTweenDelay later than the one before;
                // slideDuration keeps the latest end time and also sets how long each fruit spins.
                var slideDelay = 0.0f;
                var slideDuration = 0.0f;
                for (var i = _currentDifficulty.curAnswer - 1; i >= 0; --i)
                {
                    slideDuration = Mathf.Max(slideDuration, _answerWheels[i].show(slideDelay));
                    slideDelay += _fallTweenDelay;
                }

                _audioPlayer.PlayDelayed(_fallTweenDelay);

                var fallDelay = 0.0f;
                var fallDuration = 0.0f;
                // Fills column by column from the right, bottom to top inside each column;
                // fallDelay keeps growing across all fruit, so every drop starts one stagger after
                // the previous one.
                for (var i = _fruitsGrid.maxPerLine - 1; i >= 0; --i)
                {
                    var spinDelay = _fallTweenDelay;
                    for (var j = _fruitsGrid.maxPerLine - 1; j >= 0; --j)
                    {
                        // Each fruit spins only after its drop ends, and fallDuration tracks the
                        // latest end of any spin so the wait below covers the whole animation.
                        var showTime = _fruit[(j * _fruitsGrid.maxPerLine) + i].show(fallDelay);
                        _fruit[(j * _fruitsGrid.maxPerLine) + i].spin(spinDelay + showTime, slideDuration);
                        fallDuration = Mathf.Max(fallDuration, spinDelay + showTime + slideDuration);
                        fallDelay += _fallTweenDelay;
                    }
                    spinDelay += _fallTweenDelay;
                }

                yield return new WaitForSeconds(fallDuration);
                
                _audioPlayer.Stop();

                // Sums and the submit button come in only after the reels stop, and the response
                // clock starts at that moment.
                foreach (var tween in _sumTweens)
                {
                    tween.PlayForward();
                }

                _submitTween.PlayForward();
                _audioPlayer.PlayOneShot(_clickClip);
                _responseTime = Time.time;

                _currentState = TestState.AwaitingInput;
            }
            else if (_currentState == TestState.AwaitingInput)
            {
                // do nothing
            }
            else if (_currentState == TestState.CorrectAnswer)
            {
                // Measures from the same starting mark used in onCheckAnswer, then moves the mark
                // forward.
                _stats.responseTimes.Add(Time.time - _responseTime);
                _responseTime = Time.time;

                _audioPlayer.PlayOneShot(_correctClip);

                _currentState = TestState.Transitioning;
            }
            else if (_currentState == TestState.IncorrectAnswer)
            {
                _stats.responseTimes.Add(Time.time - _responseTime);
                _responseTime = Time.time;

                _audioPlayer.PlayOneShot(_incorrectClip);

                _currentState = TestState.Transitioning;
            }
            else if (_currentState == TestState.Transitioning)
            {
                // The sum tweens are reversed after their end time is read, and the wait covers
                // the slowest of them before the reels fall away.
                _submitTween.PlayReverse();
                var duration = 0.0f;

                foreach (var tween in _sumTweens)
                {
                    duration = Mathf.Max(duration, tween.delay + tween.duration);
                    tween.PlayReverse();
                }

                yield return new WaitForSeconds(duration);

                yield return new WaitForSeconds(startFallOff());

                // Advances the round counter until it reaches maxRound; after that the game ends.
                if(_menuBar.round + 1 <= _menuBar.maxRound)
                {
                  _menuBar.round++;
                  _currentState = TestState.Idle;
                  
                }
                else
                {
                  _currentState = TestState.GameComplete;
                }
                
            }else if( _currentState == TestState.SkippingRound )
            {
                _submitTween.PlayReverse();
                var duration = 0.0f;

                // A skipped round lowers the level by one and goes back to Idle without moving the
                // round counter, so the player gets a new puzzle for the same round.
                _currentLevel = ApplyRestartOffset( _currentLevel, -1, _config.maxRank );

                foreach (var tween in _sumTweens)
                {
                    duration = Mathf.Max(duration, tween.delay + tween.duration);
                    tween.PlayReverse();
                }

                yield return new WaitForSeconds(duration);

                yield return new WaitForSeconds(startFallOff());
                
                _currentState = TestState.Idle;
            }      

            // The yield between passes keeps AwaitingInput from spinning in a loop inside a single
            // frame.
            if (_currentState != TestState.GameComplete)
            {
                yield return 0;
            }               
    
        }

        _audioPlayer.PlayOneShot(_gameOverClip);

        _promptBar.exit();
        _resultsPanel.resetStats();
        _resultsPanel.addStat("Score", _menuBar.score.ToString("N0"));
        _resultsPanel.addStat("Correct", _stats.correct.ToString("N0"));
        _resultsPanel.addStat("Incorrect", _stats.incorrect.ToString("N0"));
        // Average response time; it stays 0 when no round was answered.
        var responseSum = 0.0f;
        foreach (var time in _stats.responseTimes) {
            responseSum += time;
        }
        if (_stats.responseTimes.Count > 0) {
            responseSum /= _stats.responseTimes.Count;
        }
        // Trimming leading zeros shows 0.85 as ".85", while 1.23 stays "1.23".
        _resultsPanel.addStat("Avg Response", responseSum.ToString("N2").TrimStart(new char[]{'0'}));
        _resultsPanel.showResults();

        if (_currentSession != null)
        {
            _currentSession.finishGame(_currentLevel, _menuBar.score);
        }
    }

    #endregion

    #region Property Helpers

    /// <summary>
    /// Per-game counters, rebuilt by startGame; currentIncorrect counts misses since the last
    /// correct answer.
    /// </summary>
    private class Stats
    {
        public int currentCorrect;
        public int currentIncorrect;

        public int correct;
        public int incorrect;
        public int total;
        public List<float> responseTimes;

        public int shapesPlaced;
    }

    /// <summary>
    /// States gameRunner moves through; Starting opens a game and Idle opens each later round.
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
        GameComplete,
    }
    
    #endregion

    /// <summary>
    /// Slides the active wheels out, then drops every fruit away one stagger apart after the wheels
    /// finish, and returns the time when the last tween ends so the caller can wait that long.
    /// </summary>
    private float startFallOff()
    {
        var delay = 0.0f;
        var duration = 0.0f;
        for (var i = _currentDifficulty.curAnswer - 1; i >= 0; --i)
        {
            duration = Mathf.Max(duration, _answerWheels[i].hide(delay));
            delay += _fallTweenDelay;
        }

        delay = duration;
        for (var i = _fruitsGrid.maxPerLine - 1; i >= 0; --i)
        {
            for (var j = _fruitsGrid.maxPerLine - 1; j >= 0; --j)
            {
                delay += _fallTweenDelay;
                duration = Mathf.Max(duration, _fruit[(i * _fruitsGrid.maxPerLine) + j].fallOff(delay));
            }
        }

        return duration;
    }

    private void evaluateScore()
    {
        if (_stats.currentIncorrect >= _currentDifficulty.rankChangeCount.incorrect)
        {
            _stats.currentCorrect = 0;
            _stats.currentIncorrect = 0;
            _currentLevel += _currentDifficulty.rankChange.down;
        }
        else if (_stats.currentCorrect >= _currentDifficulty.rankChangeCount.correct)
        {
            _stats.currentCorrect = 0;
            _stats.currentIncorrect = 0;
            _currentLevel += _currentDifficulty.rankChange.up;
        }

        if (_currentLevel < 0) _currentLevel = 0;
        if (_currentLevel > _config.maxRank) _currentLevel = _config.maxRank;
    }

    /// <summary>
    /// Adds change to the up total if positive or its size to the down total if negative; when a
    /// total reaches its rankChangeCount threshold, the level moves by rankChange.up or .down, is
    /// kept within 0..maxRank, and the difficulty is recalculated.
    /// </summary>
    private void onLevelCountChange(int change) {
        var levelUp = false;

        if (change > 0) {
            _levelUpCount += change;
            if (_levelUpCount >= _currentDifficulty.rankChangeCount.correct)
            {
                _levelUpCount = 0;
                _levelDownCount = 0;
                _currentLevel += _currentDifficulty.rankChange.up;
                levelUp = true;
            }
        } else if (change < 0) {
            // Subtracting a negative change adds its size, so the down total only grows.
            _levelDownCount -= change;
            if (_levelDownCount >= _currentDifficulty.rankChangeCount.incorrect) {
                _levelDownCount = 0;
                _levelUpCount = 0;
                _currentLevel += _currentDifficulty.rankChange.down;
                levelUp = true;
            }
        }

        if (levelUp) {
            if (_currentLevel > _config.maxRank) { _currentLevel = _config.maxRank; }
            if (_currentLevel < 0) { _currentLevel = 0; }
            calculateCurrentDifficulty();
        }
    }

    /// <summary>
    /// Clamps the level, turns it into a fraction of maxRank (level 5 of 20 gives 0.25) and blends
    /// the lowest and highest settings by that fraction through the weight curves.
    /// </summary>
    private void calculateCurrentDifficulty()
    {
        _currentLevel = Mathf.Clamp(_currentLevel, 0, _config.maxRank);
        var percent = (float)_currentLevel / (float)_config.maxRank;
        _currentDifficulty = DifficultyHelper.AverageFields(_config.lowestDifficulty, _config.highestDifficulty, _config.difficultyWeights, percent);
        DifficultyHelper.Round(ref _currentDifficulty.levelTime, _config.levelTimeRounding);
    }
}
