/*
 * Runs a timed arithmetic game in which number tiles (RapidSolverAnswer) scroll past equation
 * slots (RapidSolverSlot) and the player drops a tile onto the slot whose equation it solves. The
 * coroutine gameRunner drives a state machine: it waits on the info panel, lays out tiles and
 * slots, then idles while the timer runs, and ends the game once both the main time and the
 * reserve time are spent. Each Answer in _currentAnswers can be shared between a tile showing its
 * result and a slot showing its equation, and flags record which side has shown it and whether it
 * was solved. Each drop adjusts the score, the streak audio and a rank counter, and a rank change
 * blends the config's lowest and highest difficulty again.
 */
using UnityEngine;
using System.Collections;
using System.Xml.Serialization;
using System.Collections.Generic;

/// <summary>
/// Rapid Solver Game
/// </summary>
public class RapidSolver : GameFramework
{
    /// <summary>
    /// Replaced from rapidSolverConfig.xml by LoadConfig and written back by SaveConfig; holds the
    /// two end difficulties and the curves that blend them by rank.
    /// </summary>
    [HideInInspector]
    public Config _config;
    /// <summary>
    /// Accumulates rankChange.up for correct drops and the size of rankChange.down for wrong drops
    /// until the matching rankChangeCount threshold is reached; both counters are cleared together
    /// whenever either triggers, and again at each game start.
    /// </summary>
    private int _levelUpCount;
    private int _levelDownCount;
    /// <summary>
    /// Blend of the config difficulties at the current rank; recomputed in StartGame, at the top of
    /// gameRunner and on every rank change.
    /// </summary>
    public Config.Difficulty _currentDifficulty;
    private State _state;
    /// <summary>
    /// Indexed by Stats.currentStreak, so the array needs at least one clip.
    /// </summary>
    public AudioClip[] _correctClips;
    public AudioClip _incorrectClip;
    public AudioClip _endGameClip;
    public string _slotDefaultSprite;
    public string _slotCorrectSprite;
    public string _slotIncorrectSprite;
    private Stats _stats;
    /// <summary>
    /// Seconds of grace after the main timer reaches zero; it counts down only in AwaitingInput,
    /// and the game ends when it runs out.
    /// </summary>
    private float _reserveTime;
    private float currentTime;

    /// <summary>
    /// Pool of unsolved Answers that slots and tiles draw from; createUniqueAnswer adds to it and
    /// each drop removes the slot's Answer.
    /// </summary>
    private List<Answer> _currentAnswers;
    /// <summary>
    /// Found once in Start; only tiles and slots present in the scene at that point are wired to
    /// drops and receive speed changes.
    /// </summary>
    private RapidSolverAnswer[] _allAnswers;
    private RapidSolverSlot[] _allSlots;
  
    #region Unity Overrides

    public RapidSolver()
    {
    }

    [ContextMenu("Save Config Now")]
    protected override void SaveConfig()
    {
        _config.Save<Config>("rapidSolverConfig.xml");
    }

    [ContextMenu("Load Config Now")]
    protected override void LoadConfig()
    {
        Config c = _config.Load<Config>("rapidSolverConfig.xml",
                "lowestDifficulty",
                "highestDifficulty",
                "difficultyWeights"
        );

        // A null result from Load keeps the config already set in the inspector.
        if (c != null)
            _config = c;
    }

    private void Start()
    {
        // Resuming restarts the audio only while the game is still running, so the end-of-game
        // silence is kept.
        _menuBar.onPauseOrResume += delegate(bool paused)
        {
            if (paused)
                _audioPlayer.Pause();
            else if (_state != State.GameComplete)
                _audioPlayer.Play();
        };

        _currentAnswers = new List<Answer>();
        _allAnswers = FindObjectsOfType<RapidSolverAnswer>();
        _allSlots = FindObjectsOfType<RapidSolverSlot>();


        // Each tile is rewound, subscribed to drops and deactivated; OnDismissIntro activates the
        // tiles once the info panel is dismissed.
        foreach (RapidSolverAnswer answer in _allAnswers)
        {
            answer.GetComponent<TweenTransform>().ResetToBeginning();
            answer.onAnswerDropped += this.onAnswerDropped;
            answer.gameObject.SetActive(false);
        }

        foreach (RapidSolverSlot slot in _allSlots)
        {
            slot.GetComponent<TweenPosition>().ResetToBeginning();
        }

        calculateCurrentDifficulty();

        // Start a new game
        StartGame();
    }

