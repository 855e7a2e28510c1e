/*
 * Runs a timed color-interference game. Each round shows a tinted bubble, a tinted fruit sprite
 * and a color word drawn in a color, and the player taps the juice box named after the color the
 * current mode asks for. Start caches two alpha tweens and calls startGame, which builds fresh
 * Stats and launches the gameRunner coroutine. That coroutine drives the TestState machine;
 * onBoxClicked only moves AwaitingInput to an answer state, and dismissing the intro moves
 * ShowingInfo to Idle. Each Idle pass adjusts _currentLevel from the answer counters, reblends
 * _currentDifficulty and calls setupTest to build the next round.
 */
using UnityEngine;

using System;
using System.Collections;
using System.Collections.Generic;

using Random = UnityEngine.Random;

public class JuiceBoxHero : GameFramework
{
    /// <summary>
    /// Difficulty endpoints, weights and level limits; LoadConfig replaces the whole object when
    /// the XML file loads.
    /// </summary>
    [HideInInspector]
    public Config _config;
    /// <summary>
    /// Blend of the config's lowest and highest difficulty for _currentLevel, rebuilt by
    /// calculateCurrentDifficulty before each round.
    /// </summary>
    public Config.Difficulty _currentDifficulty;

    public UISprite _face;
    public UISprite _bigBubble;
    public UILabel _bigBubbleText;
    public UISprite _bigBubbleFruit;

    TweenAlpha _bigBubbleTween;
    TweenAlpha _faceTween;

    /// <summary>
    /// Face sprite names picked at random each round; each needs variants with "_happy" and "_sad"
    /// appended, since the answer handlers add those suffixes to the current name.
    /// </summary>
    public string[] _faceNames;

    /// <summary>
    /// _colorNames, _fruitNames, _colorTints and _bubbleTints share one color index, so each needs
    /// at least as many entries as _colorNames. A color name is both a Localization key and the
    /// value compared with the tapped box's object name.
    /// </summary>
    public string[] _colorNames;
    public string[] _fruitNames;

    public Color[] _colorTints;
    public Color[] _bubbleTints;

    /// <summary>
    /// Indexed by (int)_gameMode, so entries follow the GameMode order WordColor, BubbleColor,
    /// FruitColor, BubbleWord.
    /// </summary>
    public string[] _modeText;

    float _faceTweenDuration;
    /// <summary>
    /// Extra time the player keeps after the menu bar clock reaches zero, drained only while
    /// awaiting input.
    /// </summary>
    float _reserveTime;

    string _correctAnswer;
    /// <summary>
    /// Stays false until the first correct answer; until then setupTest puts the verbose
    /// instructions in front of the prompt.
    /// </summary>
    bool _answeredCorrect = false;

    public AudioClip[] _correctClips;
    public AudioClip _bubbleClip;
    public AudioClip _incorrectClip;
    public AudioClip _endGameClip;

    public UITweener[] _resultsTweens;
    /// <summary>
    /// When _promptChanged is true, gameRunner animates the prompt bar to _newPromptText; otherwise
    /// setupTest writes the text directly. _basePrompt keeps the last localized mode prompt for
    /// that comparison.
    /// </summary>
    bool _promptChanged = true;
    string _basePrompt = string.Empty;
    public UIButton[] _juiceBoxes;
    string _newPromptText;

    public enum GameMode
    {
        WordColor,
        BubbleColor,
        FruitColor,
        BubbleWord,
        Default
    }
    /// <summary>
    /// Default only marks that no mode has been drawn yet; setupTest always replaces it with a real
    /// mode.
    /// </summary>
    public GameMode _gameMode = GameMode.Default;

    Stats _stats;

    /// <summary>
    /// Starting is the first member, so a new component begins in it and the first call to
    /// startGame passes its guard.
    /// </summary>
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
    TestState _currentState;

    [ContextMenu("Save Config Now")]
    protected override void SaveConfig()
    {
        _config.Save<JuiceBoxHero.Config>("juiceBoxHeroConfig.xml");
    }

