/*
 * Runs the bag-sorting game: it loads a difficulty config, blends its lowest and highest settings
 * by the player's rank, and uses the result to turn conveyors and handlers on, choose which bag
 * types count as wanted, and pace spawning. A coroutine drives a small state machine: info panel,
 * startup, running, a transition after each rank change, then completion and the results panel.
 * Conveyors call CreateBag and OnBagHitTrackEnd, and handlers call OnCorrectBag and
 * OnIncorrectBag. Every path that removes a bag also decrements its entry in _bagCount, and that
 * count decides when a type waiting to switch on or off may actually change.
 */
using UnityEngine;
using System.Collections;

public class BagSnag : GameFramework
{
    [System.Serializable]
    public class Config : GameFramework.XmlConfig
    {
        [Difficulty(DifficultyAttribute.Difficulty.Lowest)]
        public Difficulty   lowestDifficulty;

        [Difficulty(DifficultyAttribute.Difficulty.Highest)]
        public Difficulty   highestDifficulty;

        [Difficulty(DifficultyAttribute.Difficulty.Weights)]
        public Weights      difficultyWeights;

        public int          restartRankOffset;
        public int          maxRank;
        public float        levelTimeRounding;
        public int          scoreRounding;
        public bool         dynamicDifficultyChange;
        public bool         clearBagsOnDifficultyChange;

        [System.Serializable]
        public class Difficulty
        {
            public Difficulty()
            {
                score = new Score();
                rankChange = new RankChange();
                rankChangeCount = new RankChangeCount();
            }

            public int levelTime;
            [System.Serializable]
            public class Score
            {
                public int correct;
                public int incorrect;
                public int miss;
                public int outOfRange;
            }
            public Score score;
            [System.Serializable]
            public class RankChange
            {
                public int up;
                public int down;
            }
            public RankChange rankChange;
            [System.Serializable]
            public class RankChangeCount
            {
                public int correct;
                public int incorrect;
            }
            public RankChangeCount rankChangeCount;
            public int numConveyors;
            public int conveyorSpeed;
            public int bagDensity;
            public int chanceForNeededBag;
            public float handlerScale;
            public int numBagTypes;
            public int numHandlers;
            public int restartRankOffset;
        }

        [System.Serializable]
        public class Weights
        {
            public AnimationCurve levelTime;
            [System.Serializable]
            public class Score
            {
                public AnimationCurve correct;
                public AnimationCurve incorrect;
                public AnimationCurve miss;
                public AnimationCurve outOfRange;
            }
            public Score score;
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
            public AnimationCurve numConveyors;
            public AnimationCurve conveyorSpeed;
            public AnimationCurve bagDensity;
            public AnimationCurve chanceForNeededBag;
            public AnimationCurve handlerScale;
            public AnimationCurve numBagTypes;
            public AnimationCurve numHandlers;
            public AnimationCurve restartRankOffset;
        }
    }

    [ContextMenu("Save Config Now")]
    protected override void SaveConfig()
    {
        _config.Save<Config>("bagSnagConfig.xml");
    }

    [ContextMenu("Load Config Now")]
    protected override void LoadConfig()
    {
        Config      newConfig = _config.Load<Config>("bagSnagConfig.xml", "lowestDifficulty", "highestDifficulty", "difficultyWeights");
        if (newConfig != null)
        {
            _config = newConfig;
        }
    }

    private void calculateCurrentDifficulty()
    {
        // Rank becomes a fraction of maxRank: rank 5 of 10 gives 0.5, which is passed with both
        // difficulty endpoints and the weight curves to build _currentDifficulty.
        float       levelFraction = _currentLevel / (float)_config.maxRank;

        _currentDifficulty = DifficultyHelper.AverageFields<Config.Difficulty, Config.Weights>(
                _config.lowestDifficulty, _config.highestDifficulty, _config.difficultyWeights, levelFraction);

        // Rounds the level time down to a multiple of levelTimeRounding through integer division:
        // 47 with a rounding of 10 gives 47 / 10 = 4, then 4 * 10 = 40. The rounding is truncated
        // to int and used as a divisor, so it must be at least 1.
        _currentDifficulty.levelTime = (int)(Mathf.RoundToInt(_currentDifficulty.levelTime) / (int)_config.levelTimeRounding * _config.levelTimeRounding);
    }

    public bool BagTypeIsActive(int type)
    {
        return _bagActive[type];
    }

    public bool BagTypeIsTransitioning(int type)
    {
        return _bagInTransition[type];
    }