    #endregion

    #region Game Logic

    /// <summary>
    /// Maps the rank to a 0..1 weight and blends each field of the lowest and highest difficulty
    /// through the weight curves, e.g. rank 5 with maxRank 20 gives weight 0.25. The rank is
    /// clamped first, so the weight cannot leave 0..1.
    /// </summary>
    private void calculateCurrentDifficulty()
    {
        _currentLevel = Mathf.Clamp(_currentLevel, 0, _config.maxRank);
        float weight = (float)_currentLevel / (float)_config.maxRank;

        _currentDifficulty = DifficultyHelper.AverageFields<Config.Difficulty, Config.Weights>(
            _config.lowestDifficulty, _config.highestDifficulty,
            _config.difficultyWeights, weight);

        // Round level time
        DifficultyHelper.Round(ref _currentDifficulty.levelTime, (float)_config.levelTimeRounding);
    }

    /// <summary>
    /// The difficulty computed here comes from the rank before the restart offset is applied;
    /// gameRunner recomputes it one frame later from the offset rank, and that is the value the
    /// game plays with.
    /// </summary>
    private void StartGame()
    {
        calculateCurrentDifficulty();

        // Apply restart offset
        _currentLevel = ApplyRestartOffset(_currentLevel,
                _currentDifficulty.restartRankOffset, _config.maxRank);

        if (_currentSession != null)
        {
            _currentSession.startGame();
        }

        // Show Prompt
        _promptBar.enter();

        // Reset Stats
        _stats = new Stats();
        _levelUpCount = 0;
        _levelDownCount = 0;
        _currentAnswers.Clear();
        _reserveTime = _config.reserveTime;

        // Reset score
        _menuBar.scoreReset();

        // Start main game loop
        StartCoroutine(gameRunner());
    }

    /// <summary>
    /// The timer maximum comes from the difficulty of the game just played, because it is set
    /// before StartGame shifts the rank.
    /// </summary>
    public override void RestartGame()
    {
        _menuBar.maxTime = _currentDifficulty.levelTime;
        StartGame();
    }

    /// <summary>
    /// Called by RapidSolverAnswer.StartDragging whenever a tile drag begins.
    /// </summary>
    public void needDrag()
    {
        _promptBar.text = Localization.Get("Prompt_RapidSolver_TapNumberToSlot");
    }

    /// <summary>
    /// Called by RapidSolverAnswer.OnDragDropRelease when a dragged tile is let go.
    /// </summary>
    public void needTap()
    {
        _promptBar.text = Localization.Get("Prompt_RapidSolver_DragNumber");
    }

    /// <summary>
    /// Handles a slot reaching the end of its scroll. The result mark is cleared, and only if the
    /// slot's equation has been solved and the slot is visible does it take a new unsolved equation
    /// that no slot has shown yet; an unsolved slot scrolls round again with the same equation.
    /// </summary>
    public void onSlotScrollFinished(GameObject obj)
    {
        RapidSolverSlot slot = obj.GetComponent<RapidSolverSlot>();
        slot.spriteName = _slotDefaultSprite;

        if (slot.realAnswer.hasBeenAnswered && slot.visible)
        {
            // equationShown is not cleared anywhere in this class, so filtering on it keeps this
            // path from giving two slots the same equation.
            List<Answer> allowedAnswers = new List<Answer>();
            foreach (Answer ans in _currentAnswers)
            {
                if (!ans.hasBeenAnswered && !ans.equationShown)
                    allowedAnswers.Add(ans);
            }
            slot.realAnswer = randomValue<Answer>(allowedAnswers);
            slot.realAnswer.equationShown = true;
        }

        slot.reset();
    }

    /// <summary>
    /// Works like onSlotScrollFinished for tiles: a solved tile takes an unsolved result that no
    /// tile has shown (answerShown), and every tile restarts its scroll.
    /// </summary>
    public void onAnswerScrollFinished(GameObject obj)
    {
        RapidSolverAnswer answer = obj.GetComponent<RapidSolverAnswer>();

        if (answer.realAnswer.hasBeenAnswered && answer.visible)
        {
            List<Answer> allowedAnswers = new List<Answer>();
            foreach (Answer ans in _currentAnswers)
            {
                if (!ans.hasBeenAnswered && !ans.answerShown)
                    allowedAnswers.Add(ans);
            }
            answer.realAnswer = randomValue<Answer>(allowedAnswers);
            answer.realAnswer.answerShown = true;
        }

        answer.reset();
    }

