/*
 * Runs an n-back memory game in which a dog is shown on one house tile at a time, and the player
 * must tap the house where it appeared nBackValue visits earlier. startGame resets stats and tile
 * subscriptions and launches gameRunner. gameRunner is a coroutine state machine over TestState:
 * it lays out the grid, waits for the intro to close, plays an opening sequence and then loops
 * through showing a visit, waiting for input and resolving the answer. Tile presses go through
 * onTilePressed to processAnswer, which scores the choice, sets _currentState to CorrectAnswer or
 * IncorrectAnswer for gameRunner to act on, and lets evaluateScore move _currentLevel.
 * calculateCurrentDifficulty turns that level into _currentDifficulty when gameRunner next sees
 * the level change.
 */
using UnityEngine;
using System.Collections;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Linq;

public class PetDetective : GameFramework
{
    /// <summary>
    /// LoadConfig replaces this whole object when the XML file loads, and every difficulty value is
    /// derived from it.
    /// </summary>
    [HideInInspector] public Config _config;
    /// <summary>
    /// Recomputed by calculateCurrentDifficulty, so values edited here are overwritten on the next
    /// recompute.
    /// </summary>
    public Config.Difficulty _currentDifficulty;

    /// <summary>
    /// Grace time that AwaitingInput drains only after the menu bar clock reaches zero; the game
    /// ends once this also runs out.
    /// </summary>
    private float _reserveTime;
    /// <summary>
    /// False until the opening run of nBackValue visits has played. setupTest only rebuilds
    /// _pastTiles while it is false, and a change of grid size or nBackValue resets it.
    /// </summary>
    private bool _startSequenceShown;

    private TestState _currentState;

    private Stats _stats;

    public AudioClip[] _correctClips;
    public AudioClip _incorrectClip;
    public AudioClip _questionAppearClip;
    public AudioClip _stageClearedClip;
    public AudioClip _gameOverClip;

    /// <summary>
    /// Tiles the dog has visited, oldest first; answers are judged against the entry nBackValue
    /// from the end. Example: with nBackValue 2 and [A, B, C], the target is B.
    /// </summary>
    private List<PetDetectiveTile> _pastTiles;

    public UIGrid _tileGrid;
    /// <summary>
    /// Holds only the tiles active in the grid and is rebuilt after any activation change, so
    /// random picks never land on a hidden tile.
    /// </summary>
    private List<PetDetectiveTile> _activeTiles;
    /// <summary>
    /// The visit currently on screen; it joins _pastTiles once the answer is resolved.
    /// </summary>
    private PetDetectiveTile _currentTile;

    public string _cardBack;
    public string _cardFront;
    public string[] _houseNames;
    public string[] _dogNames;

    private string _currentDog;

    [System.Serializable]
    public class Config : XmlConfig
    {
        [DifficultyAttribute(DifficultyAttribute.Difficulty.Lowest)]
        public Difficulty lowestDifficulty;
        [DifficultyAttribute(DifficultyAttribute.Difficulty.Highest)]
        public Difficulty highestDifficulty;
        [DifficultyAttribute(DifficultyAttribute.Difficulty.Weights)]
        public Weights difficultyWeights;

        [Tooltip("The maximum difficulty level")]
        public int maxLevel;
        [Tooltip("Number of levels to increase once the @Scoring.levelUp is triggered")]
        public int levelIncrease;
        [Tooltip("Number of levels to decrease once the @Scoring.levelUp is triggered")]
        public int levelDecrease;
        [Tooltip("Reserve Time to input")]
        public float reserveTime;

        [TooltipRange("Round the averaged time to N seconds", 1.0f, 120.0f)]
        public float levelTimeRounding = 5.0f;
        [TooltipRange("Round the current scoring to multiples of N", 1, 10000)]
        public int levelScoreRounding = 10;

        [System.Serializable]
        public class Difficulty
        {
            [TooltipRange("Number of elements in the grid (should usually be a multiple of 3 since grid is 3 across)", 1, 15)]
            public int gridSize;
            [TooltipRange("Amount of time a slide is displayed", 0.0f, 10.0f)]
            public float stimulusUpTime;
            [TooltipRange("Amount of time between displaying slides", 0.0f, 10.0f)]
            public float blankTime;
            [TooltipRange("Number of slides back to search for a match", 0, 10)]
            public int nBackValue;
            public Scoring score;
            [Tooltip("The total time at the current difficulty level")]
            public float levelTime;
            public int restartRankOffset;

