/*
 * Runs a timed round in which the player must click, among several spinning textured cubes, the
 * one whose six faces match an unfolded copy shown beside them. Start finds the cubes and the
 * unfolded view and calls startGame, which resets the stats and launches the gameRunner coroutine.
 * That coroutine is a once-per-frame state machine over _currentState. onCubeClicked,
 * OnDismissIntro and onCubeAppear only change that state and leave the runner to act on it. Each
 * click can shift _currentLevel through evaluateScore, and calculateCurrentDifficulty turns that
 * level into the settings used for the next puzzle.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class CubeWrap : GameFramework
{
    //======================================================================
    // Public fields
    //======================================================================

    [HideInInspector]
    public Config _config = null;
    /// <summary>
    /// Settings for the current level, rebuilt by calculateCurrentDifficulty. A level change made
    /// in evaluateScore only shows up here after the next recalculation.
    /// </summary>
    public Config.Difficulty _currentDifficulty;
    /// <summary>
    /// Tween that brings the answer cubes in and out. Its duration also sets every wait in the
    /// ShowingTest and Transitioning states and the correct cube's speed-up time.
    /// </summary>
    public TweenAlpha _answerTween = null;

    /// <summary>
    /// Serialized settings: two Difficulty end points plus a curve per field, blended by level in
    /// calculateCurrentDifficulty, and the level-step rules used by evaluateScore.
    /// </summary>
    [System.Serializable]
    public class Config : GameFramework.XmlConfig
    {
        [Difficulty(DifficultyAttribute.Difficulty.Lowest)]
        public Difficulty lowestDifficulty;

        [Difficulty(DifficultyAttribute.Difficulty.Highest)]
        public Difficulty highestDifficulty;

        /// <summary>
        /// Holds one curve per Difficulty field, with the same nesting, and is handed with both end
        /// points to DifficultyHelper.AverageFields.
        /// </summary>
        [Difficulty(DifficultyAttribute.Difficulty.Weights)]
        public Weights difficultyWeights;

        /// <summary>
        /// A full set of tunable values for one point on the level scale; lowestDifficulty and
        /// highestDifficulty are the two ends.
        /// </summary>
        [System.Serializable]
        public class Difficulty
        {
            [TooltipRange("Number of colors to choose from", 3, 10)]
            public int colors;

            [TooltipRange("Number of shapes to choose from", 0, 10)]
            public int shapes;

            [TooltipRange("Frequency of unique shapes per face per cube", 0.0f, 1.0f)]
            public float uniqueShapesFrequency;

            [TooltipRange("Frequency of unique colors per face per cube", 0.0f, 1.0f)]
            public float uniqueColorsFrequency;

            /// <summary>
            /// Wrong picks tolerated on one puzzle. With 1, the first wrong click lets the player
            /// keep choosing and the second ends the puzzle; with 0, the first wrong click ends it.
            /// </summary>
            [TooltipRange("Number of incorrect answers allowed before round ends", 0, 4)]
            public int incorrectsAllowed;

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

            public Scoring score;

            [System.Serializable]
            public class CubeVelocity
            {
                [Tooltip("Angular Velocity around X Axis")]
                public float xVelocity;

                [Tooltip("Angular Velocity around Y Axis")]
                public float yVelocity;

                [Tooltip("Angular Velocity around Z Axis")]
                public float zVelocity;
            }

            /// <summary>
            /// In setupTest, cube1 to cube4 go to _answerCubes[0] to [3] as each cube's spin
            /// velocity.
            /// </summary>
            [System.Serializable]
            public class CubeVelocities
            {
                public CubeVelocity cube1;
                public CubeVelocity cube2;
                public CubeVelocity cube3;
                public CubeVelocity cube4;
            }

            public CubeVelocities cubeVelocities;

            /// <summary>
            /// Read once when a game starts, for the round clock and the menu bar's maximum, so a
            /// level change mid-round does not alter it.
            /// </summary>
            [Tooltip("The total time at the current difficulty level")]
            public float levelTime;

            /// <summary>
            /// Passed to ApplyRestartOffset together with the current level when a game starts.
            /// </summary>
            public int restartRankOffset;
        }

        [System.Serializable]
        public class Weights
        {
            public AnimationCurve colors;
            public AnimationCurve shapes;
            public AnimationCurve uniqueShapesFrequency;
            public AnimationCurve uniqueColorsFrequency;
            public AnimationCurve incorrectsAllowed;

            [System.Serializable]
            public class Scoring
            {
                public AnimationCurve correct;
                public AnimationCurve incorrect;
                public AnimationCurve levelUp;
                public AnimationCurve levelDown;
            }

            public Scoring score;

            [System.Serializable]
            public class CubeVelocity
            {
                public AnimationCurve xVelocity;
                public AnimationCurve yVelocity;
                public AnimationCurve zVelocity;
            }

            [System.Serializable]
            public class CubeVelocities
            {
                public CubeVelocity cube1;
                public CubeVelocity cube2;
                public CubeVelocity cube3;
                public CubeVelocity cube4;
            }

            public CubeVelocities cubeVelocities;

            public AnimationCurve levelTime;

            public AnimationCurve restartRankOffset;
        }

        /// <summary>
        /// Top of the level range and the divisor for the normalized difficulty, so it must be
        /// above zero.
        /// </summary>
        [Tooltip("The maximum difficulty level")]
        public int maxLevel;

        /// <summary>
        /// Added to _currentLevel when the levelUp threshold is met; the result is then clamped to
        /// 0..maxLevel.
        /// </summary>
        [Tooltip("Number of levels to increase once the @Scoring.levelUp is triggered")]
        public int levelIncrease;

        /// <summary>
        /// Added to _currentLevel when the levelDown threshold is met, then clamped like the
        /// increase.
        /// </summary>
        [Tooltip("Number of levels to decrease once the @Scoring.levelDown is triggered")]
        public int levelDecrease;

        /// <summary>
        /// Applied only to levelTime, after the curve blending.
        /// </summary>
        [TooltipRange("Round the averaged time to N seconds", 1f, 120f)]
        public float levelTimeRounding = 5.0f;

        [TooltipRange("Round the current scoring to multiples of N", 1, 10000)]
        public int levelScoreRounding = 10;
    }

    //======================================================================
    // Event Functions
    //======================================================================

    //----------------------------------------------------------------------
    [ContextMenu("Save Config Now")]
    protected override void SaveConfig()
    {
        // Writes the current _config as XML under a fixed file name; the context menu also makes
        // this callable from the inspector.
        _config.Save<Config>("cubeWrapConfig.xml");
    }

    //----------------------------------------------------------------------
    [ContextMenu("Load Config Now")]
    protected override void LoadConfig()
    {
        // If Load returns null, the existing inspector values stay in use.
        Config config = _config.Load<Config>("cubeWrapConfig.xml",
            "lowestDifficulty", "highestDifficulty", "difficultyWeights");

        if(config != null)
        {
            _config = config;
        }
    }

    //----------------------------------------------------------------------
    private void Start()
    {
        // Found at runtime rather than assigned. Because setupTest indexes [0] to [3], the scene
        // needs at least four CubeWrapCube objects.
        _answerCubes = FindObjectsOfType<CubeWrapCube>();
        _unwrappedCube = FindObjectOfType<CubeWrapFace>();

        // Puts the answer tween back at its start, so that PlayForward in ShowingTest plays it
        // from the beginning.
        _answerTween.ResetToBeginning();

        _promptBar.text = Localization.Get("Prompt_CubeWrap");

        startGame();
    }

    //----------------------------------------------------------------------
    public override void RestartGame()
    {
        // Ignored until the runner has reached GameComplete, so a second gameRunner never runs
        // beside the first.
        if(_currentState == TestState.GameComplete)
        {
            startGame();
        }
    }

    //----------------------------------------------------------------------
    override protected void OnDismissIntro()
    {
        base.OnDismissIntro();

        // Only a dismissal during ShowingInfo moves on. The runner waits in that state until this
        // sets ShowingTest and the clock's maximum.
        if(_currentState == TestState.ShowingInfo)
        {
            _promptBar.enter();
            _menuBar.maxTime = _currentDifficulty.levelTime;
            _currentState = TestState.ShowingTest;
        }
    }

    //======================================================================
    // Private Functions
    //======================================================================

    //----------------------------------------------------------------------
    private void startGame()
    {
        // Difficulty is computed first, so restartRankOffset comes from the current level before
        // the offset is applied.
        calculateCurrentDifficulty();

        _currentLevel = ApplyRestartOffset(_currentLevel,
            _currentDifficulty.restartRankOffset, _config.maxLevel);

        if(_currentSession != null)
        {
            _currentSession.startGame();
        }

        // A fresh Stats is made for each game. Its responseTimes list starts null, so it is
        // created here before the runner adds to it.
        _stats = new Stats();
        _stats.responseTimes = new List<float>();
        // Starting tells the runner to set up the first puzzle and show the info panel instead of
        // going straight to the test.
        _currentState = TestState.Starting;
        StartCoroutine(gameRunner());
    }

    //----------------------------------------------------------------------
    private void setupTest()
    {
        // Each cube gets its own random order of _allCubeFaces, so the layouts are drawn
        // independently and may share textures.
        List<int> numbers = new List<int>();
        int faceCounter = 0;
        foreach(CubeWrapCube cube in _answerCubes)
        {
            numbers.Clear();
            for(int i = 0; i < _allCubeFaces.Length; i++)
            {
                numbers.Add(i);
            }
            shuffle(numbers);
            for(int i = 0; i < 6; i++)
            {
                // faceCounter carries on across cubes, so with 6 textures the second cube starts at
                // index 7 % 6 = 1 of its own shuffle. If fewer than 6 textures exist the modulo
                // wraps and a cube repeats a texture.
                cube.faces[(CubeWrapCube.Face)i] = _allCubeFaces[numbers[++faceCounter % numbers.Count]];
            }
        }

        // One cube is picked as the answer, and its six textures are copied face by face onto the
        // unfolded view through both Face indexers.
        _correctAnswer = _answerCubes[Random.Range(0, _answerCubes.Length)];
        foreach(CubeWrapCube.Face face in System.Enum.GetValues(typeof(CubeWrapCube.Face)))
        {
            _unwrappedCube.faces[face] = _correctAnswer.faces[face];
        }

        // Converts a config velocity into the Vector3 that SetVelocity expects.
        System.Func<Config.Difficulty.CubeVelocity, Vector3> toVector = (vel) => new Vector3(vel.xVelocity, vel.yVelocity, vel.zVelocity);

        // The order of _answerCubes decides which velocity setting each cube gets.
        _answerCubes[0].SetVelocity(toVector(_currentDifficulty.cubeVelocities.cube1));
        _answerCubes[1].SetVelocity(toVector(_currentDifficulty.cubeVelocities.cube2));
        _answerCubes[2].SetVelocity(toVector(_currentDifficulty.cubeVelocities.cube3));
        _answerCubes[3].SetVelocity(toVector(_currentDifficulty.cubeVelocities.cube4));

        // Wrong picks are counted per puzzle, so each new layout starts with the full allowance.
        _currentIncorrects = 0;
    }

    //----------------------------------------------------------------------
    private IEnumerator gameRunner()
    {
        // Waits one frame so that the other objects' Start methods have run. Those methods build
        // the cube and unfolded-view face lookups that setupTest writes through.
        yield return null;
        calculateCurrentDifficulty();

        // The round clock is set once per game, from the level at that moment.
        _menuBar.time = _currentDifficulty.levelTime;
        _menuBar.scoreReset();

        float responseTime = 0.0f;

        _stats.currentCorrect = 0;
        _stats.currentIncorrect = 0;
        // One state step per frame. Callbacks change _currentState between frames, each branch
        // below acts on it, and the loop then yields unless the game has ended.
        while(_currentState != TestState.GameComplete)
        {
            // Starting and Idle both build a new puzzle at the current level; only Starting goes
            // through the info panel first.
            if(_currentState == TestState.Starting || _currentState == TestState.Idle)
            {
                calculateCurrentDifficulty();

                setupTest();

                if(_currentState == TestState.Starting)
                {
                    _currentState = TestState.ShowingInfo;
                    _infoPanel.show();
                }
                else
                {
                    _currentState = TestState.ShowingTest;
                }
            }
            else if(_currentState == TestState.ShowingTest)
            {
                // Shows the cubes and waits the tween's length before accepting clicks. The clock
                // is checked only after that wait, so a round can end here with no further input.
                _audioPlayer.PlayOneShot(_cubesAppearClip);
                _answerTween.PlayForward();
                yield return new WaitForSeconds(_answerTween.duration);
                _promptBar.show();
                if(_menuBar.time > 0.0f)
                {
                    // responseTime marks when clicks open. Each answer records the gap since this
                    // mark and then moves the mark to now.
                    responseTime = Time.time;
                    _currentState = TestState.AwaitingInput;
                }
                else
                {
                    _currentState = TestState.GameComplete;
                }
            }
            else if(_currentState == TestState.AwaitingInput)
            {
                // Stays in this state until a click changes it or the clock runs out.
                if(_menuBar.time <= 0.0f)
                {
                    _currentState = TestState.GameComplete;
                }
            }
			else if(_currentState == TestState.CorrectAnswer)
			{
                // The streak counts correct answers in a row across puzzles; only a wrong click
                // resets it.
                _stats.currentStreak++;
                if(_stats.currentStreak > _stats.longestStreak)
                {
                    _stats.longestStreak = _stats.currentStreak;
                }
                // After a wrong click the mark was moved to that click, so this time counts from
                // the last wrong click rather than from when the cubes appeared.
                _stats.responseTimes.Add(Time.time - responseTime);
                responseTime = Time.time;
                _currentState = TestState.Transitioning;
			}
            else if(_currentState == TestState.IncorrectAnswer)
            {
                _stats.currentStreak = 0;
                _stats.responseTimes.Add(Time.time - responseTime);
                responseTime = Time.time;
                _currentIncorrects++;
                // Compares the allowance with wrong picks so far. With incorrectsAllowed 2, the
                // first and second wrong clicks return to AwaitingInput and the third moves to
                // Transitioning.
                if(_currentDifficulty.incorrectsAllowed >= _currentIncorrects)
                {
                    _currentState = TestState.AwaitingInput;
                }
                else
                {
                	_currentState = TestState.Transitioning;
                }
            }
			else if(_currentState == TestState.Transitioning)
			{
                // The correct cube's speed-up and scale run over 1.5 tween durations, but only one
                // duration is waited before the hide starts, so the two overlap.
                _promptBar.exit();

                _correctAnswer.RampSpeed(_answerTween.duration * 1.5f);
                yield return new WaitForSeconds(_answerTween.duration);

                _answerTween.PlayReverse();
                yield return new WaitForSeconds(_answerTween.duration);

                // Idle makes the next pass recalculate difficulty and set up a new puzzle without
                // the info panel.
                _currentState = TestState.Idle;
			}

            // There is no yield once the game is finished, so the results are built in the same
            // frame the game ends.
            if(_currentState != TestState.GameComplete)
            {
                yield return null;
            }
        }

         _answerTween.PlayReverse();
        _promptBar.exit();
        _audioPlayer.PlayOneShot(_gameOverClip);

        _resultsPanel.resetStats();
        _resultsPanel.addStat("Score", _menuBar.score.ToString("N0"));
        _resultsPanel.addStat("Correct", _stats.correct.ToString("N0"));
        // Average response time in seconds over every answer, right or wrong; with no answers it
        // stays 0.
        float responseSum = 0.0f;
        foreach(float time in _stats.responseTimes)
        {
            responseSum += time;
        }

        if(_stats.responseTimes.Count > 0)
        {
            responseSum /= _stats.responseTimes.Count;
        }
        // Formatting with N2 and then stripping leading zeros shows 0.85 as .85, while 1.25 stays
        // 1.25 and an empty list gives .00.
        _resultsPanel.addStat("Avg Response", responseSum.ToString("N2").TrimStart(new char[] { '0' }));
        _resultsPanel.addStat("Longest Streak", _stats.longestStreak.ToString("N0"));
        _resultsPanel.showResults();
        if (_currentSession != null)
        {
            // The level reported here already includes any level changes made during the game.
            _currentSession.finishGame(_currentLevel, _menuBar.score);
        }
    }

    //----------------------------------------------------------------------
    public void onCubeClicked(GameObject answer)
    {
        // Clicks outside AwaitingInput are dropped, so clicks during the reveal, the answer states
        // or the hide are not scored.
        if(_currentState != TestState.AwaitingInput)
        {
            return;
        }

        // The clicked object must carry a CubeWrapCube, which is compared by reference with the
        // cube chosen in setupTest.
        CubeWrapCube cube = answer.GetComponent<CubeWrapCube>();
        if(cube == _correctAnswer)
        {
            _stats.total++;
            _stats.correct++;
            _stats.currentCorrect++;

            // The level is updated before scoring, but onScoreEvent still takes its points from
            // _currentDifficulty, which is not recalculated until the next puzzle.
            evaluateScore();
            onScoreEvent(answer, _currentDifficulty.score.correct, true);
            _currentState = TestState.CorrectAnswer;
			_audioPlayer.PlayOneShot(_correctClip);

        }
        else
        {
            _stats.total++;
            _stats.incorrect++;
            _stats.currentIncorrect++;

            evaluateScore();
            onScoreEvent(answer, _currentDifficulty.score.incorrect, true);
            _currentState = TestState.IncorrectAnswer;
            _audioPlayer.PlayOneShot(_incorrectClip);
        }
    }

    //----------------------------------------------------------------------
    public void onCubeAppear(CubeWrapCube cube)
    {
        // Lets a cube move the game on to AwaitingInput while in ShowingTest; in any other state
        // it does nothing.
        if(_currentState == TestState.ShowingTest)
        {
            _currentState = TestState.AwaitingInput;
        }
    }

    //----------------------------------------------------------------------
    public void evaluateScore()
    {
        // levelDown is checked first, so it wins when both thresholds are met. Both counters count
        // answers since the last change, not answers in a row. With levelUp 3, the sequence
        // correct, wrong, correct, correct triggers levelIncrease on the last click.
        if(_stats.currentIncorrect >= _currentDifficulty.score.levelDown)
        {
            _currentLevel += _config.levelDecrease;
            _stats.currentIncorrect = 0;
            _stats.currentCorrect = 0;
        }
        else if(_stats.currentCorrect >= _currentDifficulty.score.levelUp)
        {
            _currentLevel += _config.levelIncrease;
            _stats.currentIncorrect = 0;
            _stats.currentCorrect = 0;
        }
        // Keeps the level within 0..maxLevel whatever the configured step sizes are.
        if(_currentLevel < 0)
        {
            _currentLevel = 0;
        }
        if(_currentLevel > _config.maxLevel)
        {
            _currentLevel = _config.maxLevel;
        }
    }

    //----------------------------------------------------------------------
    private void calculateCurrentDifficulty()
    {
        // Clamping first keeps the normalized value in 0..1. For example, level 3 with maxLevel 10
        // gives 0.3, which AverageFields uses to blend the two end points.
        _currentLevel = Mathf.Clamp(_currentLevel, 0, _config.maxLevel);
        float normalizedDifficulty = (float)_currentLevel / (float)_config.maxLevel;
        _currentDifficulty = DifficultyHelper.AverageFields<Config.Difficulty, Config.Weights>(
            _config.lowestDifficulty, _config.highestDifficulty, _config.difficultyWeights,
            normalizedDifficulty);
        // Only levelTime is rounded, to the step set by levelTimeRounding.
        DifficultyHelper.Round(ref _currentDifficulty.levelTime, _config.levelTimeRounding);
    }
    //======================================================================
    // Private fields
    //======================================================================

    private class Stats
    {
        /// <summary>
        /// currentCorrect and currentIncorrect count answers since the last level change and are
        /// reset by evaluateScore; correct, incorrect and total are game totals.
        /// </summary>
        public int currentCorrect;
        public int currentIncorrect;
        public int correct;
        public int incorrect;
        public int total;
        /// <summary>
        /// Seconds from the response mark to each click, in click order.
        /// </summary>
        public List<float> responseTimes;
        public int currentStreak;
        public int longestStreak;
    }

    /// <summary>
    /// States are set by the runner and by the click and intro callbacks; gameRunner holds the
    /// transitions.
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
        GameComplete
    };

    private TestState _currentState;
    private Stats _stats;
    /// <summary>
    /// Filled by Start; the array order fixes which velocity each cube gets.
    /// </summary>
    private CubeWrapCube[] _answerCubes;
    private CubeWrapFace _unwrappedCube;
    public Texture2D[] _allCubeFaces;
    private CubeWrapCube _correctAnswer;
    /// <summary>
    /// Wrong clicks on the current puzzle, compared with incorrectsAllowed in the IncorrectAnswer
    /// state.
    /// </summary>
    private int _currentIncorrects;
    public AudioClip _correctClip = null;
    public AudioClip _incorrectClip = null;
    public AudioClip _gameOverClip = null;
    public AudioClip _cubesAppearClip = null;
}
