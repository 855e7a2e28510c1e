/*
 * Runs a counting game in which animals walk into and out of a zoo along two lanes for a timed
 * round, and the player then picks how many animals of the one or two prompted types are inside.
 * Start and RestartGame call startGame, which starts the gameRunner coroutine; gameRunner steps
 * _currentState through TestState, while OnDismissIntro and onAnswerClicked only change the state
 * it is waiting on. During a round, SeedLanes and MakeMove shift animals between _pooledAnimals
 * and _housedAnimals, and CorrectCount turns the housed list into the answer. After each answer
 * evaluateScore moves _currentLevel, and calculateCurrentDifficulty turns that level into
 * _currentDifficulty before the next round.
 */
using UnityEngine;
using System.Collections;

public class Zookeeper : GameFramework
{
    [System.Serializable]
    public class Config : XmlConfig
    {
        [System.Serializable]
        public class Difficulty
        {
            [System.Serializable]
            public class Scoring
            {
                [TooltipAttribute("Correct Score")]
                public int correct;
                [TooltipAttribute("Incorrect Score")]
                public int incorrect;
                /// <summary>
                /// evaluateScore compares these counts, and the opposite outcome does not reset
                /// them; e.g. with levelUp 3, the answers correct, wrong, correct, correct still
                /// trigger a level up.
                /// </summary>
                [TooltipAttribute("Number of correct answers to trigger a level up")]
                public int levelUp;
                [TooltipAttribute("Number of incorrect answers to trigger a level down")]
                public int levelDown;
            }

            /// <summary>
            /// MakeMove picks each move's size as Random.Range(minimum, maximum + 1), so both ends
            /// are inclusive; with 2 and 4 a move shifts 2, 3 or 4 animals, or fewer if too few can
            /// move.
            /// </summary>
            [TooltipRangeAttribute("Minimum size of desired clusters", 1, 8)]
            public int minimumClusterSize;

            [TooltipRangeAttribute("Maximum size of desired clusters", 1, 8)]
            public int maximumClusterSize;

            /// <summary>
            /// Tween duration of each walk; walkers in the same move start walkOnTime / 2.5 apart,
            /// so 1 second gives start times of 0, 0.4 and 0.8.
            /// </summary>
            [TooltipRangeAttribute("Animal walk on time", 0f, 2f)]
            public float walkOnTime;

            /// <summary>
            /// How long each ShowLane keeps issuing moves, and how long gameRunner waits before
            /// fixing the answer.
            /// </summary>
            [TooltipRangeAttribute("Length of each round", 5f, 20f)]
            public float roundTime;

            /// <summary>
            /// Size of the random type set drawn in setupTest, raised to at least 1 or 2 to cover
            /// the prompted types; any types beyond the prompted ones are decoys.
            /// </summary>
            [TooltipRangeAttribute("Different types of animals", 1, 14)]
            public int numberOfTypes;

            /// <summary>
            /// Chance, for each animal beyond the guaranteed prompted ones, that setupTest gives it
            /// a decoy type; it has no effect when no decoy types were drawn.
            /// </summary>
            [TooltipRangeAttribute("Percentage of decoys in total", 0f, 1f)]
            public float percentageOfDecoys;

            /// <summary>
            /// Also sets how many names _correctTypes holds and how many animals SeedLanes sends in
            /// before the lanes start.
            /// </summary>
            [TooltipRangeAttribute("1:Specific Animal, 2:Multiple Animals", 1, 2)]
            public int promptType;
 
            /// <summary>
            /// MakeMove reads this for each lane to choose between entering and exiting; SeedLanes
            /// seeds on lane 1 for values 2 and 4.
            /// </summary>
            [TooltipRangeAttribute("1:Left to Right, 2:Right to Left, 3:Left-Enter Right-Both, 4:Left-Both Right-Enter, 5:Both-Both", 1, 5)]
            public int movementType;   

            /// <summary>
            /// Once CorrectCount reaches this value, MakeMove lets only decoys in, which keeps the
            /// answer at or below it.
            /// </summary>
            [TooltipRangeAttribute("Max amount that can be found in zoo", 5, 10)]
            public int maxAmount;

            /// <summary>
            /// Width of the window of consecutive answer buttons that setupAnswers activates; it
            /// also sets the grid's row length.
            /// </summary>
            [TooltipRangeAttribute("Amount of buttons displayed", 3, 5)]
            public int buttonAmount;