    [ContextMenu("Load Config Now")]
    protected override void LoadConfig()
    {
        // The field names tell the loader which members hold the difficulty endpoints and weights;
        // a null result keeps the current config.
        Config loadedConfig = _config.Load<JuiceBoxHero.Config>("juiceBoxHeroConfig.xml", "lowestDifficulty", "highestDifficulty", "difficultyWeights");
        if (loadedConfig != null)
        {
            _config = loadedConfig;
        }
    }

    void Start()
    {
        // The bubble's alpha tween sits on its parent. Both tweens are rewound so the first
        // forward play starts from the beginning.
        _bigBubbleTween = _bigBubble.transform.parent.GetComponent<TweenAlpha>();
        _faceTween = _face.GetComponent<TweenAlpha>();

        _bigBubbleTween.ResetToBeginning();
        _faceTween.ResetToBeginning();

        // Cached because gameRunner times its waits from the face tween.
        _faceTweenDuration = _faceTween.duration;
        startGame();
    }

    protected override void OnDismissIntro()
    {
        base.OnDismissIntro();
        // Only the intro shown by gameRunner releases the loop. In any other state, dismissing the
        // intro changes nothing here.
        if (_currentState == TestState.ShowingInfo)
        {
            _menuBar.maxTime = _currentDifficulty.levelTime;
            _currentState = TestState.Idle;
        }
    }

    public void startGame()
    {
        // Difficulty is computed first so the restart offset comes from the current level's
        // settings.
        calculateCurrentDifficulty();
        _currentLevel = ApplyRestartOffset(_currentLevel, _currentDifficulty.restartRankOffset, _config.maxLevel);

        // Reset on every call, so a restart brings back the verbose prompt.
        _answeredCorrect = false;
        // Only a fresh component, or RestartGame after GameComplete, is in Starting. Otherwise the
        // call only recomputes the level.
        if (_currentState == TestState.Starting)
        {
            if (_currentSession != null)
                _currentSession.startGame();
            _stats = new Stats();
            _stats.responseTimes = new List<float>();

            _currentState = TestState.Idle;
            _menuBar.scoreReset();

            _gameMode = GameMode.Default; //reset the sequence in reset test
            // Plays the results tweens backwards, the opposite of what the end of gameRunner does
            // with them.
            foreach (UITweener res in _resultsTweens)
            {
                res.PlayReverse();
            }
            // The coroutine first waits for the root fade; during that wait the state is Idle but
            // nothing polls it yet.
            StartCoroutine(gameRunner());
        }
    }