    /// <summary>
    /// Scores a completed drop. RapidSolverAnswer has already written the tile's number into
    /// slot.number, so correctness is a comparison with the slot's Answer. The Answer is marked
    /// solved and leaves the pool whether the drop was right or wrong, and a new unique Answer
    /// replaces it. The state becomes CorrectAnswer in both cases, which sends gameRunner back to
    /// Idle, or ends the game if the timer has reached zero.
    /// </summary>
    private void onAnswerDropped(RapidSolverAnswer answer, RapidSolverSlot slot)
    {
        // onSpringBack passes a null slot when a tile is released away from any slot; that case
        // changes nothing.
        if (answer == null || slot == null)
            return;

        bool correct = (slot.number == slot.realAnswer.answer);

        slot.filled = true;
        _currentAnswers.Remove(slot.realAnswer);
        slot.realAnswer.hasBeenAnswered = true;

        if (correct)
        {
            slot.spriteName = _slotCorrectSprite;
            _stats.correct++;
            _stats.total++;
            AddScore(answer.gameObject, _currentDifficulty.score.correct);
            // The clip is chosen before the streak is incremented, so the first correct drop plays
            // clip 0.
            _audioPlayer.PlayOneShot(_correctClips[_stats.currentStreak]);

            _stats.currentStreak++;
            // Once the streak passes the last clip, it is set to a random index in the upper half
            // of the array. With 6 clips this gives 3, 4 or 5, because integer Random.Range
            // excludes its upper bound, so long streaks keep playing the higher clips.
            if (_stats.currentStreak >= _correctClips.Length)
            {
                _stats.currentStreak = Random.Range(_correctClips.Length / 2, _correctClips.Length);
            }

            // Level Up
            OnLevelCountChange(_currentDifficulty.rankChange.up);
        }
        else
        {
            slot.spriteName = _slotIncorrectSprite;
            _stats.incorrect++;
            _stats.currentIncorrect++;
            AddScore(answer.gameObject, _currentDifficulty.score.incorrect);
            _audioPlayer.PlayOneShot(_incorrectClip);

            _stats.currentStreak = 0;

            // Level Down
            OnLevelCountChange(_currentDifficulty.rankChange.down);

            // Wrong drops add to total only after currentIncorrect reaches maxIncorrectAnswers;
            // currentIncorrect goes back to zero only when a new Stats is made at game start.
            if (_stats.currentIncorrect >= _config.maxIncorrectAnswers)
            {
                _stats.total++;
            }
        }

        // The returned Answer is not used here; the call refills the pool so the next slot or tile
        // scroll has an equation to take.
        createUniqueAnswer();
        _state = State.CorrectAnswer;
    }

    /// <summary>
    /// Tries up to 100 random equations and returns the first whose text is not already in the
    /// pool, adding it to the pool. If all 100 collide, a fresh equation is returned without being
    /// added, so a tile can show it but no slot can pick it.
    /// </summary>
    private Answer createUniqueAnswer()
    {
        // Can we make a unique equation?
        for (int i = 0; i < 100; i++)
        {
            Answer ansTest = new Answer(_currentDifficulty.diffLevel, _currentDifficulty.maxValue);
            bool exists = false;

            // Check to see if this equation already exists
            foreach (Answer ans in _currentAnswers)
            {
                exists = exists || (ansTest.text == ans.text);
            }

            if (!exists)
            {
                _currentAnswers.Add(ansTest);
                return ansTest;
            }
        }

        // Not unique, ignore uniqueness
        return new Answer(_currentDifficulty.diffLevel, _currentDifficulty.maxValue);
    }