            /// <summary>
            /// gameRunner copies this to the menu bar's maxRound once per game, so it comes from
            /// the difficulty at game start.
            /// </summary>
            [TooltipRangeAttribute("Number of rounds starting at this level", 1, 50)]
            public int numRounds;
            
            public Scoring score;

            [TooltipAttribute("The total time at the current difficulty level")]
            public float levelTime;
            
            /// <summary>
            /// Passed to ApplyRestartOffset together with the level and maxLevel when a game
            /// starts.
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

            public AnimationCurve minimumClusterSize;
            public AnimationCurve maximumClusterSize;
            public AnimationCurve walkOnTime;
            public AnimationCurve roundTime;

            public AnimationCurve numberOfTypes;
            public AnimationCurve percentageOfDecoys;

            public AnimationCurve promptType;
            public AnimationCurve movementType;
            public AnimationCurve maxAmount;
            public AnimationCurve buttonAmount;
            public AnimationCurve numRounds;
            
            public Scoring score;
			public AnimationCurve levelTime;
            public AnimationCurve restartRankOffset;
        }

        [DifficultyAttribute(DifficultyAttribute.Difficulty.Lowest)]
        public Difficulty lowestDifficulty;

        [DifficultyAttribute(DifficultyAttribute.Difficulty.Highest)]
        public Difficulty highestDifficulty;

        [DifficultyAttribute(DifficultyAttribute.Difficulty.Weights)]
        public Weights difficultyWeights;

        /// <summary>
        /// Upper clamp for _currentLevel and the divisor of the progress value, so it must be above
        /// zero.
        /// </summary>
        [TooltipAttribute("The maximum difficulty level")]
        public int maxLevel;

        /// <summary>
        /// evaluateScore adds levelIncrease and levelDecrease alike to _currentLevel, so the sign
        /// of each sets its direction; the result is then clamped to 0..maxLevel.
        /// </summary>
        [TooltipAttribute("Number of levels to increase once the @Scoring.levelUp is triggered")]
        public int levelIncrease;

        [TooltipAttribute("Number of levels to decrease once the @Scoring.levelUp is triggered")]
        public int levelDecrease;

        [TooltipAttribute("Time for input on last round")]
        public float reserveTime;

        [TooltipRangeAttribute("Round the averaged time to N seconds", 1f, 120f)]
        public float levelTimeRounding = 5f;

        [TooltipRangeAttribute("Round the current scoring to multiples of N", 1, 10000)]
        public int levelScoreRounding = 10;
    }

    [HideInInspector]
    public Config _config;
    public Config.Difficulty _currentDifficulty;
    public TweenPosition _floorTween;
    public UIGrid _answerGrid;
    /// <summary>
    /// Answer button sprites in grid order; setupAnswers switches them on by index, and
    /// onAnswerClicked reads the number from a button's label.
    /// </summary>
    private UISprite[] _answers;
    private TweenPosition _answerGridTween;
    /// <summary>
    /// Tile that shows the chosen number, flies to the centre and counts down during the reveal.
    /// </summary>
    private ZookeeperTile _dynamicTile;

    public ZookeeperPoster _poster;
    public  UIWidget _zoo;
    /// <summary>
    /// All animals under _zoo; setupTest hides every one of them and returns them to the pool at
    /// the start of each round.
    /// </summary>
    private ZookeeperAnimal[] _animals;
    public string[] _animalNames;
    /// <summary>
    /// Animals counted as inside the zoo; an animal joins this list as soon as it starts walking
    /// in, not when it arrives.
    /// </summary>
    private System.Collections.Generic.List<ZookeeperAnimal> _housedAnimals;
    /// <summary>
    /// Animals outside the zoo; an animal that is still walking out may already be here, which is
    /// why MakeMove checks isMoving before picking one.
    /// </summary>
    private System.Collections.Generic.List<ZookeeperAnimal> _pooledAnimals;
    private System.Collections.Generic.List<string> _correctTypes;
    /// <summary>
    /// Number of prompted-type animals inside when roundTime ends; the reveal and the outcome are
    /// judged against it.
    /// </summary>
    private int _correctAnswer;
    private int _selectedAnswer;
    public Color _correctTileColor;
    public Color _incorrectTileColor;
    private float _reserveTime;