    void setupTest()
    {
        //reset if we go past the sequence length, or this is the first run through
        if (_stats.currentPick >= _currentDifficulty.modeSequenceLength || _gameMode == GameMode.Default)
        {
            _stats.currentPick = 0;
            GameMode currentMode = _gameMode;
            // The four frequencies are relative weights: their sum sets the draw range. For
            // example, fruit 0.5, bubble 0.25, word 0.25 and meaning 0 give a total of 1. A draw
            // of 0.6 fails the fruit test, and the remaining 0.1 is below 0.25, so the mode
            // becomes BubbleColor.
            float normalizationFactor = _currentDifficulty.bubbleColorFrequency + _currentDifficulty.fruitColorFrequency + _currentDifficulty.wordColorFrequency + _currentDifficulty.wordMeaningFrequency;
            float randomFloat = 0;
            // Keeps drawing until the mode differs from the previous one, giving up after 100
            // tries, so a config with a single nonzero frequency keeps that mode. A draw equal to
            // the total matches no branch and loops again.
            for (int i = 0; _gameMode == currentMode && i < 100; i++)
            {
                randomFloat = Random.Range(0, normalizationFactor);
                if (randomFloat < _currentDifficulty.fruitColorFrequency)
                {
                    _gameMode = GameMode.FruitColor;
                }
                else if (randomFloat - _currentDifficulty.fruitColorFrequency < _currentDifficulty.bubbleColorFrequency)
                {
                    _gameMode = GameMode.BubbleColor;
                }
                else if (randomFloat - _currentDifficulty.fruitColorFrequency - _currentDifficulty.bubbleColorFrequency < _currentDifficulty.wordColorFrequency)
                {
                    _gameMode = GameMode.WordColor;
                }
                else if (randomFloat - _currentDifficulty.fruitColorFrequency - _currentDifficulty.bubbleColorFrequency - _currentDifficulty.wordColorFrequency < _currentDifficulty.wordMeaningFrequency)
                {
                    _gameMode = GameMode.BubbleWord;
                }
            }
            // Reached when every frequency is zero, since then no branch can match.
            if (_gameMode == GameMode.Default)
            {
                _gameMode = GameMode.FruitColor;
            }
        }
        // With modeSequenceLength 3, rounds set currentPick to 1, 2 and 3. The fourth call sees 3
        // >= 3 and draws a new mode.
        _stats.currentPick++;
        _face.spriteName = _faceNames[UnityEngine.Random.Range(0, _faceNames.Length)];

        List<int> colorChoices = new List<int>();
        for (int i = 0; i < _colorNames.Length; i++)
        {
            colorChoices.Add(i);
        }
        // fruit is the tint of the fruit sprite. It is removed from the pool, so fallbackmatch,
        // drawn from the rest, is always a different color.
        int fruit = Random.Range(0, _colorNames.Length);
        colorChoices.Remove(fruit);

        int bubbleWord = -1;
        int wordColor = -1;
        int bubbleColor = -1;
        // Draws from the shrinking pool. After both later removals the pool holds three fewer
        // entries than the color count, so at least four colors are needed.
        Func<int> GetRandomChoice = () =>
        {
            return colorChoices[Random.Range(0, colorChoices.Count)];
        };
        int fallbackmatch = GetRandomChoice();
        bool fallback = false;

        // Each AllowedModes value is compared with Random.value, and the pair matches when the
        // value is at or below the roll. The match chance is therefore about one minus the value:
        // 0 always matches, and 0.3 matches about 70% of the time. Every attribute that misses its
        // fruit match takes the same fallbackmatch color.
        Config.Difficulty.AllowedModes modes = _currentDifficulty.modes;
        if (modes.fruitColorBubbleWord <= Random.value)
        {
            bubbleWord = fruit;
        }
        else
        {
            bubbleWord = fallbackmatch;
            fallback = true;
        }
        if (modes.fruitColorWordColor <= Random.value)
        {
            wordColor = fruit;
        }
        else
        {
            wordColor = fallbackmatch;
            fallback = true;
        }
        if (modes.fruitColorBubbleColor <= Random.value)
        {
            bubbleColor = fruit;
        }
        else
        {
            bubbleColor = fallbackmatch;
            fallback = true;
        }

        // Retiring a used fallback and drawing another keeps the next mismatch off both fruit and
        // the first fallback color.
        if (fallback)
        {
            colorChoices.Remove(fallbackmatch);
            fallbackmatch = GetRandomChoice();
            fallback = false;
        }

        // These pairings can override earlier ones. A successful roll copies bubbleWord over
        // wordColor even if wordColor had matched fruit. A failed roll on an equal pair moves
        // wordColor to the new fallback, which also breaks any fruit match.
        if (modes.bubbleWordWordColor <= Random.value)
        {
            wordColor = bubbleWord;
        }
        else if (wordColor == bubbleWord)
        {
            wordColor = fallbackmatch;
            fallback = true;
        }
        if (modes.bubbleWordBubbleColor <= Random.value)
        {
            bubbleColor = bubbleWord;
        }
        else if (bubbleColor == bubbleWord)
        {
            bubbleColor = fallbackmatch;
            fallback = true;
        }

        if (fallback)
        {
            colorChoices.Remove(fallbackmatch);
            fallbackmatch = GetRandomChoice();
            fallback = false;
        }
        // The last pairing draws no new fallback afterwards, since nothing later reads the pool.
        if (modes.wordColorBubbleColor <= Random.value)
        {
            bubbleColor = wordColor;
        }
        else if (bubbleColor == wordColor)
        {
            bubbleColor = fallbackmatch;
        }

        // The fruit sprite is chosen by the word-color index while its tint comes from fruit. The
        // word spells the name of bubbleWord and is drawn in the wordColor tint.
        _bigBubble.color = _bubbleTints[bubbleColor];
        _bigBubbleFruit.spriteName = _fruitNames[wordColor];
        _bigBubbleFruit.color = _colorTints[fruit];
        _bigBubbleText.text = Localization.Get(_colorNames[bubbleWord]).ToUpper();
        _bigBubbleText.color = _colorTints[wordColor];

        // A new prompt is flagged only when the localized mode text differs from the last one, so
        // a repeated mode leaves the bar untouched.
        if (Localization.Get(_modeText[(int)_gameMode]) != _basePrompt)
        {
            _promptChanged = true;
        }
        else
        {
            _promptChanged = false;
        }
        _basePrompt = Localization.Get(_modeText[(int)_gameMode]);

        if (!_answeredCorrect)
        {
            _newPromptText = Localization.Get("Prompt_JuiceBoxHero_Verbose") + " " + _basePrompt;
        }
        else
        {
            _newPromptText = _basePrompt;
        }
        // A changed prompt is left for gameRunner to animate with slowTransition.
        if (!_promptChanged)
        {
            _promptBar.text = _newPromptText;
        }

        // The answer is the color name of the attribute the mode asks about; onBoxClicked compares
        // it with the tapped box's name.
        if (_gameMode == GameMode.WordColor)
        {
            _correctAnswer = _colorNames[wordColor];
        }
        else if (_gameMode == GameMode.BubbleColor)
        {
            _correctAnswer = _colorNames[bubbleColor];
        }
        else if (_gameMode == GameMode.FruitColor)
        {
            _correctAnswer = _colorNames[fruit];
        }
        else if (_gameMode == GameMode.BubbleWord)
        {
            _correctAnswer = _colorNames[bubbleWord];
        }
        startTweens(true);
        _audioPlayer.PlayOneShot(_bubbleClip);
    }

