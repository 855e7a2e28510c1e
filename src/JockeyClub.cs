/*
 * Runs a timed hurdle game on a scrolling track. Each round picks a rule (a shape, a color, a
 * shape count, or a mix) and lays out a row of hurdles that carry shapes; jumping a hurdle that
 * matches the rule counts as correct, and so does avoiding one that does not. The gameRunner
 * coroutine drives a TestState machine frame by frame, while horse and hurdle events (appear,
 * jump, avoid, crash, finish line) push the state forward for gameRunner to score on its next
 * pass. Start must run first: it rescales the tweens, wires the events and fills a pool of 100
 * hurdles before startGame begins. Difficulty is recomputed from the current level, scoring moves
 * that level, and when the countdown runs out a finish line ends the game and results are shown.
 */
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Xml.Serialization;
using UnityEngine;

public class JockeyClub : GameFramework
{
    /// <summary>
    /// Replaced by LoadConfig only when the XML load returns a non-null config; otherwise the
    /// inspector values stay.
    /// </summary>
    [HideInInspector]
    public Config _config;

    /// <summary>
    /// Blend of the lowest and highest difficulty for the current level, rebuilt by
    /// calculateCurrentDifficulty before each round and read by almost every step of a round.
    /// </summary>
    public Config.Difficulty _currentDifficulty;

    /// <summary>
    /// Prompt text built by setupQuestion and passed to the prompt bar before each round.
    /// </summary>
    public string _question;

    public TweenAlpha _answerTween;
    public UITweener[] _fanfareTweens;

    /// <summary>
    /// Main scrolling track; hurdles are added as its children, so they scroll with it.
    /// </summary>
    public TweenPosition _trackTween;
    /// <summary>
    /// The TweenPosition on the track object with tweenGroup 1; it glides the track to a stop at
    /// the finish line.
    /// </summary>
    TweenPosition _trackStoppingTween;
    /// <summary>
    /// Original 'to' of the stopping tween, kept once in Start because onReachedFinishLine
    /// overwrites 'to' with the current position plus this offset.
    /// </summary>
    Vector3 _trackTweenStopOffset;
    /// <summary>
    /// Width of the track's parent widget, taken as the visible screen width.
    /// </summary>
    float _trackTweenScreenDistance;
    /// <summary>
    /// Absolute distance the track tween covered before Start widened it; setupTest uses it as the
    /// base distance unit.
    /// </summary>
    float _trackTweenDistanceRatio;
    /// <summary>
    /// Track duration after the widening in Start; setupTest scales each round from this value, not
    /// from the current duration.
    /// </summary>
    float _trackTweenDefaultDuration;
    /// <summary>
    /// 1 at normal speed and 2 while the horse recovers from a crash, so the crash slowdown applies
    /// once and can be undone exactly.
    /// </summary>
    float _trackSpeedMultiplier;

    public TweenPosition[] _backgroundParallaxTweens;
    /// <summary>
    /// Built in Start in the same order as _backgroundParallaxTweens; onReachedFinishLine indexes
    /// both lists with one index, so each parallax object needs exactly one tweenGroup 1 tween.
    /// </summary>
    List<TweenPosition> _backgroundParallaxStoppingTweens;
    List<Vector3> _backgroundParallaxStopOffsets;
    /// <summary>
    /// Per-parallax durations after widening, scaled by setupTest each round.
    /// </summary>
    List<float> _backgroundParallaxTweensDefaultDuration;

    public TweenAlpha[] _buttonTweens;

    JockeyHorse _horse;
    JockeyFinishLine _finishLine;

    JockeyHurdle _defaultHurdle;
    /// <summary>
    /// Hurdle that appeared most recently, set by onHurdleAppear.
    /// </summary>
    JockeyHurdle _lastHurdle;

    public float _fanfareDuration;

    /// <summary>
    /// Set by horseStopped; waitForHorseStop polls it to hold the end sequence until the horse has
    /// stopped.
    /// </summary>
    bool _finishedStopping;
    /// <summary>
    /// True from a jump, avoid or crash until that action's animation ends; onHorseCrash checks it
    /// so a crash right after a jump does not decrement _numHurdlesAppeared or fade the buttons a
    /// second time.
    /// </summary>
    bool _hurdling;
    /// <summary>
    /// Incremented when a hurdle appears and decremented when it is answered or crashed into.
    /// </summary>
    int _numHurdlesAppeared;

    /// <summary>
    /// All hurdles laid out during the current game, across rounds; it is only cleared when a new
    /// game starts or the finish line is reset.
    /// </summary>
    List<JockeyHurdle> _activeHurdles;
    /// <summary>
    /// Indexed by the game's running hurdle count, so each round takes the next unused slice; it
    /// grows when a round needs more than the 100 built in Start.
    /// </summary>
    List<JockeyHurdle> _hurdlePool;

    [SerializeField]
    Rules _currentRules;

    public string[] _allShapeNames;
    public string[] _allTokenShapeNames;
    /// <summary>
    /// Shape names for this round, parallel to _currentActiveShapes; rule and hurdle shape indices
    /// point into this list, not into _allShapeNames.
    /// </summary>
    List<string> _currentShapeNames;
    List<int> _currentActiveShapes;

    /// <summary>
    /// Localization keys parallel to _allShapeColors, looked up through _currentActiveColors for
    /// the prompt.
    /// </summary>
    public string[] _allShapeColorNames;
    public Color[] _allShapeColors;
    /// <summary>
    /// Colors for this round, parallel to _currentActiveColors.
    /// </summary>
    List<Color> _currentShapeColors;
    List<int> _currentActiveColors;

    TestState _currentState;

    /// <summary>
    /// Replaced with a fresh instance by startGame, so every game scores from zero.
    /// </summary>
    Stats _stats;