    /// <summary>
    /// gameRunner advances most states itself; it has no branch that leaves ShowingInfo or
    /// AwaitingInput, so OnDismissIntro and onAnswerClicked do those steps.
    /// </summary>
    private TestState _currentState;
    private enum TestState
    {
        Starting,
        Idle,
        ShowingInfo,
        ShowingTest,
        AwaitingInput,
        RevealingAnswer,
        CorrectAnswer,
        IncorrectAnswer,
        Transitioning,
        GameComplete
    }

    [System.Serializable]
    private class Stats
    {
        public int currentCorrect;
        public int currentIncorrect;
        public int correct;
        public int incorrect;
        public int total;
        /// <summary>
        /// Seconds from the answer buttons appearing until the answer is scored, which includes the
        /// reveal animation.
        /// </summary>
        public System.Collections.Generic.List<float> responseTimes;

        /// <summary>
        /// Incremented on every walk into the zoo, so an animal that enters twice counts twice.
        /// </summary>
        public int animalsSeen;
    }

    private Stats _stats;

    public AudioClip[] _correctClips;
    public AudioClip _incorrectClip;
    public AudioClip _buttonPressClip;
    public AudioClip _sequenceCompleteClip;
    public AudioClip _gameOverClip;
    public AudioClip _posterRollClip;
    public AudioClip _animalWalkClip;

    [ContextMenu ("Save Config Now")]
    protected override void SaveConfig()
    {
        _config.Save<Config > ("zookeeperConfig.xml");
    }

    [ContextMenu ("Load Config Now")]
    protected override void LoadConfig()
    {
        // The three names match the difficulty fields; when the result is null, the current
        // _config is kept.
        Config config = _config.Load<Config> ("zookeeperConfig.xml", "lowestDifficulty", "highestDifficulty", "difficultyWeights");
        if (config != null) 
        {
            _config = config;
        }
    }

    /// <summary>
    /// Caches the scene components, puts every tween at its starting state, then begins the first
    /// game.
    /// </summary>
    void Start()
    {
        // setupTest copies the names into animal types and sprite names "animal_" + type; the
        // prompt shows their localized text.
        _answers = _answerGrid.GetComponentsInChildren<UISprite>();
        _answerGridTween = _answerGrid.GetComponent<TweenPosition>();
        _answerGridTween.ResetToBeginning();
        _dynamicTile = _answerGrid.transform.parent.GetComponentInChildren<ZookeeperTile>();
        _dynamicTile.visible = false;
        _animals = _zoo.GetComponentsInChildren<ZookeeperAnimal>();
        _floorTween.ResetToBeginning();
        // The walk sound is the source's main clip, so the plain Play calls in gameRunner and
        // ShowLane play it, while all other sounds go through PlayOneShot.
        _audioPlayer.clip = _animalWalkClip;

        // Disabling the audio source mutes the game while it is paused.
        _menuBar.onPauseOrResume += delegate (bool paused)
        {
            _audioPlayer.enabled = !paused;
        };

        startGame();
    }

    /// <summary>
    /// Calls made before the current game has finished are ignored, so a second gameRunner never
    /// starts beside a running one.
    /// </summary>
    public override void RestartGame()
    {
        if (_currentState == TestState.GameComplete) 
        {
            startGame();
        }
    }

    /// <summary>
    /// gameRunner idles in ShowingInfo until this sets Starting, which begins the first round.
    /// </summary>
    protected override void OnDismissIntro()
    {
        base.OnDismissIntro ();

        if (_currentState == TestState.ShowingInfo) 
        {
            _currentState = TestState.Starting;
        }
    }

    void startGame()
    {
        // The difficulty is computed first, so that restartRankOffset comes from the level the
        // game starts from; ApplyRestartOffset then adjusts that level.
        calculateCurrentDifficulty();

        _currentLevel = ApplyRestartOffset(_currentLevel, _currentDifficulty.restartRankOffset, _config.maxLevel);

        if (_currentSession != null)
        {
            _currentSession.startGame();
        }

        // Stats are created fresh for each game, so the results cover a single game.
        _stats = new Stats();
        _stats.responseTimes = new System.Collections.Generic.List<float>();
        _currentState = TestState.Starting;

        _reserveTime = _config.reserveTime;

        StartCoroutine(gameRunner());
    }