    /// <summary>
    /// The first yield waits one frame so that difficulty is recalculated from the rank StartGame
    /// has just offset. Each pass of the loop handles one state and then waits the returned delay;
    /// a delay of 0 still yields, so the states are polled about once per frame. ShowingInfo has no
    /// case, so the loop idles until OnDismissIntro moves it to SlideOn.
    /// </summary>
    private IEnumerator gameRunner()
    {
        yield return 0;
        calculateCurrentDifficulty();
        _menuBar.time = _currentDifficulty.levelTime;

        _infoPanel.show();
        _state = State.ShowingInfo;
        _promptBar.text = Localization.Get("Prompt_RapidSolver_DragNumber");

        while (_state != State.GameComplete)
        {
            float timeLeft = _menuBar.time;
            float delay = 0f;

            switch (_state)
            {
                // While time remains the loop stays here, and each drop sets CorrectAnswer, which
                // comes back to Idle.
                case State.Idle:
                    // Can't be idle at 0 time.
                    if (timeLeft <= 0)
                        _state = State.AwaitingInput;
                    break;
                case State.SlideOn:
                    delay = StateSlideOn();
                    break;
                case State.ShowForSecond:
                    delay = StateShowForSecond();
                    break;
                // After the main timer expires, the player has _reserveTime seconds for one more
                // drop. That drop sets CorrectAnswer, which ends the game because the time is
                // zero; without a drop, StateAwaitingInput ends the game once the reserve runs
                // out.
                case State.AwaitingInput:
                    // Do reserve time 
                    if (_reserveTime > 0) _reserveTime -= Time.deltaTime;
                    delay = StateAwaitingInput();
                    break;
                case State.CorrectAnswer:
                    if (timeLeft <= 0)
                    {
                        _menuBar.time = 0;
                        _state = State.GameComplete;
                        delay = StateComplete();
                    }
                    else
                    {
                        _state = State.Idle;
                    }
                            
                    break;
                case State.WrongAnswer:
                    break;
                case State.Start:
                    delay = StateStart();
                    break;
                case State.GameComplete:
                    break;
                default:
                    break;
            }

            // There is no wait after completion, so the loop exits and reports the result at once.
            if (_state != State.GameComplete)
                yield return new WaitForSeconds(delay);
        }

        // The rank reported includes every change made during this game.
        if (_currentSession != null)
        {
            _currentSession.finishGame(_currentLevel, _menuBar.score);
        }
    }

    /// <summary>
    /// A positive change adds to the up counter, and a negative one adds its size to the down
    /// counter. When a counter reaches its rankChangeCount threshold, rankChange is applied to the
    /// rank, both counters are cleared and the difficulty is re-derived. For example, with up = 1
    /// and rankChangeCount.correct = 3, the third correct drop raises the rank by one. A change of
    /// zero does nothing.
    /// </summary>
    private void OnLevelCountChange(int change)
    {
        bool levelShouldChange = false;

        // Check questions answered correctly
        if (change > 0)
        {
            _levelUpCount += change;

            // See if we should change levels based on questions answered correctly
            if (_levelUpCount >= _currentDifficulty.rankChangeCount.correct)
            {
                _levelUpCount = 0;
                _levelDownCount = 0;
                _currentLevel += _currentDifficulty.rankChange.up;
                levelShouldChange = true;
            }

        }
        // Check questions answered incorrectly
        else if (change < 0)
        {
            _levelDownCount -= change;

            // See if we should change levels based on questions answered incorrectly
            if (_levelDownCount >= _currentDifficulty.rankChangeCount.incorrect)
            {
                _levelDownCount = 0;
                _levelUpCount = 0;
                _currentLevel += _currentDifficulty.rankChange.down;
                levelShouldChange = true;
            }

        }

        if (levelShouldChange)
        {
            // Clamped so the rank stays within 0..maxRank before the weight is derived.
            if (_currentLevel > _config.maxRank)
                _currentLevel = _config.maxRank;
            if (_currentLevel < 0)
                _currentLevel = 0;

            // Get the new difficulty
            calculateCurrentDifficulty();

            // The new durations are pushed to every tile and slot, so scroll speed follows the
            // rank during play.
            foreach(RapidSolverAnswer answer in _allAnswers){
                answer.speed = _currentDifficulty.curanswerDuraction;
            }
            foreach (RapidSolverSlot slot in _allSlots) {
                slot.speed = _currentDifficulty.curtaskDuraction;
            }
        }
    }
    #endregion

    #region Game States
    private void AddScore(Object source, int scoreDelta)
    {
        onScoreEvent(source, scoreDelta, true);
    }

