/*
 * Runs an ordering game: each round fills several rows with random arithmetic expressions, and the
 * player drags the answers between rows until the values rise from the top row downward, after
 * which validateAnswer checks the order. Start caches the scene objects, and startGame launches
 * the gameRunner coroutine. gameRunner is a state machine that builds each round through
 * setupTest, waits in AwaitingInput until validateAnswer moves it on, and clears rows with
 * startFallOff. validateAnswer and evaluateScore keep streak counters that shift _currentLevel,
 * and calculateCurrentDifficulty turns that level into the Config.Difficulty for the next round.
 * The drag callbacks keep _draggingAnswers current, and both validation and game end wait on it.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml.XPath;
using System.Text.RegularExpressions;


public class PyramidProblems : GameFramework
{
    [System.Serializable]
    public class Config : XmlConfig
    {
        /// <summary>
        /// Settings for one end of the difficulty range; calculateCurrentDifficulty blends
        /// lowestDifficulty and highestDifficulty through DifficultyHelper into _currentDifficulty.
        /// </summary>
        [System.Serializable]
        public class Difficulty
        {
            /// <summary>
            /// setupTest indexes _rows up to this count, so it must not exceed the number of
            /// PyramidRow objects in the scene.
            /// </summary>
            [TooltipRange("Rows", 3, 6)]
            public int rows;
            /// <summary>
            /// setupTest draws one leading number and then this many more, each with its own
            /// operator, so a value of 2 yields three numbers.
            /// </summary>
            [TooltipRange("Number of operands in the equation", 2, 4)]
            public int operands;
            /// <summary>
            /// Both bounds go to the integer overload of UnityEngine.Random.Range, whose maximum is
            /// exclusive: a min of 1 and a max of 10 give values 1 to 9.
            /// </summary>
            [TooltipRange("Minimum operand value", 1, 100)]
            public int operandMin;
            [TooltipRange("Maximum operand value", 1, 100)]
            public int operandMax;
            /// <summary>
            /// A new row's result is kept only if, rounded to an integer, it differs from every
            /// earlier row's result by strictly more than this.
            /// </summary>
            [TooltipRange("Minimum difference between any two results", 1, 500)]
            public int answerDifference;
            /// <summary>
            /// The four frequencies are relative weights that setupTest sums, so they need not add
            /// up to 1.
            /// </summary>
            [TooltipRange("Chances of showing an addition operation", 0.0f, 1.0f)]
            public float additionFrequency;
            [TooltipRange("Chances of showing a subraction operation", 0.0f, 1.0f)]
            public float subtractionFrequency;
            [TooltipRange("Chances of showing a multiplication operation", 0.0f, 1.0f)]
            public float multiplicationFrequency;
            [TooltipRange("Chances of showing a division operation", 0.0f, 1.0f)]
            public float divisionFrequency;
            [TooltipRange("Number of rounds to give when starting on this level", 1, 100)]
            public int numRounds;
            public Scoring score;
            public Timing time;
            [Tooltip("The total time at the current difficulty level")]
            public float levelTime;

            /// <summary>
            /// Passed to ApplyRestartOffset together with the level and maxLevel when a game
            /// starts.
            /// </summary>
            public int restartRankOffset;
        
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
            [System.Serializable]
            public class Timing
            {
                /// <summary>
                /// Expected seconds for an answer; validateAnswer divides it by the actual time and
                /// compares that ratio with correctMult and incorrectMult.
                /// </summary>
                [Tooltip("Estimated round time")]
                public int estRound;
                /// <summary>
                /// Scales the speed bonus or penalty that is added to score.correct on a correct
                /// answer.
                /// </summary>
                [Tooltip("Score modifier")]
                public float scoreMod;
                /// <summary>
                /// Caps how far the speed term can fall below zero, so a slow answer loses at most
                /// correct * scoreMod * penaltyClamp.
                /// </summary>
                [Tooltip("Percentage difference for 'incorrect' answer")]
                public float penaltyClamp;
                [Tooltip("Percentage difference needed for 'correct' answer")]
                public float correctMult;
                [Tooltip("Percentage difference for 'incorrect' answer")]
                public float incorrectMult;
            }
        }
        /// <summary>
        /// Curves mirroring the Difficulty fields, passed with the two ends to
        /// DifficultyHelper.AverageFields.
        /// </summary>
        [System.Serializable]
        public class Weights
        {
            public AnimationCurve rows;
            public AnimationCurve operands;
            public AnimationCurve operandMin;
            public AnimationCurve operandMax;
            public AnimationCurve answerDifference;
            public AnimationCurve additionFrequency;
            public AnimationCurve subtractionFrequency;
            public AnimationCurve multiplicationFrequency;
            public AnimationCurve divisionFrequency;
            public AnimationCurve numRounds;
            public Scoring score;
            public Timing time;
            public AnimationCurve levelTime;
            
            public AnimationCurve restartRankOffset;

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
        }
        [Difficulty(DifficultyAttribute.Difficulty.Lowest)]
        public Difficulty lowestDifficulty;
        [Difficulty(DifficultyAttribute.Difficulty.Highest)]
        public Difficulty highestDifficulty;
        [Difficulty(DifficultyAttribute.Difficulty.Weights)]
        public Weights difficultyWeights;

        /// <summary>
        /// Levels run from 0 to this value, and it is also the divisor in
        /// calculateCurrentDifficulty, so level 5 of 10 gives 0.5.
        /// </summary>
        [Tooltip("The maximum difficulty level")]
        public int maxLevel;
        [Tooltip("Number of levels to increase once the @Scoring.levelUp is triggered")]
        public int levelIncrease;
        /// <summary>
        /// evaluateScore adds this value rather than subtracting it, so it lowers the level only
        /// when it is negative.
        /// </summary>
        [Tooltip("Number of levels to decrease once the @Scoring.levelUp is triggered")]
        public int levelDecrease;
        [TooltipRange("Display time for correct/incorrect answers", 0, 10)]
        public float answerDisplayTime;
        [TooltipRange("Round the averaged time to N seconds", 1, 120)]
        public float levelTimeRounding = 5;
        [TooltipRange("Round the current scoring to multiples of N", 1, 10000)]
        public int levelScoreRounding = 10;
        [Tooltip("Prompt to show when awaiting answers")]
        public string awaintingAnswersPrompt;
        /// <summary>
        /// Copied into _reserveTime when gameRunner starts.
        /// </summary>
        [Tooltip("Reserve Time to input")]
        public float reserveTime;
    }

    [HideInInspector]
    public Config _config;
    /// <summary>
    /// Recomputed from _currentLevel by calculateCurrentDifficulty before every round.
    /// </summary>
    public Config.Difficulty _currentDifficulty;
    public TweenPosition _buttonTween;

    public UISprite _pyramidTop;
    private TweenRotation _pyramidTopRotationTween;
    private TweenPosition _pyramidTopFallTween;
    /// <summary>
    /// Distance from the top row's resting slot to the top piece's rest point. It is measured once
    /// in setupTest and reused to place the piece over whichever row is highest.
    /// </summary>
    private Vector3 _pyramidTopOffset;
    
    /// <summary>
    /// Stagger between rows in startFallOff.
    /// </summary>
    public float _fallTweenDelay;
    
    private float _reserveTime;
    
    /// <summary>
    /// Set by evaluateScore on a level drop so that validateAnswer ends the round; cleared after
    /// the transition.
    /// </summary>
    private bool _leveledDown;
    
    private PyramidAnswer[] _answers;
    private PyramidRow[] _rows;
    /// <summary>
    /// Each answer's starting row, recorded once so setupTest can put every answer back before a
    /// new round.
    /// </summary>
    private Dictionary<PyramidAnswer, PyramidRow> _defaultAnswerRows;
    /// <summary>
    /// Resting positions of all rows, highest first.
    /// </summary>
    private List<Vector3> _rowStartLocations;
    /// <summary>
    /// Answers being dragged right now; validateAnswer refuses to check while any remain, and the
    /// game end waits for the list to empty.
    /// </summary>
    private List<PyramidAnswer> _draggingAnswers;
    /// <summary>
    /// Time.time when the current attempt began; response times and the speed score are measured
    /// from it.
    /// </summary>
    private float responseTime;
    
    public AudioClip _correctClip;
    public AudioClip _incorrectClip;
    public AudioClip _swapAnswersClip;
    public AudioClip _snapBackAnswerClip;
    public AudioClip _stageCompleteClip;
    public AudioClip _gameOverClip;

    /// <summary>
    /// States of the gameRunner loop; AwaitingInput is left only through validateAnswer, and
    /// ShowingInfo only through OnDismissIntro.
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
        GameComplete,
    }

    /// <summary>
    /// currentCorrect and currentIncorrect are streak counters checked by evaluateScore; correct,
    /// incorrect and mostRows are game totals for the results panel.
    /// </summary>
    private class Stats
    {
        public int currentCorrect;
        public int currentIncorrect;
        public int correct;
        public int incorrect;
        public int total;
        public List<float> responseTimes;
        public int mostRows;
    }

    private TestState _currentState;
    private Stats _stats;

    [ContextMenu("Save Config Now")]
    protected override void SaveConfig()
    {
        _config.Save<Config>("pyramidProblemsConfig.xml");
    }

    [ContextMenu("Load Config Now")]
    protected override void LoadConfig()
    {
        // A null result from Load leaves the current _config in place.
        Config config = _config.Load<Config>("pyramidProblemsConfig.xml", "lowestDifficulty", "highestDifficulty", "difficultyWeights");
        if (config != null)
        {
            _config = config;
        }
    }

	void Start() 
    {
        _promptBar.text = Localization.Get("Prompt_PyramidProblems");
        
        // FindObjectsOfType returns no particular order, so setupTest sorts both arrays by height
        // before using their indexes.
        _answers = FindObjectsOfType<PyramidAnswer>();
        _rows = FindObjectsOfType<PyramidRow>();
        _draggingAnswers = new List<PyramidAnswer>();

        _pyramidTopFallTween = _pyramidTop.GetComponent<TweenPosition>();
        _pyramidTopRotationTween = _pyramidTop.GetComponent<TweenRotation>();
        _pyramidTopFallTween.ResetToBeginning();
        _buttonTween.ResetToBeginning();
        
        startGame();
	}

    public override void RestartGame()
    {
        // Only a finished game restarts; otherwise a second gameRunner would run alongside the
        // first.
        if (_currentState == TestState.GameComplete)
        {
            startGame();
        }
    }

    protected override void OnDismissIntro()
    {
        base.OnDismissIntro();
        // Moves the runner from the info panel on to ShowingTest, resetting the round counters as
        // gameRunner does at start.
        if (_currentState == TestState.ShowingInfo)
        {
            _menuBar.maxRound = _currentDifficulty.numRounds;
            _menuBar.round = 1;
            _currentState = TestState.ShowingTest;
        }
    }

    private void startGame()
    {
        // Difficulty is computed first so that restartRankOffset comes from the level the last
        // game ended on; gameRunner recomputes it from the offset level.
        calculateCurrentDifficulty();

        _currentLevel = ApplyRestartOffset(_currentLevel, _currentDifficulty.restartRankOffset, _config.maxLevel);

        if (_currentSession != null)
        {
            _currentSession.startGame();
        }

        _stats = new Stats();
        _stats.responseTimes = new List<float>();
        _currentState = TestState.Starting;
        StartCoroutine(gameRunner());

    }

    private void setupTest()
    {
        // Runs once: it sorts rows and answers top first so that index 0 is the top row, then
        // records each answer's starting row.
        if (_defaultAnswerRows == null)
        {
            Array.Sort(_rows, (left, right) => { return right.transform.position.y.CompareTo(left.transform.position.y); });
            Array.Sort(_answers, (left, right) => { return right.transform.position.y.CompareTo(left.transform.position.y); });
            _defaultAnswerRows = new Dictionary<PyramidAnswer, PyramidRow>();
            foreach (var answer in _answers)
            {
                _defaultAnswerRows.Add(answer, answer.container);
            }
        }

        // Each row's TweenPosition.to is its resting spot as set in PyramidRow.Start; sorting them
        // top first makes index 0 the highest slot.
        if (_rowStartLocations == null || _rowStartLocations.Count == 0)
        {
            _rowStartLocations = new List<Vector3>();
            foreach (var row in _rows)
            {
                var tween = row.GetComponent<TweenPosition>();
                _rowStartLocations.Add(tween.to);
            }
            _rowStartLocations.Sort((left, right) => { return right.y.CompareTo(left.y); });

            _pyramidTopOffset = _pyramidTopFallTween.to - _rowStartLocations[0];
        }

        // Every answer goes back under its starting row, centred. Handlers are added only while
        // the event is null, so repeated rounds do not subscribe twice.
        foreach (var answer in _answers)
        {
            answer.transform.parent = _defaultAnswerRows[answer].transform;
            answer.transform.localPosition = Vector3.zero;
            if (answer.onAnswerDragged == null)
            {
                answer.onAnswerDragged += onAnswerDragged;
            }
            if (answer.onAnswerDropped == null)
            {
                answer.onAnswerDropped += onAnswerDropped;
            }
        }

        if (_currentDifficulty.rows > _stats.mostRows)
        {
            _stats.mostRows = _currentDifficulty.rows;
        }
        // Active rows take the lowest slots: with 6 slots and 4 rows, index is 2 and rows 0 to 3
        // move to slots 2 to 5, which keeps the pyramid's base fixed.
        int index = _rowStartLocations.Count - _currentDifficulty.rows;
        for (int x = 0; x < _currentDifficulty.rows; x++)
        {
            PyramidRow row = _rows[x];
            if (!row.gameObject.activeSelf)
            {
                row.gameObject.SetActive(true);
            }
            row.show(_rowStartLocations[index + x]);
        }
        for (int x = _currentDifficulty.rows; x < _rows.Length; x++)
        {
            _rows[x].gameObject.SetActive(false);
        }

        List<float> answers = new List<float>();
        int i = 0;
        // Fills one row per pass; i advances only when the result is far enough from earlier ones,
        // so a rejected expression is simply generated again.
        while (i < _currentDifficulty.rows)
        {
            PyramidAnswer pAnswer = _rows[i].GetComponentInChildren<PyramidAnswer>();
            pAnswer.reset(false);

            // The integer from Random.Range is stored as a float, so ToString writes it without
            // decimals and int.TryParse below can read it back.
            float number = UnityEngine.Random.Range(_currentDifficulty.operandMin, _currentDifficulty.operandMax);
            List<string> tokens = new List<string>();
            tokens.Add(number.ToString());

            // Operators are picked by cumulative thresholds in the order division, multiplication,
            // subtraction, addition. With weights 0.1, 0.2, 0.3 and 0.4, a draw of 0.25 is not
            // below 0.1 but is below 0.3, so it yields multiplication.
            float freqTotal = _currentDifficulty.divisionFrequency + _currentDifficulty.multiplicationFrequency + _currentDifficulty.subtractionFrequency + _currentDifficulty.additionFrequency;
            for (int x = 0; x < _currentDifficulty.operands; x++)
            {
                number = UnityEngine.Random.Range(_currentDifficulty.operandMin, _currentDifficulty.operandMax);
                float currentFreq = UnityEngine.Random.Range(0, freqTotal);
                if (currentFreq < _currentDifficulty.divisionFrequency)
                {
                    tokens.Add(" ÷ ");
                    tokens.Add(number.ToString());
                }
                else if (currentFreq < (_currentDifficulty.multiplicationFrequency + _currentDifficulty.divisionFrequency))
                {
                    tokens.Add(" x ");
                    tokens.Add(number.ToString());
                }
                else if (currentFreq < (_currentDifficulty.subtractionFrequency + _currentDifficulty.multiplicationFrequency + _currentDifficulty.divisionFrequency))
                {
                    tokens.Add(" - ");
                    tokens.Add(number.ToString());
                }
                else
                {
                    tokens.Add(" + ");
                    tokens.Add(number.ToString());
                }
            }

            // Makes every division come out whole between its two neighbouring numbers. Each
            // handled sign is masked as "!!!" so IndexOf finds the next one, and the masks are
            // restored afterwards. Re-rolling a number shared by two divisions can spoil the
            // earlier one, as when 12 ÷ 4 ÷ 5 becomes 12 ÷ 9 ÷ 3, so the outer loop runs again
            // whenever anything was re-rolled.
            int repeat = 1;
            int tLeft, tRight;
            while (repeat > 0)
            {
                repeat = 0;
                while (tokens.Contains(" ÷ "))
                {
                    if (!int.TryParse(tokens[tokens.IndexOf(" ÷ ") - 1], out tLeft))
                        break;
                    if (!int.TryParse(tokens[tokens.IndexOf(" ÷ ") + 1], out tRight))
                        break;
                    if ((((float)tLeft / (float)tRight) % 1) != 0)
                    {
                        repeat++;
                        // Both numbers are drawn again together until the quotient has no
                        // fractional part.
                        while ((((float)tLeft / (float)tRight) % 1) != 0)
                        {
                            tLeft = UnityEngine.Random.Range(_currentDifficulty.operandMin, _currentDifficulty.operandMax);
                            tRight = UnityEngine.Random.Range(_currentDifficulty.operandMin, _currentDifficulty.operandMax);
                        }
                        tokens[tokens.IndexOf(" ÷ ") - 1] = tLeft.ToString();
                        tokens[tokens.IndexOf(" ÷ ") + 1] = tRight.ToString();
                    }
                    tokens[tokens.IndexOf(" ÷ ")] = "!!!";
                }
                while (tokens.IndexOf("!!!") != -1)
                {
                    tokens[tokens.IndexOf("!!!")] = " ÷ ";
                }
            }

            // result is the text shown to the player; resultEvaluate rewrites ÷ and x as the XPath
            // operators div and * so the expression can be computed.
            string result = string.Empty;
            string resultEvaluate = string.Empty;
            for (int x = 0; x < tokens.Count; x++)
            {
                result += tokens[x];
            }
            for (int x = 0; x < tokens.Count; x++)
            {
                if (tokens[x] == " ÷ ")
                {
                    resultEvaluate += " div ";
                }
                else if (tokens[x] == " x ")
                {
                    resultEvaluate += " * ";
                }
                else
                {
                    resultEvaluate += tokens[x];
                }
            }

            // XPath evaluates the expression against a placeholder document with its usual
            // precedence, where div and * bind tighter than + and -. The regex only adds a space
            // before each +, - and *, and number() returns a double.
            XPathDocument docFile = new XPathDocument(new System.IO.StringReader("<r/>"));
            XPathNavigator nav = docFile.CreateNavigator();
            Regex re = new Regex(@"([\+\-\*])");
            double ret = (double)nav.Evaluate(string.Format("number({0})", re.Replace(resultEvaluate, " ${1}")));
            float fRet = (float)ret;
            bool checkDifference = true;
            // checkDifference starts true and stays true only if the new rounded result is more
            // than answerDifference away from each kept result. With answerDifference 5, a kept 20
            // and a new 24 are 4 apart, so the new one is rejected.
            foreach (float f in answers)
            {
                checkDifference &= Mathf.Abs(Mathf.RoundToInt(f) - Mathf.RoundToInt(fRet)) > _currentDifficulty.answerDifference;
            }

            if (checkDifference)
            {
                answers.Add(fRet);
                pAnswer.answer = fRet;
                pAnswer.text = result;

                i++;
            }
        }

        // The top piece drops from above row 0 onto the highest active slot, index, shifted by
        // _pyramidTopOffset.
        _pyramidTopFallTween.from = _rows[0].transform.localPosition + _pyramidTopOffset;
        _pyramidTopFallTween.to = _rowStartLocations[index] + _pyramidTopOffset;
        _pyramidTopFallTween.delay = 0;
        _pyramidTopFallTween.ResetToBeginning();
        _pyramidTopFallTween.PlayForward();
    }

    public void validateAnswer()
    {
        if (_currentState != TestState.AwaitingInput)
            return;
        if (_draggingAnswers.Count != 0)
            return;
        // The player's order is read top row first and passes only if it equals the same values
        // sorted ascending, so the smallest result must sit on top. Kept results are distinct, so
        // only one order passes.
        List<float> userAnswers = new List<float>();
        for (int x = 0; x < _currentDifficulty.rows; x++)
        {
            userAnswers.Add(_rows[x].GetComponentInChildren<PyramidAnswer>().answer);
        }

        List<float> correctAnswers = new List<float>(userAnswers);
        correctAnswers.Sort((left, right) => { return left.CompareTo(right); });

        for (int x = 0; x < userAnswers.Count; x++)
        {
            if (userAnswers[x] != correctAnswers[x])
            {
                //Incorrect
                _stats.responseTimes.Add(Time.time - responseTime);
                // The timer restarts so that the next try is measured on its own.
                responseTime = Time.time;
                _audioPlayer.PlayOneShot(_incorrectClip);
                onScoreEvent(_pyramidTop.gameObject, _currentDifficulty.score.incorrect, true);
                _stats.incorrect++;
                _stats.currentIncorrect++;
                evaluateScore();
                // A level drop ends the round at once through Transitioning; otherwise the runner
                // returns to AwaitingInput for another try, with the answers still unlocked.
                if (_leveledDown)
                {
                    _currentState = TestState.Transitioning;
                }
                else
                {
                    _currentState = TestState.IncorrectAnswer;
                }
                return;
            }
        }

        //correct
        _stats.correct++;
        _stats.total++;
        // pA is the number of seconds since the attempt began; with estRound 10 and pA 5 the ratio
        // is 2. A ratio below incorrectMult counts toward a level drop, one at or above
        // correctMult counts toward a level rise, and one in between counts toward neither.
        var pA = Time.time-responseTime;
        if (_currentDifficulty.time.estRound / pA < _currentDifficulty.time.incorrectMult)
        {
            _stats.currentIncorrect++;
        }
        else if (_currentDifficulty.time.estRound / pA >= _currentDifficulty.time.correctMult)
        {
            _stats.currentCorrect++;
        }
        // Score is correct * (1 + scoreMod * max(1 - pA / estRound, -penaltyClamp)), truncated to
        // an int. With correct 100, scoreMod 0.5 and estRound 10, a 5 s answer earns 125; a 30 s
        // answer with penaltyClamp 0.5 earns 75.
        onScoreEvent(_pyramidTop.gameObject, (int)(_currentDifficulty.score.correct + _currentDifficulty.score.correct * _currentDifficulty.time.scoreMod * Mathf.Max(1 - pA / _currentDifficulty.time.estRound, -_currentDifficulty.time.penaltyClamp)), true);
        evaluateScore();
        // The response time for a correct answer is recorded by the runner in the CorrectAnswer
        // state, not here.
        _currentState = TestState.CorrectAnswer;
        foreach (var answer in _answers)
        {
            answer.allowInput = false;
        }
    }

    void onAnswerDragged(PyramidAnswer answer, PyramidRow row)
    {
        // The given row has its collider enabled so it can take a drop, and every answer is locked
        // so only one drag runs at a time.
        if (row != null)
        {
            row.allowDrop = true;
        }

        foreach (var otherAnswer in _answers)
        {
            otherAnswer.allowInput = false;
        }
        if (!_draggingAnswers.Contains(answer))
        {
            _draggingAnswers.Add(answer);
        }
    }

    void onAnswerDropped(PyramidAnswer answer, PyramidRow row, bool snapBack)
    {
        // The snap-back sound plays only while the round is open; any other drop onto a row plays
        // the swap sound.
        if (row != null)
        {
            if (snapBack)
            {
                if (_currentState == TestState.AwaitingInput)
                {
                    _audioPlayer.PlayOneShot(_snapBackAnswerClip);
                }
            }
            else
            {
                _audioPlayer.PlayOneShot(_swapAnswersClip);
            }
        }
        // Input comes back only during AwaitingInput, so drops that finish during a transition or
        // the game end leave the answers locked.
        if (_currentState == TestState.AwaitingInput)
        {
            answer.visible = true;
            foreach (var otherAnswer in _answers)
            {
                otherAnswer.allowInput = true;
            }
        }
        // Removing the answer lets validateAnswer run again and releases the wait at game end.
        _draggingAnswers.Remove(answer);
    }

    private void startFallOff()
    {
        // Delays count down from the top row: with 4 rows and 0.2 s, rows 0 to 3 wait 0.8, 0.6,
        // 0.4 and 0.2 s, so the bottom row falls first and the top row last.
        float delay = _currentDifficulty.rows * _fallTweenDelay;
        for (int x = 0; x < _currentDifficulty.rows; x++)
        {
            PyramidRow row = _rows[x];
            row.fallOff(delay);
            delay -= _fallTweenDelay;
        }
        // fallOff has just set row 0's tween target, so the top piece's fall tween is aimed at
        // that row's fallen position and rewound.
        _pyramidTopFallTween.delay = 0;
        _pyramidTopFallTween.from = _pyramidTop.transform.localPosition;
        _pyramidTopFallTween.to = _rows[0].GetComponent<TweenPosition>().to + _pyramidTopOffset;
        _pyramidTopFallTween.ResetToBeginning();

        // The top piece starts rotating together with the top row's fall.
        _pyramidTopRotationTween.delay = _currentDifficulty.rows * _fallTweenDelay;
        _pyramidTopRotationTween.ResetToBeginning();
        _pyramidTopRotationTween.PlayForward();
    }

    private IEnumerator gameRunner()
    {
        // Waits one frame so the scene's Start methods, including PyramidRow.Start setting up each
        // row's tween, have run before the first setupTest.
        yield return 0;

        calculateCurrentDifficulty();
        _menuBar.scoreReset();
        _menuBar.maxRound = _currentDifficulty.numRounds;
        _menuBar.round = 1;
        _reserveTime = _config.reserveTime;

        responseTime = 0;

        // Each pass handles one state and then yields a frame, so a state advances at most once
        // per frame while the waiting states simply spin.
        while (_currentState != TestState.GameComplete)
        {
            if (_currentState == TestState.Starting || _currentState == TestState.Idle)
            {
                calculateCurrentDifficulty();
                setupTest();
                foreach (var answer in _answers)
                {
                    answer.allowInput = false;
                }
                // Only the first round shows the info panel, and OnDismissIntro moves the state on
                // from there.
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
                _promptBar.enter();
                _buttonTween.PlayForward();
                // Answers unlock and the response timer starts only after the button has slid in.
                yield return new WaitForSeconds(_buttonTween.duration);
                foreach (var answer in _answers)
                {
                    answer.allowInput = true;
                }
                responseTime = Time.time;
                _currentState = TestState.AwaitingInput;
            }
            else if (_currentState == TestState.AwaitingInput)
            {
            }
            else if (_currentState == TestState.CorrectAnswer)
            {
                // Records the correct answer's time before the button slides out and the rows
                // fall.
                _stats.responseTimes.Add(Time.time-responseTime);
                responseTime = Time.time;
                _audioPlayer.PlayOneShot(_correctClip);
                _buttonTween.PlayReverse();
                yield return new WaitForSeconds(_buttonTween.duration);
                _currentState = TestState.Transitioning;
            }
            else if (_currentState == TestState.IncorrectAnswer)
            {
                // An incorrect answer only returns to waiting, and the answers stay where the
                // player left them.
                _currentState = TestState.AwaitingInput;
            }
            else if (_currentState == TestState.Transitioning)
            {
                startFallOff();
                // Waits for the top piece's fall and its delayed rotation to finish.
                yield return new WaitForSeconds(_pyramidTopFallTween.duration + _pyramidTopRotationTween.duration + _pyramidTopRotationTween.delay);
                // Clearing currentIncorrect here limits the incorrect streak to one round, while
                // currentCorrect carries over between rounds.
                _leveledDown = false;
                _stats.currentIncorrect = 0;
                // With maxRound 5, finishing round 5 ends the game instead of advancing.
                if (_menuBar.round + 1 <= _menuBar.maxRound)
                {
                    _menuBar.round++;
                    _currentState = TestState.Idle;
                }
                else
                {
                    _currentState = TestState.GameComplete;
                }
            }

            if (_currentState != TestState.GameComplete)
            {
                yield return 0;
            }
        }

        _audioPlayer.PlayOneShot(_gameOverClip);

        foreach (var answer in _answers)
        {
            answer.allowInput = false;
        }
        // Answers still being dragged are reset, and the loop waits until onAnswerDropped has
        // emptied _draggingAnswers before the final fall-off.
        foreach (var answer in _draggingAnswers)
        {
            answer.reset(true);
        }
        while (_draggingAnswers.Count > 0)
        {
            yield return 0;
        }
        startFallOff();
        _buttonTween.PlayReverse();
        _promptBar.exit();
        yield return new WaitForSeconds(_pyramidTopRotationTween.delay + _pyramidTopRotationTween.duration);
        _resultsPanel.resetStats();
        _resultsPanel.addStat("Score", _menuBar.score.ToString("N0"));
        _resultsPanel.addStat("Correct", _stats.correct.ToString("N0"));
        // Accuracy stays 0 when no answer was checked; 8 correct and 2 incorrect give 80.
        float accuracy = 0f;
        if (_stats.correct + _stats.incorrect != 0)
        {
            accuracy = (((float)_stats.correct) / (_stats.incorrect + _stats.correct)) * 100f;
        }
        _resultsPanel.addStat("Accuracy", accuracy.ToString("N0") + "%");
        _resultsPanel.addStat("Highest Pyramid", _stats.mostRows.ToString("N0"));
        _resultsPanel.showResults();

        if (_currentSession != null)
        {
            _currentSession.finishGame(_currentLevel, _menuBar.score);
        }
    }

    /// <summary>
    /// A level drop is checked before a level rise and wins if both streaks qualify, and the level
    /// is then clamped to 0..maxLevel. On a drop only currentCorrect is cleared here; the runner
    /// clears currentIncorrect after the transition.
    /// </summary>
    private void evaluateScore()
    {
        if (_stats.currentIncorrect >= _currentDifficulty.score.levelDown)
        {
            _stats.currentCorrect = 0;
            _leveledDown = true;
            _currentLevel += _config.levelDecrease;
        }
        else if (_stats.currentCorrect >= _currentDifficulty.score.levelUp)
        {
            _stats.currentCorrect = 0;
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
    /// Maps _currentLevel to a fraction of maxLevel, so level 3 of 10 gives 0.3. It passes that
    /// fraction with the lowest, highest and weight settings to DifficultyHelper.AverageFields,
    /// then rounds levelTime by levelTimeRounding.
    /// </summary>
    private void calculateCurrentDifficulty()
    {
        _currentLevel = Mathf.Clamp(_currentLevel, 0, _config.maxLevel);
        float currentInterpolation = (float)_currentLevel / (float)_config.maxLevel;

        _currentDifficulty = DifficultyHelper.AverageFields<Config.Difficulty, Config.Weights>(_config.lowestDifficulty, _config.highestDifficulty, _config.difficultyWeights, currentInterpolation);

        DifficultyHelper.Round(ref _currentDifficulty.levelTime, _config.levelTimeRounding);
    }
}