    void startTweens(bool forward)
    {
        _bigBubbleTween.Play(forward);
        _faceTween.Play(forward);
    }

    /// <summary>
    /// Both handlers act only during AwaitingInput and return whether they did, so onBoxClicked
    /// counts a tap once. Each plays the tweens backwards and sets the state that gameRunner reacts
    /// to next.
    /// </summary>
    bool onCorrectAnswer()
    {
        if (_currentState == TestState.AwaitingInput)
        {
            startTweens(false);
            _currentState = TestState.CorrectAnswer;
            _face.spriteName += "_happy";
            return true;
        }
        return false;
    }

    bool onIncorrectAnswer()
    {
        if (_currentState == TestState.AwaitingInput)
        {
            startTweens(false);
            _currentState = TestState.IncorrectAnswer;
            _face.spriteName += "_sad";
            _audioPlayer.PlayOneShot(_incorrectClip);
            return true;
        }
        return false;
    }

    IEnumerator gameRunner()
    {
        // Waits for the duration of the root UIRoot's alpha tween before starting.
        TweenAlpha rootTween = GameObject.FindObjectOfType<UIRoot>().GetComponent<TweenAlpha>();
        yield return new WaitForSeconds(rootTween.duration);

        calculateCurrentDifficulty();
        _menuBar.time = _currentDifficulty.levelTime;

        _reserveTime = _config.reserveTime;

        // The loop has no branch for ShowingInfo, so it yields each frame until OnDismissIntro
        // moves the state to Idle.
        _currentState = TestState.ShowingInfo;

        _infoPanel.show();

        float responseTime = 0f;
        while (_currentState != TestState.GameComplete)
        {
            // Level-down is tested first, so reaching both thresholds lowers the level. Both
            // counters reset only on a level change and so accumulate across rounds. levelDecrease
            // is added, so a negative value lowers the level, and the result is clamped to
            // 0..maxLevel.
            if (_currentState == TestState.Idle)
            {
                //get the new difficulty if we want to level up.
                if (_stats.currentIncorrect >= _currentDifficulty.scoring.levelDown)
                {
                    _stats.currentCorrect = 0;
                    _stats.currentIncorrect = 0;
                    _currentLevel += _config.levelDecrease;
                }
                else if (_stats.currentCorrect >= _currentDifficulty.scoring.levelUp)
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
                calculateCurrentDifficulty();

                // setupTest also sets _promptChanged, which the next step reads.
                setupTest();

                //wait for the prompt to transition if it's changed
                if (_promptChanged)
                {
                    // Waits for as long as slowTransition reports the prompt animation takes.
                    yield return new WaitForSeconds(_promptBar.slowTransition(_newPromptText, 0.2f));
                }
                _currentState = TestState.ShowingTest;
            }
            else if (_currentState == TestState.ShowingTest)
            {
                // Lets the reveal tweens get halfway before the boxes become tappable and the
                // response clock starts.
                yield return new WaitForSeconds(_faceTweenDuration / 2.0f);
                _currentState = TestState.AwaitingInput;
                foreach (UIButton t in _juiceBoxes)
                {
                    t.isEnabled = true;
                }
                //start response time
                responseTime = Time.time;
            }
            else if (_currentState == TestState.AwaitingInput)
            {
                // Once the clock reaches zero, the reserve drains by frame time. The game ends
                // only when both are gone, so the round on screen can still be answered.
                if (_menuBar.time <= 0)
                {
                    if (_reserveTime <= 0)
                        _currentState = TestState.GameComplete;
                    else
                        _reserveTime -= Time.deltaTime;
                }
            }
            else if (_currentState == TestState.CorrectAnswer)
            {
                //calc respnose time
                _stats.responseTimes.Add(Time.time - responseTime);

                // These counters feed the level check at the next Idle pass. The added response
                // time is measured from the Time.time stamp taken in ShowingTest.
                _stats.currentCorrect++;
                _stats.currentStreak++;
                if (_stats.currentStreak > _stats.longestStreak)
                {
                    _stats.longestStreak = _stats.currentStreak;
                }
                // The streak picks the clip index. Once it reaches the clip count, a clip from the
                // last third is chosen at random: with 9 clips, integer division gives Range(6,
                // 9), so 6 to 8.
                int index = _stats.currentStreak;
                if (index >= _correctClips.Length)
                {
                    index = Random.Range(_correctClips.Length / 3 * 2, _correctClips.Length);
                }

                _audioPlayer.PlayOneShot(_correctClips[index]);

                // An answer given after the clock ran out, during reserve time, ends the game
                // instead of leading to another round.
                if (_menuBar.time <= 0)
                    _currentState = TestState.GameComplete;
                else
                    _currentState = TestState.Transitioning;
                // Waits a full face tween so the backwards animation finishes before the next
                // state.
                yield return new WaitForSeconds(_faceTweenDuration);
            }
            else if (_currentState == TestState.IncorrectAnswer)
            {
                //calc respnose time
                _stats.responseTimes.Add(Time.time - responseTime);

                _stats.currentIncorrect++;
                _stats.currentStreak = 0;
                if (_menuBar.time <= 0)
                    _currentState = TestState.GameComplete;
                else
                    _currentState = TestState.Transitioning;
                yield return new WaitForSeconds(_faceTweenDuration);
            }
            else if (_currentState == TestState.Transitioning)
            {
                // Another face tween wait gives a pause before Idle sets up the next round.
                _currentState = TestState.Idle;
                yield return new WaitForSeconds(_faceTweenDuration);
            }
            if (_currentState != TestState.GameComplete)
                yield return 0; // wait till next frame to recheck state
        }
        _audioPlayer.Stop();
        _audioPlayer.PlayOneShot(_endGameClip);
        _promptBar.exit();
        if (_resultsPanel != null)
        {
            _resultsPanel.resetStats();

            _resultsPanel.addStat("Score", _menuBar.score.ToString("N0"));

            //accuracy percent
            float accuracy = 0;
            // The zero check covers a game with no picks. For example, 18 correct of 24 picks
            // gives 75.
            if (_stats.totalPicks != 0)
                accuracy = (float)_stats.correctPicks / (float)_stats.totalPicks * 100;
            _resultsPanel.addStat("Accuracy", accuracy.ToString("N0") + "%");

            //RESPONSE TIME
            float responseSum = 0;
            foreach (float time in _stats.responseTimes)
            {
                responseSum += time;
            }
            if (_stats.responseTimes.Count > 0)
                responseSum /= _stats.responseTimes.Count;
            // The average is formatted with N2 and leading zeros are dropped, so 0.85 seconds
            // shows as .85 while 1.23 is unchanged.
            _resultsPanel.addStat("Avg Response", responseSum.ToString("N2").TrimStart(new char[] { '0' }));

            //correct picks
            _resultsPanel.addStat("Juice Sold", _stats.correctPicks.ToString("N0"));

			// Shows the results, plays the results tweens forward and plays the bubble and face
			// tweens backwards.
			_resultsPanel.showResults();
			foreach(UITweener tween in _resultsTweens)
			{
				tween.PlayForward();
			}
			startTweens(false);
        }
        // The session gets the final level and score whether or not a results panel exists.
        if (_currentSession != null)
        {
            _currentSession.finishGame(_currentLevel, _menuBar.score);
        }
    }