    /// <summary>
    /// Clicks outside AwaitingInput are dropped, so only the first click in a round counts; the
    /// label must hold an integer, or int.Parse throws.
    /// </summary>
    public void onAnswerClicked(GameObject source)
    {
        if (_currentState != TestState.AwaitingInput)
        {
            return;
        }

        _selectedAnswer = int.Parse(source.GetComponentInChildren<UILabel>().text);
        _dynamicTile.visible = true;
        _dynamicTile.text = "" + _selectedAnswer;
        // The tile is placed on the clicked button in world space, and moveToCenter then tweens it
        // from that spot's local position.
        _dynamicTile.transform.position = source.transform.position;
        _dynamicTile.moveToCenter();
        // gameRunner picks up this state on its next pass and runs the reveal.
        _currentState = TestState.RevealingAnswer;
    }

    /// <summary>
    /// Starts a round with every animal hidden and in the pool, assigns the animal types and writes
    /// the prompt.
    /// </summary>
    void setupTest()
    {
        foreach(ZookeeperAnimal animal in _animals)
        {
            animal.visible = false;
        }

        _correctTypes = new System.Collections.Generic.List<string>();
        _housedAnimals = new System.Collections.Generic.List<ZookeeperAnimal>();
        _pooledAnimals = new System.Collections.Generic.List<ZookeeperAnimal>(_animals);

        // At least one type is needed for promptType 1 and two for promptType 2; e.g.
        // numberOfTypes 1 with promptType 2 still draws 2.
        int max = _currentDifficulty.numberOfTypes;
        if(_currentDifficulty.promptType == 1 && max < 1)
        {
            max = 1;
        }
        else if(_currentDifficulty.promptType == 2 && max < 2)
        {
            max = 2;
        }
        System.Collections.Generic.List<string> types = randomSubset<string>(max, _animalNames);

        int k = 0;

        // The first two pooled animals get the first prompted type, and for promptType 2 the next
        // two get the second, so SeedLanes always finds its animals; promptType 2 needs at least
        // four animals in the pool.
        if(_currentDifficulty.promptType >= 1)
        {
            for(int i = 0; i < 2; i ++)
            {
                _pooledAnimals[i].type = types[0];
            }
            k = k + 2;
        }
        if(_currentDifficulty.promptType == 2)
        {
            for(int i = 0; i < 2; i ++)
            {
                _pooledAnimals[k + i].type = types[1];
            }
            k = k + 2;
        }
        
        // Random.Range with ints excludes its upper end, so decoys come from types[1..Count-1] or
        // types[2..Count-1]; e.g. with four types, promptType 2 and percentageOfDecoys 0.25, each
        // remaining animal is a decoy a quarter of the time and otherwise either prompted type
        // with equal chance.
        for(int i = k; i < _pooledAnimals.Count; i++)
        {
            if(_currentDifficulty.promptType == 1)
            {
                if(types.Count > 1 && Random.value < _currentDifficulty.percentageOfDecoys)
                {
                    _pooledAnimals[i].type = types[Random.Range(1, types.Count)];
                }
                else
                {
                    _pooledAnimals[i].type = types[0];
                }
            }
            else if(_currentDifficulty.promptType == 2)
            {
                if(types.Count > 2 && Random.value < _currentDifficulty.percentageOfDecoys)
                {
                    _pooledAnimals[i].type = types[Random.Range(2, types.Count)];
                }
                else
                {
                    _pooledAnimals[i].type = types[Random.Range(0, 2)];
                }
            }
        }

        // The order of _correctTypes matches the order of the prompt text and of the poster slots.
        if(_currentDifficulty.promptType == 1)
        {
            _correctTypes.Add(types[0]);
            _promptBar.text = Localization.Get("Prompt_ZooKeeper_HowMany") + Localization.Get(types[0]) + Localization.Get("Prompt_ZooKeeper_InZoo");
        }
        else if(_currentDifficulty.promptType == 2)
        {
            _correctTypes.Add(types[0]);
            _correctTypes.Add(types[1]);
            _promptBar.text = Localization.Get("Prompt_ZooKeeper_HowMany") + Localization.Get(types[0]) + Localization.Get("Prompt_ZooKeeper_And") + Localization.Get(types[1]) + Localization.Get("Prompt_ZooKeeper_InZoo");
        }
    }

