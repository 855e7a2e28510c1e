/*
 * Runs a box-stacking puzzle as a coroutine state machine. Each round places up to six boxes on
 * numbered columns, the player drags them one at a time, and the round is solved once the third
 * column holds every box. Difficulty is blended between a lowest and a highest config by the
 * current rank, and a solved round with moves is scored by its solve time and moves the rank up or
 * down. Input callbacks from the boxes and the menu bar only change _state or counters; gameRunner
 * polls _state and carries out the animations and transitions that follow. The game ends once the
 * menu bar's round counter reaches its maximum.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

public class PackingDay : GameFramework
{
	/// <summary>
	/// Game phases read by gameRunner. Startup leads to ShowingInfo once, Idle goes back through
	/// StateStart between rounds, and GameOver ends the coroutine loop.
	/// </summary>
	enum State
	{
        Startup,
		Idle,
		ShowingInfo,
        ShowingTest,
        AwaitingInput,
        ResetLevel,
        LevelComplete,
		GameComplete,
		GameOver
	}
	State _state;

    public AudioClip _resetLevelClip;

    public AudioClip _failedClip;

    /// <summary>
    /// Indexed by a box's thisItem on every drop, so it needs an entry for each item number in use.
    /// </summary>
    public AudioClip[] _dropBoxClip;

    public AudioClip _endGameClip;

    public AudioClip _grabBoxClip;

    public AudioClip _levelCompleteClip;

    [HideInInspector]
    public Config _config;

    /// <summary>
    /// Recomputed from _config and _currentLevel before each round and after every rank change, so
    /// values set here are overwritten.
    /// </summary>
    public Config.Difficulty _currentDifficulty;

    Stack<int>[] stacks;

    public PackingDayDraggableBox[] boxes;
    public PackingDayDropContainer[] columns;

    public UIPanel panel;

    public UILabel boxText;
    public UILabel movesText;

    /// <summary>
    /// Moves made in the current attempt. minMoves holds the round's optimumMoves, and boxCount is
    /// the number of boxes that ResetLevel placed.
    /// </summary>
    int moves;
    int minMoves;
    int boxCount;

    int _roundsCleared;
    /// <summary>
    /// Seconds from input being enabled to completion for each solved round, averaged on the
    /// results panel.
    /// </summary>
    List<float> _responses;
    /// <summary>
    /// Excludes moves from attempts that were reset.
    /// </summary>
    int _totalMoves;
    /// <summary>
    /// Time.time when input was last enabled, the start point for scoring and response times.
    /// </summary>
    float _responseTime;
    bool _skippingRound;

    public TweenPosition _questionTween;

    /// <summary>
    /// Set while a box is held. It blocks new drags and the menu reset and skip.
    /// </summary>
    bool _dragging;
    float _endTime;

    /// <summary>
    /// Seconds for the panel fade-in at game start.
    /// </summary>
    float kFadeTime = 0.25f;

    public bool dragging
    {
        get
        {
            return _dragging;
        }

        set
        {
            _dragging = value;
        }
    }

    /// <summary>
    /// Zero deltas are dropped, so no score event is raised for them.
    /// </summary>
    void AddScore(UnityEngine.Object source, int scoreDelta)
    {
        if (scoreDelta == 0)
            return;
        onScoreEvent(source, scoreDelta, string.Empty);
    }

    public void OnDragFailed()
    {
        _audioPlayer.PlayOneShot(_failedClip);
    }

    public void OnDragStart()
    {
        dragging = true;
        _audioPlayer.PlayOneShot(_grabBoxClip);
    }

    /// <summary>
    /// Counts a move only for a drop that lands on a container. A rejected drop goes through
    /// OnDropFailed and changes no counters.
    /// </summary>
    public void OnDropSuccess(PackingDayDraggableBox box)
    {
        dragging = false;
        _audioPlayer.PlayOneShot(_dropBoxClip[box.thisItem]);
        DoMove();
    }

    /// <summary>
    /// Sound-only feedback for a release on an invalid surface. OnDropFailed follows once the box
    /// has sprung back.
    /// </summary>
    public void OnDropFail()
    {
        _audioPlayer.PlayOneShot(_failedClip);
    }

    public void OnDropFailed(PackingDayDraggableBox box)
    {
        dragging = false;
        _audioPlayer.PlayOneShot(_dropBoxClip[box.thisItem]);
    }

    /// <summary>
    /// Boxes check this before they begin dragging, so drags are refused during animations and
    /// between rounds.
    /// </summary>
    public bool dragDropAllowed
    {
        get
        {
            return _state == State.AwaitingInput;
        }
    }

    /// <summary>
    /// Solved when columns[2] holds every box placed this round, so columns needs at least three
    /// entries.
    /// </summary>
    bool levelComplete
    {
        get
        {
            return columns[2].boxCount == boxCount;
        }
    }

    /// <summary>
    /// Called for every successful drop. gameRunner picks up the LevelComplete state on its next
    /// pass.
    /// </summary>
    void DoMove()
    {
        moves++;

        _totalMoves++;

        movesText.text = "Moves: " + moves.ToString() + " / " + _currentDifficulty.optimumMoves;

        if (levelComplete)
        {
            _state = State.LevelComplete;
        }

    }

    /// <summary>
    /// Removes this attempt's moves from the total so a reset attempt does not count toward Moves
    /// Made. gameRunner's ResetLevel case then does the rebuild.
    /// </summary>
    public void OnPressResetButton()
    {
        if (_state != State.AwaitingInput)
            return;

        if (moves > 0)
            _totalMoves -= moves;

        _audioPlayer.PlayOneShot(_resetLevelClip);
        _state = State.ResetLevel;
    }

    /// <summary>
    /// Rebuilds the stacks from the current difficulty. Columns are emptied first so that handleBox
    /// pushes onto clean stacks and topPosition starts from the floor. Boxes are placed in order 1
    /// to 6, so on a shared column later boxes sit above earlier ones.
    /// </summary>
    void ResetLevel()
    {
        calculateCurrentDifficulty();
        // StartRound, its caller, sets this back to 0 right after.
        moves = -1;
        _skippingRound = false;
        foreach (var col in columns)
        {
            col.Reset();
        }
        boxCount = 0;
        handleBox(boxes[0], _currentDifficulty.box1);
        handleBox(boxes[1], _currentDifficulty.box2);
        handleBox(boxes[2], _currentDifficulty.box3);
        handleBox(boxes[3], _currentDifficulty.box4);
        handleBox(boxes[4], _currentDifficulty.box5);
        handleBox(boxes[5], _currentDifficulty.box6);
        boxText.text = "Boxes: " + boxCount.ToString();
    }

    /// <summary>
    /// index is a 1-based column number taken from the difficulty, and 0 hides the box and leaves
    /// it out of boxCount. For example, index 3 puts the box on top of columns[2], and its position
    /// is set before the push so topPosition reflects the stack below it.
    /// </summary>
    void handleBox(PackingDayDraggableBox box, int index)
    {
        if (index == 0)
        {
            box.visible = false;
        }
        else
        {
            boxCount++;
            box.visible = true;
            box.transform.localPosition = columns[index - 1].topPosition;
            columns[index - 1].Push(box);
        }
    }

    /// <summary>
    /// ResetLevel recomputes the difficulty, so moves and minMoves are set from it only afterwards.
    /// </summary>
    void StartRound()
    {
        OnRoundStart();
        ResetLevel();
        moves = 0;
        minMoves = _currentDifficulty.optimumMoves;
        movesText.text = "Moves: " + moves.ToString() + " / " + _currentDifficulty.optimumMoves;
    }

    /// <summary>
    /// Clamps the rank to 0..maxRank, then refreshes the difficulty. For example, rank 9 with delta
    /// +2 and maxRank 10 becomes 10.
    /// </summary>
    void ChangeRank(int delta)
    {
        _currentLevel += delta;
        if (_currentLevel < 0)
            _currentLevel = 0;
        if (_currentLevel > _config.maxRank)
            _currentLevel = _config.maxRank;
        calculateCurrentDifficulty();
    }

    /// <summary>
    /// Maps rank to a 0..1 blend factor, for example rank 5 of maxRank 10 gives 0.5, so maxRank
    /// must be positive. levelTime is then floored to a multiple of levelTimeRounding by integer
    /// division: 47 with rounding 10 gives 47/10 = 4, times 10 = 40. The integer part of
    /// levelTimeRounding is a divisor, so it must be at least 1.
    /// </summary>
    void calculateCurrentDifficulty()
    {
        float lerp = (_currentLevel) / (float)_config.maxRank;

        _currentDifficulty = DifficultyHelper.AverageFields<Config.Difficulty, Config.Weights>(_config.lowestDifficulty,
                                                                                               _config.highestDifficulty,
                                                                                               _config.difficultyWeights,
                                                                                               lerp);
        _currentDifficulty.levelTime = (int)(Mathf.RoundToInt(_currentDifficulty.levelTime) / (int)_config.levelTimeRounding * _config.levelTimeRounding);
    }

    /// <summary>
    /// Writes the current settings to packingDayConfig.xml and is also reachable from the inspector
    /// context menu.
    /// </summary>
    [ContextMenu("Save Config Now")]
	protected override void SaveConfig()
	{
        _config.Save<Config>("packingDayConfig.xml");
	}

    [ContextMenu("Load Config Now")]
    protected override void LoadConfig()
	{
        // A null result keeps the config already in use.
        Config newConfig = _config.Load<Config>("packingDayConfig.xml", "lowestDifficulty", "highestDifficulty", "difficultyWeights");
        if (newConfig != null)
        {
            _config = newConfig;
        }
	}

    /// <summary>
    /// Difficulty is computed twice. The first pass uses the stored rank to read restartRankOffset,
    /// and the second runs after ApplyRestartOffset has moved the rank.
    /// </summary>
    void StartGame()
    {
        // Copy the difficulty to the app's current setting
        calculateCurrentDifficulty();

        _currentLevel = ApplyRestartOffset(_currentLevel, _currentDifficulty.restartRankOffset, _config.maxRank);

        if (_currentSession != null)
            _currentSession.startGame();

        _responses = new List<float>();
        _roundsCleared = 0;
        _totalMoves = 0;

        _questionTween.ResetToBeginning();

        // Reset the score system
        _menuBar.scoreReset();

        // Every box starts hidden until the first round places it.
        foreach (var box in boxes)
        {
            box.visible = false;
        }

        // Calculate the actual current difficulty setting.
        calculateCurrentDifficulty();

        TweenAlpha.Begin(panel.gameObject, kFadeTime, 1f);

        // gameRunner's first pass sees Startup and shows the info panel.
        _state = State.Startup;

        StartCoroutine(gameRunner());
    }

    public override void RestartGame()
    {
        StartGame();
    }

    /// <summary>
    /// Registers the menu bar's reset and skip hooks, both allowed only while awaiting input with
    /// no box held, then starts the first game.
    /// </summary>
    void Start()
    {
        _menuBar.onRoundResettable += () => { return _state == State.AwaitingInput && dragging == false; };
        _menuBar.onDoRoundReset += () =>
        {
            if (_state != State.AwaitingInput || dragging)
                return false;
            OnPressResetButton();
            return true;
        };

        _menuBar.onRoundSkippable += () => { return _state == State.AwaitingInput && dragging == false; };
        _menuBar.onDoRoundSkip += () =>
        {
            _currentLevel = ApplyRestartOffset(_currentLevel, -2, _config.maxRank);

            if (_state != State.AwaitingInput || dragging)
                return false;

            // A skip enters LevelComplete with zero moves. The round still counts as cleared, but
            // LevelComplete awards no score and leaves the rank alone.
            moves = 0;
            _state = State.LevelComplete;
            return true;
        };

        // Initialize other systems
        StartGame();
	}

    /// <summary>
    /// Closing the intro during ShowingInfo slides the question panel in and starts the first
    /// round. Meanwhile gameRunner polls ShowingInfo every 0.1 s.
    /// </summary>
    protected override void OnDismissIntro()
    {
        base.OnDismissIntro();
        if (_state == State.ShowingInfo)
        {
            _questionTween.PlayForward();
            _state = State.ShowingTest;
        }
    }

    /// <summary>
    /// Picks the next phase after Startup or Idle. The first call shows the info panel. Later calls
    /// end the game once round reaches maxRound, or else advance the round counter and start a new
    /// round.
    /// </summary>
    float StateStart()
    {
        calculateCurrentDifficulty();
        if (_state == State.Startup)
        {
            _state = State.ShowingInfo;
            _infoPanel.show();
        }
        else if (_menuBar.round >= _menuBar.maxRound)
        {
            _state = State.GameComplete;
        }
        else
        {
            if (_state != State.Startup && !_skippingRound)
                _menuBar.round++;
            _state = State.ShowingTest;
        }
        return 0.0f;
    }

    float StateShowingTest()
    {
        return 1.0f;
    }

    /// <summary>
    /// A zero delay makes gameRunner re-check the state about once a frame while the player works.
    /// </summary>
    float StateAwaitingInput()
    {
        return 0.0f;
    }

    /// <summary>
    /// Scores from the seconds since input was enabled. With baseScore 100, scoreMod 0.5, estRound
    /// 20 and 10 s elapsed, 1 - 10/20 = 0.5, giving 100 + 100*0.5*0.5 = 125. At 60 s the factor 1 -
    /// 3 = -2 is clamped to -penaltyClamp, say -0.5, giving 75. The rank then moves by
    /// estRound/elapsed, here 20/10 = 2, compared against the two thresholds.
    /// </summary>
    void LevelComplete()
    {
        _roundsCleared++;

        _audioPlayer.PlayOneShot(_levelCompleteClip);
        float scoreMod = Time.time - _responseTime;
        if(moves > 0)
        {
            int score = (int)(_currentDifficulty.baseScore +
                            (_currentDifficulty.baseScore * _currentDifficulty.time.scoreMod *
                            Mathf.Max(1.0f - (scoreMod / _currentDifficulty.time.estRound), -_currentDifficulty.time.penaltyClamp)));
            AddScore(null, score);

            float diffFactor = _currentDifficulty.time.estRound / scoreMod;
            // The lower threshold is checked first. Between the two thresholds the rank stays put.
            if (diffFactor < _currentDifficulty.time.incorrectMult)
                ChangeRank(-_config.levelCompleteRankChange);
            else if(diffFactor >= _currentDifficulty.time.correctMult)
                ChangeRank(_config.levelCompleteRankChange);

		}

        _state = State.Idle;
    }

    /// <summary>
    /// Ends the game. Boxes fall off from the last one backwards, 0.1 s apart, and the results
    /// panel lists score, rounds cleared, average solve time and total moves.
    /// </summary>
    float StateComplete()
    {
        _audioPlayer.PlayOneShot(_endGameClip);

        float fallDelay = 0.0f;
        for (int i = boxes.Length - 1; i >= 0; i--)
        {
            boxes[i].fallOff(fallDelay);
            fallDelay += 0.1f;
        }

        // Show results panel
        if (_resultsPanel != null)
        {
            _resultsPanel.gameObject.SetActive(true);
            int Solvable = 0;
            float minMovesPercent = 0.0f;
            if (levelComplete)
            {
                minMovesPercent = (float)minMoves / (float)Solvable * 100.0f;
                _endTime = Time.time;
            }
            _resultsPanel.resetStats();
            _resultsPanel.addStat("Score", _menuBar.score.ToString("N0"));
            _resultsPanel.addStat("Rounds Cleared", _roundsCleared.ToString("N0"));
            float solveSum = 0.0f;
            foreach (float solveTime in _responses)
            {
                solveSum += solveTime;
            }

            if (_responses.Count > 0)
                solveSum /= _responses.Count;
                
            // TrimStart drops leading zeros, so an average of 0.8 s shows as .8.
            _resultsPanel.addStat("Avg Solve Time", solveSum.ToString("N1").TrimStart(new char[] { '0' }));
            _resultsPanel.addStat("Moves Made", _totalMoves.ToString("N0"));
            _resultsPanel.showResults();
        }
        _questionTween.PlayReverse();

        // GameOver ends gameRunner's loop, which then reports the final rank and score to the
        // session.
        _state = State.GameOver;
        return 0.0f;
    }

    /// <summary>
    /// Waits one frame, then fixes the round count from numRounds at the current rank. Each pass
    /// handles the current state and then waits its delay. States that animate also wait inside
    /// their own case.
    /// </summary>
    IEnumerator gameRunner()
	{
        yield return 0;

        calculateCurrentDifficulty();
        _menuBar.maxRound = _currentDifficulty.numRounds;
        _menuBar.round = 1;

        _responseTime = 0;
		while ( _state != State.GameOver )
		{
			float delay = 0.0f;
            switch (_state)
            {
                case State.Startup:
                    delay = StateStart();
                    break;
                case State.Idle:
                    delay = StateStart();
                    break;
                case State.ShowingInfo:
                    delay = 0.1f;
                    break;
                case State.ShowingTest:
                    // Boxes drop in staggered by slot index, 0.1 s apart, with hidden slots
                    // included. Input stays off until the last slot's delay plus 0.75 s has
                    // passed, so six slots wait 0.6 + 0.75 = 1.35 s.
                    StartRound();

                    float fallDelay = 0.0f;
                    foreach (var box in boxes)
                    {
                        if (box.visible)
                            box.fallIn(fallDelay);
                        fallDelay += 0.1f;
                    }
                    yield return new WaitForSeconds(fallDelay + 0.75f);

                    foreach (var box in boxes)
                    {
                        box.allowInput = true;
                    }

                    // The response clock starts only once input is enabled, so the fall-in time is
                    // not scored.
                    _responseTime = Time.time;
                    _state = State.AwaitingInput;

                    break;

                case State.AwaitingInput:
                    delay = StateAwaitingInput();
                    break;

                // Drops the current boxes off in reverse order and returns to ShowingTest, which
                // rebuilds the layout for the unchanged rank through StartRound.
                case State.ResetLevel:
                    OnRoundReset();

                    fallDelay = 0.0f;
                    for (int i = boxes.Length - 1; i >= 0; i--)
                    {
                        boxes[i].fallOff(fallDelay);
                        fallDelay += 0.1f;
                    }

                    yield return new WaitForSeconds(0.75f + fallDelay);

                    _state = State.ShowingTest;

                    break;

                case State.LevelComplete:
                    OnRoundComplete();
                    // The solve time is taken before the short pause, so the pause is not counted.
                    _responses.Add(Time.time - _responseTime);
                    yield return new WaitForSeconds(0.1f);
                    LevelComplete();

                    float slideDelay = 0.0f;
                    foreach (var box in boxes)
                    {
                        if(box.visible)
                            box.slideOff(slideDelay);
                        slideDelay += 0.05f;
                    }

                    yield return new WaitForSeconds(0.5f + slideDelay);
                    // Idle sends the next pass through StateStart, which decides whether another
                    // round follows.
                    _state = State.Idle;
                    delay = 0.0f;
                    break;

                case State.GameComplete:
                    delay = StateComplete();
                    break;
                case State.GameOver:
                    break;
                default:
                    break;
            }
            yield return new WaitForSeconds(delay);
        }

        if (_currentSession != null)
            _currentSession.finishGame(_currentLevel, _menuBar.score);
    }

    /// <summary>
    /// Settings kept in packingDayConfig.xml. lowestDifficulty and highestDifficulty are blended by
    /// rank together with difficultyWeights.
    /// </summary>
    [Serializable]
    public class Config : GameFramework.XmlConfig
    {
        [DifficultyAttribute(DifficultyAttribute.Difficulty.Lowest)]
        public Difficulty lowestDifficulty;

        [DifficultyAttribute(DifficultyAttribute.Difficulty.Highest)]
        public Difficulty highestDifficulty;

        [DifficultyAttribute(DifficultyAttribute.Difficulty.Weights)]
        public Weights difficultyWeights;

        /// <summary>
        /// Rank step applied up or down after a solved round.
        /// </summary>
        public int levelCompleteRankChange;

        public int resetRankChange;

        /// <summary>
        /// Highest rank, and the divisor for the difficulty blend factor.
        /// </summary>
        public int maxRank;

        public float levelTimeRounding;

        public int scoreRounding;

        [Serializable]
        public class Difficulty
        {
            public int levelTime;
            /// <summary>
            /// 1-based column index for each box, where 0 leaves that box out of the round. Read by
            /// handleBox.
            /// </summary>
            public int box1;
            public int box2;
            public int box3;
            public int box4;
            public int box5;
            public int box6;

            [Serializable]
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
            public Timing time;

            /// <summary>
            /// optimumMoves is shown as the move target. numRounds sets the game's round count, and
            /// restartRankOffset adjusts the rank when a game starts.
            /// </summary>
            public int optimumMoves;
            public int baseScore;
            public float timeToComplete;
            public int numRounds;

            public int restartRankOffset;
        }

        /// <summary>
        /// Curves passed with the two difficulties to DifficultyHelper.AverageFields, one for each
        /// Difficulty field.
        /// </summary>
        [Serializable]
        public class Weights
        {
            public AnimationCurve levelTime;
            public AnimationCurve box1;
            public AnimationCurve box2;
            public AnimationCurve box3;
            public AnimationCurve box4;
            public AnimationCurve box5;
            public AnimationCurve box6;

            [Serializable]
            public class Timing
            {
                public AnimationCurve estRound;
                public AnimationCurve scoreMod;
                public AnimationCurve penaltyClamp;
                public AnimationCurve correctMult;
                public AnimationCurve incorrectMult;
            }
            public Timing time;

            public AnimationCurve optimumMoves;
            public AnimationCurve baseScore;
            public AnimationCurve timeToComplete;
            public AnimationCurve numRounds;
            public AnimationCurve restartRankOffset;
        }
    }
}