    // State: Complete
    private float StateComplete()
    {
        // Audio stops first; if CheckQuestionnaireContinue returns true, the method returns before
        // the end clip plays and before the results panel is filled.
        _audioPlayer.Stop();

        if (CheckQuestionnaireContinue())
            return float.MaxValue;
        else
            _audioPlayer.PlayOneShot(_endGameClip);

        if (_resultsPanel != null)
        {
            _resultsPanel.gameObject.SetActive(true);

            // Display Results
            _resultsPanel.resetStats();
            _resultsPanel.addStat("Score", _menuBar.score.ToString("N0"));
            _resultsPanel.addStat("Correct", _stats.correct.ToString("N0"));
            _resultsPanel.addStat("Incorrect", _stats.incorrect.ToString("N0"));

            // Avg Response is levelTime divided by the number of drops, not a measured response
            // time; e.g. 60 s over 24 drops gives 2.50. With no drops it is 0.
            float avg = _currentDifficulty.levelTime;
            if (_stats.correct + _stats.incorrect > 0)
            {
                avg /= (_stats.correct + _stats.incorrect);
            }
            else
            {
                avg = 0;
            }
            // TrimStart removes leading zeros, so 0.75 is shown as .75 and 0 as .00.
            _resultsPanel.addStat("Avg Response", avg.ToString("N2").TrimStart(new char[] {'0'}));
            _resultsPanel.showResults();
        }

        return 0;
    }

    private float StateSlideOn()
    {
        // Each tile gets a new unique Answer and starts its scroll at an evenly spaced tween
        // factor: with 4 tiles these are 0.25, 0.5, 0.75 and 1.0, which spreads the tiles along
        // the path.
        float acc = 0f;
        foreach (RapidSolverAnswer ans in _allAnswers)
        {
            ans.realAnswer = createUniqueAnswer();
            ans.realAnswer.answerShown = true;
            ans.speed = _currentDifficulty.curanswerDuraction;
            
            acc += 1f / _allAnswers.Length;
            ans.place(acc);
        }

        acc = 0f;
        // At this point the pool holds only the Answers just made for the tiles, so each slot's
        // equation is solved by some tile's number. Because picks are removed from the copy, the
        // slots show different equations as long as the pool has at least as many Answers as there
        // are slots.
        List<Answer> allowedAnswers = new List<Answer>(_currentAnswers);
        foreach (RapidSolverSlot slot in _allSlots)
        {
            slot.realAnswer = randomValue<Answer>(allowedAnswers);
            slot.realAnswer.equationShown = true;
            allowedAnswers.Remove(slot.realAnswer);
            slot.speed = _currentDifficulty.curtaskDuraction;
            acc += 1f / _allSlots.Length;
            slot.place(acc);
        }

        _state = State.Start;
        // The 2.5 s delay gives the layout time before play moves through Start to Idle.
        return 2.5f;
    }

    private float StateShowForSecond()
    {
        _state = State.Start;
        return 0;
    }

    // State: Start
    private float StateStart()
    {
        _state = State.Idle;
        return 0;
    }

    // State: Awaiting Input
    private float StateAwaitingInput()
    {
        // Reached each pass of AwaitingInput after gameRunner has taken the frame's time off the
        // reserve.
        if (_reserveTime <= 0)
        {
            _state = State.GameComplete;
            StateComplete();
        }
        return 0;
    }

    #endregion

    #region Events
    /// <summary>
    /// Acts only while the info panel shown by gameRunner is up. It activates the tiles hidden in
    /// Start and sets the timer maximum before SlideOn lays them out.
    /// </summary>
    protected override void OnDismissIntro()
    {
        base.OnDismissIntro();

        if (_state == State.ShowingInfo)
        {
            foreach (RapidSolverAnswer answer in _allAnswers)
            {
                answer.gameObject.SetActive(true);
            }
            _menuBar.maxTime = _currentDifficulty.levelTime;
            _state = State.SlideOn;
        }
    }
    #endregion

    #region Helper Classes
    /// <summary>
    /// A random equation text and its integer result. Operands come from Random.Range(1, maxValue),
    /// which excludes maxValue, so each operand is 1..maxValue-1. The results are at least 1, but
    /// addition and multiplication can take them past maxValue.
    /// </summary>
    [System.Serializable]
    public class Answer
    {
        [SerializeField]
        public int answer;
        [SerializeField]
        public string text;
        /// <summary>
        /// Set when a slot holding this Answer receives a drop, whether right or wrong.
        /// </summary>
        [SerializeField]
        public bool hasBeenAnswered;
        /// <summary>
        /// Set once a tile shows this result.
        /// </summary>
        [SerializeField]
        public bool answerShown;
        /// <summary>
        /// Set once a slot shows this equation.
        /// </summary>
        [SerializeField]
        public bool equationShown;