    /// <summary>
    /// Activates a window of buttonAmount consecutive buttons placed at a random offset around
    /// _correctAnswer and hides the rest.
    /// </summary>
    void setupAnswers()
    {
        int max = _currentDifficulty.buttonAmount;

        // The random offset runs from 0 to buttonAmount-1; e.g. answer 5, buttonAmount 3 and
        // offset 1 give min 3 and buttons 3, 4 and 5. The window is then clamped to start at 0 or
        // to end by index 10.
        int min = _correctAnswer - Random.Range(0, _currentDifficulty.buttonAmount) - 1;
        if(min < 0)
        {
            min = 0;
        }
        else if((min + _currentDifficulty.buttonAmount) > 10)
        {
            min = 10 - _currentDifficulty.buttonAmount;
        }

        for(int i = 0; i < _answers.Length; i ++)
        {
            if(i < (max + min) && i >= min)
            {
                _answers[i].gameObject.SetActive(true);
            }
            else
            {
                _answers[i].gameObject.SetActive(false);
            }
        }
        
        // The row length equals the number of active buttons; Reposition lays the grid out again
        // after the activation changes.
        _answerGrid.maxPerLine = max;
        _answerGrid.Reposition();
    }

    /// <summary>
    /// Sends one animal of each prompted type in before the lanes start, so CorrectCount begins at
    /// 1 or 2 and MakeMove's keep-one rule holds from the first move; returns how long this walk-in
    /// takes.
    /// </summary>
    float SeedLanes()
    {
        int lane = 0;
        float delay = 0;
        float duration = _currentDifficulty.walkOnTime;
        int countType = 0;

        // For movement types 2 and 4, lane 1 always takes entries, so seeding uses that side.
        if(_currentDifficulty.movementType == 2 || _currentDifficulty.movementType == 4)
        {
            lane = 1;
        }

        for(int i = 0; i < _pooledAnimals.Count; i++)
        {
            if(_pooledAnimals[i].type == _correctTypes[countType])
            {
                _stats.animalsSeen ++;
                _pooledAnimals[i].enter(duration, delay, lane);
                _housedAnimals.Add(_pooledAnimals[i]);
                _pooledAnimals.Remove(_pooledAnimals[i]);

                delay += duration / 2.5f;

                // For promptType 2 the scan restarts to look for the second type; otherwise
                // setting i to Count ends the loop.
                if(_currentDifficulty.promptType == 2 && countType == 0)
                {
                    i = 0;
                    countType ++;
                }
                else
                {
                    i = _pooledAnimals.Count;
                }
            }
        }

        // E.g. walkOnTime 1 with promptType 2: the walkers start at 0 and 0.4, delay ends at 0.8,
        // and 1.8 seconds are returned.
        return duration + delay;
    }

    /// <summary>
    /// Includes animals that are still walking in; gameRunner uses this count as the round's
    /// answer, and MakeMove uses it for the live limits.
    /// </summary>
    int CorrectCount()
    {
        int count = 0;
        foreach(ZookeeperAnimal animal in _housedAnimals)
        {
            if(_correctTypes.Contains(animal.type))
            {
                count ++;
            }
        }
        return count;
    }