    /// <summary>
    /// Picks the inactive type with the fewest live bags, and a strict &lt; means ties go to the
    /// lowest index. If that type still has bags on the track, it is only marked as transitioning,
    /// and gameRunner activates it once its count drops to zero. _typeCount rises at once in both
    /// cases.
    /// </summary>
    private void ActivateBag()
    {
        int     actives = 100;
        int     active = 0;

        for (int y = 0; y < _bagCount.GetLength(0); y++)
        {
            if (!_bagActive[y] && _bagCount[y] < actives)
            {
                actives = _bagCount[y];
                active = y;
            }
        }

        _justActivated = active;

        if (_bagCount[active] < 1)
        {
            _bagActive[active] = true;
        }
        else
        {
            _bagInTransition[active] = true;
        }

        _typeCount++;
    }

    /// <summary>
    /// Mirrors ActivateBag for active types, but skips _justActivated so that a swap cannot remove
    /// the type it has just added.
    /// </summary>
    private void DeactivateBag()
    {
        int     actives = 100;
        int     active = 0;

        for (int y = 0; y < _bagCount.GetLength(0); y++)
        {
            if (_bagActive[y] && y != _justActivated && _bagCount[y] < actives)
            {
                actives = _bagCount[y];
                active = y;
            }
        }

        if (_bagCount[active] < 1)
        {
            _bagActive[active] = false;
        }
        else
        {
            _bagInTransition[active] = true;
        }

        _typeCount--;
    }

    /// <summary>
    /// Runs on every startup and rank change. It first moves the number of wanted types to
    /// numBagTypes, one type at a time. When the count already matches, one type is swapped in and
    /// another out, so each round changes which bags are wanted. Conveyors and handlers past the
    /// configured counts are faded out.
    /// </summary>
    private void ConfigureDifficulty()
    {
        OnRoundStart();
        // Cleared here so DeactivateBag only excludes a type that was activated in this call.
        _justActivated = -1;

        if (_currentDifficulty.numBagTypes < _typeCount)
        {
            while (_currentDifficulty.numBagTypes < _typeCount)
            {
                DeactivateBag();
            }
        }
        else if (_currentDifficulty.numBagTypes > _typeCount)
        {
            while (_currentDifficulty.numBagTypes > _typeCount)
            {
                ActivateBag();
            }
        }
        else if (_currentDifficulty.numBagTypes == _typeCount)
        {
            ActivateBag();
            DeactivateBag();
        }

        _keyPanel.SetActiveTypes(_bagActive);
        _keyPanel.show = true;

        int         conveyorId = 0;
        foreach (Conveyor conveyor in _conveyors)
        {
            if (conveyorId < _currentDifficulty.numConveyors)
            {
                conveyor.OnActivate(_currentDifficulty.conveyorSpeed, _currentDifficulty.bagDensity);
            }
            else
            {
                conveyor.OnDeactivate();
            }

            conveyorId++;
        }

        int         handlerId = 0;
        foreach (Handler handler in _handlers)
        {
            if (handlerId < _currentDifficulty.numHandlers)
            {
                handler.OnActivate(_currentDifficulty.handlerScale);
            }
            else
            {
                handler.OnDeactivate();
            }

            handlerId++;
        }
    }

    public Bag CreateBag(Conveyor conveyor)
    {
        Bag     rc = null;
        int     bagID;
        int     loopCount = 0;

        // Random.Range(0, 100) on ints yields 0 to 99, so chanceForNeededBag is a plain
        // percentage: 30 gives a wanted type about 30% of the time.
        if (Random.Range(0, 100) < _currentDifficulty.chanceForNeededBag)
        {
            // A wanted bag must come from an active type that is not switching. After about 1000
            // failed draws, the last random id is used whatever its state.
            do
            {
                bagID = Random.Range(0, _bags.GetLength(0));

                if (BagTypeIsActive(bagID) && !BagTypeIsTransitioning(bagID))
                {
                    break;
                }

            } while (loopCount++ < 1000);
        }
        else
        {
            do
            {
                // An unwanted bag comes from an inactive type that is not switching, and the same
                // 1000-draw limit applies.
                bagID = Random.Range(0, _bags.GetLength(0));

                if (!BagTypeIsActive(bagID) && !BagTypeIsTransitioning(bagID))
                {
                    break;
                }

            }   while (loopCount++ < 1000);
        }

        // The bag is spawned as a child of the conveyor, which is how the track-end and miss paths
        // later find the conveyor through its parent.
        GameObject  bagInstance = NGUITools.AddChild(conveyor.gameObject, _bags[bagID].gameObject);

        rc = bagInstance.GetComponent<Bag>();
        if (rc != null)
        {
            // Counted here, and decremented by each path that removes the bag: correct, incorrect
            // and reaching the track end.
            _bagCount[bagID]++;

            rc.type = bagID;
            rc.conveyor = conveyor;

            rc.OnStart();
        }

        return rc;
    }