        public Answer(int diff, int maxValue)
        {
            int lhs = UnityEngine.Random.Range(1, maxValue);
            int rhs = UnityEngine.Random.Range(1, maxValue);

            /*
             * Difficulty level 0: Addition/Subtraction operations only
             * Difficulty level 1: Addition/Subtraction/Multiplication/Division
             * Difficulty level 2: one more addition or subtraction, otherwise same as level 1
             */
            if (diff == 0)
            {
                // Pick an operand
                int op = Random.Range(1, 3);

                switch (op)
                {
                    case 1:
                        text = string.Format("{0} + {1}", lhs, rhs);
                        answer = (int)(lhs + rhs);
                        break;
                    case 2:
                        // The larger operand goes first so that the result is positive; equal
                        // operands become, for example, 5 - 4 = 1.
                        if (lhs > rhs)
                        {
                            text = string.Format("{0} - {1}", lhs, rhs);
                            answer = (int)(lhs - rhs);
                        }
                        else if (rhs > lhs)
                        {
                            text = string.Format("{0} - {1}", rhs, lhs);
                            answer = (int)(rhs - lhs);
                        }
                        else
                        {
                            lhs -= 1;
                            text = string.Format("{0} - {1}", rhs, lhs);
                            answer = 1;
                        }
                        break;
                }
            }
            else
            {
                // Pick an operand
                int op = Random.Range(1, 4);

                // Division is tested before op, so whenever one operand divides the other the
                // equation is a division. This includes equal operands (7 / 7) and any operand of
                // 1 (9 / 1); for example, 12 and 4 give 12 / 4 = 3.
                if (lhs % rhs == 0)
                {
                    text = string.Format("{0} / {1}", lhs, rhs);
                    answer = (int)(lhs / rhs);
                }
                else if (rhs % lhs == 0)
                {
                    text = string.Format("{0} / {1}", rhs, lhs);
                    answer = (int)(rhs / lhs);
                }
                else
                {
                    switch (op)
                    {
                        case 1:
                            text = string.Format("{0} + {1}", lhs, rhs);
                            answer = (int)(lhs + rhs);
                            break;
                        case 2:
                            text = string.Format("{0} * {1}", lhs, rhs);
                            answer = (int)(lhs * rhs);
                            break;
                        case 3:
                            if (lhs > rhs)
                            {
                                text = string.Format("{0} - {1}", lhs, rhs);
                                answer = (int)(lhs - rhs);
                            }
                            else if (rhs > lhs)
                            {
                                text = string.Format("{0} - {1}", rhs, lhs);
                                answer = (int)(rhs - lhs);
                            }
                            else
                            {
                                lhs -= 1;
                                text = string.Format("{0} - {1}", rhs, lhs);
                                answer = 1;
                            }

                            break;
                    }
                }

                // If difficulty 2, add more operations
                if (diff == 2)
                {
                    // A third term is appended without parentheses. The subtract option adds
                    // instead when the new term exceeds the result, so 12 / 4 with 2 becomes 12 /
                    // 4 - 2 = 1, but with 5 it becomes 12 / 4 + 5 = 8.
                    op = Random.Range(1, 3);
                    lhs = UnityEngine.Random.Range(1, maxValue);

                    switch (op)
                    {
                        case 1:
                            text = string.Format("{0} + {1}", text, lhs);
                            answer = lhs + answer;
                            break;
                        case 2:
                            if (lhs > answer)
                            {
                                text = string.Format("{0} + {1}", text, lhs);
                                answer = lhs + answer;
                            }
                            else if (answer > lhs)
                            {
                                text = string.Format("{0} - {1}", text, lhs);
                                answer = answer - lhs;
                            }
                            else
                            {
                                lhs -= 1;
                                text = string.Format("{0} - {1}", text, lhs);
                                answer = 1;
                            }

                            break;
                    }
                }
            }
            hasBeenAnswered = false;
        }
    }