    /// <summary>
    /// Moves one cluster of animals through the given lane, either from the pool into the zoo or
    /// out of it, and returns the time the cluster needs.
    /// </summary>
    float MakeMove(int lane)
    {
        float delay = 0;
        float duration = _currentDifficulty.walkOnTime;
        int countMoved = 0;
        int clusterMax = Random.Range(_currentDifficulty.minimumClusterSize, _currentDifficulty.maximumClusterSize+1);
        bool enter = true;
        // An empty zoo forces an entry on lanes that could otherwise exit, since there is no
        // animal to leave.
        bool noone = _housedAnimals.Count == 0;

        // Both lists are rebuilt through randomSubset at full length before any animal is picked,
        // then scanned from the front.
        _housedAnimals = randomSubset<ZookeeperAnimal>(_housedAnimals.Count, _housedAnimals);
        _pooledAnimals = randomSubset<ZookeeperAnimal>(_pooledAnimals.Count, _pooledAnimals);

        if(_currentDifficulty.movementType == 1) // Left to Right
        {
            enter = lane == 0;
        }
        else if(_currentDifficulty.movementType == 2) // Right to Left
        {
            enter = lane == 1;
        }
        else if(_currentDifficulty.movementType == 3) // Left-Enter Right-Both
        {
            if(lane == 0)
            {
                enter = true;
            }
            else
            {
                enter = noone || Random.value < 0.5f;
            }
        }
        else if(_currentDifficulty.movementType == 4) // Left-Both Right-Enter
        {
            if(lane == 1)
            {
                enter = true;
            }
            else
            {
                enter = noone || Random.value < 0.5f;
            }
        }
        else // All Lanes
        {
            enter = noone || Random.value < 0.5f;
        }

        if(enter)
        {
            for(int i = 0; i < _pooledAnimals.Count; i++)
            {
                // Once maxAmount prompted animals are inside, only decoys may enter; animals still
                // walking out are skipped, so none turns back mid-walk.
                if(CorrectCount() >= _currentDifficulty.maxAmount && _correctTypes.Contains(_pooledAnimals[i].type))
                {
                    continue;
                }
                if(!_pooledAnimals[i].isMoving)
                {
                    _stats.animalsSeen ++;
                    _pooledAnimals[i].enter(duration, delay, lane);
                    _housedAnimals.Add(_pooledAnimals[i]);
                    _pooledAnimals.Remove(_pooledAnimals[i]);
                    // i-- offsets the removal, so the next animal, now at index i, is not skipped;
                    // setting i to Count ends the loop once clusterMax animals have moved.
                    i--;

                    delay += duration / 2.5f;
                    countMoved ++;
                    
                    if(countMoved == clusterMax)
                    {
                        i = _pooledAnimals.Count;
                    }
                }
            }
        }
        else
        {
            for(int i = 0; i < _housedAnimals.Count; i++)
            {
                // Prompted animals may leave only while more than one is inside, so exits never
                // bring the answer below 1.
                if(CorrectCount() <= 1 && _correctTypes.Contains(_housedAnimals[i].type))
                {
                    continue;
                }
                if(!_housedAnimals[i].isMoving)
                {
                    _housedAnimals[i].exit(duration, delay, lane);
                    _pooledAnimals.Add(_housedAnimals[i]);
                    _housedAnimals.Remove(_housedAnimals[i]);
                    i--;

                    delay += duration / 2.5f;
                    countMoved ++;
                    
                    if(countMoved == clusterMax)
                    {
                        i = _housedAnimals.Count;
                    }
                }
            }
        }

        // E.g. walkOnTime 1 with three movers: they start at 0, 0.4 and 0.8, delay ends at 1.2,
        // and 2.2 is returned.
        return duration + delay;
    }

    /// <summary>
    /// Runs one lane for roundTime seconds. Each pass makes a move, then waits between its duration
    /// and 1.5 times its duration, so a move can begin shortly before the time runs out.
    /// </summary>
    IEnumerator ShowLane(int lane)
    {
        float showTime = Time.time;
        float timeLeft = _currentDifficulty.roundTime - (Time.time - showTime);
        float delay = 0;

        while(timeLeft > 0)
        {
            delay = MakeMove(lane);
            _audioPlayer.Play();

            yield return new WaitForSeconds( Random.Range(delay, delay * 1.5f));

            timeLeft = _currentDifficulty.roundTime - (Time.time - showTime);
        }
    }