    /// <summary>
    /// Picked by the current streak, so longer streaks play later clips.
    /// </summary>
    public AudioClip[] _correctClips;
    public AudioClip _incorrectClip;
    public AudioClip _horseJumpClip;
    public AudioClip _horseRunningClip;
    public AudioClip _sequenceCompleteClip;
    public AudioClip _gameOverClip;
    public AudioClip _breakGateClip;

    [System.Serializable]
    public class Config : XmlConfig
    {
        /// <summary>
        /// Difficulty used at level 0.
        /// </summary>
        [DifficultyAttribute(DifficultyAttribute.Difficulty.Lowest)]
        public Difficulty lowestDifficulty;

        /// <summary>
        /// Difficulty used at maxLevel.
        /// </summary>
        [DifficultyAttribute(DifficultyAttribute.Difficulty.Highest)]
        public Difficulty highestDifficulty;

        /// <summary>
        /// Curves passed to DifficultyHelper.AverageFields together with the level ratio to blend
        /// the two endpoints field by field.
        /// </summary>
        [DifficultyAttribute(DifficultyAttribute.Difficulty.Weights)]
        public Weights difficultyWeights;

        [Tooltip("The maximum difficulty level")]
        public int maxLevel;
        [Tooltip("Number of levels to increase once the @Scoring.levelUp is triggered")]
        public int levelIncrease;
        [Tooltip("Number of levels to decrease once the @Scoring.levelUp is triggered")]
        public int levelDecrease;

        [TooltipRange("Round the averaged time to N seconds", 1f, 120f)]
        public float levelTimeRounding = 5;

        [TooltipRange("Round the current scoring to multiples of N", 1, 10000)]
        public int levelScoreRounding = 10;

        [System.Serializable]
        public class Difficulty
        {
            [TooltipRange("Minimum number of colors per sequence", 1, 6)]
            public int minColors;
            [TooltipRange("Maximum number of colors per sequence", 1, 6)]
            public int maxColors;

            [TooltipRange("Minimum number of shape types per sequence", 1, 6)]
            public int minShapeTypes;
            [TooltipRange("Maximum number of shape types per sequence", 1, 6)]
            public int maxShapeTypes;

            [TooltipRange("Minimum number of shapes per sequence", 1, 6)]
            public int minShapes;
            [TooltipRange("Maximum number of shapes per sequence", 1, 6)]
            public int maxShapes;

            [TooltipRange("Minimum number of answers per sequence", 1, 6)]
            public int minAnswers;
            [TooltipRange("Maximum number of answers per sequence", 1, 6)]
            public int maxAnswers;

            [TooltipRange("Number of total sets per sequence", 1, 100)]
            public int sequenceLength;
            
            [System.Serializable]
            public class Rules
            {
                [TooltipRange("Percentage chance to match number of shapes", 0.0f, 1.0f)]
                public float matchCount;

                [TooltipRange("Percentage chance to match type of shape", 0.0f, 1.0f)]
                public float matchShape;

                [TooltipRange("Percentage chance to match color", 0.0f, 1.0f)]
                public float matchColor;
            }
            public Rules rules;

            [TooltipRange("Minimum chance of an answer appearing", 0.0f, 1.0f)]
            public float minAnswerFrequency;
            [TooltipRange("Maximum chance of an answer appearing", 0.0f, 1.0f)]
            public float maxAnswerFrequency;

            [TooltipRange("Distance between hurdles, in screen space units\n\nFor reference, the horse is approximately 200 units wide.", 400, 2000)]
            public float distanceBetweenHurdles;
            
            [TooltipRange("Time between hurdles", 1, 20)]
            public float timeBetweenHurdles;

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

            [Tooltip("The total time at the current difficulty level")]
            public float levelTime;

            /// <summary>
            /// Passed to ApplyRestartOffset together with the level when a game starts.
            /// </summary>
            public int restartRankOffset;
        }

        [System.Serializable]
        public class Weights
        {
            public AnimationCurve minColors;
            public AnimationCurve maxColors;

            public AnimationCurve minShapeTypes;
            public AnimationCurve maxShapeTypes;

            public AnimationCurve minShapes;
            public AnimationCurve maxShapes;

            public AnimationCurve minAnswers;
            public AnimationCurve maxAnswers;

            public AnimationCurve sequenceLength;
            
            [System.Serializable]
            public class Rules
            {
                public AnimationCurve matchCount;
                public AnimationCurve matchShape;
                public AnimationCurve matchColor;
            }
            public Rules rules;

            public AnimationCurve minAnswerFrequency;
            public AnimationCurve maxAnswerFrequency;

            public AnimationCurve distanceBetweenHurdles;
            public AnimationCurve timeBetweenHurdles;

            [System.Serializable]
            public class Scoring
            {
                public AnimationCurve correct;
                public AnimationCurve incorrect;

                public AnimationCurve levelUp;
                public AnimationCurve levelDown;
            }
            public Scoring score;

            public AnimationCurve levelTime;

            public AnimationCurve restartRankOffset;
        }
    }

    [System.Serializable]
    class Rules
    {
        public int matchColor = -1;
        public int matchShape = -1;
        public int shapeCount = -1;
    }

    [System.Serializable]
    class Stats
    {
        public int currentCorrect;
        public int currentIncorrect;

        public int correct;
        public int incorrect;
        /// <summary>
        /// Hurdles answered in this game; a round ends when it reaches the number of hurdles laid
        /// out.
        /// </summary>
        public int total;
        public List<float> responseTimes;
        
        public int longestStreak;
        public int currentStreak;
    }