    /// <summary>
    /// source.name must equal the current _colorNames answer to count as correct. Every box is
    /// disabled at once, so later taps do nothing until ShowingTest enables them again.
    /// </summary>
    public void onBoxClicked(UnityEngine.Object source)
    {
        if (_currentState != TestState.AwaitingInput)
            return;

        foreach (UIButton d in _juiceBoxes)
        {
            d.isEnabled = false;
        }

        if (_correctAnswer == source.name)
        {
            if (!_answeredCorrect)
            {
                _answeredCorrect = true;
            }
            if (onCorrectAnswer())
            {
                // Picks are counted only when the state handler accepted the answer.
                _stats.totalPicks++;
                _stats.correctPicks++;
                onScoreEvent(_bigBubble.gameObject, _currentDifficulty.scoring.correctScore, true);
            }
        }
        else
        {
            if (onIncorrectAnswer())
            {
                _stats.totalPicks++;
                onScoreEvent(_bigBubble.gameObject, _currentDifficulty.scoring.incorrectScore, true);
            }
        }
    }

    /// <summary>
    /// Only a finished game can restart. Setting Starting lets startGame pass its guard.
    /// </summary>
    public override void RestartGame()
    {
        if (_currentState == TestState.GameComplete)
        {
            _currentState = TestState.Starting;
            startGame();
        }
    }