    /// <summary>
    /// Drives one game: it sets up the round counter and the intro, then loops over _currentState
    /// once per frame until GameComplete, and finally shows the results.
    /// </summary>
    IEnumerator gameRunner()
    {
        // Setup begins one frame after the coroutine starts.
        yield return 0;

        calculateCurrentDifficulty();
        _menuBar.scoreReset();
        _menuBar.maxRound = _currentDifficulty.numRounds;
        _menuBar.round = 1;

        foreach(ZookeeperAnimal animal in _animals)
        {
            animal.visible = false;
        }

        float responseTime = 0f;

        _floorTween.PlayForward();

        _currentState = TestState.ShowingInfo;
        _infoPanel.show();

        // ShowingInfo and AwaitingInput have no work here; the loop only yields each frame until
        // another method changes the state.
        while (_currentState != TestState.GameComplete)
        {
            if (_currentState == TestState.Starting || 
                _currentState == TestState.Idle)
            {
                calculateCurrentDifficulty();
                setupTest();
                _currentState = TestState.ShowingTest;
            }
            else if (_currentState == TestState.ShowingTest)
            {
                _poster.Unravel();
                _audioPlayer.PlayOneShot(_posterRollClip);
                _promptBar.enter();
                yield return new WaitForSeconds(0.75f);
                
                _poster.Show(_correctTypes);
                yield return new WaitForSeconds(1);

                _audioPlayer.Play();
                // Waits until the seeded animals have walked in, then starts both lanes together.
                yield return new WaitForSeconds(SeedLanes());
                StartCoroutine(ShowLane(0));
                StartCoroutine(ShowLane(1));

                // The lane coroutines run during this wait, and the answer is fixed when it ends.
                yield return new WaitForSeconds(_currentDifficulty.roundTime);
                _correctAnswer = CorrectCount();

                // The buttons appear only after every animal has finished its tween, so nothing
                // moves while the player answers.
                bool moving = true;
                while(moving)
                {
                    moving = false;
                    foreach(ZookeeperAnimal animal in _animals)
                    {
                        if(animal.isMoving)
                        {
                            moving = true;
                            break;
                        }
                    }
                    yield return 0;
                }
                
                setupAnswers();
                _answerGridTween.PlayForward();
                
                _currentState = TestState.AwaitingInput;
                responseTime = Time.time;
            }
            else if (_currentState == TestState.AwaitingInput)
            {
            }
            else if (_currentState == TestState.RevealingAnswer)
            {
                // The reveal walks prompted animals out one at a time, alternating lanes, up to
                // the chosen number, and counts the tile down toward 0.
                _answerGridTween.PlayReverse();
                
                yield return new WaitForSeconds(_answerGridTween.duration);
                
                int lane = 0;
                int count = 0;
                float delay = 0.4f;
                for(int i = 0; i < _housedAnimals.Count; i++)
                {
                    if(_correctTypes.Contains(_housedAnimals[i].type))
                    {
                        // _correctClips is indexed by count, so it needs as many clips as the
                        // largest number a button can show.
                        if(count < _selectedAnswer)
                        {
                            _housedAnimals[i].exit(delay * 2, 0, lane);
                            _audioPlayer.PlayOneShot(_correctClips[count]);
                            if(lane == 0)
                            {
                                lane = 1;
                            }
                            else
                            {
                                lane = 0;
                            }
                            count ++;

                            // Only the last step of a correct answer gets the correct-colour
                            // flash; every other step just bobs the tile.
                            if(count == _selectedAnswer && _correctAnswer == _selectedAnswer)
                            {
                                _dynamicTile.finalPop(_correctTileColor, delay);
                            }
                            else
                            {
                                _dynamicTile.pop(delay);
                            }
                            _dynamicTile.text = "" + (_selectedAnswer - count);

                            // The gaps run 0.4, 0.36, 0.32 and so on, shrinking by 0.04 per animal
                            // until they stay at 0.1. After nine animals have been counted, the
                            // gap before the last one is 0.8 one time in ten.
                            if((count + 1) == _selectedAnswer && count > 8 && Random.Range(0, 10) == 0)
                            {
                                delay = 0.8f;
                            }

                            yield return new WaitForSeconds(delay);
                            delay -= 0.04f;
                            if(delay < 0.1f)
                            {
                                delay = 0.1f;
                            }
                        }
                        else
                        {
                            // If more prompted animals are inside than were chosen, the next one
                            // walks out slowly to show the shortfall, and the loop stops.
                            _housedAnimals[i].exit(1.5f, 0, lane);
                            i = _housedAnimals.Count;
                        }
                    }
                }
                
                // Over-counting pauses 0.8 seconds here; under-counting waits later, in
                // IncorrectAnswer, so the slow 1.5-second exit can play.
                if(_selectedAnswer > _correctAnswer)
                {
                    yield return new WaitForSeconds(0.8f);
                    _currentState = TestState.IncorrectAnswer;
                }
                else if(_selectedAnswer < _correctAnswer)
                {
                    _currentState = TestState.IncorrectAnswer;
                }
                else
                {
                    _currentState = TestState.CorrectAnswer;
                }
            }
            else if (_currentState == TestState.CorrectAnswer)
            {
                // evaluateScore runs before the next round's calculateCurrentDifficulty, so a
                // level change takes effect from the next round.
                _stats.total ++;
                _stats.correct ++;
                _stats.currentCorrect ++;
                evaluateScore();
                _stats.responseTimes.Add(Time.time - responseTime);
                responseTime = Time.time;
                
                _audioPlayer.PlayOneShot(_sequenceCompleteClip);
    
                onScoreEvent(_zoo, _currentDifficulty.score.correct, true);
    
                _currentState = TestState.Transitioning;
            }
            else if (_currentState == TestState.IncorrectAnswer)
            {
                _dynamicTile.shake(_incorrectTileColor);

                _stats.total ++;
                _stats.incorrect ++;
                _stats.currentIncorrect ++;
                evaluateScore();
                _stats.responseTimes.Add(Time.time - responseTime);
                responseTime = Time.time;

                _audioPlayer.PlayOneShot(_incorrectClip);

                onScoreEvent(_zoo, _currentDifficulty.score.incorrect, true);
                
                if(_selectedAnswer < _correctAnswer)
                {
                    yield return new WaitForSeconds(1);
                }

                yield return new WaitForSeconds(0.5f);
                _currentState = TestState.Transitioning;
            }
            else if (_currentState == TestState.Transitioning)
            {
                _dynamicTile.fallOff();
                _promptBar.exit();
                _poster.Hide();
                yield return new WaitForSeconds(0.75f);
                _poster.Ravel();
                yield return new WaitForSeconds(0.6f);

                // When the round reaches maxRound the game ends; otherwise Idle sets up the next
                // round.
                if (_menuBar.round >= _menuBar.maxRound)
                {
                    _currentState = TestState.GameComplete;
                }
                else
                {
                    _menuBar.round ++;
                    _currentState = TestState.Idle;
                }
            }

            // There is no yield once GameComplete is set, so the results appear in the same frame.
            if (_currentState != TestState.GameComplete)
            {
                yield return 0;
            }
        }

        _answerGridTween.PlayReverse();
        _promptBar.exit();
        _floorTween.PlayReverse();
        _audioPlayer.Stop();
        _audioPlayer.PlayOneShot(_gameOverClip);
        
        _resultsPanel.resetStats ();
        _resultsPanel.addStat ("Score", _menuBar.score.ToString ("N0"));
        _resultsPanel.addStat ("Correct", _stats.correct.ToString ("N0"));
        
        float accuracy = 0f;
        
        // Guards against a game with no answers; e.g. 7 correct and 3 incorrect give 70, which N0
        // shows as a whole number.
        if (_stats.correct + _stats.incorrect != 0)
        {
            accuracy = (float)_stats.correct / (float)(_stats.incorrect + _stats.correct) * 100f;
        }
        
        _resultsPanel.addStat ("Accuracy", accuracy.ToString ("N0") + "%");
        _resultsPanel.addStat ("Animals Seen", _stats.animalsSeen.ToString ("N0"));
			
        _resultsPanel.showResults ();

        if (_currentSession != null)
        {
            // The session receives the level after every change made during this game.
            _currentSession.finishGame (_currentLevel, _menuBar.score);
        }
    }

    /// <summary>
    /// Level-down is checked first, so it wins when both counts reach their thresholds; either
    /// change zeroes both counts, and the level is then clamped to 0..maxLevel.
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
        {
            _currentLevel = 0;
        }
        
        if (_currentLevel > _config.maxLevel)
        {
            _currentLevel = _config.maxLevel;
        }
    }

    void calculateCurrentDifficulty()
    {
        _currentLevel = Mathf.Clamp(_currentLevel, 0, _config.maxLevel);

        // Maps the level to a progress value from 0 to 1; e.g. level 3 of maxLevel 12 gives 0.25,
        // which AverageFields uses to blend the lowest and highest settings through the weight
        // curves.
        float progress = (float)_currentLevel / (float)_config.maxLevel;

        _currentDifficulty = DifficultyHelper.AverageFields<Config.Difficulty, Config.Weights>(
            _config.lowestDifficulty, _config.highestDifficulty, _config.difficultyWeights, progress);

        // levelTime is rounded in place, through ref, to a step of levelTimeRounding.
        DifficultyHelper.Round(ref _currentDifficulty.levelTime, _config.levelTimeRounding);
    }
}