    enum TestState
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
    }

    [ContextMenu("Save Config Now")]
    protected override void SaveConfig()
    {
        _config.Save<Config>("jockeyClubConfig.xml");
    }

    [ContextMenu("Load Config Now")]
    protected override void LoadConfig()
    {
        Config config = _config.Load<Config>("jockeyClubConfig.xml", "lowestDifficulty", "highestDifficulty", "difficultyWeights");
        if (config != null)
        {
            _config = config;
        }
    }

    /// <summary>
    /// One-time setup that must precede startGame: it widens and retimes the tweens, collects the
    /// stopping tweens, wires the horse events, fills the hurdle pool and then starts the first
    /// game.
    /// </summary>
    void Start()
    {
        _audioPlayer.clip = _horseRunningClip;

        _answerTween.ResetToBeginning();
        _question = string.Empty;
        
        // calculate distance ratio
        _trackTweenScreenDistance =
                _trackTween.transform.parent.GetComponent<UIWidget>().width;
        // Measured before the sprite is widened, so it holds the original scroll distance.
        float tweenToTweenDistance = _trackTween.to.x - _trackTween.from.x;
        _trackTweenDistanceRatio = Mathf.Abs(tweenToTweenDistance);

        // make sure the positions still "work" when we resize the width
        _trackTween.GetComponent<UISprite>().width *= 64;
        _trackTween.to.x = -_trackTween.GetComponent<UISprite>().width;
        float tweenDistanceMultiplier = _trackTween.to.x / tweenToTweenDistance;
        _trackTween.duration *= tweenDistanceMultiplier;
        _trackTweenDefaultDuration = _trackTween.duration;
        _trackSpeedMultiplier = 1;

        _backgroundParallaxTweensDefaultDuration = new List<float>();
        _backgroundParallaxStoppingTweens = new List<TweenPosition>();
        _backgroundParallaxStopOffsets = new List<Vector3>();

        foreach (TweenPosition t in _backgroundParallaxTweens)
        {
            float bgTweenToTweenDistance = t.to.x - t.from.x;

            // make sure the positions still "work" when we resize the width
            t.GetComponent<UISprite>().width *= 64;
            t.to.x = -t.GetComponent<UISprite>().width;
            // Same widening and retiming for each parallax layer, so the layers keep their
            // relative speeds.
            t.duration *= t.to.x / bgTweenToTweenDistance;

            _backgroundParallaxTweensDefaultDuration.Add(t.duration);

            // The tweenGroup 1 tweens on a layer are its stopping tweens; their starting 'to'
            // values are kept as stop offsets.
            foreach (TweenPosition tt in t.GetComponents<TweenPosition>())
            {
                if (tt.tweenGroup == 1)
                {
                    _backgroundParallaxStoppingTweens.Add(tt);
                    _backgroundParallaxStopOffsets.Add(tt.to);
                }
            }
        }

        // The horse reports jumps, avoids, crashes, finished actions and the finish line through
        // these handlers, which move the state machine.
        _horse = FindObjectOfType<JockeyHorse>();
        _horse.onAvoid += onHorseAvoid;
        _horse.onJump  += onHorseJump;
        _horse.onCrash += onHorseCrash;
        _horse.onJumpAvoidFinished += onHorseJumpedOrAvoided;
        _horse.onReachedFinishLine += onReachedFinishLine;

        _finishLine = FindObjectOfType<JockeyFinishLine>();

        // Template for every hurdle; it is hidden below and only cloned.
        _defaultHurdle = FindObjectOfType<JockeyHurdle>();
        
        // If several track tweens have tweenGroup 1, the last one found is kept.
        foreach (TweenPosition t in _trackTween.GetComponents<TweenPosition>())
        {
            if (t.tweenGroup == 1)
            {
                _trackStoppingTween = t;
            }
        }

        _trackTweenStopOffset = _trackStoppingTween.to;

        foreach (TweenAlpha tweenButton in _buttonTweens)
        {
            // Setting from.x and to.x to the current x keeps the button's position tweens from
            // moving it sideways.
            foreach (TweenPosition tween in tweenButton.GetComponents<TweenPosition>())
            {
                tween.from.x = tween.transform.localPosition.x;
                tween.to.x = tween.transform.localPosition.x;
            }

            // Buttons stay unclickable until a hurdle appears.
            tweenButton.collider.enabled = false;
        }

        _answerTween.ResetToBeginning();

        // Resuming only restarts the running sound when the game is still going and the horse is
        // walking.
        _menuBar.onPauseOrResume += (paused) =>
            {
                if (paused)
                    _audioPlayer.Pause();
                else if (_currentState != TestState.GameComplete &&
                    _horse.isWalking)
                    _audioPlayer.Play();
            };

        _finishLine.gameObject.SetActive(false);
        _defaultHurdle.gameObject.SetActive(false);
        
        _activeHurdles = new List<JockeyHurdle>();
        _hurdlePool    = new List<JockeyHurdle>();
        
        // generate a 100 hurdles to dodge
        for (int i = 0; i < 100; ++i)
        {
            GameObject newHurdle =
                NGUITools.AddChild(_trackTween.gameObject, _defaultHurdle.gameObject);
            newHurdle.name = "hurdle " + i.ToString("D3");

            JockeyHurdle collider = newHurdle.GetComponent<JockeyHurdle>();
            collider.onHurdleAppear += onHurdleAppear;
            collider.onCrashFinished += onCrashFinished;

            _hurdlePool.Add(collider);
        }

        startGame();
    }

    void updatePrompt()
    {
        _promptBar.text = _question;
    }

    /// <summary>
    /// Ignored unless the previous game has reached GameComplete.
    /// </summary>
    public override void RestartGame()
    {
        if (_currentState == TestState.GameComplete)
        {
            startGame();
        }
    }

    /// <summary>
    /// Moving from ShowingInfo to Idle lets gameRunner leave the info step on its next frame; the
    /// timer maximum is set from the current difficulty.
    /// </summary>
    protected override void OnDismissIntro()
    {
        base.OnDismissIntro();

        if (_currentState == TestState.ShowingInfo)
        {
            _menuBar.maxTime = _currentDifficulty.levelTime;
            _currentState = TestState.Idle;
        }
    }

    /// <summary>
    /// Resets the level, tweens, flags and stats, then starts gameRunner in the Starting state.
    /// </summary>
    void startGame()
    {
        // Runs first so restartRankOffset comes from the difficulty of the level being restarted.
        calculateCurrentDifficulty();

        // The offset is applied within the bounds of 0 and maxLevel handed to ApplyRestartOffset.
        _currentLevel = ApplyRestartOffset(
            _currentLevel, _currentDifficulty.restartRankOffset, _config.maxLevel);

        if (_currentSession != null)
        {
            _currentSession.startGame();
        }

        _trackTween.ResetToBeginning();

        foreach (TweenPosition t in _backgroundParallaxTweens)
        {
            t.ResetToBeginning();
        }

        foreach (UITweener fanfareT in _fanfareTweens)
        {
            fanfareT.PlayForward();
        }

        _finishedStopping = false;
        _hurdling = false;
        _numHurdlesAppeared = 0;

        // Only disables the buttons' colliders.
        fadeOutButtons();

        _finishLine.gameObject.SetActive(false);

        // The hurdle objects keep their state here; gameRunner hides them when it finds the finish
        // line still active.
        _activeHurdles.Clear();

        _stats = new Stats();
        _stats.responseTimes = new List<float>();
        
        _currentState = TestState.Starting;

        StartCoroutine(gameRunner());
    }

    /// <summary>
    /// Builds one round: picks which hurdles carry an answer, retimes the track and parallax tweens
    /// to the difficulty's spacing and time, then places and fills each hurdle from the pool.
    /// </summary>
    void setupTest()
    {
        // The answer count is picked between the two frequency bounds. With 10 hurdles,
        // max 0.6 and min 0.2, numAnswers falls between 2 and 6.
        float maxAnswers = _currentDifficulty.sequenceLength * _currentDifficulty.maxAnswerFrequency;
        float minAnswers = _currentDifficulty.sequenceLength * _currentDifficulty.minAnswerFrequency;
        int   numAnswers = Mathf.RoundToInt(UnityEngine.Random.Range(minAnswers, maxAnswers));
        List<bool> hurdleHasAnswer = binarySequence(numAnswers, _currentDifficulty.sequenceLength);

        // based on the distance specified in our config
        // we are going to figure out if we need to adjust the duration for the tween
        // so that the horse needs to switch frames properly
        // so the ratio of distance:time gets you a derived speed of:
        // -> trackScreenSpeed / trackTweenDistanceRatio
        float trackDistanceTime = _trackTweenScreenDistance / _trackTweenDistanceRatio;
        // Worked example: a screen 1024 wide with a base distance of 512 gives 2; with 4 seconds
        // between hurdles trackSpeed is 0.5.
        float trackSpeed = trackDistanceTime / _currentDifficulty.timeBetweenHurdles;

        // Continuing the example with 800 units between hurdles: (512 / 800) * (4 / 0.5) = 0.64 *
        // 8 = 5.12, so the track tween takes 5.12 times its default duration.
        float durationMultiplier =
            (_trackTweenDistanceRatio / _currentDifficulty.distanceBetweenHurdles) *
            (_currentDifficulty.timeBetweenHurdles/trackSpeed);

        _trackTween.duration = _trackTweenDefaultDuration * durationMultiplier;

        // reset track speed
        _trackSpeedMultiplier = 1;

        // also update the parallax tweens
        for(int i = 0; i < _backgroundParallaxTweens.Length; ++i)
        {
            _backgroundParallaxTweens[i].duration =
                _backgroundParallaxTweensDefaultDuration[i] *
                durationMultiplier;
        }

        // The horse gets the same multiplier as the tweens.
        _horse.trackSpeed = durationMultiplier;

        // setup the hurdles for this round
        for (int i = 0; i < _currentDifficulty.sequenceLength; ++i)
        {
            // grab a GameObject from the pool
            GameObject newHurdle = null;
            // _stats.total counts this game's answered hurdles, so each round starts past the
            // hurdles already used; after a first round of 10, the second starts at pool index 10.
            int objectFromPoolIndex = _stats.total + i;

            if (objectFromPoolIndex < _hurdlePool.Count)
            {
                    newHurdle = _hurdlePool[objectFromPoolIndex].gameObject;
            }
            else // otherwise setup a new one on demand
            {
                newHurdle = NGUITools.AddChild(_trackTween.gameObject, _defaultHurdle.gameObject);
            }
            newHurdle.name = "hurdle " + objectFromPoolIndex.ToString("D3");

            newHurdle.SetActive(true);
            // Reruns the hurdle's own Start so a reused hurdle initializes again.
            newHurdle.SendMessage("Start");

            // calculate our X while taking into account previous distances from last frame
            // based off our scaling calucalted above
            float hurdleX = _currentDifficulty.distanceBetweenHurdles * trackSpeed;
            if (i == 0)
            {
                hurdleX += -_trackTween.gameObject.transform.localPosition.x;
            }
            else
            {
                hurdleX += _activeHurdles[objectFromPoolIndex-1].transform.localPosition.x;
            }
            newHurdle.transform.localPosition =
                new Vector3(hurdleX, _defaultHurdle.transform.localPosition.y);

            JockeyHurdle props = newHurdle.GetComponent<JockeyHurdle>();
            // Clears shapes left from an earlier round.
            props.removeShapes();
            
            List<Rules> newRules = new List<Rules>();
            
            // Only count rules make the number of matching shapes vary; other answer hurdles
            // force a single matching shape.
            int matchesToCount =
                hurdleHasAnswer[i] && _currentRules.shapeCount > 0 ? _currentRules.shapeCount : 0;
            int answers =
                !hurdleHasAnswer[i] ? 0 :
                    (_currentRules.shapeCount > 0 ? UnityEngine.Random.Range (_currentDifficulty.minAnswers, _currentDifficulty.maxAnswers+1) : Mathf.Max(matchesToCount, 1));

            // Answer hurdles carry at least minAnswers shapes so a count rule can be met.
            int numNewRules = UnityEngine.Random.Range(_currentDifficulty.minShapes, _currentDifficulty.maxShapes+1);
			if (hurdleHasAnswer[i])
                numNewRules = Mathf.Max(numNewRules, _currentDifficulty.minAnswers);

            for (int j = newRules.Count; j < numNewRules; ++j)
            {
                Rules newRule = new Rules();
                newRule.matchColor = UnityEngine.Random.Range(0, _currentActiveColors.Count);
                newRule.matchShape = UnityEngine.Random.Range(0, _currentActiveShapes.Count);
                
                // Only the first 'answers' shapes are made to match; the rest are random and can
                // match the rule by chance.
                if (hurdleHasAnswer[i] && j < answers)
                {
                    if (_currentRules.matchColor >= 0)
                    {
                        newRule.matchColor = _currentRules.matchColor;
                    }

                    if (_currentRules.matchShape >= 0)
                        newRule.matchShape = _currentRules.matchShape;
                }
                
                newRules.Add(newRule);
            }

            // Shuffled so the matching shapes are not always first on the hurdle.
            shuffle(newRules);
            foreach (Rules r in newRules)
            {
                // The "icon_" prefix is the same one checkAnswer adds when it compares shape
                // names.
                props.addShape(
                        "icon_" + _currentShapeNames[r.matchShape],
                        _currentShapeColors[r.matchColor]);
            }

            props.show();

            _activeHurdles.Add(props);

            // add the object to the pool if it wasn't in there
            if (objectFromPoolIndex >= _hurdlePool.Count)
            {
                    _hurdlePool.Add(props);
                    props.onHurdleAppear += onHurdleAppear;
                    props.onCrashFinished += onCrashFinished;
            }
        }
    }

    /// <summary>
    /// Picks this round's colors and shapes, draws the rule parts from the difficulty's chances,
    /// ensures at least one part is set, and builds the prompt text from localized pieces.
    /// </summary>
    void setupQuestion()
    {
        _currentShapeColors = new List<Color>();
        _currentShapeNames  = new List<string>();

        // The active subsets are sized by maxColors and maxShapeTypes and hold indices into the
        // full color and shape arrays.
        _currentActiveColors =
            randomSubset(_currentDifficulty.maxColors, _allShapeColors.Length);
        _currentActiveShapes =
            randomSubset(_currentDifficulty.maxShapeTypes, _allShapeNames.Length);

        foreach (int i in _currentActiveColors)
        {
            _currentShapeColors.Add(_allShapeColors[i]);
        }

        foreach (int i in _currentActiveShapes)
        {
            _currentShapeNames.Add(_allShapeNames[i]);
        }

        _currentRules = new Rules();

        // A chance of 1 always enables that part; lower chances enable it less often.
        if (_currentDifficulty.rules.matchShape >= UnityEngine.Random.value)
        {
            _currentRules.matchShape = UnityEngine.Random.Range(0, _currentShapeNames.Count);
        }

        if (_currentDifficulty.rules.matchColor >= UnityEngine.Random.value)
        {
            _currentRules.matchColor = UnityEngine.Random.Range(0, _currentShapeColors.Count);
        }

        if (_currentDifficulty.rules.matchCount >= UnityEngine.Random.value)
        {
            // A count rule asks for minAnswers matching shapes on a hurdle.
            _currentRules.shapeCount = _currentDifficulty.minAnswers;
        }

        // With no part chosen, a shape rule is forced so every round has something to check.
        if (_currentRules.matchColor == -1 &&
            _currentRules.matchShape == -1 &&
            _currentRules.shapeCount == -1)
        {
            _currentRules.matchShape = UnityEngine.Random.Range(0, _currentShapeNames.Count);
        }

        _question = string.Empty;

        // shapeCount -1 or 1 uses the plain opening; a count up to the number of active shape
        // names puts the number into the prompt.
        if (_currentRules.shapeCount <= 1)
        {
            _question += Localization.Get ("Prompt_JockeyClub_PartOne") + " ";
        }
        else if (_currentRules.shapeCount <= _currentShapeNames.Count)
        {
            _question +=
                Localization.Get ("Prompt_JockeyClub_PartOneOptional") +
                _currentRules.shapeCount + " "+
                Localization.Get ("Prompt_JockeyClub_PartTwo") + " ";
        }

        if (_currentRules.matchColor != -1)
        {
            _question +=
                Localization.Get(_allShapeColorNames[_currentActiveColors[_currentRules.matchColor]])
                + " ";
        }

        // Without a shape rule a generic shape word is used; it is pluralized unless the count is
        // exactly 1.
        if (_currentRules.matchShape < 0)
        {
            _question +=
                Localization.Get ("Prompt_JockeyClub_PartThree") +
                (_currentRules.shapeCount == 1 ? string.Empty : "s");
        }
        else
        {
            _question +=
                Localization.Get(_allTokenShapeNames[_currentActiveShapes[_currentRules.matchShape]]);
            // A shape name ending in "s" gets "es" and any other gets "s", unless the count is
            // exactly 1.
            _question +=
                _currentRules.shapeCount == 1 ? string.Empty :
                    (_question.EndsWith("s") ? "es" : "s");
        }
    }

    /// <summary>
    /// Decides whether a hurdle matches the rule: with a count rule the hurdle needs at least that
    /// many shapes, and each rule part needs that many (or one) shapes matching it. When the rule
    /// has both shape and color, a shape counts only if it matches both. For a red circle rule with
    /// count 2, red circle, red circle and blue square pass; red circle, red square and blue circle
    /// give one match each and fail. A count-only rule passes any hurdle with enough shapes.
    /// </summary>
    bool checkAnswer(JockeyHurdle hurdle)
    {
        if (_currentRules.shapeCount > 0 &&
            hurdle.shapes.Count < _currentRules.shapeCount)
        {
            return false;
        }

        int numMatchesRequired = _currentRules.shapeCount > 0 ? _currentRules.shapeCount : 1;
        int numShapeMatched = 0;
        int numColorMatched = 0;
        foreach (JockeyShape s in hurdle.shapes)
        {
            // we gotta do a tests on all the rules and make sure that all are true and correct
            // some are matchCount, matchColor, matchShape
            bool singleShapeMatchedShape = _currentRules.matchShape != -1 &&
                s.shape == ("icon_" + _currentShapeNames[_currentRules.matchShape]);

            bool singleShapeMatchedColor = _currentRules.matchColor != -1 &&
                s.color == _currentShapeColors[_currentRules.matchColor];

            if (_currentRules.matchShape != -1 &&
                _currentRules.matchColor != -1 &&
                singleShapeMatchedShape != singleShapeMatchedColor)
            {
                singleShapeMatchedShape = singleShapeMatchedColor = false;
            }

            if (singleShapeMatchedShape)
                ++numShapeMatched;
            if (singleShapeMatchedColor)
                ++numColorMatched;
        }

        if (_currentRules.matchShape != -1 && numShapeMatched < numMatchesRequired)
        {
            return false;
        }

        if (_currentRules.matchColor != -1 && numColorMatched < numMatchesRequired)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Handles a jump: after the game it always succeeds; outside AwaitingInput it is refused;
    /// otherwise the hurdle is answered, and the result is correct when the hurdle matches the
    /// rule.
    /// </summary>
    bool onHorseJump(JockeyHurdle hurdle)
    {
        if (_currentState == TestState.GameComplete)
        {
            return true;
        }

        if (_currentState != TestState.AwaitingInput)
        {
            return false;
        }

        _stats.total++;
        _numHurdlesAppeared--;
        _hurdling = true;

        fadeOutButtons();

        if (checkAnswer (hurdle))
        {
            int correctClipIndex = _stats.currentStreak;
            // Past the end of the clip list a random clip from the last third is used; with 9
            // clips that is index 6 to 8.
            if (correctClipIndex >= _correctClips.Length)
            {
                correctClipIndex =
                    UnityEngine.Random.Range (_correctClips.Length/3*2, _correctClips.Length);
            }
            _audioPlayer.PlayOneShot (_correctClips[correctClipIndex]);
            _currentState = TestState.CorrectAnswer;
        }
        else
        {
            _currentState = TestState.IncorrectAnswer;
        }

        return _currentState == TestState.CorrectAnswer;
    }

    /// <summary>
    /// Mirror of onHorseJump: avoiding is correct when the hurdle does not match the rule.
    /// </summary>
    bool onHorseAvoid(JockeyHurdle hurdle)
    {
        if (_currentState == TestState.GameComplete)
        {
            return true;
        }

        if (_currentState != TestState.AwaitingInput)
        {
            return false;
        }

        _stats.total++;
        _numHurdlesAppeared--;
        _hurdling = true;

        fadeOutButtons();

        if (!checkAnswer(hurdle))
        {
            int correctClipIndex = _stats.currentStreak;
            if (correctClipIndex >= _correctClips.Length)
            {
                correctClipIndex =
                    UnityEngine.Random.Range (_correctClips.Length/3*2, _correctClips.Length);
            }
            _audioPlayer.PlayOneShot (_correctClips[correctClipIndex]);
            _currentState = TestState.CorrectAnswer;
        }
        else
        {
            _currentState = TestState.IncorrectAnswer;
        }

        return _currentState == TestState.CorrectAnswer;
    }

    /// <summary>
    /// Ends a jump or avoid: the answer display fades out and crashes can again count the hurdle.
    /// </summary>
    bool onHorseJumpedOrAvoided(JockeyHurdle hurdle)
    {
        _answerTween.PlayReverse();
        _hurdling = false;

        return false;
    }

    /// <summary>
    /// Handles a crash: during AwaitingInput it counts as an incorrect answer; otherwise it moves
    /// to Transitioning unless an incorrect answer is already pending. It also slows the track
    /// while the horse recovers.
    /// </summary>
    bool onHorseCrash(JockeyHurdle hurdle)
    {
        if (_currentState == TestState.AwaitingInput)
        {
            _stats.total++;
        }

        if (_currentState != TestState.GameComplete)
        {
            if (_currentState == TestState.AwaitingInput)
                _currentState = TestState.IncorrectAnswer;
            else if (_currentState != TestState.IncorrectAnswer)
                _currentState = TestState.Transitioning;
        }

        // When a jump or avoid already counted this hurdle, the decrement and button fade are not
        // repeated.
        if (!_hurdling)
        {
            _numHurdlesAppeared--;
            _hurdling = true;

            fadeOutButtons();
        }

        _audioPlayer.Stop();
        _audioPlayer.PlayOneShot(_incorrectClip);

        // slow the track down while the horse recovers
        _horse.isSlow = true;
        // Doubling only at multiplier 1 keeps repeated crashes from slowing the track further.
        if (_trackSpeedMultiplier == 1)
        {
            _trackSpeedMultiplier = 2;
            _trackTween.duration *= _trackSpeedMultiplier;
            foreach (TweenPosition tween in _backgroundParallaxTweens)
            {
                tween.duration *= _trackSpeedMultiplier;
            }
        }

        hurdle.onCrashed();
        // The break sound waits for the fence drop delay of the hurdle that was hit.
        StartCoroutine(delayedCrashSound(hurdle._fenceDropDelay));

        return true;
    }

    IEnumerator delayedCrashSound(float delay)
    {
        yield return new WaitForSeconds(delay);
        _audioPlayer.PlayOneShot(_breakGateClip);
    }

    /// <summary>
    /// Called when a crash animation ends: it restores the tween durations if the track was slowed,
    /// otherwise moves to Transitioning, then sets the horse walking again.
    /// </summary>
    public void onCrashFinished(JockeyHurdle hurdle)
    {
        if (_horse.isSlow)
        {
            // restore the track speed
            if (_trackSpeedMultiplier != 1)
            {
                // Dividing by the same multiplier undoes the doubling from onHorseCrash exactly.
                _trackTween.duration /= _trackSpeedMultiplier;
                foreach (TweenPosition tween in _backgroundParallaxTweens)
                {
                    tween.duration /= _trackSpeedMultiplier;
                }
                _trackSpeedMultiplier = 1;
            }
        }
        else
        {
            _currentState = TestState.Transitioning;
        }

        _horse.walk();
        _audioPlayer.Play();

        if (_currentState != TestState.GameComplete)
        {
            _hurdling = false;
            _answerTween.PlayReverse();
        }
    }

    /// <summary>
    /// Counts the hurdle, hands it to the horse and enables the buttons; after the game the horse
    /// avoids it.
    /// </summary>
    void onHurdleAppear(JockeyHurdle hurdle)
    {
        _numHurdlesAppeared++;
        _lastHurdle = hurdle;

        _horse.onHurdleAppeared (hurdle);

        if (_currentState == TestState.GameComplete)
        {
            _horse.avoid();
        }

        fadeInButtons(true);

        _answerTween.PlayForward();
    }

    /// <summary>
    /// At the finish line the track and each parallax layer switch to their stopping tweens, which
    /// run from the current position by the stored offset; the main tweens are disabled so they do
    /// not fight them.
    /// </summary>
    bool onReachedFinishLine(JockeyHurdle hurdle)
    {
        _trackStoppingTween.from = _trackTween.value;
        _trackStoppingTween.to = _trackTween.value + _trackTweenStopOffset;
        _trackStoppingTween.ResetToBeginning();
        _trackStoppingTween.PlayForward();
        _trackTween.enabled = false;

        // stop the background, and direct them towards the trees
        _audioPlayer.Stop();
        for(int i = 0;
            i < _backgroundParallaxTweens.Length;
            ++i)
        {
            TweenPosition stoppingTween = _backgroundParallaxStoppingTweens[i];
            TweenPosition tween = _backgroundParallaxTweens[i];

            stoppingTween.from = tween.value;
            stoppingTween.to = tween.value + _backgroundParallaxStopOffsets[i];
            stoppingTween.ResetToBeginning();
            stoppingTween.PlayForward();

            tween.enabled = false;
        }

        return true;
    }

    /// <summary>
    /// Drives a whole game: it resets the horse and any leftover finish line, runs the state
    /// machine once per frame until GameComplete, then places the finish line, waits for the horse
    /// to stop and shows the results.
    /// </summary>
    IEnumerator gameRunner()
    {
        // Waits one frame before resetting the horse.
        yield return 0;

        // reset horse
        _horse.reset();

        // reset track
        if (_finishLine.gameObject.activeSelf)
        {
            _finishLine.gameObject.SetActive(false);
            for (int i = 0; i < _activeHurdles.Count; ++i)
            {
                _activeHurdles[i].gameObject.SetActive(false);
            }
            _activeHurdles.Clear();

            // speed up the track to run off screen
            _trackTween.duration /= 10;
            _trackTween.PlayReverse();

            foreach (TweenPosition tween in _backgroundParallaxTweens)
            {
                tween.duration /= 10;
                tween.PlayReverse();
            }
        }

        _menuBar.scoreReset();

        float responseTime = 0;

        while (_currentState != TestState.GameComplete)
        {
            if (_currentState == TestState.Starting ||
                _currentState == TestState.Idle)
            {
                // Recomputed here so the timer shown with the info panel uses the current level.
                calculateCurrentDifficulty();

                if (_currentState == TestState.Starting)
                {
                    _menuBar.time = _currentDifficulty.levelTime;
                    _currentState = TestState.ShowingInfo;

                    _infoPanel.show();
                }
                else if (_currentState != TestState.ShowingInfo)
                {
                    _currentState = TestState.Transitioning;
                }
            }
            else if(_currentState == TestState.ShowingTest)
            {
                // A new round starts only while the menu bar time is above its countdown start;
                // otherwise the game ends.
                if (_menuBar.time > _menuBar._countdownStartTime)
                {
                    calculateCurrentDifficulty();

                    setupQuestion();

                    // The round is laid out only after the prompt transition has finished.
                    yield return new WaitForSeconds (
                        _promptBar.slowTransition(_question, 0));

                    setupTest();

                    _trackTween.PlayForward();
                    foreach (TweenPosition parallax in _backgroundParallaxTweens)
                    {
                        parallax.PlayForward();
                    }

                    // A crashed horse is not restarted here; onCrashFinished starts it walking.
                    if (!_horse.isCrashed)
                    {
                        _audioPlayer.Play();
                        _horse.walk();
                        _horse.collider.enabled = true;
                    }
                    _currentState = TestState.AwaitingInput;
                    // Response times are measured from the round start or from the previous
                    // answer.
                    responseTime = Time.time;
                }
                else
                {
                    _currentState = TestState.GameComplete;
                }
            }
            else if (_currentState != TestState.AwaitingInput)
            {
                // Correct and incorrect answers are scored here, one frame after the horse handler
                // set the state.
                if (_currentState == TestState.CorrectAnswer)
                {
                    onScoreEvent(null, _currentDifficulty.score.correct);
                    _stats.correct++;
                    _stats.currentCorrect++;
                    _stats.currentStreak++;

                    if (_stats.currentStreak > _stats.longestStreak)
                    {
                        _stats.longestStreak = _stats.currentStreak;
                    }
                    evaluateScore();

                    _stats.responseTimes.Add(Time.time - responseTime);
                    responseTime = Time.time;

                    _currentState = TestState.Transitioning;
                }
                else if (_currentState == TestState.IncorrectAnswer)
                {
                    onScoreEvent(null, _currentDifficulty.score.incorrect);
                    _stats.incorrect++;
                    _stats.currentIncorrect++;
                    _stats.currentStreak = 0;
                    evaluateScore();

                    _stats.responseTimes.Add(Time.time - responseTime);
                    responseTime = Time.time;

                    _currentState = TestState.Transitioning;
                }
                else if (_currentState == TestState.Transitioning)
                {
                    // total and _activeHurdles both count the whole game, so this is true once
                    // every hurdle laid out so far has been answered, which ends the round.
                    if (_stats.total >= _activeHurdles.Count)
                    {
                        if (_menuBar.time <= _menuBar._countdownStartTime)
                        {
                            _currentState = TestState.GameComplete;
                        }
                        else
                        {
                            _audioPlayer.PlayOneShot (_horseJumpClip);
                            _currentState = TestState.ShowingTest;
                        }
                    }
                    else
                    {
                        _currentState = TestState.AwaitingInput;
                    }
                }
            }

            // No yield after GameComplete, so the end sequence starts in the same frame.
            if (_currentState != TestState.GameComplete)
            {
                yield return 0;
            }
        }

        _answerTween.PlayReverse();
        _promptBar.exit();

        int lastGateOffset = _activeHurdles.IndexOf(_lastHurdle)+1;
        if (lastGateOffset >= _activeHurdles.Count)
        {
            --lastGateOffset;
        }

        // Placing the finish line one screen width plus its own width past the track's scroll
        // starts it off screen.
        float offset =
            -_trackTween.gameObject.transform.localPosition.x +
            _trackTweenScreenDistance +
            _finishLine.GetComponent<UISprite>().width;

        _finishLine.transform.localPosition = new Vector3(
                offset, _finishLine.transform.localPosition.y);
        _finishLine.gameObject.SetActive(true);

        _horse.avoidRemainingHurdles = true;

        // keep going until horse says he's ready to pop confetti
        yield return StartCoroutine(waitForHorseStop());

        // reset track
        foreach (JockeyHurdle h in _hurdlePool)
        {
            h.gameObject.SetActive(false);
        }

        _audioPlayer.PlayOneShot(_gameOverClip);

        foreach (UITweener fanfareTween in _fanfareTweens)
        {
            fanfareTween.PlayReverse();
        }

        _resultsPanel.resetStats();

        _resultsPanel.addStat ("Score", _menuBar.score.ToString("N0"));
        _resultsPanel.addStat ("Correct", _stats.correct.ToString("N0"));
        // Stays 0 when nothing was answered; 7 correct and 3 incorrect give 70%.
        float accuracy = 0;
        if (_stats.correct+_stats.incorrect != 0)
        {
            accuracy =
                ((float)_stats.correct / (_stats.incorrect + _stats.correct)) * 100.0f;
        }
        _resultsPanel.addStat ("Accuracy",
                accuracy.ToString("N0") + "%");
        _resultsPanel.addStat ("Longest Streak",
                _stats.longestStreak.ToString("N0"));
        _resultsPanel.showResults();

        if (_currentSession != null)
        {
            _currentSession.finishGame(_currentLevel, _menuBar.score);
        }

        // The finish line stays visible briefly under the results before it is hidden.
        yield return new WaitForSeconds(0.5f);
        _finishLine.gameObject.SetActive(false);
    }

    IEnumerator waitForHorseStop()
    {
        while (!_finishedStopping)
        {
            yield return 0;
        }
    }

    public void horseStopped()
    {
        _finishedStopping = true;
    }

    /// <summary>
    /// Applies a level change once a threshold is reached: levelDown is checked first, so it wins
    /// when both are met, and either change resets both counters. The level is then kept between 0
    /// and maxLevel.
    /// </summary>
    void evaluateScore()
    {
        if (_stats.currentIncorrect >= _currentDifficulty.score.levelDown)
        {
            _stats.currentCorrect = 0;
            _stats.currentIncorrect = 0;

            _currentLevel += _config.levelDecrease;
        }
        else if(_stats.currentCorrect >= _currentDifficulty.score.levelUp)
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
    /// Only disables the button colliders; the button tweens are not played.
    /// </summary>
    public void fadeOutButtons()
    {
        foreach(TweenAlpha t in _buttonTweens)
        {
            t.collider.enabled = false;
        }
    }

    /// <summary>
    /// Plays each button's tweeners in reverse, skipping TweenAlpha tweens whose factor is already
    /// 1, then sets the collider as requested.
    /// </summary>
    public void fadeInButtons(bool enableCollider = false)
    {
        foreach(TweenAlpha t in _buttonTweens)
        {
            foreach (UITweener tt in t.GetComponents<UITweener>())
            {
                if (tt is TweenAlpha && tt.tweenFactor == 1)
                    continue;

                tt.PlayReverse();
            }
            t.collider.enabled = enableCollider;
        }
    }

    /// <summary>
    /// Clamps the level, turns it into a ratio of maxLevel (level 5 of 10 gives 0.5) and blends the
    /// two endpoint difficulties with the weight curves at that ratio.
    /// </summary>
    void calculateCurrentDifficulty()
    {
        _currentLevel = Mathf.Clamp(_currentLevel, 0, _config.maxLevel);

        float ratio = (float)_currentLevel/_config.maxLevel;

        // %ofMax uses difficulty for current levels values
        _currentDifficulty = DifficultyHelper.AverageFields(_config.lowestDifficulty,
                _config.highestDifficulty,
                _config.difficultyWeights,
                ratio);

        // Only levelTime is rounded after blending.
        DifficultyHelper.Round(ref _currentDifficulty.levelTime, _config.levelTimeRounding);
    }
}