    /// <summary>
    /// Tuning data read from XML; lowestDifficulty and highestDifficulty are the two ends that
    /// difficultyWeights blends according to rank.
    /// </summary>
    [System.Serializable]
    public class Config : XmlConfig
    {
        [DifficultyAttribute(DifficultyAttribute.Difficulty.Lowest)]
        public Difficulty lowestDifficulty;
        [DifficultyAttribute(DifficultyAttribute.Difficulty.Highest)]
        public Difficulty highestDifficulty;
        [DifficultyAttribute(DifficultyAttribute.Difficulty.Weights)]
        public Weights difficultyWeights;

        [TooltipRange("Change difficulty level by this much each time we restart", -100, 100)]
        public int restartRankOffset;

        /// <summary>
        /// Top rank; rank divided by maxRank is the blend weight.
        /// </summary>
        public int maxRank;

        /// <summary>
        /// Number of wrong drops after which further wrong drops also count toward Stats.total.
        /// </summary>
        public int maxIncorrectAnswers;

        public float reserveTime;
            
        /// <summary>
        /// Step that DifficultyHelper.Round applies to levelTime.
        /// </summary>
        public int levelTimeRounding;

        public int scoreRounding;

        [Tooltip("Start level for Fit Test version of game")]
        public int fitTestStartLevel;

        [Tooltip("Start time for Fit Test version of game")]
        public int fitTestStartTime;

        /// <summary>
        /// One point on the difficulty scale. curtaskDuraction becomes the slot scroll duration and
        /// curanswerDuraction the tile scroll duration, while maxValue and diffLevel go to the
        /// Answer constructor.
        /// </summary>
        [System.Serializable]
        public class Difficulty
        {
            public int curtaskDuraction;
            public int curanswerDuraction;
            public int maxValue;
            public int diffLevel;

            [TooltipRange("Length of each game in seconds", 10, 600)]
            public float levelTime;

            [System.Serializable]
            public class Scoring
            {
                [Tooltip("Correct Score")]
                public int correct;
                [Tooltip("Incorrect Score")]
                public int incorrect;
            }
            public Scoring score;

            [System.Serializable]
            public class RankChange
            {
                /// <summary>
                /// Both values are added to the rank; down takes the level-down path in
                /// OnLevelCountChange only when it is negative.
                /// </summary>
                public int up;
                public int down;
            }
            public RankChange rankChange;

            [System.Serializable]
            public class RankChangeCount
            {
                /// <summary>
                /// Rank-change units that must accumulate before the rank moves in that direction.
                /// </summary>
                public int correct;
                public int incorrect;
            }
            public RankChangeCount rankChangeCount;

            public int restartRankOffset;

            public Difficulty()
            {
                score = new Scoring();
                rankChange = new RankChange();
            }
        }

        /// <summary>
        /// One AnimationCurve for each Difficulty field, under the same names, passed to
        /// DifficultyHelper.AverageFields together with the two end difficulties.
        /// </summary>
        [System.Serializable]
        public class Weights
        {
            public AnimationCurve curtaskDuraction;
            public AnimationCurve curanswerDuraction;
            public AnimationCurve maxValue;
            public AnimationCurve diffLevel;
            public AnimationCurve levelTime;

            [System.Serializable]
            public class Scoring
            {
                public AnimationCurve correct;
                public AnimationCurve incorrect;
            }
            public Scoring score;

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
            public RankChange rankChange;

            [System.Serializable]
            public class RankChangeCount
            {
                public AnimationCurve correct;
                public AnimationCurve incorrect;
            }
            public RankChangeCount rankChangeCount;

            public AnimationCurve restartRankOffset;
        }
    }

    // Stats
    [System.Serializable]
    private class Stats
    {
        public int currentCorrect;
        public int currentIncorrect;
        public int correct;
        public int incorrect;
        public int total;
        public List<float> responseTimes;
        public int longestStreak;
        /// <summary>
        /// Serves as the index into _correctClips rather than as a plain count; a wrong drop resets
        /// it to 0.
        /// </summary>
        public int currentStreak;
    }

    #endregion

    /// <summary>
    /// gameRunner's flow: ShowingInfo, SlideOn, Start, Idle, then CorrectAnswer after each drop and
    /// AwaitingInput once time runs out, ending in GameComplete.
    /// </summary>
    private enum State
    {
        Idle,
        ShowingInfo,
        SlideOn,
        Start,
        ShowForSecond,
        AwaitingInput,
        CorrectAnswer,
        WrongAnswer,
        SlideOff,
        GameComplete
    }
}