            [System.Serializable]
            public class Scoring
            {
                [Tooltip("Correct Score")] public int correct;
                [Tooltip("Incorrect Score")] public int incorrect;
                [Tooltip("Number of correct answers to trigger a level up")] public int levelUp;
                [Tooltip("Number of incorrect answers to trigger a level down")] public int levelDown;
            }
        }

        [System.Serializable]
        public class Weights
        {
            public AnimationCurve gridSize;
            public AnimationCurve stimulusUpTime;
            public AnimationCurve blankTime;
            public AnimationCurve nBackValue;
            public Scoring score;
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
        }
    }

    #region General Logic Methods

    [ContextMenu("Save Config Now")]
    protected override void SaveConfig()
    {
        _config.Save<Config>("petDetectiveConfig.xml");
    }

    [ContextMenu("Load Config Now")]
    protected override void LoadConfig()
    {
        // A null result leaves the existing _config in place.
        var newConfig = _config.Load<Config>("petDetectiveConfig.xml", "lowestDifficulty", "highestDifficulty", "difficultyWeights");
        if (newConfig != null)
        {
            _config = newConfig;
        }
    }

    /// <summary>
    /// ShowingInfo and AwaitingInput have no work of their own in gameRunner, so the loop idles
    /// each frame until OnDismissIntro or processAnswer changes the state.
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
    }

    /// <summary>
    /// currentCorrect and currentIncorrect count toward the next level change and are zeroed when
    /// one fires; correct, incorrect and total run for the whole game.
    /// </summary>
    private class Stats
    {
        public int currentCorrect;
        public int currentIncorrect;
        public int correct;
        public int incorrect;
        public int total;
        public List<float> responseTimes;
        public int currentStreak;
        public int longestStreak;
    }

    #endregion

    private void Start()
    {
        startGame();
    }

    public override void RestartGame()
    {
        // Restarting only after completion keeps a second gameRunner from running beside a live
        // one.
        if (_currentState == TestState.GameComplete)
            startGame();
    }

    protected override void OnDismissIntro()
    {
        base.OnDismissIntro();
        // The dismissal only counts while gameRunner waits in ShowingInfo; setting Starting
        // releases that wait.
        if (_currentState == TestState.ShowingInfo)
        {
            _menuBar.maxTime = _currentDifficulty.levelTime;
            _currentState = TestState.Starting;
        }
    }

    private void startGame()
    {
        // Difficulty is derived before ApplyRestartOffset, so the restartRankOffset used belongs
        // to the level the previous game ended on.
        calculateCurrentDifficulty();

        _currentLevel = ApplyRestartOffset(_currentLevel, _currentDifficulty.restartRankOffset, _config.maxLevel);

        if (_currentSession != null)
            _currentSession.startGame();

        _stats = new Stats();
        _stats.responseTimes = new List<float>();

        // gameRunner replaces this with ShowingInfo after its first frame.
        _currentState = TestState.Starting;
        _startSequenceShown = false;

        _pastTiles = new List<PetDetectiveTile>();

        var tiles = _tileGrid.GetComponentsInChildren<PetDetectiveTile>();
        // Any earlier handler is removed before adding, so each tile holds one subscription
        // across restarts.
        foreach (var tile in tiles)
        {
            tile.onPressed -= onTilePressed;
            tile.onPressed += onTilePressed;
        }

        StartCoroutine(gameRunner());
    }

    /// <summary>
    /// Builds the opening sequence of nBackValue random active tiles, rerolling any pick equal to
    /// the one before it so no tile repeats back to back; [A, C, A] can occur but [A, A, C] cannot.
    /// It does nothing once the sequence has been shown, so _pastTiles keeps growing across rounds
    /// at the same grid.
    /// </summary>
    private void setupTest()
    {
        if (!_startSequenceShown)
        {
            _pastTiles.Clear();
            for (int i = 0; i < _currentDifficulty.nBackValue; ++i)
            {
                PetDetectiveTile temp = randomValue<PetDetectiveTile>(_activeTiles);
                while (_pastTiles.Count > 0 && (temp == _pastTiles[_pastTiles.Count-1]))
                {
                    temp = randomValue<PetDetectiveTile>(_activeTiles);
                }
                _pastTiles.Add(temp);
            }
        }
    }

    /// <summary>
    /// One loop pass handles the current state and then yields a frame. After GameComplete it posts
    /// the results and finishes the session.
    /// </summary>
    private IEnumerator gameRunner()
    {
        // Yielding one frame lets the tiles' Start methods run first; the house and allowInput
        // setters below rely on the sprite and collider those methods cache.
        yield return 0;

        calculateCurrentDifficulty();

        _currentDog = randomValue<string>(_dogNames);

        // The true argument includes inactive tiles, so tiles hidden by an earlier game can be
        // switched back on.
        _activeTiles = new List<PetDetectiveTile>(_tileGrid.GetComponentsInChildren<PetDetectiveTile>(true));
        {
            for (int i=0; i < _currentDifficulty.gridSize; ++i)
            {
                _activeTiles[i].gameObject.SetActive(true);
                _activeTiles[i].house = randomValue<string>(_houseNames);
                _activeTiles[i].allowInput = false;
            }
        }
        {
            // Hides every tile from gridSize up to index 14; this loop needs the grid to hold at
            // least 15 tiles.
            for (int i = _currentDifficulty.gridSize; i < 15; ++i)
            {
                _activeTiles[i].gameObject.SetActive(false);
            }
        }

        // Without the true argument only active tiles are returned, so the list now holds exactly
        // the gridSize visible tiles.
        _activeTiles = new List<PetDetectiveTile>(_tileGrid.GetComponentsInChildren<PetDetectiveTile>());
        _tileGrid.Reposition();

        _menuBar.time = _currentDifficulty.levelTime;
        _menuBar.scoreReset();

        _reserveTime = _config.reserveTime;

        float responseTime = 0.0f;

        // use this to see how much last difficulty level was
        int prevLevel = 0;

        // Play waits here because the loop does nothing in ShowingInfo until OnDismissIntro sets
        // Starting.
        _currentState = TestState.ShowingInfo;
        _infoPanel.show();

        while (_currentState != TestState.GameComplete)
        {
            if (_currentState == TestState.Starting || _currentState == TestState.Idle)
            {
                if (_currentState == TestState.Starting)
                {
                    // Each flip is started without waiting for it to finish, and the 0.1 s pause
                    // between starts staggers them across the grid.
                    foreach (var t in _activeTiles)
                    {
                        StartCoroutine(t.flipFaceUp());
                        yield return new WaitForSeconds(0.1f);
                    }

                    yield return new WaitForSeconds(0.1f);
                }

                // prevLevel is updated at the end of this branch, so after the first pass
                // difficulty is only re-derived once evaluateScore has moved _currentLevel.
                if (_currentState == TestState.Starting || prevLevel != _currentLevel)
                {
                    // store these guys so that we know if we need to add or remove elements from the grid
                    int numBack = _currentDifficulty.nBackValue;
                    int gSize = _currentDifficulty.gridSize;

                    calculateCurrentDifficulty();

                    // if the gridSize or the number of nBack just changed, animate some new tiles
                    if (gSize != _currentDifficulty.gridSize || numBack != _currentDifficulty.nBackValue)
                    {
                        foreach (var t in _activeTiles)
                        {
                            StartCoroutine(t.flipFaceDown());
                            yield return new WaitForSeconds(0.05f);
                        }

                        yield return new WaitForSeconds(0.2f);

                        // Forces a fresh opening sequence, because the old history no longer
                        // matches the new grid or nBackValue.
                        _startSequenceShown = false;

                        // find a new dog
                        string oldDog = _currentDog;
                        _currentDog = randomValue<string>(_dogNames);
                        int attempts = 0;
                        // if the new dog is the same probably because there are not enough dogs in the array
                        while (attempts < 100 && _currentDog == oldDog)
                        {
                            ++attempts;
                            _currentDog = randomValue<string>(_dogNames);
                        }

                        // if the gridSize is different DO STUFF
                        if (gSize != _currentDifficulty.gridSize)
                        {
                            // fade out tiles:
                            TweenAlpha tAlpha = _tileGrid.GetComponent<TweenAlpha>();
                            // The grid's own alpha tween hides the whole grid while tiles are
                            // switched, with a 0.2 s margin after the fade.
                            tAlpha.PlayForward();
                            yield return new WaitForSeconds(tAlpha.duration + 0.2f);

                            // set tile array to inactive
                            _activeTiles = new List<PetDetectiveTile>(_tileGrid.GetComponentsInChildren<PetDetectiveTile>(true));
                            for (int i=0; i < _currentDifficulty.gridSize; ++i)
                            {
                                _activeTiles[i].gameObject.SetActive(true);
                            }
                            for (int i = _currentDifficulty.gridSize; i < _activeTiles.Count; ++i)
                            {
                                _activeTiles[i].gameObject.SetActive(false);
                            }
                            _activeTiles = new List<PetDetectiveTile>(_tileGrid.GetComponentsInChildren<PetDetectiveTile>());
                            _tileGrid.Reposition();

                            // fade in tiles
                            tAlpha.PlayReverse();
                            yield return new WaitForSeconds(tAlpha.duration);
                        }

                        // The house setter also updates the stored name that flip restores after
                        // showing the dog.
                        foreach (var t in _activeTiles)
                        {
                            t.house = randomValue<string>(_houseNames);
                            StartCoroutine(t.flipFaceUp());
                            yield return new WaitForSeconds(0.05f);
                        }
                    }

                    // setupTest only rebuilds the history when _startSequenceShown was reset above
                    // or at game start.
                    setupTest();

                    foreach (var t in _activeTiles)
                        t.allowInput = false;
                }

                prevLevel = _currentLevel;

                _currentState = TestState.ShowingTest;
            }
            else if (_currentState == TestState.ShowingTest)
            {
                if (!_startSequenceShown)
                {
                    _startSequenceShown = true;
                    

                    // The plural prompt has a {0} placeholder that is filled with nBackValue; the
                    // singular prompt is used unchanged.
                    string promptString = _currentDifficulty.nBackValue > 1 ? Localization.Get("Prompt_PetDetective_LevelStartPlural") 
                        : Localization.Get("Prompt_PetDetective_LevelStartSingular");

                    if (_currentDifficulty.nBackValue > 1)
                    {
                        promptString = promptString.Replace("{0}", "" + _currentDifficulty.nBackValue);
                    }
                    
                    yield return new WaitForSeconds(_promptBar.slowTransition(promptString, 0.2f));

                    // Each flip call takes twice its duration, so one visit lasts blankTime +
                    // stimulusUpTime + blankTime. Example: blankTime 1 and stimulusUpTime 2 give 4
                    // s per tile.
                    foreach (var t in _pastTiles)
                    {
                        _audioPlayer.PlayOneShot(_questionAppearClip);
                        yield return StartCoroutine(t.flip(_currentDifficulty.blankTime/2, _currentDog));
                        yield return new WaitForSeconds(_currentDifficulty.stimulusUpTime);
                        yield return StartCoroutine(t.flip(_currentDifficulty.blankTime / 2, string.Empty));
                    }
                    // The state stays ShowingTest, so the next pass takes the else branch and
                    // shows the first visit that can be answered.
                    yield return new WaitForSeconds(_currentDifficulty.blankTime/2);

                }
                else
                {
                    if (_currentDifficulty.nBackValue <= 1)
                    {
                        _promptBar.text = Localization.Get("Prompt_PetDetective_AnswerSequenceSingular");

                    }
                    else
                    {
                        _promptBar.text = Localization.Get("Prompt_PetDetective_AnswerSequencePlural").
                            Replace("{0}", "" + _currentDifficulty.nBackValue);
                    }

                    _promptBar.enter();

                    // Rerolls until the new visit is neither the target tile nor the last visited
                    // tile; with nBackValue 1 both checks name the same tile.
                    _currentTile = randomValue<PetDetectiveTile>(_activeTiles);
                    while (_currentTile == _pastTiles[_pastTiles.Count-_currentDifficulty.nBackValue] || _currentTile == _pastTiles[_pastTiles.Count-1])
                    {
                        _currentTile = randomValue<PetDetectiveTile>(_activeTiles);
                    }

                    _audioPlayer.PlayOneShot(_questionAppearClip);
                    // flip leaves the dog sprite showing; CorrectAnswer or IncorrectAnswer flips
                    // it back.
                    yield return StartCoroutine(_currentTile.flip(_currentDifficulty.blankTime/2, _currentDog));

                    foreach (var t in _activeTiles)
                        t.allowInput = true;

                    // Start time for this answer, read again when it resolves.
                    responseTime = Time.time;
                    _currentState = TestState.AwaitingInput;
                }
            }
            else if (_currentState == TestState.AwaitingInput)
            {
                //how long the player has to decied if an answer is correct or not
                if (_menuBar.time <= 0.0f)
                {
                    // Tiles stay enabled while the reserve drains, so an answer can still arrive
                    // in this window.
                    if (_reserveTime <= 0.0f)
                    {
                        _currentState = TestState.GameComplete;
                    }
                    else
                    {
                        // Drained by frame time, because the loop passes once per frame.
                        _reserveTime -= Time.deltaTime;
                    }
                }
            }
            else if (_currentState == TestState.CorrectAnswer)
            {
                // processAnswer read currentStreak before this increment to pick its clip.
                _stats.currentStreak++;
                if (_stats.currentStreak > _stats.longestStreak)
                    _stats.longestStreak = _stats.currentStreak;

                _stats.responseTimes.Add((Time.time - responseTime));
                responseTime = Time.time;

                // Appending here makes this visit part of the history the next answer is judged
                // against.
                _pastTiles.Add(_currentTile);

                yield return StartCoroutine(_currentTile.flip(_currentDifficulty.blankTime / 2, string.Empty));

                //clear out transition
                if (_menuBar.time <= 0.0f)
                {
                    _currentState = TestState.GameComplete;
                }
                else
                {
                    _currentState = TestState.Idle;
                }
            }
            else if (_currentState == TestState.IncorrectAnswer)
            {
                _stats.currentStreak = 0;
                _stats.responseTimes.Add((Time.time - responseTime));
                responseTime = Time.time;

                // Shows paws on the visits after the target, which processAnswer has already
                // marked. Example: with nBackValue 3 and five past tiles the target is index 2 and
                // this covers indices 3 and 4; with nBackValue 1 the loop runs zero times.
                for (int i = _pastTiles.Count+1 - _currentDifficulty.nBackValue; i < _pastTiles.Count; ++i)
                {
                    StartCoroutine(_pastTiles[i].showPaw(0.4f));
                    yield return new WaitForSeconds(.4f);
                }

                yield return new WaitForSeconds(.3f);

                // The visit joins the history even after a wrong answer.
                _pastTiles.Add(_currentTile);

                yield return StartCoroutine(_currentTile.flip(_currentDifficulty.blankTime / 2, string.Empty));

                //clear out transition
                if (_menuBar.time <= 0.0f)
                {
                    _currentState = TestState.GameComplete;
                }
                else
                {
                    _currentState = TestState.Idle;
                }
            }
            else if (_currentState == TestState.Transitioning)
            {
                _audioPlayer.PlayOneShot(_stageClearedClip);
                _promptBar.exit();

                yield return new WaitForSeconds(1.0f);

                //clear out transition
                if (_menuBar.time <= 0.0f)
                {
                    _currentState = TestState.GameComplete;
                }
                else
                {
                    _currentState = TestState.Idle;
                }
            }

            // Skipping the yield once complete lets the results appear in the same frame.
            if (_currentState != TestState.GameComplete)
                yield return 0;
        }

        _audioPlayer.PlayOneShot(_gameOverClip);
        _promptBar.exit();

        _resultsPanel.resetStats();
        _resultsPanel.addStat("Score", _menuBar.score.ToString("N0"));
        _resultsPanel.addStat("Correct", _stats.correct.ToString("N0"));
        float responseSum = 0.0f;
        foreach (var time in _stats.responseTimes)
        {
            responseSum += time;
        }
        // The guard avoids dividing by zero when nothing was answered, leaving the average at 0.
        if (_stats.responseTimes.Count > 0)
            responseSum /= _stats.responseTimes.Count;

        // Trimming leading zeros turns "0.85" into ".85"; averages of 1 or more are unchanged.
        _resultsPanel.addStat("Avg Response", responseSum.ToString("N2").TrimStart(new char[] { '0' }));
        _resultsPanel.addStat("Longest Streak", _stats.longestStreak.ToString("N0"));
        _resultsPanel.showResults();

        if (_currentSession != null)
        {
            _currentSession.finishGame(_currentLevel, _menuBar.score);
        }
    }

    /// <summary>
    /// Disabling every active tile at once stops a second tap from starting another processAnswer
    /// for the same visit.
    /// </summary>
    private void onTilePressed(PetDetectiveTile tile)
    {
        StartCoroutine(processAnswer(tile));

        foreach (var t in _activeTiles)
            t.allowInput = false;
    }

    /// <summary>
    /// The tapped tile is compared with the entry nBackValue from the end, before the current visit
    /// is appended. Example: nBackValue 2 and history [A, B, C] make B correct.
    /// </summary>
    private IEnumerator processAnswer(PetDetectiveTile tile)
    {
        bool inputCorrect = _pastTiles[_pastTiles.Count-_currentDifficulty.nBackValue] == tile;

        if (inputCorrect)
        {
            onScoreEvent(_tileGrid, _currentDifficulty.score.correct, true);
            _stats.total++;
            _stats.correct++;
            _stats.currentCorrect++;

            // The clip follows the streak count before gameRunner increments it, so streak 0 plays
            // clip 0. Past the end, a clip is picked from the last third: 9 clips and streak 12
            // give Range(6, 9), which is index 6 to 8.
            int index = _stats.currentStreak;
            if (index >= _correctClips.Length)
                index = UnityEngine.Random.Range((_correctClips.Length / 3) * 2, _correctClips.Length);

            _audioPlayer.PlayOneShot(_correctClips[index]);
            StartCoroutine(tile.showFrame(0.3f));

            // On the correct path the state changes at once, and gameRunner picks it up on its
            // next pass.
            _currentState = TestState.CorrectAnswer;
        }
        else
        {
            onScoreEvent(_tileGrid, _currentDifficulty.score.incorrect, true);
            _stats.total++;
            _stats.incorrect++;
            _stats.currentIncorrect++;

            //show that this tile was the incorrect one

            StartCoroutine(tile.showFrame(0.6f, false));
            
            // The wrong path waits for the paw on the target tile before setting IncorrectAnswer,
            // so gameRunner stays in AwaitingInput meanwhile.
            yield return StartCoroutine(_pastTiles[_pastTiles.Count-_currentDifficulty.nBackValue].showPaw(0.6f));
            
            _currentState = TestState.IncorrectAnswer;
            
            _audioPlayer.PlayOneShot(_incorrectClip);
        }

        // Runs on both paths after the state change; the new level only takes effect when
        // gameRunner next passes through Idle.
        evaluateScore();

        yield return 0;
    }

    /// <summary>
    /// Level-down is checked first, so when both counters reach their thresholds the level moves by
    /// levelDecrease. Either amount is added as configured and then clamped to 0..maxLevel.
    /// Example: level 1 with levelDecrease -2 gives -1, which is clamped to 0.
    /// </summary>
    private void evaluateScore()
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
            _currentLevel = 0;

        if (_currentLevel > _config.maxLevel)
            _currentLevel = _config.maxLevel;
    }

    private void calculateCurrentDifficulty()
    {
        _currentLevel = Mathf.Clamp(_currentLevel, 0, _config.maxLevel);
        // Maps the level to t in 0..1 for AverageFields; level 5 of maxLevel 20 gives t = 0.25.
        // Afterwards only levelTime is rounded, using levelTimeRounding.
        float t = (float)_currentLevel / _config.maxLevel;

        _currentDifficulty = DifficultyHelper.AverageFields<Config.Difficulty, Config.Weights>(_config.lowestDifficulty, _config.highestDifficulty, _config.difficultyWeights, t);

        DifficultyHelper.Round(ref _currentDifficulty.levelTime, _config.levelTimeRounding);
    }
}