    /// <summary>
    /// Maps the level to 0..1 by dividing by maxLevel, so level 3 of 10 gives 0.3. That value goes
    /// with both endpoints and the per-field curves to DifficultyHelper.AverageFields. levelTime is
    /// then passed by reference to DifficultyHelper.RoundUp with levelTimeRounding.
    /// </summary>
    void calculateCurrentDifficulty()
    {
        //clamp current level
        _currentLevel = Mathf.Clamp(_currentLevel, 0, _config.maxLevel);

        //normalize difficulty
        float normalizedDifficulty = (float)_currentLevel / (float)_config.maxLevel;

        _currentDifficulty = DifficultyHelper.AverageFields<Config.Difficulty, Config.Weights>(
            _config.lowestDifficulty,
            _config.highestDifficulty,
            _config.difficultyWeights,
            normalizedDifficulty);

        DifficultyHelper.RoundUp(ref _currentDifficulty.levelTime, _config.levelTimeRounding);
    }

    /// <summary>
    /// Written to and read from juiceBoxHeroConfig.xml by SaveConfig and LoadConfig.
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

        [Tooltip("The maximum difficulty level")]
        public int maxLevel;

        /// <summary>
        /// Added to _currentLevel on level up, before the level is clamped.
        /// </summary>
        [Tooltip("Number of levels to increase once the @Scoring.levelUpis reached")]
        public int levelIncrease;

        /// <summary>
        /// Also added to _currentLevel, not subtracted, when the level-down threshold is reached.
        /// </summary>
        [Tooltip("Number of levels to decrease if the @Scoring.levelDown is mot reached")]
        public int levelDecrease;

        [Tooltip("Reserve Time to input")]
        public float reserveTime;

        [TooltipRange("Round the averaged time to N seconds", 1f, 120f)]
        public float levelTimeRounding = 5.0f;

        [TooltipRange("Round the current scoring to multiples of N", 1, 10000)]
        public int levelScoreRounding = 10;

