/*
 * Runs a falling-number arithmetic game: rows of tiles scroll down a grid, the player chains tiles
 * and operators into an equation, and a running result equal to an active answer scores and clears
 * the tiles used. Taps arrive through the public OnPress methods, which build the equation string
 * and collapse it to its integer value as numbers are added. A match switches the state, and the
 * gameRunner coroutine then plays the timed matchedScript steps. OnScrollLine moves each row down
 * one gap at a time, burns the tiles left on the row that wraps to the top, and refills that row.
 * Cleared and burned counts move the level through ChangeRank, and calculateCurrentDifficulty then
 * rebuilds _currentDifficulty, which sets scroll timing, scoring and the chances of special tiles.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.XPath;
using UnityEngine;
using Random = UnityEngine.Random;

public class FireLine : GameFramework
{
    /// <summary>
    /// Settings saved to and loaded from firelineConfig.xml; the two Difficulty bounds and the
    /// Weights curves go, with the level ratio, to DifficultyHelper.AverageFields to build the live
    /// difficulty.
    /// </summary>
    [Serializable]
    public class Config : XmlConfig
    {
        [DifficultyAttribute(DifficultyAttribute.Difficulty.Lowest)]
        public Difficulty lowestDifficulty;

        [DifficultyAttribute(DifficultyAttribute.Difficulty.Highest)]
        public Difficulty highestDifficulty;

        [DifficultyAttribute(DifficultyAttribute.Difficulty.Weights)]
        public Weights difficultyWeights;

        /// <summary>
        /// Divisor for the level ratio and the upper clamp in ChangeRank; with 0,
        /// calculateCurrentDifficulty divides by zero, so it must be positive.
        /// </summary>
        [Tooltip("The maximum difficulty level")]
        public int maxLevel;

        /// <summary>
        /// Added to _currentLevel by ChangeRank once cleared tiles reach score.levelUp; the result
        /// is clamped to 0..maxLevel.
        /// </summary>
        [Tooltip("Number of levels to increase once the @Scoring.levelUp is triggered")]
        public int levelIncrease;

        /// <summary>
        /// ChangeRank also adds this value unchanged once burned tiles reach score.levelDown, so
        /// lowering the level takes a negative value here.
        /// </summary>
        [Tooltip("Number of levels to decrease once the @Scoring.levelUp is triggered")]
        public int levelDecrease;

        /// <summary>
        /// When true, AddToEquation evaluates and submits after the very first tile, so a tile
        /// equal to an answer matches on its own.
        /// </summary>
        [Tooltip("Allowed to match single numbers to answers")]
        public bool allowSingleNumbers;

        /// <summary>
        /// When true, ResetEquation fades all operator labels to half alpha and then starts a
        /// full-alpha tween on the second label.
        /// </summary>
        [Tooltip("Allow a trailing 'negation' operator")]
        public bool allowTrailingNegation;

        /// <summary>
        /// Exponent on the equation's tile count in the match score; the power is truncated to int,
        /// e.g. 10 points, 3 tiles and power 1.5 give 3^1.5 = 5.196, so 5, so 50.
        /// </summary>
        [TooltipRange("Rate at which scores increase with equation length", 0f, 2f)]
        public float scorePower;
        
        /// <summary>
        /// ResetLevel and Update compare _selectableTiles with this; fewer selectable tiles divide
        /// every scroll delay and duration by factorForSpeedup, and Update also needs no warned
        /// tiles.
        /// </summary>
        [TooltipRange("Below this number of usable tiles, speed up scrolling", 1, 10)]
        public int minTilesForSpeedup;

        [TooltipRange("When speeding up scrolling, increase by this factor", 2, 10)]
        public int factorForSpeedup;

        /// <summary>
        /// calculateCurrentDifficulty casts this to int before dividing, so fractions are dropped
        /// and a value below 1 divides by zero.
        /// </summary>
        [TooltipRange("Round the averaged time to N seconds", 1f, 2 * 60f)]
        public float levelTimeRounding = 5;

        [TooltipRange("Round the current scoring to multiples of N", 1, 10000)]
        public int levelScoreRounding = 10;

        [Serializable]
        public class Difficulty
        {
            [TooltipRange("The total time at the current difficulty level", 10f, 6 * 60f)]
            public float levelTime;

            [TooltipRange("How many answers to display at once", 1, 5)]
            public int numberOfAnswers;

            /// <summary>
            /// Seconds for a tile to pass every row; divided by the row count to give one row step,
            /// e.g. 60 s over 10 rows is 6 s per step.
            /// </summary>
            [TooltipRange("How fast the numbers move down, seconds from top to bottom", 1, 4 * 60)]
            public int fallingSpeed;

            /// <summary>
            /// Splits each row step: timeForScrollStep is the step times this and
            /// delayForScrollStep the step times one minus this; exactly 1 leaves no pause and
            /// switches rows to _straightCurve.
            /// </summary>
            [TooltipRange("How much the numbers move down at once compared to pausing", 0f, 1f)]
            public float fallingSmoothness;


            /// <summary>
            /// Chance, per new tile, that GenerateNewNumber tries products and quotients of grid
            /// tiles and answers before it tries differences.
            /// </summary>
            [TooltipRange("Chance to generate solution with multiplication/division", 0f, 1f)]
            public float hardSolutionChance;

            [TooltipRange("Chance of explosive number", 0f, 1f)]
            public float explosiveNumberChance;

            /// <summary>
            /// Rolled only after the explosive roll fails, so the real freeze chance is (1 −
            /// explosive) × this, e.g. 0.2 and 0.5 give 0.4.
            /// </summary>
            [TooltipRange("Chance of frozen number", 0f, 1f)]
            public float freezeNumberChance;

            /// <summary>
            /// Seconds thawOut holds the row tweens at float.MaxValue duration and delay before it
            /// starts thawing.
            /// </summary>
            [TooltipRange("Time numbers remain frozen", 0f, 10f)]
            public float frozenTime;

            [TooltipRange("Time it takes for numbers to thaw", 0f, 10f)]
            public float thawTime;

            public NumbersPerRow numbersPerRow;

            [Serializable]
            public class NumbersPerRow
            {
                [TooltipRange("Low range for numbers to generate per row", 0, 5)]
                public int low;

                [TooltipRange("High range for numbers to generate per row", 1, 5)]
                public int high;
            }

            public NumberRange numberRange;

            [Serializable]
            public class NumberRange
            {
                [TooltipRange("Low range for numbers in the grid", -250, 100)]
                public int low;

                [TooltipRange("High range for numbers in the grid", 10, 250)]
                public int high;
            }

            public AnswerRange answerRange;

            [Serializable]
            public class AnswerRange
            {
                [TooltipRange("Low range for answers to generate", -500, 200)]
                public int low;

                [TooltipRange("High range for answers to generate", -200, 500)]
                public int high;
            }

            public Scoring score;

            [Serializable]
            public class Scoring
            {
                /// <summary>
                /// Base points per match, multiplied by the equation's tile count raised to
                /// scorePower.
                /// </summary>
                [Tooltip("Correct Score")] public int correct;

                /// <summary>
                /// Multiplied by the count of tiles burned in one row wrap and passed unchanged to
                /// onScoreEvent, so it carries whatever sign the score should take.
                /// </summary>
                [Tooltip("Incorrect Score")] public int burnPenalty;

                [Tooltip("Number of correct answers to trigger a level up")]
                public int levelUp;

                [Tooltip("Number of burned numbers to trigger a level down")]
                public int levelDown;
            }

            /// <summary>
            /// Passed with the current level and maxLevel to ApplyRestartOffset when a game starts.
            /// </summary>
            public int restartRankOffset;
        }

        [Serializable]
        public class Weights
        {
            public AnimationCurve levelTime;
            public AnimationCurve numberOfAnswers;

            public AnimationCurve fallingSpeed;
            public AnimationCurve fallingSmoothness;

            public AnimationCurve hardSolutionChance;
            public AnimationCurve explosiveNumberChance;
            public AnimationCurve freezeNumberChance;
            public AnimationCurve frozenTime;
            public AnimationCurve thawTime;

            public NumbersPerRow numbersPerRow;

            [Serializable]
            public class NumbersPerRow
            {
                public AnimationCurve low;
                public AnimationCurve high;
            }
            
            public NumberRange numberRange;

            [Serializable]
            public class NumberRange
            {
                public AnimationCurve low;
                public AnimationCurve high;
            }
            
            public AnswerRange answerRange;

            [Serializable]
            public class AnswerRange
            {
                public AnimationCurve low;
                public AnimationCurve high;
            }
            
            public Scoring score;

            [Serializable]
            public class Scoring
            {
                public AnimationCurve correct;
                public AnimationCurve burnPenalty;
                public AnimationCurve levelUp;
                public AnimationCurve levelDown;
            }

            public AnimationCurve restartRankOffset;
        }
    }

    public enum OperatorType
    {
        Add,
        Subtract,
        Multiply,
        Divide
    }
    
    [HideInInspector]
    public Config _config;

    /// <summary>
    /// calculateCurrentDifficulty reassigns this after every level change; scroll timing, tile
    /// generation, answers and scoring all read it.
    /// </summary>
    public Config.Difficulty _currentDifficulty;

    public UIGrid _answersGrid;
    public UIPanel _panel;
    /// <summary>
    /// Fixed answer slots; FeedAnswer fills the first inactive slot whose index is below
    /// numberOfAnswers.
    /// </summary>
    public FireLineAnswer[] _answers;
    public UILabel _equationLabel;
    public UILabel[] _operatorLabels;
    public UILabel _answerLabel;
    public UISprite _clearButton;

    /// <summary>
    /// Row grids are laid out top to bottom at Start; they then cycle, so _topRow, not the array
    /// index, tells which row is on top.
    /// </summary>
    public UIGrid[] _rows;
    public Color _explosiveColor;
    public Color _freezingColor;

    public AudioClip _resetLevelClip;
    public AudioClip _endGameClip;
    public AudioClip _clearEquationClip;
    public AudioClip _correctAnswerClip;
    public AudioClip _burnNumberClip;
    public AudioClip _warnBurningClip;
    public AudioClip _addOperatorClip;
    public AudioClip _addNumberClip;
    /// <summary>
    /// Played in order as each equation tile clears; the index stops at the last clip, and one more
    /// clip plays on resume.
    /// </summary>
    public AudioClip[] _correctClips;
    public AudioClip _fireAmbientClip;
    public AudioClip _equationBurnedClip;

    /// <summary>
    /// Reset after every match; only x and ÷ may be rerolled as explosive or frozen.
    /// </summary>
    public List<FireLineOperator> _operators;

    private bool _operatorAllowed;
    /// <summary>
    /// Enforces alternation: true after a tile, so only an operator is accepted, and false after an
    /// operator or a reset, so only a tile is; each set fades all operator labels to full or half
    /// alpha.
    /// </summary>
    private bool operatorAllowed
    {
        get { return _operatorAllowed; }
        set
        {
            _operatorAllowed = value;
            var alpha = _operatorAllowed ? 1f : 0.5f;
            foreach (var label in _operatorLabels)
                TweenAlpha.Begin(label.gameObject, kFadeTime, alpha);
        }
    }

    private FireLineAnswer _matchedAnswer;

    /// <summary>
    /// Tiles on the grid that can still be picked: FeedNewNumbers adds to it, while clears and
    /// unpressed burns subtract; ResetLevel reads it for the speedup, then zeroes it.
    /// </summary>
    private int _selectableTiles = 0;
    /// <summary>
    /// Warned tiles still active on the row about to wrap; a burn, or the clear of a warned tile,
    /// takes one off, and Update waits for zero before it speeds up.
    /// </summary>
    private int _tilesBurning = 0;
    public AnimationCurve _normalCurve;
    public AnimationCurve _straightCurve;

    /// <summary>
    /// Index of the row last handled by OnScrollLine; Update acts only when this is the last index,
    /// so the speedup changes once per full pass.
    /// </summary>
    private int _currentScrollRow;
    /// <summary>
    /// Divides every scroll delay and duration; 1 means normal speed.
    /// </summary>
    private int _scrollSpeedupFactor = 1;

    public TweenPosition _operandsTween;
    public TweenPosition _answerTween;
    public TweenAlpha _middleTween;
    public TweenAlpha _frozenTween;
    public TweenPosition _scrollTween;

    // Game
    private const int kMinSelectable = 5;
    private const int kMaxPrime = 17;
    private const float kFadeTime = 0.25f;

    /// <summary>
    /// Flow: ShowingInfo until OnDismissIntro, then Startup, Idle and AwaitingInput, with
    /// MatchedAnswer between inputs; time running out in AwaitingInput or MatchedAnswer leads to
    /// GameComplete, whose handler sets GameOver and ends the loop.
    /// </summary>
    private enum State
    {
        Startup,
        Idle,
        ShowingInfo,
        AwaitingInput,
        MatchedAnswer,
        GameComplete,
        GameOver
    }

    private State _state;

    public TweenScale _equationTweenScale;
    public TweenPosition _equationTweenPos;

    /// <summary>
    /// Tiles in the order they were added; RemoveNumbers clears them from the front, and a burned
    /// row removes its tiles from here and resets the equation.
    /// </summary>
    private List<FireLineNumber> _equationNumbers;

    /// <summary>
    /// Index in _rows of the row at the top; OnScrollLine moves it back by one, wrapping to the
    /// last index, each time it handles the last array row.
    /// </summary>
    int _topRow;
    /// <summary>
    /// Local y of the top slot and the distance between slots, measured from the first two rows at
    /// Start; a wrapping row goes back to _topRowPos, and every move is one _rowGap down.
    /// </summary>
    float _topRowPos;
    float _rowGap;

    private enum MatchedState
    {
        ShowSolution,
        HighlightAnswer,
        RemoveNumbers,
        ResumeGame
    }

    private struct MatchedStep
    {
        public MatchedState state;
        public float time;

        public MatchedStep(MatchedState s, float t)
        {
            state = s;
            time = t;
        }
    }

    /// <summary>
    /// Each step's time is the seconds gameRunner waits after StateMatchedAnswer runs that step;
    /// RemoveNumbers repeats once per tile, so a 3-tile match takes 0.25 + 0.25 + 3 × 0.25 s before
    /// it resumes.
    /// </summary>
    private static MatchedStep[] matchedScript =
    {
        new MatchedStep(MatchedState.ShowSolution, 0.25f),
        new MatchedStep(MatchedState.HighlightAnswer, 0.25f),
        new MatchedStep(MatchedState.RemoveNumbers, 0.25f),
        new MatchedStep(MatchedState.ResumeGame, 0),
    };

    private int _matchStep;
    private int _correctSound;

    private int _numberOfRows;
    private int _numberOfColumns;

    private int _correctEquations = 0;
    private int _longestEquation = 0;
    private int _correctNumbers = 0, _burnedNumbers = 0;
    private int _correctCounter = 0;
    private int _burnedCounter = 0;
    /// <summary>
    /// Set when OnScrollLine is called during a match, which otherwise returns without re-arming
    /// the row; ResumeGame then calls OnScrollLine for every row.
    /// </summary>
    bool _needsCallback;

    // Configuration

    string _equation;

    [ContextMenu("Save Config Now")]
    protected override void SaveConfig()
    {
        _config.Save<Config>("firelineConfig.xml");
    }

    [ContextMenu("Load Config Now")]
    protected override void LoadConfig()
    {
        // The current config is kept when Load returns null; the three field names are passed to
        // Load with the file name.
        var config = _config.Load<Config>("firelineConfig.xml", "lowestDifficulty", "highestDifficulty", "difficultyWeights");
        if (config != null)
            _config = config;
    }

    // Events

    private void OperatorSelected(OperatorType type)
    {
        _audioPlayer.PlayOneShot(_addOperatorClip);
    }

    /// <summary>
    /// Returns false when the tap is ignored: wrong state, an operator is due, or the longer
    /// equation has a fractional value, which also clears the equation.
    /// </summary>
    public bool OnPressNumber(FireLineNumber number)
    {
        if (_state != State.AwaitingInput)
            return false;

        if (operatorAllowed)
            return false;

        // The tile is listed and operatorAllowed set before AddToEquation, because AddToEquation
        // evaluates only while an operator is allowed and counts this tile in its length check.
        _equationNumbers.Add(number);
        operatorAllowed = true;
        // AddToEquation may already have submitted and matched here, switching the state to
        // MatchedAnswer before the flyer is thrown.
        if (AddToEquation("" + number.number))
        {
            bool bHasEnoughLines = false;
            number.ThrowFlyer(bHasEnoughLines);
        }
        else
        {
            ResetEquation();
            return false;
        }

        _audioPlayer.PlayOneShot(_addNumberClip);
        return true;
    }

    public void OnPressClearButton()
    {
        if (_state != State.AwaitingInput)
            return;
        // An empty equation has nothing to clear, so no sound plays.
        if (_equationNumbers.Count == 0)
            return;
        _audioPlayer.PlayOneShot(_clearEquationClip);
        ResetEquation();
    }

    /// <summary>
    /// Only records the match; gameRunner sees MatchedAnswer on its next pass and plays
    /// matchedScript from step 0.
    /// </summary>
    void OnMatchAnswer(FireLineAnswer answer)
    {
        _matchedAnswer = answer;
        _state = State.MatchedAnswer;
        _matchStep = 0;
    }

    public void OnPressSubmitButton()
    {
        if (_state != State.AwaitingInput)
            return;
        // The double result is compared exactly with each active answer and the first equal slot
        // wins; a NaN or fractional result matches none.
        var result = Evaluate(_equation);

        foreach (var a in _answers)
        {
            if (a.active && a.value == result)
            {
                // The longest equation is counted in tiles and recorded only for equations that
                // matched.
                if (_equationNumbers.Count > _longestEquation)
                    _longestEquation = _equationNumbers.Count;
                OnMatchAnswer(a);
                break;
            }
        }
    }

    public void OnPressOperator(GameObject source)
    {
        // Accepted only after a tile; operator text not listed below plays no sound but is still
        // appended.
        var op = source.GetComponent<FireLineOperator>();
        if (_state != State.AwaitingInput || !operatorAllowed)
            return;

        operatorAllowed = false;
        switch (op.operatorType)
        {
            case "+":
                OperatorSelected(OperatorType.Add);
                break;
            case "-":
                OperatorSelected(OperatorType.Subtract);
                break;
            case "x":
                OperatorSelected(OperatorType.Multiply);
                break;
            case "÷":
                OperatorSelected(OperatorType.Divide);
                break;
        }

        AddToEquation(op.operatorType);

        // Add to powerup list
        if (op.isFrozen)
        {
            // Frozen is tested first, so an operator marked both ways adds only Freeze; adding the
            // other kind upgrades to Both, and Both stays until ResetEquation.
            if (_activePowerups == EquationPowerups.Explode)
                _activePowerups = EquationPowerups.Both;
            else if (_activePowerups == EquationPowerups.None)
                _activePowerups = EquationPowerups.Freeze;
        }
        else if (op.isExplosive)
        {
            if (_activePowerups == EquationPowerups.Freeze)
                _activePowerups = EquationPowerups.Both;
            else if (_activePowerups == EquationPowerups.None)
                _activePowerups = EquationPowerups.Explode;
        }
    }


    // Create the equation

    bool AddToEquation(string str)
    {
        // The label keeps the display symbols while _equation gets * and / for Evaluate; the clear
        // button brightens on the first symbol.
        var tmpStr = _equationLabel.text;
        if (tmpStr.Length == 0)
            TweenAlpha.Begin(_clearButton.gameObject, kFadeTime, 1);
        tmpStr += str;
        _equationLabel.text = tmpStr;

        if (str == "x")
            str = "*";
        if (str == "÷")
            str = "/";
        _equation += str;

        // Evaluates only right after a tile and, unless allowSingleNumbers is set, only with two
        // or more tiles; the whole result replaces both strings, so the next operator applies to
        // it, giving strict left-to-right order: 2 + 3 x 4 becomes 5, then 20.
        if (_operatorAllowed)
        {
            if (_equationNumbers.Count > 1 || _config.allowSingleNumbers)
            {
                var value = Evaluate(_equation);
                // Only whole results may stand in for the equation. Any fractional part is
                // rejected, so 7/2 = 3.5, 10/3 = 3.333 and 2.04 all fail.
                if (value != Math.Truncate(value))
                    return false;
                _equationLabel.text = "" + (int) value;
                _equation = "" + (int) value;
                // Submitting at every step lets a partial result that equals an answer match at
                // once.
                OnPressSubmitButton();
            }
        }
        return true;
    }

    // Scoring

    private void OnCorrectNumber(FireLineNumber number)
    {
        // Every cleared or exploded tile counts toward levelUp; a null tile still counts, and only
        // the tile calls are skipped.
        _correctNumbers++;
        if (++_correctCounter >= _currentDifficulty.score.levelUp)
        {
            _correctCounter = 0;
            ChangeRank(_config.levelIncrease);
        }
        if (number != null)
        {
            number.OnCorrectChoice();
            // Only tiles that had been warned leave the burning count.
            if (number.isBurning) _tilesBurning--;
        }
    }

    private void OnBurnedNumber(FireLineNumber number)
    {
        // The decrement pairs with the increment OnScrollLine made when it warned this tile's row
        // one step earlier.
        _burnedNumbers++;
        _tilesBurning--;
        if (++_burnedCounter >= _currentDifficulty.score.levelDown)
        {
            _burnedCounter = 0;
            ChangeRank(_config.levelDecrease);
        }
        if (!number.isPressed) _selectableTiles--;
    }

    private void ResetEquation()
    {
        // Returns the equation strings, powerups, tweens and clear button to the empty state;
        // listed tiles get OnReset before the list is cleared.
        _equationLabel.text = string.Empty;
        _equation = string.Empty;
        operatorAllowed = false;
        if (_config.allowTrailingNegation)
            TweenAlpha.Begin(_operatorLabels[1].gameObject, kFadeTime, 1);
        foreach (var n in _equationNumbers)
            n.OnReset();

        _activePowerups = EquationPowerups.None;

        _equationNumbers.Clear();

        _equationTweenPos.ResetToBeginning();
        _equationTweenPos.enabled = false;

        _equationTweenScale.ResetToBeginning();
        _equationTweenScale.enabled = false;

        TweenAlpha.Begin(_clearButton.gameObject, kFadeTime, 0.5f);
    }

    /// <summary>
    /// One row step is fallingSpeed / rows seconds, split by fallingSmoothness: with 60 s, 10 rows
    /// and 0.25, the step is 6 s, of which 1.5 s moves (timeForScrollStep) and 4.5 s waits
    /// (delayForScrollStep).
    /// </summary>
    float delayForScrollStep { get { return _currentDifficulty.fallingSpeed / (float)_numberOfRows * (1 - _currentDifficulty.fallingSmoothness); } }
    float timeForScrollStep { get { return _currentDifficulty.fallingSpeed / (float)_numberOfRows * _currentDifficulty.fallingSmoothness; } }
    
    /// <summary>
    /// Re-arms one row's TweenPosition for its next step; rows move only while input is awaited,
    /// and a call during a match is remembered in _needsCallback.
    /// </summary>
    public void OnScrollLine(GameObject obj)
    {
        TweenPosition tp = obj.GetComponent<TweenPosition>();

        if (_state == State.MatchedAnswer)
        {
            // Wait for the answer to finish
            _needsCallback = true;
        }

        if (_state != State.AwaitingInput)
            return;

        Vector3 lth = tp.transform.localPosition;

        // Finds the row's index by matching its UIGrid; an object not in _rows leaves i equal to
        // the row count.
        int i = 0;
        UIGrid grid = obj.GetComponent<UIGrid>();
        foreach (var gr in _rows)
        {
            if (grid == gr)
                break;
            i++;
        }
        _currentScrollRow = i;

        int rows = _rows.GetLength(0);
        // top_row is the row just above _topRow cyclically, which is the bottom row; e.g. with 6
        // rows and _topRow 0 it is 5, and pre_row below is 4.
        int top_row = (_topRow + rows - 1) % rows;

        // The bottom row jumps back to the top slot, and every active tile on it burns; the row
        // costs burnPenalty per tile in one score event, and losing an equation tile resets the
        // equation.
        if (i == top_row)
        {
            lth.y = _topRowPos;

            tp.from = lth;

            bool equation_burned = false;
            int numberBurned = 0;
            var numbers = _rows[i].GetComponentsInChildren<FireLineNumber>();
            int burnPenalty = _currentDifficulty.score.burnPenalty;
            foreach (FireLineNumber line in numbers)
            {
                if (line.active)
                {
                    OnBurnedNumber(line);
                    numberBurned++;

                    if (_equationNumbers.Contains(line))
                    {
                        equation_burned = true;
                        _equationNumbers.Remove(line);
                    }
                }
            }
            if (numberBurned > 0)
            {
                onScoreEvent(null, _currentDifficulty.score.burnPenalty * numberBurned, string.Empty);
                _audioPlayer.PlayOneShot(_burnNumberClip);
            }
            if (equation_burned)
            {
                ResetEquation();
                _audioPlayer.PlayOneShot(_equationBurnedClip);
            }
        }
        else
        {
            // The row one above the bottom warns its active tiles, which burn on the next wrap,
            // and counts them in _tilesBurning.
            int pre_row = top_row - 1;
            if (pre_row < 0)
                pre_row += rows;
            if (i == pre_row)
            {
                bool warnBurning = false;
                var numbers = _rows[i].GetComponentsInChildren<FireLineNumber>();

                foreach (var line in numbers)
                {
                    if (line.active)
                    {
                        line.OnWarning();
                        warnBurning = true;
                        _tilesBurning++;
                    }
                }
                if (warnBurning)
                {
                    _audioPlayer.PlayOneShot(_warnBurningClip);
                }
            }

            tp.from = tp.transform.localPosition;
        }
        // Every row, wrapped or not, aims one _rowGap lower than where it starts.
        lth.y -= _rowGap;
        tp.to = lth;
        
        tp.ResetToBeginning();

        // The speedup divides both parts, e.g. factor 2 turns 4.5 s + 1.5 s into 2.25 s + 0.75 s.
        float delay = delayForScrollStep / _scrollSpeedupFactor;
        float time = timeForScrollStep / _scrollSpeedupFactor;
        tp.delay = delay;
        tp.duration = time;
        tp.PlayForward();

        // Handling the last array row ends a pass: _topRow steps back one, with 0 wrapping to the
        // last index, and that row, which just wrapped to the top, gets new tiles.
        if (i == rows - 1)
        {
            if (--_topRow < 0)
                _topRow = _numberOfRows - 1;
            FeedNewNumbers();
        }
    }

    /// <summary>
    /// Puts every row back in its starting slot and deactivates all tiles and answers; the speedup
    /// is chosen from the previous _selectableTiles before it is zeroed.
    /// </summary>
    void ResetLevel()
    {
        calculateCurrentDifficulty();

        ResetEquation();

        foreach (var answer in _answers)
        {
            answer.active = false;
        }

        _scrollSpeedupFactor = (_selectableTiles < _config.minTilesForSpeedup) ? _config.factorForSpeedup : 1;
        _topRow = 0;
        float pos = _topRowPos;
        // Rows are stacked from _topRowPos down by _rowGap in array order, and each tween is set
        // to move one gap with no delay.
        foreach (var obj in _rows)
        {
            var numbers = obj.gameObject.GetComponentsInChildren<FireLineNumber>();
            foreach (var line in numbers)
                line.OnDeactivate();
            var tp = obj.gameObject.GetComponentInChildren<TweenPosition>();
            var lth = obj.transform.localPosition;
            lth.y = pos;
            tp.from = lth;
            lth.y -= _rowGap;
            tp.to = lth;
            pos = lth.y;

            tp.delay = 0;
            tp.duration = timeForScrollStep / _scrollSpeedupFactor;

            tp.ResetToBeginning();
            tp.enabled = false;
            tp.PlayForward();
        }
        _selectableTiles = 0;
        // Marks the last row as handled, so Update recomputes the speedup at once.
        _currentScrollRow = _rows.GetLength(0) - 1;
    }

    // Generators

    public static bool IsPrime(int candidate)
    {
        // Test whether the parameter is a prime number.
        if ((candidate & 1) != 0)
        {
            // Note:
            // ----
            // All the even numbers are eliminated at this point by the binary test above.
            //
            for (var i = 3; (i*i) <= candidate; i += 2)
            {
                // ----
                // if the square root of the candidate is less than the counter,
                // there is no further factor (other than 1 or itself) to be found, the candidate is thus a prime.
                //
                if (candidate%i == 0)
                {
                    return false;
                }
            }

            // An odd number with no odd divisor up to its square root is prime, except 1; e.g. 9
            // fails at i = 3, while 7 ends the loop at i = 3 since 9 > 7.
            return candidate != 1;
        }
        // Among even numbers only 2 is prime.
        if (candidate == 2)
            return true;

        return false;
    }

    /// <summary>	Generates a new answer. </summary>
    /// <returns> The new answer. </returns>
    public int GenerateNewAnswer()
    {
        // Draws from the inclusive answer range until no active answer shares the value; e.g. with
        // -5..5 and 3 and 4 active, any draw of 3 or 4 is retried.
        var val = 0;
        var unique = false;
        while (!unique)
        {
            val = Random.Range(_currentDifficulty.answerRange.low, _currentDifficulty.answerRange.high + 1);
            unique = true;
            foreach (var a in _answers)
            {
                if (a.active && a.value == val)
                    unique = false;
            }
        }
        return val;
    }

    /// <summary>	Generates a new number. </summary>
    /// <returns> The new number. </returns>
    public int GenerateNewNumber()
    {
        // Builds a tile tied to the grid and the answers: a product, then a quotient, then a
        // difference of a random active tile and a random answer slot, avoiding values already on
        // the grid.
        int val = 0;

        // Get active numbers, to avoid
        var currentNumbers = new List<int>();

        foreach (var obj in _rows)
        {
            var nums = obj.gameObject.GetComponentsInChildren<FireLineNumber>();
            foreach (var num in nums)
            {
                if (num.active)
                    currentNumbers.Add(num.number);
            }
        }

        var done = false;
        if (currentNumbers.Count > 0)
        {
            // Get the current answers solution to avoid them
            List<int> inv = new List<int>();
            // Every slot's value is used, active or not.
            foreach (var answer in _answers)
            {
                inv.Add(answer.value);
            }
            // Generate a hard solution
            var i = 0;
            // Products must lie strictly inside numberRange and must not already be on the grid;
            // there are ten tries.
            if (Random.value < _currentDifficulty.hardSolutionChance)
            {
                for (; !done && i < 10 ; i++)
                {
                    var x1 = currentNumbers[Random.Range(0, currentNumbers.Count)];
                    var x2 = inv[Random.Range(0, inv.Count)];
                    val = x1*x2;
                    if (val > _currentDifficulty.numberRange.low && val < _currentDifficulty.numberRange.high && !currentNumbers.Contains(val))
                        done = true;
                }
                // Allow non-standard numbers if it involves a good solution
                // 32/8 = 4 good, not 32/16 = 2
                i = 0;
                var invalVal = 0;
                // A quotient divides the larger value by the smaller with integer division, and
                // the larger must be a multiple of the quotient: 30 and 8 give 3 (30 % 3 = 0,
                // kept), while 30 and 7 give 4 (30 % 4 = 2, dropped).
                for (; !done && i < 25; i++)
                {
                    var x1 = currentNumbers[Random.Range(0, currentNumbers.Count)];
                    var x2 = inv[Random.Range(0, inv.Count)];
                    if (x1 > x2 && x2 != 0)
                    {
                        val = x1/x2;
                        if (val != 0 && (x1%val) == 0 && !currentNumbers.Contains(val))
                            done = true;
                    }
                    else if (x1 != 0)
                    {
                        val = x2/x1;
                        if (val != 0 && (x2%val) == 0 && !currentNumbers.Contains(val))
                            done = true;
                    }
                    if (done)
                    {
                        // An out-of-range quotient is remembered and used only if no in-range one
                        // turns up in 25 tries.
                        if (val > _currentDifficulty.numberRange.high || val < _currentDifficulty.numberRange.low)
                        {
                            invalVal = val;
                            done = false;
                        }
                    }
                }
                if (!done && invalVal != 0)
                    val = invalVal; // Should be good
            }
            // Runs whenever no hard value was chosen, including when the hard roll failed.
            if (!done)
            {
                var goodInvalVal = 0;
                // Generate an easier solution
                i = 0;
                for (; !done && i < 10; i++)
                {
                    var x1 = currentNumbers[Random.Range(0, currentNumbers.Count)];
                    var x2 = inv[Random.Range(0, inv.Count)];
                    // Absolute difference, e.g. tile 12 and answer 20 give 8; zero and values on
                    // the grid are rejected, and out-of-range ones are kept as a last resort.
                    val = Mathf.Abs(x1 - x2);
                    if (val != 0 && !currentNumbers.Contains(val))
                        done = true;
                    if (done)
                    {
                        if (val > _currentDifficulty.numberRange.high || val < _currentDifficulty.numberRange.low)
                        {
                            goodInvalVal = val;
                            done = false;
                        }
                    }
                }
                // If every try fails and nothing out of range was kept, val stays at the last
                // try's result and can repeat a grid value; only a zero falls back to a random
                // 1..9.
                if (!done && goodInvalVal != 0)
                    val = goodInvalVal;
            }
        }
        // Fallback
        if (val == 0)
            val = Random.Range(1, 10);
        // Save solution
        return val;
    }

    /// <summary>
    /// Starts at most one answer, in the first inactive slot whose index is below numberOfAnswers;
    /// the counter counts slots passed, not active answers, so with 2 wanted and slots [active,
    /// inactive, inactive], slot 1 starts.
    /// </summary>
    void FeedAnswer()
    {
        var active = 0;
        foreach (var answer in _answers)
        {
            if (!answer.active)
            {
                if (active >= _currentDifficulty.numberOfAnswers)
                    answer.active = false;
                else
                {
                    answer.OnStart(GenerateNewAnswer());
                    break;
                }
            }
            active++;
        }
        _answersGrid.Reposition();
    }

    /// <summary>	Evaluates the given equation. </summary>
    /// <param name="expression"> The equation. </param>
    /// <returns>	. </returns>
    public static double Evaluate(string expression)
    {
        // Uses an XPath number() call on an empty document as the arithmetic engine: +, - and *
        // get spaces so XPath reads - as minus, / becomes div and % becomes mod. "3-4" becomes
        // number(3 - 4) = -1, "7/2" gives 3.5, and an empty expression gives NaN.
        var document = new XPathDocument(new StringReader("<r/>"));

        var navigator =
            document.CreateNavigator();

        return
            (double)navigator.Evaluate(
                string.Format("number({0})",
                    new Regex(@"([\+\-\*])")
                        .Replace(expression, " ${1} ")
                        .Replace("/", " div ")
                        .Replace("%", " mod ")));
    }

    void FeedNewNumbers()
    {
        // The count is drawn inclusive and capped at the column count; every tile on the top row
        // is made collidable and inactive before placement.
        int count = Random.Range(_currentDifficulty.numbersPerRow.low, _currentDifficulty.numbersPerRow.high + 1);
        if (count > _numberOfColumns)
            count = _numberOfColumns;
        var numbers = _rows[_topRow].GetComponentsInChildren<FireLineNumber>();
        foreach (var line in numbers)
        {
            line.collidable = true;
            line.active = false;
        }

        // Picks random columns until count inactive ones are started; the explosive roll comes
        // first and the freeze roll runs only when it fails, and each placed tile adds to
        // _selectableTiles.
        while (count > 0)
        {
            int col = Random.Range(0, _numberOfColumns);
            if (numbers[col].active == false)
            {
                numbers[col].OnStart(GenerateNewNumber());
                if (Random.value < _currentDifficulty.explosiveNumberChance)
                {
                    numbers[col].makeExplosive(_explosiveColor);
                } else if (Random.value < _currentDifficulty.freezeNumberChance)
                {
                    numbers[col].makeFrozen(_freezingColor);
                }
                count--;
                _selectableTiles++;
            }
        }
    }

    /// <summary>
    /// ResetLevel sets _topRow to 0, so the answers are filled one FeedAnswer call at a time and
    /// then row 0 gets the first tiles.
    /// </summary>
    void StartRound()
    {
        ResetLevel();

        foreach (var answer in _answers)
        {
            answer.active = false;
        }
        for (var i = 0; i < _currentDifficulty.numberOfAnswers; i++)
        {
            FeedAnswer();
        }
        var stringKey = _currentDifficulty.numberOfAnswers == 1 ? "Prompt_Fireline_Answer" : "Prompt_Fireline_Answers";

        _answerLabel.text = Localization.Get(stringKey);

        FeedNewNumbers();
    }

    /// <summary>
    /// Both counters restart after any rank change, so progress in the other direction is lost; the
    /// level is clamped to 0..maxLevel, e.g. level 9, max 10 and delta 3 give 10.
    /// </summary>
    void ChangeRank(int delta)
    {
        _correctCounter = 0;
        _burnedCounter = 0;

        _currentLevel += delta;
        if (_currentLevel < 0)
            _currentLevel = 0;
        if (_currentLevel > _config.maxLevel)
            _currentLevel = _config.maxLevel;

        calculateCurrentDifficulty();
    }

    void calculateCurrentDifficulty()
    {
        // The level ratio drives the difficulty, e.g. level 5 of 10 gives 0.5.
        float ratio = _currentLevel / (float)_config.maxLevel;

        float prevSmoothness = _currentDifficulty.fallingSmoothness;
        _currentDifficulty = DifficultyHelper.AverageFields(_config.lowestDifficulty, _config.highestDifficulty, _config.difficultyWeights, ratio);
        // Level time is rounded to whole seconds, then down to a multiple of the rounding: 97.6 s
        // with rounding 5 gives 98 / 5 = 19, times 5 = 95.
        _currentDifficulty.levelTime = (int)(Mathf.RoundToInt(_currentDifficulty.levelTime) / (int)_config.levelTimeRounding * _config.levelTimeRounding);
        // Row curves are swapped only when smoothness changes: exactly 1 (no pause) uses
        // _straightCurve, and any other value uses _normalCurve.
        if (_currentDifficulty.fallingSmoothness != prevSmoothness)
        {
            if (_currentDifficulty.fallingSmoothness == 1)
            {
                foreach (var row in _rows)
                    row.GetComponent<TweenPosition>().animationCurve = _straightCurve;
            }
            else
            {
                foreach (var row in _rows)
                    row.GetComponent<TweenPosition>().animationCurve = _normalCurve;
            }
        }
    }

    #region GameStates

    // Startup

    void Start()
    {
        _answerTween.ResetToBeginning();
        _middleTween.ResetToBeginning();

        // And also the menu bar
        _promptBar.text = Localization.Get("Prompt_Fireline");

        // Measures the grid before StartGame: the column count comes from the first row's
        // maxPerLine and the top slot and gap from the first two rows, so at least two rows are
        // needed.
        _numberOfRows = _rows.GetLength(0);
        _numberOfColumns = _rows[0].maxPerLine;

        _topRowPos = _rows[0].transform.localPosition.y;
        _rowGap = _topRowPos - _rows[1].transform.localPosition.y;

        // Pausing stops the ambient audio; resuming restarts it unless the game has completed.
        _menuBar.onPauseOrResume += (paused) =>
        {
            // Pause audio if paused, and the game isn't done
            if (paused)
            {
                _audioPlayer.Stop();
            }
            else if (_state != State.GameComplete)
            {
                _audioPlayer.Play();
            }
        };

        StartGame();
    }

    private void Update()
    {
        // At the end of each pass the speedup is set again: it applies only when no warned tiles
        // remain and fewer than minTilesForSpeedup are selectable, and otherwise returns to 1.
        if (_currentScrollRow == _rows.GetLength(0)-1)
        {
            var speedup = (_tilesBurning == 0 && _selectableTiles < _config.minTilesForSpeedup)
                ? _config.factorForSpeedup : 1;
            _scrollSpeedupFactor = speedup;
        }
    }

    void StartGame()
    {
        calculateCurrentDifficulty();

        // The difficulty is computed before the offset is applied, so the offset comes from the
        // difficulty of the current level; the ambient clip is set to loop here but starts in
        // StateStartup.
        _currentLevel = ApplyRestartOffset(_currentLevel, _currentDifficulty.restartRankOffset, _config.maxLevel);

        _equationLabel.text = string.Empty;
        TweenAlpha.Begin(_panel.gameObject, kFadeTime, 1);

        _audioPlayer.clip = _fireAmbientClip;
        _audioPlayer.loop = true;
        // Kick off our main game loop
        StartCoroutine(gameRunner());
    }

    /// <summary>	Restarts the game. </summary>
    /// <remarks> Called when the player opts to the restart the game. </remarks>
    public override void RestartGame()
    {
        // Clears the end-of-game stats and rank counters and resets the grid; StartGame then
        // starts another gameRunner.
        _correctEquations = 0;
        _longestEquation = 0;
        _correctNumbers = 0;
        _burnedNumbers = 0;
        _correctCounter = 0;
        _burnedCounter = 0;
        ResetLevel();
        StartGame();
    }

    /// <summary>	Dismissing the information intro caused by <see cref="ShowInformationModal">ShowInformationModal()</see> </summary>
    /// <remarks>	Call this when you want to react when the user closes he information panel. </remarks>
    protected override void OnDismissIntro()
    {
        base.OnDismissIntro();
        // Only the intro shown by gameRunner leads to Startup; a dismissal at any other time
        // leaves the state alone.
        if (_state == State.ShowingInfo)
        {
            _state = State.Startup;
            // Close info modal
            // Start the game
        }
    }


    private float StateStartup()
    {
        _audioPlayer.Play();
        _operandsTween.PlayForward();
        _promptBar.enter();
        _answerTween.PlayForward();
        _middleTween.PlayForward();

        // The list must exist before StartRound, whose ResetLevel calls ResetEquation, which walks
        // it.
        _equationNumbers = new List<FireLineNumber>();

        StartRound();
        // The menu timer's maximum comes from the difficulty set during StartRound.
        _menuBar.maxTime = _currentDifficulty.levelTime;
        _menuBar.scoreReset();

        if (_currentSession != null)
        {
            _currentSession.startGame();
        }

        _state = State.Idle;

        return 0;
    }

    private float StateIdle()
    {
        // Idle hands over to AwaitingInput on the next pass.
        _state = State.AwaitingInput;
        return 0;
    }

    private float StateMatchedAnswer()
    {
        // Runs one matchedScript step per call and returns its wait time; ShowSolution also clears
        // _correctSound and _needsCallback for this match.
        var step = matchedScript[_matchStep];
        var time = step.time;

        switch (step.state)
        {
            case MatchedState.ShowSolution:
                var v = Evaluate(_equation);
                _equationLabel.text = v.ToString("G0");

                _equationTweenScale.ResetToBeginning();
                _equationTweenScale.PlayForward();

                _matchStep++;
                _correctSound = 0;
                _needsCallback = false;
                break;
            case MatchedState.HighlightAnswer:
                _matchedAnswer.OnCorrectChoice();
                _matchStep++;
                // The score uses this equation's tile count; with scorePower 0 every match scores
                // correct once.
                int score = _currentDifficulty.score.correct * (int)Mathf.Pow(_equationNumbers.Count, _config.scorePower);
                onScoreEvent(_matchedAnswer, score, string.Empty);
                // Powerups gathered from the operators fire here, once per match.
                switch (_activePowerups)
                {
                    case EquationPowerups.Both:
                        explodeNumbers();
                        freezeNumbers();
                        break;
                    case EquationPowerups.Explode:
                        explodeNumbers();
                        break;
                    case EquationPowerups.Freeze:
                        freezeNumbers();
                        break;
                    case EquationPowerups.None:
                    default:
                        break;
                }
                break;
            case MatchedState.RemoveNumbers:
                {
                    // Each call clears the first listed tile, counts it correct and plays the next
                    // clip, and the step advances only once the list is empty; a tile's own
                    // explosive or frozen mark fires as it clears.
                    var first = _equationNumbers.GetEnumerator();
                    first.MoveNext();
                    var num = first.Current;

                    OnCorrectNumber(num);
                    _equationNumbers.RemoveAt(0);
                    _selectableTiles--;
                    _audioPlayer.PlayOneShot(_correctClips[_correctSound]);

                    if (num.isExplosive)
                    {
                        explodeNumbers();
                    }
                    else if (num.isFrozen)
                    {
                        freezeNumbers();
                    }

                    if (_correctSound < _correctClips.Length - 1)
                        _correctSound++;

                    if (_equationNumbers.Count == 0)
                        _matchStep++;
                    break;
                }
            case MatchedState.ResumeGame:

                // Frees the matched slot and refills one, then replays OnScrollLine for every row
                // if any row was held during the match.
                _matchedAnswer.active = false;
                _answersGrid.Reposition();
                _correctEquations++;
                ResetEquation();
                FeedAnswer();
                _state = State.AwaitingInput;
                if (_needsCallback)
                {
                    foreach (var row in _rows)
                        OnScrollLine(row.gameObject);
                }

                // RemoveNumbers caps _correctSound at the last index, so this index is valid;
                // ShowSolution resets it for the next match.
                _audioPlayer.PlayOneShot(_correctClips[_correctSound++]);

                // Operators return to normal, then x and ÷ each roll for explosive and, failing
                // that, for frozen.
                foreach (var op in _operators) {
                    op.makeNormal();
                    if (op.operatorType == "÷" || op.operatorType == "x")
                    {
                        if (Random.value < _currentDifficulty.explosiveNumberChance)
                        {
                            op.makeExplosive(_explosiveColor);
                        } else if (Random.value < _currentDifficulty.freezeNumberChance)
                        {
                            op.makeFrozen(_freezingColor);
                        }
                    }
                }


                break;
        }
        return time;
    }

    private EquationPowerups _activePowerups;
    /// <summary>
    /// Powerups collected from operators for the current equation; Both fires explode, then freeze.
    /// </summary>
    enum EquationPowerups
    {
        None,
        Freeze,
        Explode,
        Both
    }

    private void explodeNumbers()
    {
        // In rows whose local y is below 300, every tile stops being collidable and every active
        // tile not in the equation counts as cleared, which can raise the rank; then every row
        // tween's delay is set to zero.
        for (var row = 0; row < _rows.Length; row++)
        {
            if (_rows[row].transform.localPosition.y < 300)
            {
                var burnedRow = _rows[row];
                var numbers = burnedRow.GetComponentsInChildren<FireLineNumber>();
                foreach (var number in numbers)
                {
                    number.collidable = false;

                    if (number.active && !_equationNumbers.Contains(number))
                        OnCorrectNumber(number);

                }
            }
        }
        for (var zeroDelay = 0; zeroDelay < _rows.Length; zeroDelay++)
        {
            var tweener = _rows[zeroDelay].GetComponent<TweenPosition>();
            tweener.delay = 0;
        }
    }

    /// <summary>
    /// True from the first freeze until thawOut ends; a freeze in the meantime starts nothing new.
    /// </summary>
    bool _isFrozen;

    private void freezeNumbers()
    {
        if (!_isFrozen)
        {
            // The coroutine's code before its first yield runs at once and pushes the row tweens
            // to float.MaxValue; the frozen overlay lasts frozenTime + thawTime.
            StartCoroutine(thawOut());

            _frozenTween.ResetToBeginning();
            _frozenTween.duration = _currentDifficulty.frozenTime + _currentDifficulty.thawTime;
            _frozenTween.PlayForward();
        }

        _isFrozen = true;
    }

    private IEnumerator thawOut()
    {
        // Holds rows for frozenTime, then each frame eases duration and delay from twice the base
        // step plus the current step down to the current step; a 1.5 s move step with no speedup
        // goes 4.5 s, 3 s halfway, 1.5 s at the end.
        for (var row = 0; row < _rows.Length; row++)
        {
            var tweener = _rows[row].GetComponent<TweenPosition>();
            tweener.duration = float.MaxValue;
            tweener.delay = float.MaxValue;
        }

        yield return new WaitForSeconds(_currentDifficulty.frozenTime);

        var time = 0f;
        var end = _currentDifficulty.thawTime;
        while (time < end)
        {
            for (var row = 0; row < _rows.Length; row++)
            {
                var tweener = _rows[row].GetComponent<TweenPosition>();
                tweener.duration = (1 - (time * 1 / end)) * timeForScrollStep * 2
                    + timeForScrollStep / _scrollSpeedupFactor;
                tweener.delay = (1 - (time * 1 / end)) * delayForScrollStep * 2
                    + delayForScrollStep / _scrollSpeedupFactor;
            }
            time += Time.deltaTime;

            yield return 0;
        }

        // The final values are set exactly, since the loop stops before time reaches thawTime.
        for (var row = 0; row < _rows.Length; row++)
        {
            var tweener = _rows[row].GetComponent<TweenPosition>();
            tweener.duration = timeForScrollStep / _scrollSpeedupFactor;
            tweener.delay = delayForScrollStep / _scrollSpeedupFactor;
        }

        _isFrozen = false;
    }

    private float StateAwaitingInput()
    {
        // Input arrives through the OnPress handlers, so this state only yields until the next
        // pass.
        return 0;
    }

    private float StateComplete()
    {
        // Done
        _audioPlayer.Stop();
        // Stops the ambient audio, fades the panel, resets the grid, fills the results panel if
        // there is one and reports the level and score to the session; GameOver then ends
        // gameRunner.
        _audioPlayer.PlayOneShot(_endGameClip);

        TweenAlpha.Begin(_panel.gameObject, kFadeTime, 0f);
        _promptBar.exit();

        ResetLevel();

        if (_resultsPanel != null)
        {
            _resultsPanel.gameObject.SetActive(true);
            _resultsPanel.resetStats();
            _resultsPanel.addStat("Score", _menuBar.score.ToString("N0"));
            _resultsPanel.addStat("Correct", _correctEquations.ToString("N0"));
            var accuracy = 0.0f;
            // Accuracy is cleared tiles over cleared plus burned: 30 and 10 give 75%, and with
            // neither it stays 0.
            if ((_burnedNumbers + _correctNumbers) != 0)
            {
                accuracy = _correctNumbers / (float)(_burnedNumbers + _correctNumbers) * 100;
            }
            _resultsPanel.addStat("Accuracy", accuracy.ToString("N0") + "%");
            _resultsPanel.addStat("Longest Equation", _longestEquation.ToString("N0"));
            _resultsPanel.showResults();
        }


        if (_currentSession != null)
        {
            _currentSession.finishGame(_currentLevel, _menuBar.score);
        }

        _state = State.GameOver;
        return 0;
    }

    /// <summary>	Main loop </summary>
    private IEnumerator gameRunner()
    {
        // Waits one frame, sets the timer from the first difficulty and waits out the root fade
        // before the intro; OnDismissIntro moves on to Startup.
        yield return 0;

        calculateCurrentDifficulty();
        _menuBar.time = _currentDifficulty.levelTime;

        var rootTween = FindObjectOfType<UIRoot>().GetComponent<TweenAlpha>();
        yield return new WaitForSeconds(rootTween.duration);

        _infoPanel.show();
        _state = State.ShowingInfo;

        while (_state != State.GameOver)
        {
            // Time running out ends the game only in AwaitingInput or MatchedAnswer, so a match in
            // progress is cut short while Startup and Idle finish first.
            if (_menuBar.time <= 0)
            {
                if (_state == State.AwaitingInput || _state == State.MatchedAnswer)
                {
                    _state = State.GameComplete;
                }
	            
            }

            // Handle the states
            float delay = 0;

            switch (_state)
            {
                case State.Startup:
                    delay = StateStartup();
                    break;
                case State.Idle:
                    delay = StateIdle();
                    break;
                case State.AwaitingInput:
                    delay = StateAwaitingInput();
                    break;
                case State.MatchedAnswer:
                    delay = StateMatchedAnswer();
                    break;
                case State.GameComplete:
                    delay = StateComplete();
                    break;
                case State.GameOver:
                    break;
            }
            // Each state returns the seconds to wait before the next pass.
            yield return new WaitForSeconds(delay);
        }
    }

    #endregion
}