    /// <summary>
    /// Score events, sounds and rank progress are only taken while the state is Running, so bags
    /// handled during a transition or after time-out count for nothing.
    /// </summary>
    public void OnCorrectBag(Bag bag)
    {
        if (_state != State.Running)
        {
            return;
        }

        bag.OnCorrectChoice();
        onScoreEvent(bag.gameObject, _currentDifficulty.score.correct, true);

        ++_bagsCollected;

        // _correctClips is indexed by bag type, so it needs one clip for each entry in _bags.
        _audioPlayer.PlayOneShot(_correctClips[bag.type]);

        _bagCount[bag.type]--;
        bag.OnDestroy();

        OnLevelCountChange(1);
    }

    public void OnIncorrectBag(Bag bag)
    {
        if (_state != State.Running)
        {
            return;
        }

        bag.OnIncorrectChoice();
        onScoreEvent(bag.gameObject, _currentDifficulty.score.incorrect, true);

        ++_bagsIncorrect;

        _audioPlayer.PlayOneShot(_incorrectClip);

        _bagCount[bag.type]--;
        bag.OnDestroy();

        OnLevelCountChange(-1);
    }

    /// <summary>
    /// A bag of a wanted type reaching the end counts as a miss. A bag of an unwanted type that was
    /// correctly let through earns the correct score at the conveyor's missed-bag target and counts
    /// one step toward a rank rise.
    /// </summary>
    public void OnBagHitTrackEnd(Bag bag)
    {
        if (_state != State.Running)
        {
            return;
        }

        if (BagTypeIsActive(bag.type))
        {
            // OnBagMissed already reports -1 toward a rank drop.
            OnBagMissed(bag);
        }
        else
        {
            onScoreEvent(bag.transform.parent.GetComponent<Conveyor>()._missedBagTarget, _currentDifficulty.score.correct, false);
            OnLevelCountChange(1);
        }

        _bagCount[bag.type]--;
        bag.OnDestroy();
    }

    /// <summary>
    /// This does not change _bagCount or destroy the bag, and its caller OnBagHitTrackEnd does
    /// both.
    /// </summary>
    public void OnBagMissed(Bag bag)
    {
        if (_state != State.Running)
        {
            return;
        }

        bag.OnMissed();
        onScoreEvent(bag.transform.parent.GetComponent<Conveyor>()._missedBagTarget, _currentDifficulty.score.miss, true);

        ++_bagsMissed;

        _audioPlayer.PlayOneShot(_missedBagClip);

        OnLevelCountChange(-1);
    }

    /// <summary>
    /// Out-of-range bags only add a score and a sound, and they never move the rank counters.
    /// </summary>
    public void OnBagOutOfRange(Bag bag)
    {
        if (_state != State.Running)
        {
            return;
        }

        bag.OnOutOfRange();
        onScoreEvent(bag.gameObject, _currentDifficulty.score.outOfRange, true);

        ++_bagsOutOfRange;

        _audioPlayer.PlayOneShot(_outOfRangeClip);
    }

    /// <summary>
    /// Positive changes build toward a rank rise and negative ones toward a drop. When either
    /// counter reaches its threshold, both counters are cleared. For example, with
    /// rankChangeCount.correct at 5, the fifth success in a row of counted events adds
    /// rankChange.up to the rank.
    /// </summary>
    private void OnLevelCountChange(int change)
    {
        bool advancedOrRetreated = false;

        if (change > 0)
        {
            _levelUpCount += change;
            if (_levelUpCount >= _currentDifficulty.rankChangeCount.correct)
            {
                OnRoundComplete();
                _levelUpCount = 0;
                _levelDownCount = 0;
                _currentLevel += _currentDifficulty.rankChange.up;
                _roundsCleared++;
                advancedOrRetreated = true;
            }
        }
        else if (change < 0)
        {
            // change is negative here, so subtracting it adds its size to the down counter.
            _levelDownCount -= change;
            if (_levelDownCount >= _currentDifficulty.rankChangeCount.incorrect)
            {
                OnRoundFailed();
                _levelDownCount = 0;
                _levelUpCount = 0;    
                // rankChange.down is added as it is, so it lowers the rank only when it is
                // configured as a negative value.
                _currentLevel += _currentDifficulty.rankChange.down;
                advancedOrRetreated = true;
            }
        }

        // Without dynamicDifficultyChange, the rank still moves but is neither clamped nor applied
        // until the next difficulty calculation, because no transition state is entered.
        if (advancedOrRetreated && _config.dynamicDifficultyChange)
        {
            if (_currentLevel > _config.maxRank)
            {
                _currentLevel = _config.maxRank;
            }

            if (_currentLevel < 0)
            {
                _currentLevel = 0;
            }

            _state = State.Transitioning;
        }
    }   

