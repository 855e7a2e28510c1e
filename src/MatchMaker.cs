/*
 * Runs a timed memory card-matching game on a grid of cards: each round deals groups of identical
 * faces, shows them face up, turns them over and lets the player turn cards until a group of
 * matchingCards is complete. The coroutine gameRunner is a per-frame state machine over
 * _currentState, while the card callbacks onCardFlippedStart and onCardFlipped run between frames
 * and move the state to CorrectAnswer or IncorrectAnswer for the coroutine to handle on its next
 * pass. Three lists are shared by these paths: _activeCards holds the cards in play this round,
 * _flippedCards the cards turned in the current attempt and _answeredCards those already matched.
 * Difficulty is blended from the config by the current level, and evaluateScore moves that level
 * after every answer.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Xml.Schema;
using System;

public class MatchMaker : GameFramework
{
    /// <summary>
    /// Replaced by LoadConfig when the XML file loads; its limits, messages and difficulty range
    /// drive every round.
    /// </summary>
    [HideInInspector]
    public Config _config;
    /// <summary>
    /// Recomputed from _currentLevel by calculateCurrentDifficulty, so inspector edits to it are
    /// overwritten at the start of each round.
    /// </summary>
    public Config.Difficulty _currentDifficulty;
    public UIGrid _cardsGrid;

    /// <summary>
    /// Every card under the grid, in child order; a card's index sets its sprite depth and its fall
    /// delay.
    /// </summary>
    private MatchMakerCard[] _cards;
    /// <summary>
    /// Zero means not captured yet; setupTest reads the size from the first card on its first run.
    /// </summary>
    private int _defaultCardSize;
    private int _defaultGridPadding;

    public Color _frontFaceColor;
    public string _frontFaceCardPrefix;
    public Color _backFaceColor;
    public string _backFaceCardPrefix;
    public Color _defaultFaceColor;
    public int _maxCardFaces;

    /// <summary>
    /// Per-card stagger, in seconds, used for both the fall-in delays and the fall-off delays.
    /// </summary>
    public float _fallTweenDelay;

    private TestState _currentState;
    private MatchMode _currentMode;
    private Stats _stats;

    public AudioClip _correctClip;
    public AudioClip _incorrectClip;
    public AudioClip _gameOverClip;
    public AudioClip _cardFlipClip;
    public AudioClip _cardsAppearClip;
    public AudioClip _cardsAppearClipLong;
    /// <summary>
    /// Card count from which the long appear clip plays instead of the short one.
    /// </summary>
    public int _cardsToPlayLongClip;

    /// <summary>
    /// Cards in play this round: the first width*height cards of _cards.
    /// </summary>
    private List<MatchMakerCard> _activeCards;
    private List<MatchMakerCard> _answeredCards;
    /// <summary>
    /// Cards turned in the current attempt; right after setupTest it holds every active card, which
    /// gameRunner reads as the first reveal of a round.
    /// </summary>
    private List<MatchMakerCard> _flippedCards;

    /// <summary>
    /// Length of one half of a flip, taken from the first card's width tween; waits use 2.5 times
    /// this to cover both halves.
    /// </summary>
    private float _flipDuration;

    /// <summary>
    /// Grace time left after the menu timer reaches zero while the player is still answering.
    /// </summary>
    private float _reserveTime;

    [ContextMenu("Save Config Now")]
    protected override void SaveConfig()
    {
        _config.Save<Config>("matchMakerConfig.xml");
    }

    [ContextMenu("Load Config Now")]
    protected override void LoadConfig()
    {
        Config config = _config.Load<Config>("matchMakerConfig.xml",
            "lowestDifficulty",
            "highestDifficulty",
            "difficultyWeights");
        // A null result leaves the current config in place.
        if (config != null)
        {
            _config = config;
        }
    }

    void Start()
    {
        _flippedCards = new List<MatchMakerCard>();
        _answeredCards = new List<MatchMakerCard>();
        _activeCards = new List<MatchMakerCard>();

        _cards = _cardsGrid.GetComponentsInChildren<MatchMakerCard>();
        // Needs at least one card under the grid, since the first card's tween supplies the flip
        // duration.
        _flipDuration = _cards[0].GetComponent<TweenWidth>().duration;
        for (int i = 0; i < _cards.Length; ++i)
        {
            MatchMakerCard card = _cards[i];
            UISprite cardSprite = card.GetComponent<UISprite>();
            // Each card takes two depth slots: card 0 gets 2 with its children at 3, card 1 gets 4
            // and 5, so a card's face always draws above its own border and below the next card.
            cardSprite.depth = 2 + 2*i;
            foreach (UISprite child in card.GetComponentsInChildren<UISprite>())
            {
                if (child != cardSprite)
                {
                    child.depth = cardSprite.depth + 1;
                }
            }

            card.frontFaceColor = _frontFaceColor;
            // Cards start with the default back colour; setupTest applies the back colour only
            // when a round is double sided.
            card.backFaceColor = _defaultFaceColor;
            // The start hook can veto a player flip; the finished hook reports a completed turn.
            card.onCardFlipped += this.onCardFlipped;
            card.onCardFlippedStart += this.onCardFlippedStart;
        }

        startGame();
    }

    public override void RestartGame()
    {
        // Only a finished game restarts; a call during play is ignored.
        if (_currentState == TestState.GameComplete)
        {
            startGame();
        }
    }

    protected override void  OnDismissIntro()
    {
        base.OnDismissIntro();
        // The intro panel holds a first round in ShowingInfo; dismissing it sets the timer limit
        // and lets gameRunner reveal the cards.
        if (_currentState == TestState.ShowingInfo)
        {
            _menuBar.maxTime = _currentDifficulty.levelTime;
            _currentState = TestState.ShowingTest;
        }
    }

    private void startGame()
    {
        // Difficulty is computed first so the restart offset comes from the current level's
        // settings before the level is shifted.
        calculateCurrentDifficulty();
        _currentLevel = ApplyRestartOffset(_currentLevel, _currentDifficulty.restartRankOffset, _config.maxLevel);
        if (_currentSession != null)
        {
            _currentSession.startGame();
        }

        // Fresh counters for each game; round setup adds to total and the answer paths add to the
        // rest.
        _stats = new Stats();
        _stats.responseTimes = new List<float>();

        _currentState = TestState.Starting;
        StartCoroutine(gameRunner());
    }

    private void setupTest()
    {
        OnRoundStart();
        if (_defaultCardSize == 0)
        {
            _defaultCardSize = _cards[0].size;
            // Padding is whatever the grid cell adds beyond a card, e.g. a cell width of 120 with
            // 100-pixel cards gives 20.
            _defaultGridPadding = (int)_cardsGrid.cellWidth - _defaultCardSize;
        }

        int faces = _currentDifficulty.matchingCards;
        // Number of distinct faces in the round; a 4 by 3 grid with matchingCards 3 gives 12/3 = 4
        // faces, each used three times.
        int totalCards = _currentDifficulty.width*_currentDifficulty.height/faces;


        _flippedCards.Clear();
        _answeredCards.Clear();
        _activeCards.Clear();
        for (int i = 0; i < _cards.Length; ++i)
        {
            MatchMakerCard card = _cards[i];

            // Cards beyond the grid size are hidden and left out of every list.
            if (i >= _currentDifficulty.width * _currentDifficulty.height)
            {
                card.gameObject.SetActive(false);
                continue;
            }

            // Narrow grids of at most cardUpscaleCount columns use the large card size.
            if (_currentDifficulty.width <= _config.cardUpscaleCount)
            {
                card.size = _config.cardSizeLarge;
            }
            else
            {
                card.size = _defaultCardSize;
            }
            card.gameObject.SetActive(true);
            // Here _flippedCards only serves as a shuffled deal order; gameRunner later sees its
            // count equal to the active count and treats that as the opening reveal.
            _flippedCards.Add(card);
            _activeCards.Add(card);

            TweenPosition tween = card.GetComponent<TweenPosition>();
            if (tween != null)
            {
                // Later cards fall first: with 12 cards and a 0.05 stagger, card 0 waits 0.65
                // seconds and card 11 waits 0.1.
                tween.delay = (_currentDifficulty.width*_currentDifficulty.height - i)*_fallTweenDelay+_fallTweenDelay;
            }
        }

        this.shuffle(_flippedCards);

        List<int> faceIndices = this.randomSubset(totalCards, _maxCardFaces);
        List<int> backIndices = this.randomSubset(totalCards, _maxCardFaces);

        List<int> faceRanks = new List<int>();
        List<int> backRanks = new List<int>();

        // Each chosen index is repeated matchingCards times so that every face appears on exactly
        // that many cards when the shuffled ranks are dealt one per card.
        for (int i = 0; i < faces; ++i)
        {
            faceRanks.AddRange(faceIndices);
            backRanks.AddRange(backIndices); 
        }

        this.shuffle(faceRanks);
        this.shuffle(backRanks);

        // Grid cells follow the chosen card size so spacing stays the same whichever size is used.
        if (_currentDifficulty.width <= _config.cardUpscaleCount)
        {
            _cardsGrid.cellWidth = _config.cardSizeLarge + _defaultGridPadding;
            _cardsGrid.cellHeight = _config.cardSizeLarge + _defaultGridPadding;
        }
        else
        {
            _cardsGrid.cellWidth = _defaultCardSize + _defaultGridPadding;
            _cardsGrid.cellHeight = _defaultCardSize + _defaultGridPadding;
        }

        _cardsGrid.maxPerLine = _currentDifficulty.width;
        // maxPerLine sets the column count before Reposition lays the active cards out.
        _cardsGrid.Reposition();
        foreach (MatchMakerCard card in _flippedCards)
        {
            int faceIndex = faceRanks[0];
            int backIndex = backRanks[0];

            faceRanks.RemoveAt(0);
            backRanks.RemoveAt(0);

            card.reset();
            // Face sprites are named by prefix plus a two-digit index, so index 7 becomes prefix +
            // "07".
            card.frontFace = _frontFaceCardPrefix + faceIndex.ToString("D2");
            card.frontFaceColor = _frontFaceColor;

            // The blended doubleSided value acts as an on/off switch at 0.5: below it cards get no
            // back sprite.
            if (_currentDifficulty.doubleSided >= 0.5f)
            {
                card.backFace = _backFaceCardPrefix + backIndex.ToString("D2");
                card.backFaceColor = _backFaceColor;
            }
            else
            {
                // An empty back face makes onCardFlipped skip back-face comparisons.
                card.backFace = string.Empty;
                card.backFaceColor = _defaultFaceColor;
            }
            // Input stays off until gameRunner has revealed and turned the cards.
            card.allowInput = false;
        }
        _currentMode = MatchMode.FrontFace;
        _stats.total += totalCards;
        // A double-sided round has a second pass over the back faces, so its groups count twice.
        if (_currentDifficulty.doubleSided >= 0.5f)
        {
            _stats.total += totalCards;
        }
    }

    IEnumerator gameRunner()
    {
        // Waits one frame so every card's Awake and Start have run before the first round.
        yield return 0;

        calculateCurrentDifficulty();
        _menuBar.time = _currentDifficulty.levelTime;
        _reserveTime = _config.reserveTime;

        // Holds off until the UI root fade has finished; a UIRoot with a TweenAlpha is required.
        TweenAlpha rootTween = GameObject.FindObjectOfType<UIRoot>().GetComponent<TweenAlpha>();
        yield return new WaitForSeconds(rootTween.duration);

        _menuBar.scoreReset();

        float responseTime = 0.0f;
        while (_currentState != TestState.GameComplete)
        {
            // Starting and Idle both build a new round; only the first round waits on the info
            // panel, later rounds go straight to the reveal.
            if (_currentState == TestState.Starting || _currentState == TestState.Idle)
            {
                calculateCurrentDifficulty();
                setupTest();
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
                // With time left the round is revealed; once the timer is out the game ends here.
                if (_menuBar.time > 0.0f)
                {
                    _promptBar.text = Localization.Get(_config._showCardsMessage);
                    _promptBar.enter();
                    foreach (MatchMakerCard card in _activeCards)
                    {
                        card.allowInput = false;
                        card.show();
                    }
                    
                    if (_activeCards.Count >= _cardsToPlayLongClip)
                    {
                        _audioPlayer.PlayOneShot(_cardsAppearClipLong);
                    }
                    else
                    {
                        _audioPlayer.PlayOneShot(_cardsAppearClip);
                    }

                    // Lets the staggered fall-in finish, one stagger step per active card.
                    yield return new WaitForSeconds(_activeCards.Count*_fallTweenDelay);

                    // Face-up cards stay visible for showTime so the player can memorise them.
                    if (_flippedCards.Count > 0)
                    {
                        yield return new WaitForSeconds(_currentDifficulty.showTime);
                        _promptBar.exit();
                    }

                    // True only on the opening reveal, when setupTest left every active card in
                    // _flippedCards; each card is then turned with force, which skips the veto
                    // hook.
                    if (_flippedCards.Count == _activeCards.Count)
                    {
                        _flippedCards.Clear();
                        foreach (MatchMakerCard card in _activeCards)
                        {
                            card.forceFlip(true);
                        }
                      

                        _audioPlayer.PlayOneShot(_cardFlipClip);
                        // A flip is a shrink then a grow of the same tween, so 2.5 durations
                        // covers both halves with a margin.
                        yield return new WaitForSeconds(_flipDuration * 2.5f);

                        foreach (MatchMakerCard card in _activeCards)
                        {
                            card.allowInput = true;
                        }
                    }

                    // Matched cards stay locked so they cannot be turned again.
                    foreach (MatchMakerCard card in _activeCards)
                    {
                        if (!_answeredCards.Contains(card))
                        {
                            card.allowInput = true;
                        }
                    }

                    // Starts the response clock and the find prompt only if the reveal was not cut
                    // short.
                    if (_currentState == TestState.ShowingTest)
                    {
                        _currentState = TestState.AwaitingInput;
                        responseTime = Time.time;

                        _promptBar.text = Localization.Get(_config._findCardsMessage);
                        _promptBar.enter();
                    }
                }
                else
                {
                    _currentState = TestState.GameComplete;
                }
            }
            else if (_currentState == TestState.AwaitingInput)
            {
                // After the timer ends, an unfinished attempt keeps going until the reserve runs
                // out; at 60 frames a second a 2-second reserve lasts about 120 frames.
                if (_menuBar.time <= 0.0f)
                {
                    if (_reserveTime <= 0.0f)
                    {
                        _currentState = TestState.GameComplete;
                    }
                    else
                    {
                        _reserveTime -= Time.deltaTime;
                    }
                }
            }
            else if (_currentState == TestState.CorrectAnswer)
            {
                // Response time is counted from the last time responseTime was set at a reveal.
                _stats.responseTimes.Add(Time.time - responseTime);
                _audioPlayer.PlayOneShot(_correctClip);

                bool flipped = false;
                // Any card still in the attempt that was not matched is turned back before input
                // reopens.
                foreach (MatchMakerCard card in _flippedCards)
                {
                    if (!_answeredCards.Contains(card))
                    {
                        flipped = true;
                        card.forceFlip();
                    }
                }

                if (flipped)
                {
                    _audioPlayer.PlayOneShot(_cardFlipClip);
                    yield return new WaitForSeconds(_flipDuration * 2.5f);
                }

                foreach (MatchMakerCard card in _activeCards)
                {
                    if (!_answeredCards.Contains(card))
                    {
                        card.allowInput = true;
                    }
                }

                _flippedCards.Clear();
                // currentCorrect counts toward a level up and is cleared by evaluateScore when a
                // level change fires.
                _stats.currentCorrect += 1;

                // A level change only takes effect when the next round recomputes difficulty.
                evaluateScore();

                //completely solved a round
                if (_answeredCards.Count == _currentDifficulty.width * _currentDifficulty.height)
                {
                    OnRoundComplete();
                    _stats.roundsCleared += 1;
                    _promptBar.exit();

                    // After the fronts of a double-sided round are solved, the same cards are
                    // reopened and matched again by their back faces.
                    if (_currentDifficulty.doubleSided >= 0.5f && _currentMode == MatchMode.FrontFace)
                    {
                        foreach (MatchMakerCard card in _activeCards)
                        {
                            card.allowInput = true;
                        }
                        _answeredCards.Clear();
                        _currentMode = MatchMode.BackFace;
                        _currentState = TestState.AwaitingInput;
                    }
                    else if (_menuBar.time <= 0.0f)
                    {
                        _currentState = TestState.GameComplete;
                    }
                    else
                    {
                        _currentState = TestState.Transitioning;
                        // The wait lasts until the slowest card has fallen away;
                        // onAllCardsAppeared then moves Transitioning on to the next state.
                        yield return new WaitForSeconds(startFallOff());
                    }
                }
                else if (_menuBar.time <= 0.0f)
                {
                    _currentState = TestState.GameComplete;
                }
                else
                {
                    _currentState = TestState.AwaitingInput;
                }
            }
            else if (_currentState == TestState.IncorrectAnswer)
            {
                // A wrong attempt still records its response time.
                _stats.responseTimes.Add(Time.time - responseTime);

                _stats.currentIncorrect += 1;
                evaluateScore();

                _audioPlayer.PlayOneShot(_incorrectClip);
                // Every card is locked while the wrong cards stay visible for incorrectShowTime.
                foreach (MatchMakerCard card in _cards)
                {
                    card.allowInput = false;
                }
                yield return new WaitForSeconds(_currentDifficulty.incorrectShowTime);

                foreach (MatchMakerCard card in _flippedCards)
                {
                    // Forced flips turn the wrong cards back without going through the veto hook.
                    card.forceFlip(true);
                }
                _audioPlayer.PlayOneShot(_cardFlipClip);

                foreach (MatchMakerCard card in _activeCards)
                {
                    if (!_answeredCards.Contains(card))
                    {
                        card.allowInput = true;
                    }
                }

                _flippedCards.Clear();
                if (_menuBar.time <= 0.0f)
                {
                    _currentState = TestState.GameComplete;
                }
                else
                {
                    _currentState = TestState.AwaitingInput;
                }
            }
            // Yields once per pass unless the game just ended, so the end sequence runs in the
            // same frame.
            if (_currentState != TestState.GameComplete)
            {
                yield return 0;
            }
        }

        OnRoundEndGameOver();
        // Cards fall away at game over; the returned duration is not waited on.
        startFallOff();
        _audioPlayer.PlayOneShot(_gameOverClip);

        _resultsPanel.resetStats();

        _resultsPanel.addStat("Score", _menuBar.score.ToString("N0"));
        _resultsPanel.addStat("Correct", _stats.correct.ToString("N0"));

        float responseSum = 0.0f;
        foreach (float time in _stats.responseTimes)
        {
            responseSum += time;
        }
        if (_stats.responseTimes.Count > 0)
        {
            responseSum /= _stats.responseTimes.Count;
        }
        // Trimming leading zeros turns 0.75 into .75, while 1.25 stays as it is.
        _resultsPanel.addStat("Avg Response", responseSum.ToString("N2").TrimStart(new char[]{'0'}));
        _resultsPanel.addStat("Rounds Cleared", _stats.roundsCleared.ToString("N0"));

        _resultsPanel.showResults();

        if (_currentSession != null)
        {
            _currentSession.finishGame(_currentLevel, _menuBar.score);
        }
    }

    void onCardFlipped(MatchMakerCard card)
    {
        // Turns that end outside play are ignored: the forced opening flip, when every active card
        // is still listed, and any turn after the game is over.
        if (_currentState != TestState.AwaitingInput && (_flippedCards.Count == _activeCards.Count || _currentState == TestState.GameComplete))
        {
            return;
        }

        // Compares the finished card with the first other turned card showing the same side; a
        // different face in the matching mode is an immediate wrong answer.
        foreach (MatchMakerCard other in _flippedCards)
        {
            //don't compare a card to itself.
            if (other == card)
            {
                continue;
            }

            if (other.state == card.state && card.state == MatchMakerCard.State.FrontFace)
            {
                // Single-sided rounds have empty faces, so an empty name ends the check without a
                // verdict.
                if (card.frontFace == string.Empty || other.frontFace == string.Empty)
                {
                    return;
                }
                if (_currentMode == MatchMode.FrontFace && card.frontFace != other.frontFace)
                {
                    _currentState = TestState.IncorrectAnswer;
                    onScoreEvent(card.gameObject, _currentDifficulty.score.incorrect, true);
                }
                break;
            }
            else if (other.state == card.state && card.state == MatchMakerCard.State.BackFace)
            {
                if(card.backFace == string.Empty || other.backFace == string.Empty)
                {
                    return;
                }
                if (_currentMode == MatchMode.BackFace && card.backFace != other.backFace)
                {
                    _currentState = TestState.IncorrectAnswer;
                    onScoreEvent(card.gameObject, _currentDifficulty.score.incorrect, true);
                }
                break;
            }
        }

        // Once the attempt is full, every card is checked against the first; a card still turning
        // counts as not flipped and is skipped.
        if (_currentState == TestState.AwaitingInput && _flippedCards.Count == _currentDifficulty.matchingCards)
        {
            bool allFlipped = true;
            MatchMakerCard firstCard = _flippedCards[0];
            foreach (MatchMakerCard current in _flippedCards)
            {
                if (current == firstCard)
                {
                    continue;
                }
                if (current.state != MatchMakerCard.State.FrontFace && current.state != MatchMakerCard.State.BackFace)
                {
                    continue;
                }
                if (current.state == firstCard.state)
                {
                    if (firstCard.state == MatchMakerCard.State.FrontFace)
                    {
                        if (_currentMode == MatchMode.FrontFace && firstCard.frontFace != current.frontFace)
                        {
                            _currentState = TestState.IncorrectAnswer;
                            onScoreEvent(firstCard.gameObject, _currentDifficulty.score.incorrect, true);
                        }
                    }
                    else if (firstCard.state == MatchMakerCard.State.BackFace && 
                        _currentMode == MatchMode.BackFace && firstCard.backFace != current.backFace)
                    {
                        _currentState = TestState.IncorrectAnswer;
                        onScoreEvent(firstCard.gameObject, _currentDifficulty.score.incorrect, true);
                    }
                }
                allFlipped = allFlipped && (current.state == MatchMakerCard.State.FrontFace || 
                                            current.state == MatchMakerCard.State.BackFace);
            }
    
            // If some cards are still turning, the method returns and the last card to finish
            // triggers the verdict.
            if (_currentState == TestState.AwaitingInput)
            {
                if (!allFlipped)
                {
                    return;
                }

                // Matched cards move to _answeredCards, and removing every active card empties the
                // attempt.
                foreach (MatchMakerCard flipped in _flippedCards)
                {
                    _answeredCards.Add(flipped);
                }
                onScoreEvent(card.gameObject, _currentDifficulty.score.correct, true);

                foreach (MatchMakerCard active in _activeCards)
                {
                    _flippedCards.Remove(active);
                }

                _currentState = TestState.CorrectAnswer;
                _stats.correct += 1;
            }
        }

        // Any verdict locks all active cards until gameRunner reopens them.
        if (_currentState != TestState.AwaitingInput)
        {
            foreach (MatchMakerCard current in _activeCards)
            {
                current.allowInput = false;
            }
        }
    }

    /// <summary>
    /// Return value tells the card whether to start its flip; false cancels it.
    /// </summary>
    bool onCardFlippedStart(MatchMakerCard card)
    {
        if (_currentState != TestState.AwaitingInput)
        {
            return false;
        }

        // A full attempt accepts no further cards until gameRunner resolves it.
        if (_flippedCards.Count == _currentDifficulty.matchingCards)
        {
            return false;
        }

        // A card already in the attempt cannot be counted twice.
        if (!_flippedCards.Contains(card))
        {
            _flippedCards.Add(card);
        }
        else
        {
            return false;
        }

        // The card that fills the attempt locks the others so no extra card can turn before the
        // verdict.
        if (_flippedCards.Count == _currentDifficulty.matchingCards)
        {
            foreach (MatchMakerCard current in _activeCards)
            {
                current.allowInput = false;
            }
        }

        _audioPlayer.PlayOneShot(_cardFlipClip);
        return true;
    }

    public void onAllCardsAppeared()
    {
        // Only acts during the fall-off after a solved round: a fully answered grid goes to Idle
        // to build the next round, otherwise the cards are shown again if the info panel is
        // showing.
        if (_currentState == TestState.Transitioning)
        {
            if (_answeredCards.Count == _currentDifficulty.width*_currentDifficulty.height)
            {
                _currentState = TestState.Idle;
            }
            else if (_infoPanel.shown)
            {
                _currentState = TestState.ShowingTest;
            }
        }

    }

    private float startFallOff()
    {
        if (_activeCards.Count >= _cardsToPlayLongClip)
        {
            _audioPlayer.PlayOneShot(_cardsAppearClipLong);
        }
        else
        {
            _audioPlayer.PlayOneShot(_cardsAppearClip);
        }

        float time = 0.0f;
        float delay = 0.0f;
        // Walks the cards from last to first, giving each visible card one more stagger step: with
        // three cards and a 0.1 stagger the delays are 0.1, 0.2 and 0.3.
        for (int i = _cards.Length - 1; i >= 0; --i)
        {
            if (!_cards[i].gameObject.activeSelf) continue;

            delay += _fallTweenDelay;
            // The result is the latest finish, i.e. the longest fall duration plus its delay.
            time = Mathf.Max(time, _cards[i].fallOff(delay));
        }
        return time;
    }

    private void evaluateScore()
    {
        // The level-down check comes first, so reaching both thresholds at once lowers the level.
        if (_stats.currentIncorrect >= _currentDifficulty.score.levelDown)
        {
            _stats.currentCorrect = 0;
            _stats.currentIncorrect = 0;
            // levelDecrease is added, so it lowers the level only when configured as a negative
            // number.
            _currentLevel += _config.levelDecrease;
        }
        else if (_stats.currentCorrect >= _currentDifficulty.score.levelUp)
        {
            _stats.currentCorrect = 0;
            _stats.currentIncorrect = 0;
            _currentLevel += _config.levelIncrease;
        }

        // The level is then clamped to the range 0 to maxLevel.
        if (_currentLevel < 0)
        {
            _currentLevel = 0;
        }

        if (_currentLevel > _config.maxLevel)
        {
            _currentLevel = _config.maxLevel;
        }
    }

    private void calculateCurrentDifficulty()
    {
        _currentLevel = Mathf.Clamp(_currentLevel, 0, _config.maxLevel);
        // Level 5 of a maxLevel of 20 gives 0.25, the blend point between the lowest and highest
        // difficulty.
        float percentMax = (float)_currentLevel/(float)_config.maxLevel;
        _currentDifficulty = DifficultyHelper.AverageFields(_config.lowestDifficulty, _config.highestDifficulty, _config.difficultyWeights, percentMax);
        // The blended level time is rounded with levelTimeRounding so timers land on round values.
        DifficultyHelper.RoundUp(ref _currentDifficulty.levelTime, _config.levelTimeRounding);
    }

    /// <summary>
    /// Per-game counters; currentCorrect and currentIncorrect are streaks for level changes, while
    /// the others feed the results panel.
    /// </summary>
    private class Stats
    {
        public int currentCorrect;
        public int currentIncorrect;
        public int correct;
        public int incorrect;
        public int total;
        public int roundsCleared;

        public List<float> responseTimes;
    }

    /// <summary>
    /// Selects which face, front or back, must match in the current pass.
    /// </summary>
    private enum MatchMode
    {
        FrontFace,
        BackFace,
    };

    /// <summary>
    /// States of the gameRunner loop; the card callbacks set CorrectAnswer and IncorrectAnswer.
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

    [Serializable]
    public class Config : XmlConfig
    {
        [Difficulty(DifficultyAttribute.Difficulty.Lowest)]
        public Difficulty lowestDifficulty;
        [Difficulty(DifficultyAttribute.Difficulty.Highest)]
        public Difficulty highestDifficulty;
        [Difficulty(DifficultyAttribute.Difficulty.Weights)]
        public Weights difficultyWeights;
        [Tooltip("The maximum difficulty level")]
        public int maxLevel;
        [Tooltip("Number of levels to increase once the @Scoring.levelUp is triggered")]
        public int levelIncrease;
        [Tooltip("Number of levels to decrease once the @Scoring.levelDown is triggered")]
        public int levelDecrease;
        [TooltipRange("Maximum @width that cards will be upscaled to @cardSizeLarge", 2, 4)]
        public int cardUpscaleCount;
        [TooltipRange("Size of cards when there is fewer than @cardUpscaleCount", 90, 200)]
        public int cardSizeLarge;
        public string _showCardsMessage;
        public string _findCardsMessage;

        [TooltipRange("Round the averaged time to N seconds", 1.0f, 120.0f)]
        public float levelTimeRounding = 5.0f;
        [TooltipRange("Round the current scoring to multiples of N", 1, 10000)]
        public int levelScoreRounding = 10;
        [Tooltip("Reserve Time to input")]
        public float reserveTime;

        [Serializable]
        public class Difficulty
        {
            [TooltipRange("Columns", 2, 4)]
            public int width;
            [TooltipRange("Rows", 2, 6)]
            public int height;
            [TooltipRange("Percentage chance to have double sided cards", 0.0f, 1.0f)]
            public float doubleSided;
            [TooltipRange("Number of matching cards per deck", 2, 12)]
            public int matchingCards;
            [TooltipRange("Amount of time to show matches before they all flip over", 0.0f, 5.0f)]
            public float showTime;
            [TooltipRange("Amount of time to show wrong answers before they all flip over", 0.0f, 5.0f)]
            public float incorrectShowTime;
            public Scoring score;

            [Tooltip("The total time at the current difficulty level")]
            public float levelTime;
            public int restartRankOffset;

            [Serializable]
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
        }

        [Serializable]
        public class Weights
        {
            public AnimationCurve width;
            public AnimationCurve height;
            public AnimationCurve doubleSided;
            public AnimationCurve matchingCards;
            public AnimationCurve showTime;
            public AnimationCurve incorrectShowTime;
            public Scoring score;
            public AnimationCurve levelTime;
            public AnimationCurve restartRankOffset;

            [Serializable]
            public class Scoring
            {
                public AnimationCurve correct;
                public AnimationCurve incorrect;
                public AnimationCurve levelUp;
                public AnimationCurve levelDown;
            }
        }
    }
}
