/*
 * Runs a face-sequence memory game. A grid of face tiles drops into view, a question tile flashes
 * a shuffled sequence of those faces, and the player taps the tiles in the same order. The
 * gameRunner coroutine is a state machine over _currentState. onTileClicked and
 * onTileTweenFinished only change the state or the visuals, and the runner reacts on its next
 * pass. Difficulty is blended from the config by the current level, and the level moves after each
 * round according to the counters in _stats. When the menu bar timer runs out during input, a
 * reserve countdown keeps the round going until it also expires.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class FaceAce : GameFramework {

    #region Fields

    /// <summary>
    /// Replaced by the loaded XML config in LoadConfig whenever loading returns a result.
    /// </summary>
    [HideInInspector]
    public Config _config;
    /// <summary>
    /// Blended settings for the current level, rebuilt by calculateCurrentDifficulty; rounds read
    /// sizes, timings and scoring from here rather than from _config.
    /// </summary>
    public Config.Difficulty _currentDifficulty;
    /// <summary>
    /// Its column count and cell size are rewritten each round in setupTest.
    /// </summary>
    public UIGrid _answerGrid;

    [TooltipRange("Scale factor for tiles in smaller than max difficulty grid width and height", 1,2)]
    public float _smallGridUpscale;    

    /// <summary>
    /// Slides the whole answer panel; from and to are overwritten every round, so the editor values
    /// only supply the base offset read in Start.
    /// </summary>
    public TweenPosition _answerTween;
    private Vector3 _answerTweenStart;
    /// <summary>
    /// Editor to minus from; added to slide the panel away and subtracted to place it before
    /// sliding in.
    /// </summary>
    private Vector3 _answerTweenFallOff;
    /// <summary>
    /// Every tile in the grid, taken once in Start; tiles past width*height are deactivated for the
    /// round.
    /// </summary>
    private FaceAceTile[] _answerTiles;

    public FaceAceTile _questionTile;
    /// <summary>
    /// Forward shows the question face, reverse hides it.
    /// </summary>
    private TweenScale _questionBounceTween;
    /// <summary>
    /// Sprite names are this prefix plus a two-digit index, so face 7 becomes the prefix followed
    /// by 07.
    /// </summary>
    public string _facePrefix;
    public int _totalFaces;
    /// <summary>
    /// Appended to a sprite name to show its wrong-pick variant, and later stripped by its length.
    /// </summary>
    public string _faceWrongSuffix;

    /// <summary>
    /// Sequence length when input opens, kept for the longest-sequence stat because
    /// _currentSequence shrinks with each pick.
    /// </summary>
    private int _currentLength;
    /// <summary>
    /// Read from the editor layout in Start; padding is cellWidth minus tile size, for example 110
    /// - 100 = 10.
    /// </summary>
    private int _defaultTileSize;
    private int _defaultTilePadding;

    /// <summary>
    /// Tiles used this round, in grid order; fall-off runs over this list backwards.
    /// </summary>
    private List<FaceAceTile> _activeTiles;
    /// <summary>
    /// Faces still to pick; index 0 is the next expected face and is removed on each correct pick.
    /// </summary>
    private List<string> _currentSequence;

    [TooltipRange("Amount of time between each tile falling", 0, 2)]
    public float _fallTweenDelay = 0.05f;

    /// <summary>
    /// Extra seconds granted once the menu bar timer reaches zero during input; reset from config
    /// in startGame.
    /// </summary>
    private float _reserveTime;
    /// <summary>
    /// Set on the first pass with the timer at or below zero, and only cleared by startGame.
    /// </summary>
    private bool _inReserveTime;

    #endregion

    #region Configuration Code

    /// <summary>
    /// lowestDifficulty and highestDifficulty are the two ends that calculateCurrentDifficulty
    /// blends by level, shaped by difficultyWeights.
    /// </summary>
    [System.Serializable]
    public new class Config : GameFramework.XmlConfig {

        [DifficultyAttribute(DifficultyAttribute.Difficulty.Lowest)]
        public Config.Difficulty lowestDifficulty;
        [DifficultyAttribute(DifficultyAttribute.Difficulty.Highest)]
        public Config.Difficulty highestDifficulty;
        [DifficultyAttribute(DifficultyAttribute.Difficulty.Weights)]
        public Config.Weights difficultyWeights;

        [Tooltip("The maximum difficulty level")]
        public int maxLevel;
        [Tooltip("Number of levels to increase once the @Scoring.levelUp is triggered")]
        public int levelIncrease;
        /// <summary>
        /// Both values are added to the level, so the sign of levelDecrease sets which way a
        /// level-down moves.
        /// </summary>
        [Tooltip("Number of levels to decrease once the @Scoring.levelUp is triggered")]
        public int levelDecrease;    

        [TooltipRange("Amount of time the answers hold in their correct animation", 0, 2)]
        public float correctAnswerHoldTime;    
        [TooltipRange("Amount of time the answers hold in their incorrect animation", 0, 2)]
        public float incorrectAnswerHoldTime;

        /// <summary>
        /// Drained by Time.deltaTime on each runner pass, independently of the menu bar.
        /// </summary>
        [Tooltip("Reserve time given to player on last round")]
        public float reserveTime;

        [Tooltip("Added to reserve time on input during last round b ")]
        public float additiveTimeOnInput;
        
        [Tooltip("Prompt shown during the remember sequence phase")]
        public string rememberText;

        [Tooltip("Prompt shown during the repeat sequence phase")]
        public string repeatText;

        [Tooltip("Start level for game")]
        public int startLevel;

        /// <summary>
        /// Per-level values; one instance holds the lowest end, one the highest, and
        /// _currentDifficulty the blend between them.
        /// </summary>
        [System.Serializable]
        public new class Difficulty {            
            [TooltipRange("Columns", 1,4)]
            public int width;
            [TooltipRange("Rows", 1,6)]
            public int height;

            [TooltipRange("Number of faces in sequence", 2,24)]
            public int sequenceLength;

            [TooltipRange("Amount of time the correct answer sequence is displayed", 0,2)]            
            public float stimulusUpTime;
            [TooltipRange("Amount of time the before the correct answer bounces onto screen", 0,2)]
            public float questionDelayTime;
            [TooltipRange("Amount of time the correct answer takes to bounce onto screen", 0,1)]
            public float questionBounceTime;
            
            [System.Serializable]
            public new class Scoring {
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
            /// Passed to ApplyRestartOffset together with maxLevel each time a game starts.
            /// </summary>
            public int restartRankOffset;
        }

        [TooltipRange("Round the averaged time to N seconds", 1, 120)]
        public float levelTimeRounding = 5.0f;

        [TooltipRange("Round the current scoring to multiples of N", 1, 10000)]
        public int levelScoreRounding = 10;
        
        /// <summary>
        /// One curve for each Difficulty field, mirroring its layout, passed to AverageFields
        /// together with the level weight.
        /// </summary>
        [System.Serializable]
        public new class Weights {
            public AnimationCurve width;
            public AnimationCurve height;

            public AnimationCurve sequenceLength;

            public AnimationCurve stimulusUpTime;
            public AnimationCurve questionDelayTime;
            public AnimationCurve questionBounceTime;
            
            [System.Serializable]
            public new class Scoring {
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

    [ContextMenu("Save Config Now")]
    protected override void SaveConfig() {
        _config.Save<Config>("faceAceConfig.xml");
    }

    /// <summary>
    /// Loads the configSuffix variant and keeps the current _config if the result is null.
    /// </summary>
    [ContextMenu("Load Config Now")]
    protected override void LoadConfig() {
        Config loadedConfig = _config.Load<Config>("faceAce" + configSuffix, "lowestDifficulty", "highestDifficulty", "difficultyWeights");
        if (loadedConfig != null) {
            _config = loadedConfig;
        }
    }

    #endregion

    #region Property Getters

    /// <summary>
    /// Session length for the current difficulty, after the rounding in calculateCurrentDifficulty.
    /// </summary>
    private float StartTime {
        get { return _currentDifficulty.levelTime; }
    }

    /// <summary>
    /// Inside the questionnaire every game starts from the configured level; otherwise the level
    /// held in _currentLevel carries over.
    /// </summary>
    private int StartLevel {
        get { return UserDataManager.instance.inQuestionnaire ? _config.startLevel : _currentLevel; }
    }
    
    #endregion

    #region Unity Methods

    /// <summary>
    /// Makes the grid hold exactly highestDifficulty.width * height tiles, cloning the first tile
    /// to grow, so at least one must exist, then renumbers sprite depths. With a grid widget depth
    /// of 10 the tiles get 11, 12, 13 and so on, so later tiles draw over earlier ones.
    /// </summary>
    private void setupGrid() {
        FaceAceTile[] tiles = _answerGrid.GetComponentsInChildren<FaceAceTile>();
        int maxTiles = _config.highestDifficulty.width * _config.highestDifficulty.height;
        if (tiles.Length > maxTiles) {
            for (int i = maxTiles; i < tiles.Length; i++) {
                NGUITools.Destroy(tiles[i]);
            }
            // Re-read so the array matches the children after the change.
            tiles = _answerGrid.GetComponentsInChildren<FaceAceTile>();
        }
        else if (tiles.Length < maxTiles) {
            for (int i = tiles.Length; i < maxTiles; i++) {
                NGUITools.AddChild(_answerGrid.gameObject, tiles[0].gameObject);
            }
            tiles = _answerGrid.GetComponentsInChildren<FaceAceTile>();
        }

        int depth = _answerGrid.gameObject.GetComponent<UIWidget>().depth;
        int nextDepth = 0;
        foreach (FaceAceTile tile in _answerGrid.GetComponentsInChildren<FaceAceTile>()) {
            tile.name = "tile";
            tile.gameObject.GetComponent<UISprite>().depth = depth + ++nextDepth;
        }
        _answerGrid.Reposition();
    }

    /// <summary>
    /// Captures the editor layout before startGame: panel base position, slide offset, default tile
    /// size and gap. It reads _answerTiles[0], so the grid needs at least one tile.
    /// </summary>
    private void Start() {
        _currentLevel = StartLevel;
        _answerTweenStart = _answerTween.transform.localPosition;
        _answerTweenFallOff = _answerTween.to - _answerTween.from;
        // Puts the panel at the tween's from position so it can slide in with the first round.
        _answerTween.value = _answerTween.from;
        _answerTween.transform.localPosition = _answerTween.from;
        _answerTween.value = _answerTween.from;
        _answerTiles = _answerGrid.GetComponentsInChildren<FaceAceTile>();
        _defaultTileSize = _answerTiles[0].size;
        _defaultTilePadding = (int)(_answerGrid.cellWidth - _defaultTileSize);
        _questionBounceTween = _questionTile.GetComponent<TweenScale>();

        startGame();
    }

    /// <summary>
    /// Acts only after the runner has finished; calls during play do nothing.
    /// </summary>
    public override void RestartGame() {
        if (_currentState == TestState.GameComplete) {
            startGame();
        }
    }

    /// <summary>
    /// Ends the info-panel wait in gameRunner: sets the timer maximum from the level time and
    /// switches to Starting, which the waiting loop sees on its next pass.
    /// </summary>
    protected override void OnDismissIntro() {
        base.OnDismissIntro();

        if (_currentState == TestState.ShowingInfo) {
            _menuBar.maxTime = StartTime;
            _currentState = TestState.Starting;
        }   
    }

    /// <summary>
    /// Difficulty is computed first so restartRankOffset comes from the current level; gameRunner
    /// recomputes it for the shifted level one frame later.
    /// </summary>
    private void startGame() {
        calculateCurrentDifficulty();        
        _currentLevel = ApplyRestartOffset(_currentLevel, _currentDifficulty.restartRankOffset, _config.maxLevel);
        if (_currentSession != null) {
            _currentSession.startGame();
        }
        _reserveTime = _config.reserveTime;
        _inReserveTime = false;
        // Fresh counters each game, so progress toward a level change does not carry over.
        _stats = new Stats();
        _stats.responseTimes = new List<float>();
        _currentState = TestState.Starting;
        StartCoroutine(gameRunner());
    }

    /// <summary>
    /// Builds one round: sizes the grid, picks faces for the tiles and the sequence, activates the
    /// first width*height tiles and starts their drop-in.
    /// </summary>
    private void setupTest() {        
        OnRoundStart();
        _activeTiles = new List<FaceAceTile>();

        int totalTiles = _currentDifficulty.width * _currentDifficulty.height;        
        int tileSize = _defaultTileSize;
        // Smaller grids get larger tiles. With 24 tiles and an upscale of 2, a 3x3 grid (9 * 2 =
        // 18 < 24) draws its tiles at twice the default size; the full grid keeps the default.
        if (_currentDifficulty.width * _currentDifficulty.height * _smallGridUpscale < _answerTiles.Length) {
            tileSize = (int)((float)_defaultTileSize * _smallGridUpscale);
        }

        _answerGrid.maxPerLine = _currentDifficulty.width;
        _answerGrid.cellWidth = tileSize + _defaultTilePadding;
        _answerGrid.cellHeight = tileSize + _defaultTilePadding;

        _currentSequence = new List<string>();        
        // Each sequence entry is drawn at random from this list, so a face can appear more than
        // once in a sequence.
        List<int> faceIndicies = randomSubset(totalTiles, _totalFaces);        
        for (int i = 0; i < _currentDifficulty.sequenceLength; i++) {            
            int selected = faceIndicies[Random.Range(0, faceIndicies.Count)];
            _currentSequence.Add(_facePrefix + selected.ToString("D2"));
        }
        shuffle(_currentSequence);
        
        for (int i = 0; i < _answerTiles.Length; i++) {
            FaceAceTile currentTile = _answerTiles[i];
            // With a 3x3 round only the first 9 tiles stay active; the rest are hidden.
            if (i >= totalTiles) {
                currentTile.gameObject.SetActive(false);
                continue;
            }
            currentTile.gameObject.SetActive(true);              

            _activeTiles.Add(currentTile);
            currentTile.face = _facePrefix + faceIndicies[i].ToString("D2");
            currentTile.size = tileSize;
            TweenPosition fallOffTween = currentTile.GetComponent<TweenPosition>();
            if (fallOffTween != null) {
                // Earlier tiles wait longer, so the board fills from its last tile back to its
                // first. With 9 tiles and a 0.05 step, tile 0 waits 0.5 s and tile 8 waits 0.1 s.
                fallOffTween.delay = ((totalTiles - i) * _fallTweenDelay) + _fallTweenDelay;
            }
        }
        _answerGrid.Reposition();

        // Places the question tile 10 units per row above two; height 6 gives y = 40 and height 1
        // gives y = -10.
        _questionTile.transform.localPosition = new Vector3(0, (_currentDifficulty.height - 2) * 10);
        _questionBounceTween.ResetToBeginning();
        _questionBounceTween.value = _questionBounceTween.from;
        // reset takes each tile's current grid position as its resting spot before show drops it
        // in, so Reposition has to run first.
        foreach (FaceAceTile tile in _activeTiles) {
            tile.reset();
            tile.show();
        }
    }

    #endregion

    #region Game Progression

    /// <summary>
    /// Each loop pass handles one state, then yields a frame unless the game is over. States set by
    /// the input handlers are therefore picked up on the next pass.
    /// </summary>
    private IEnumerator gameRunner() {
        // Waits one frame before reading the difficulty and the menu bar.
        yield return 0;
        calculateCurrentDifficulty();
        _menuBar.time = StartTime;        
        _menuBar.scoreReset();

        float responseTime = 0;

        bool activeScreen = false;
        // The loop idles here, one frame per pass, until OnDismissIntro switches to Starting.
        _currentState = TestState.ShowingInfo;
        _infoPanel.show();

        while (_currentState != TestState.GameComplete) {

            if (_currentState == TestState.Starting || _currentState == TestState.Idle) {

                // The level only changes after a round (Idle); the first round uses the level set
                // in startGame.
                int prevLevel = _currentLevel;
                if (_currentState == TestState.Idle) {
                    // A level-down wins when both thresholds are met. Both counters are cleared
                    // after any level change, so progress in the other direction starts over.
                    if (_stats.currentIncorrect >= _currentDifficulty.score.levelDown) {
                        _currentLevel += _config.levelDecrease;
                        _stats.currentIncorrect = 0;
                    }
                    else if (_stats.currentCorrect >= _currentDifficulty.score.levelUp) {
                        _currentLevel += _config.levelIncrease;
                        _stats.currentCorrect = 0;
                    }
                    // Only the floor is clamped here; calculateCurrentDifficulty clamps the top to
                    // maxLevel.
                    if (_currentLevel < 0) { _currentLevel = 0; }
                    if (prevLevel != _currentLevel) {
                        _stats.currentCorrect = 0;
                        _stats.currentIncorrect = 0;
                    }
                }
                calculateCurrentDifficulty();

                yield return new WaitForSeconds(_config.correctAnswerHoldTime);
                setupTest();

                _answerTween.from = _answerTweenStart - _answerTweenFallOff;
                _answerTween.to = _answerTweenStart;
                _answerTween.value = _answerTween.from;
                // Equals tile 0's delay of (count + 1) * step, so the panel starts moving with the
                // last tile to drop.
                _answerTween.delay = (_activeTiles.Count + 1) * _fallTweenDelay;
                _answerTween.ResetToBeginning();
                _answerTween.PlayForward();
                _audioPlayer.PlayOneShot(_tilesFallingClip);

                _promptBar.text = Localization.Get(_config.rememberText);
                _promptBar.enter();
                // Input is not opened until the panel slide has ended.
                yield return new WaitForSeconds(_answerTween.duration + _answerTween.delay);
                _currentState = TestState.ShowingTest;
            }
            else if (_currentState == TestState.ShowingTest) {
                // Flashes each sequence face on the question tile: bounce in, hold for
                // stimulusUpTime, bounce out. The prompt leaves as the last face starts to shrink.
                yield return new WaitForSeconds(_currentDifficulty.questionDelayTime);

                int curFace = 0;
                foreach (string face in _currentSequence) {
                    curFace++;
                    _questionTile.face = face;
                    _questionBounceTween.duration = _currentDifficulty.questionBounceTime;
                    _questionBounceTween.PlayForward();
                    _audioPlayer.PlayOneShot(_questionAppearClip); yield return new WaitForSeconds(_questionBounceTween.duration);
                    yield return new WaitForSeconds(_currentDifficulty.stimulusUpTime);
                    _questionBounceTween.PlayReverse();
                    if (curFace == _currentSequence.Count) {
                         _promptBar.exit();
                    }
                    yield return new WaitForSeconds(_questionBounceTween.duration);
                }
                _promptBar.enter();
                _currentLength = _currentSequence.Count;
                // The question tile grows with its sprite hidden; setting its face later in
                // onTileTweenFinished turns the sprite back on to show the latest correct pick.
                _questionTile.GetComponent<UISprite>().enabled = false;
                _promptBar.text = Localization.Get(_config.repeatText);
                _questionBounceTween.PlayForward();
                _currentState = TestState.AwaitingInput;
                // Enables the colliders of every tile, including hidden ones.
                foreach (FaceAceTile tile in _answerTiles) { tile.allowInput = true; }
                responseTime = Time.time;
            }
            else if (_currentState == TestState.AwaitingInput) {
                // Once the menu bar reads zero or less, reserve time drains by the frame time on
                // each pass. When it runs out the game ends mid-round, and the tiles fall off
                // after the loop.
                if (_menuBar.time <= 0) {
                    if (!_inReserveTime) { _inReserveTime = true; }
                    if (_inReserveTime) {
                        _reserveTime -= Time.deltaTime;
                    }
                    if (_reserveTime <= 0) {
                        activeScreen = true;
                        _currentState = TestState.GameComplete; 
                    }
                }
            }
            else if (_currentState == TestState.CorrectAnswer) {
                // Runs after every correct pick, not only after a finished sequence, and records a
                // response time for each pick.
                OnRoundComplete();
                _stats.responseTimes.Add(Time.time - responseTime);
                foreach (FaceAceTile tile in _answerTiles) { tile.allowInput = false; }
                // An empty sequence means the whole round was repeated; round totals change only
                // here.
                if (_currentSequence.Count == 0) {
                    foreach (FaceAceTile tile in _activeTiles) { tile.allowInput = false; tile.celebrate(); };
                    yield return new WaitForSeconds(_config.correctAnswerHoldTime);
                    if (_currentLength > _stats.longestSequence) { _stats.longestSequence = _currentLength; }
                    _stats.total++;
                    _stats.correct++;
                    _stats.currentCorrect++;                    
                    _audioPlayer.PlayOneShot(_sequenceCompleteClip);
                    _currentState = TestState.Transitioning;
                }
                else {
                    // Each correct pick during reserve time adds additiveTimeOnInput seconds.
                    if (_inReserveTime) { _reserveTime += _config.additiveTimeOnInput; }                    
                    foreach (FaceAceTile tile in _activeTiles) {
                        // Cuts the wrong-pick suffix by its length so the sprite name returns to
                        // the plain face.
                        if (tile.face.EndsWith(_faceWrongSuffix)) {
                            tile.face = tile.face.Substring(0, tile.face.Length - _faceWrongSuffix.Length);
                        }
                        tile.allowInput = true; 
                    };
                    responseTime = Time.time;
                    _currentState = TestState.AwaitingInput;
                }                
            }
            else if (_currentState == TestState.IncorrectAnswer) {
                // One wrong pick ends the round. Tiles showing the expected face pop once alone
                // and again while the others play fail. The tapped tile carries the suffix, so it
                // no longer matches and fails too.
                OnRoundFailed();
                _stats.responseTimes.Add(Time.time - responseTime);
                _stats.total++;
                _stats.incorrect++;                
                _stats.currentIncorrect++;
                foreach (FaceAceTile tile in _activeTiles) {
                    tile.allowInput = false;
                    if (tile.face == _currentSequence[0]) {
                        tile.pop();
                    }
                }
                yield return new WaitForSeconds(_config.incorrectAnswerHoldTime);
                foreach (FaceAceTile tile in _activeTiles) {
                    if (tile.face == _currentSequence[0]) {
                        tile.pop();
                    }
                    else {
                        tile.fail();
                    }
                }                
                yield return new WaitForSeconds(_config.incorrectAnswerHoldTime * 2);
                responseTime = Time.time;
                _currentState = TestState.Transitioning;
            }
            else if (_currentState == TestState.Transitioning) {
                // Waits one step per tile plus one panel slide. If the timer has expired the game
                // ends here after the fall-off, so activeScreen stays false and no second fall-off
                // runs.
                startFallOff();
                yield return new WaitForSeconds(_activeTiles.Count * _fallTweenDelay + _answerTween.duration);

                if (_menuBar.time <= 0) { activeScreen = false;  _currentState = TestState.GameComplete; }
                else { _currentState = TestState.Idle; }
            }
            if (_currentState != TestState.GameComplete) {
                yield return 0;
            }
        }

        // Only a game ended by reserve time still has tiles on the board.
        if (activeScreen) {
            startFallOff();
            yield return new WaitForSeconds(_activeTiles.Count * _fallTweenDelay );
        }

        if (CheckQuestionnaireContinue()) {
            yield return float.MaxValue;
        } else {
            OnRoundEndGameOver();
            _audioPlayer.PlayOneShot(_gameOverClip);
            _resultsPanel.resetStats();
            _resultsPanel.addStat("Score", _menuBar.score.ToString("N0"));
            float responseSum = 0;            
            foreach (float time in _stats.responseTimes) { responseSum += time; }
            // Averages all per-pick response times; with none recorded the sum stays 0.
            if (_stats.responseTimes.Count > 0) { responseSum /= _stats.responseTimes.Count; }        
            // Leading zeros are trimmed, so 0.85 s shows as .85 and no responses show as .00.
            _resultsPanel.addStat("Avg Response", responseSum.ToString("N2").TrimStart('0'));
            _resultsPanel.addStat("Longest Sequence", _stats.longestSequence.ToString("N0"));
            _resultsPanel.showResults();

            if (_currentSession != null) {
                _currentSession.finishGame(_currentLevel, _menuBar.score);
            }
        }
    }
    
    /// <summary>
    /// Handles a tap only while input is open and faces remain. A match removes the head of the
    /// sequence and sends a copy of the tile onto the question tile. A miss marks the tapped tile
    /// with the wrong suffix. Either way all input is switched off until the runner reopens it.
    /// </summary>
    public void onTileClicked(GameObject source) {
        if (_currentState == TestState.AwaitingInput && _currentSequence.Count > 0) {
            FaceAceTile selectedTile = source.GetComponent<FaceAceTile>();
            if (selectedTile.face == _currentSequence[0]) {
                // clipIndex is the position of the correct pick within the sequence. Past the last
                // clip it counts back down and then up again; with 8 clips, index 8 maps to 6, index
                // 9 maps to 5 and index 15 maps to 1.
                int clipIndex = _currentDifficulty.sequenceLength - _currentSequence.Count;
                if (clipIndex >= _correctClips.Length) {
                    clipIndex = (int)Mathf.PingPong(clipIndex, _correctClips.Length - 1);
                }
                _audioPlayer.PlayOneShot(_correctClips[clipIndex]);           
                _currentState = TestState.CorrectAnswer;
                _currentSequence.RemoveAt(0);
                                
                // The copy is parented to the question tile, loses its TweenPosition so only its
                // TweenTransform moves it, and starts from the tapped tile's transform. Depth +100
                // keeps it above the board.
                GameObject obj = NGUITools.AddChild(_questionTile.gameObject, source);
                Destroy(obj.GetComponent<TweenPosition>());
                TweenTransform answerTransform = obj.GetComponent<TweenTransform>();
                answerTransform.from = source.transform;
                obj.GetComponent<FaceAceTile>().allowInput = false;
                obj.GetComponent<TweenTransform>().PlayForward();
                obj.GetComponent<UISprite>().depth += 100;

                onScoreEvent(source, _currentDifficulty.score.correct, true);
            }
            else {
                _currentState = TestState.IncorrectAnswer;
                selectedTile.face = selectedTile.face + _faceWrongSuffix;
                onScoreEvent(source, _currentDifficulty.score.incorrect, true);
                _audioPlayer.PlayOneShot(_incorrectClip);
            }
            foreach (FaceAceTile tile in _answerTiles) { tile.allowInput = false; }
        }
    }

    /// <summary>
    /// While input is open or the round is ending, the question tile takes the face of the object
    /// whose tween ended; that object is destroyed in every case.
    /// </summary>
    public void onTileTweenFinished(GameObject source) {        
        FaceAceTile tile = source.GetComponent<FaceAceTile>();
        if (_currentState == TestState.AwaitingInput || _currentState == TestState.Transitioning) {
            _questionTile.face = tile.face;
        }
        NGUITools.Destroy(source);
    }

    /// <summary>
    /// Drops tiles last-first, one step apart, starting after correctAnswerHoldTime, and then
    /// slides the panel away. With a 0.5 s hold, a 0.05 s step and 3 tiles: tile 2 at 0.5, tile 1
    /// at 0.55, tile 0 at 0.6, panel at 0.65.
    /// </summary>
    private void startFallOff() {
        float delay = _config.correctAnswerHoldTime;
        for (int i = _activeTiles.Count - 1; i >= 0; i--) {
            _activeTiles[i].fallOff(delay);
            delay += _fallTweenDelay;
        }
        _answerTween.delay = delay;
        // The panel moves from where it stands now by the stored offset.
        _answerTween.from = _answerTween.gameObject.transform.localPosition;
        _answerTween.to = _answerTween.from + _answerTweenFallOff;
        _answerTween.value = _answerTween.from;
        _answerTween.ResetToBeginning();
        _answerTween.PlayForward();
        _promptBar.exit();
    }

    #endregion

    /// <summary>
    /// Clamps the level to 0..maxLevel and blends lowest to highest by level / maxLevel; with
    /// maxLevel 20, level 5 gives a weight of 0.25. maxLevel must be above zero. levelTime is then
    /// rounded with levelTimeRounding.
    /// </summary>
    private void calculateCurrentDifficulty() {
        _currentLevel = Mathf.Clamp(_currentLevel, 0, _config.maxLevel);
        float weight = (float)_currentLevel / (float)_config.maxLevel;
        _currentDifficulty = DifficultyHelper.AverageFields<Config.Difficulty, Config.Weights>(
                _config.lowestDifficulty,
                _config.highestDifficulty,
                _config.difficultyWeights,
                weight
            );
        DifficultyHelper.Round(ref _currentDifficulty.levelTime, _config.levelTimeRounding);        
    }

    #region State Variables
    /// <summary>
    /// currentCorrect and currentIncorrect count toward the next level change and are cleared
    /// whenever the level moves; the other fields are totals for the results panel.
    /// </summary>
    private class Stats {
        public int currentCorrect;
        public int currentIncorrect;
        public int correct;
        public int incorrect;
        public int total;
        public int longestSequence;
        public List<float> responseTimes;
    }
    private Stats _stats;
    private TestState _currentState;
    /// <summary>
    /// Starting opens the first round and Idle each later one. ShowingInfo waits for the intro to
    /// close. CorrectAnswer and IncorrectAnswer are set by onTileClicked and consumed by the
    /// runner.
    /// </summary>
    private enum TestState { Starting, Idle, ShowingInfo, ShowingTest, AwaitingInput, CorrectAnswer, IncorrectAnswer, Transitioning, GameComplete }
    #endregion

    #region Audio
    /// <summary>
    /// Indexed by pick position in onTileClicked; needs at least one clip.
    /// </summary>
    public AudioClip[] _correctClips;
    public AudioClip _incorrectClip;
    public AudioClip _questionAppearClip;
    public AudioClip _sequenceCompleteClip;
    public AudioClip _tilesFallingClip;
    public AudioClip _gameOverClip;
    #endregion

}