    protected override void OnDismissIntro()
    {
        base.OnDismissIntro();

        // The intro only starts the round when it was dismissed from the info screen, and this is
        // also where the looping conveyor sound begins.
        if (_state == State.ShowingInfo)
        {
            _state = State.Startup;
            _audioPlayer.Play();
        }
    }

    private void StartGame()
    {
        // The difficulty is computed first so that its restartRankOffset is known before the
        // starting rank is adjusted.
        calculateCurrentDifficulty();

        _currentLevel = ApplyRestartOffset(_currentLevel, _currentDifficulty.restartRankOffset, _config.maxRank);

        if (_currentSession != null)
        {
            _currentSession.startGame();
        }

        _state = State.Startup;

        _bagsCollected = 0;
        _bagsIncorrect = 0;
        _bagsMissed = 0;
        _bagsOutOfRange = 0;
        _roundsCleared = 0;
        _levelUpCount = 0;
        _levelDownCount = 0;

        _audioPlayer.clip = _conveyorLoop;
        _audioPlayer.loop = true;

        // The per-type arrays are sized to the number of bag prefabs, and each index is a bag type
        // as used by Bag.type.
        _bagActive = new bool[_bags.GetLength(0)];
        _bagInTransition = new bool[_bags.GetLength(0)];
        _bagCount = new int[_bags.GetLength(0)];
        _typeCount = 0;

        // Start the game over!
        StartCoroutine(gameRunner());
    }

    public override void RestartGame()
    {
        StartGame();
    }

    private void Awake()
    {
        base.Awake();
    }

    private void Start()
    {
        // On resume, the loop restarts only if the game has not finished, so the end sound is not
        // followed by the conveyor loop.
        _menuBar.onPauseOrResume += (bool paused) =>
        {
            if (paused)
            {
                _audioPlayer.Pause();
            }
            else if (_state != State.GameComplete)
            {
                _audioPlayer.Play();
            }
        };

		// We don't need a countdown so set it right to 0
		_menuBar.maxTime = 0.0f;

        StartGame();
    }

    /// <summary>
    /// Polls the menu bar timer, and when it runs out while Running, hands over to gameRunner,
    /// which performs the game-over steps.
    /// </summary>
    private void Update()
    {
        float       timeRemaining = _menuBar.time;
        if (timeRemaining <= 0)
        {
            timeRemaining = 0;
            if (_state == State.Running)
            {
                _state = State.GameComplete;
            }
        }
    }
    
    /// <summary>
    /// The timer is set to the rounded level time for each round, and the score is reset.
    /// </summary>
    private float StateStartup()
    {
        ConfigureDifficulty();

        _menuBar.maxTime = _currentDifficulty.levelTime;
        _menuBar.scoreReset();

        _state = State.Running;

        return 0;
    }

    private float StateRunning()
    {
        return 0;
    }

    private float StateComplete()
    {
        OnRoundEndGameOver();

        _audioPlayer.Stop();
        _audioPlayer.PlayOneShot(_endGameClip);

        foreach (Conveyor conveyor in _conveyors)
        {
            conveyor.OnDeactivate();
        }
        foreach (Handler handler in _handlers)
        {
            handler.OnDeactivate();
        }

        TweenAlpha.Begin(_keyPanel.gameObject, 0.25f, 0);

        // Out-of-range bags are left out of the ratio. With 8 collected, 1 missed and 1 incorrect,
        // the result is 8 / 10 * 100 = 80. With nothing collected, it stays 0 and skips the
        // division.
        float       accuracy = 0;
        if (_bagsCollected > 0)
        {
            accuracy = _bagsCollected / (float)(_bagsCollected + _bagsMissed + _bagsIncorrect) * 100;
            if (accuracy < 0)
            {
                accuracy = 0;
            }
        }

        if (_resultsPanel != null)
        {
            _resultsPanel.gameObject.SetActive(true);

            _resultsPanel.resetStats();
            _resultsPanel.addStat("Score", _menuBar.score.ToString("N0"));
            _resultsPanel.addStat("Bags Collected", _bagsCollected.ToString("N0"));
            _resultsPanel.addStat("Accuracy", accuracy.ToString("N0") + '%');
            _resultsPanel.addStat("Rounds Cleared", _roundsCleared.ToString("N0"));
            
            _resultsPanel.showResults();

			if( _currentSession != null ) 
			{
				_currentSession.finishGame( _currentLevel, _menuBar.score );
			}
        }

        _state = State.GameOver;

        return 0;
    }