        [Serializable]
        public class Difficulty
        {
            public AllowedModes modes;


            /// <summary>
            /// Rounds played in one mode before setupTest draws a different mode.
            /// </summary>
            [TooltipRange("Sequence length for every prompt", 1, 25)]
            public int modeSequenceLength;

            /// <summary>
            /// setupTest sums the four frequencies to set its draw range, so they need not total 1.
            /// </summary>
            [TooltipRange("Frequency of Bubble Color Mode", 0.0f, 1.0f)]
            public float bubbleColorFrequency;

            [TooltipRange("Frequency of Fruit Color Mode", 0.0f, 1.0f)]
            public float fruitColorFrequency;

            [TooltipRange("Frequency of Word Color Mode", 0.0f, 1.0f)]
            public float wordColorFrequency;

            [TooltipRange("Frequency of Word Meaning Mode", 0.0f, 1.0f)]
            public float wordMeaningFrequency;

            /// <summary>
            /// Its thresholds are compared with counters that persist across rounds until the level
            /// changes.
            /// </summary>
            public Scoring scoring;

            [Tooltip("The total time at the current difficulty level")]
            public float levelTime;
            public int restartRankOffset;

            /// <summary>
            /// Each value is compared with Random.value, so a higher value makes the named match
            /// less likely.
            /// </summary>
            [Serializable]
            public class AllowedModes
            {
                [TooltipRange("Fruit Color can match Bubble Word", 0.0f, 1.0f)]
                public float fruitColorBubbleWord;

                [TooltipRange("Fruit Color can match Word Color", 0.0f, 1.0f)]
                public float fruitColorWordColor;

                [TooltipRange("Fruit Color can match Bubble Color", 0.0f, 1.0f)]
                public float fruitColorBubbleColor;

                [TooltipRange("Bubble Word can match Word Color", 0.0f, 1.0f)]
                public float bubbleWordWordColor;

                [TooltipRange("Bubble Word can match Bubble Color", 0.0f, 1.0f)]
                public float bubbleWordBubbleColor;

                [TooltipRange("Word Color can match Bubble Color", 0.0f, 1.0f)]
                public float wordColorBubbleColor;


            }
            [Serializable]
            public class Scoring
            {
                [Tooltip("Incorrect answers to trigger level down")]
                public int levelDown;

                [Tooltip("Correct answers to trigger level up")]
                public int levelUp;

                /// <summary>
                /// Passed to onScoreEvent for each accepted answer.
                /// </summary>
                [Tooltip("Correct Score")]
                public int correctScore;

                [Tooltip("Incorrect Score")]
                public int incorrectScore;
            }
        }

        [Serializable]
        public class Weights
        {
            public AllowedModes modes;

            public AnimationCurve modeSequenceLength;
            public AnimationCurve bubbleColorFrequency;
            public AnimationCurve fruitColorFrequency;
            public AnimationCurve wordColorFrequency;
            public AnimationCurve wordMeaningFrequency;
            public Scoring scoring;
            public AnimationCurve levelTime;
            public AnimationCurve restartRankOffset;

            [Serializable]
            public class AllowedModes
            {
                public AnimationCurve fruitColorBubbleWord;
                public AnimationCurve fruitColorWordColor;
                public AnimationCurve fruitColorBubbleColor;
                public AnimationCurve bubbleWordWordColor;
                public AnimationCurve bubbleWordBubbleColor;
                public AnimationCurve wordColorBubbleColor;
            }
            [Serializable]
            public class Scoring
            {
                public AnimationCurve levelDown;
                public AnimationCurve levelUp;
                public AnimationCurve correctScore;
                public AnimationCurve incorrectScore;
            }
        }
    }

    /// <summary>
    /// Per-game counters created by startGame. currentPick counts rounds in the current mode run;
    /// totalPicks and correctPicks feed accuracy and juice sold; currentCorrect and
    /// currentIncorrect count answers since the last level change.
    /// </summary>
    class Stats
    {
        public int currentPick;
        public int totalPicks;
        public int correctPicks;

        public int currentCorrect;
        public int currentIncorrect;

        public List<float> responseTimes;

        public int currentStreak;
        public int longestStreak;
    }
}