    private enum State
    {
        Startup,
        ShowingInfo,
        Running,
        Transitioning,
        GameComplete,
        GameOver,
    }

    /// <summary>
    /// Every state handler returns 0, so the loop steps once per frame until GameOver ends it.
    /// </summary>
    private IEnumerator gameRunner()
    {
        // Wait a frame so that the current session can get set if user came from AssignmentPanel
        yield return 0; 

        calculateCurrentDifficulty();

        _menuBar.time = _currentDifficulty.levelTime;

        _infoPanel.show();
        _state = State.ShowingInfo;

        while (_state != State.GameOver)
        {
            float       delay = 0;

            switch (_state)
            {
            case State.Startup:
                delay = StateStartup();
                break;

            case State.Running:
                {
                    {
                        int     type = 0;
                        // Completes any pending type switch once no bags of that type remain,
                        // flips its active flag and refreshes the key panel.
                        while (type < _bagInTransition.GetLength(0))
                        {
                            if (_bagInTransition[type] && _bagCount[type] < 1)
                            {
                                _bagInTransition[type] = false;
                                _bagActive[type] = !_bagActive[type];

                                _keyPanel.SetActiveTypes(_bagActive);
                            }

                            type++;
                        }
                    }

                    delay = StateRunning();
                }
                break;

            case State.Transitioning:
                {
                    float       oldSpeed = _currentDifficulty.conveyorSpeed;

                    // Recomputes the difficulty for the new rank, then applies the new speed only
                    // to conveyors that are already running before the full reconfiguration.
                    calculateCurrentDifficulty();

                    foreach (Conveyor conveyor in _conveyors)
                    {
                        if (conveyor.isActiveAndEnabled)
                        {
                            conveyor.ChangeSpeed(_currentDifficulty.conveyorSpeed);
                        }
                    }

                    ConfigureDifficulty();
                }

                _state = State.Running;
                break;

            case State.GameComplete:
                delay = StateComplete();
                break;

            case State.GameOver:
                break;
            }

            yield return new WaitForSeconds(delay);
        }
    }

    [HideInInspector]
    public Config               _config;
    public Config.Difficulty    _currentDifficulty;

    private int                 _bagsCollected = 0;
    private int                 _bagsIncorrect = 0;
    private int                 _bagsMissed = 0;
    private int                 _bagsOutOfRange = 0;
    private int                 _roundsCleared = 0;
    private int                 _levelUpCount = 0;
    private int                 _levelDownCount = 0;

    public KeyPanel             _keyPanel;

    private bool                _resetDifficulty = false;

    /// <summary>
    /// Indexed by bag type: whether the type is currently wanted, whether it is waiting to flip,
    /// and how many of its bags are alive.
    /// </summary>
    private bool[]              _bagActive;
    private bool[]              _bagInTransition;
    private int[]               _bagCount;
    /// <summary>
    /// Counts wanted types, including those whose activation is still pending, and does not count
    /// those pending removal.
    /// </summary>
    private int                 _typeCount;
    /// <summary>
    /// A value of -1 means no type was activated in the current ConfigureDifficulty call.
    /// </summary>
    private int                 _justActivated = -1;

    public UIPanel              _gamePanel;
    private State               _state = State.Startup;

    public AudioClip[]          _correctClips;
    public AudioClip            _incorrectClip;
    public AudioClip            _missedBagClip;
    public AudioClip            _outOfRangeClip;
    public AudioClip            _endGameClip;
    public AudioClip            _conveyorLoop;

    public Bag[]                _bags;
    public Conveyor[]           _conveyors;
    public Handler[]            _handlers;
    public TweenAlpha           _handlersFade;

    private const float         kFaceItemTime = 0.2f;
}
