/*
 * Runs a timed word game in which a definition is shown and the player pops the soap bubble
 * holding the matching word. Start loads the CSV word list and launches the gameRunner coroutine.
 * That coroutine drives a state machine one step at a time, waiting for the delay each state
 * handler returns; OnPressButton and OnDismissIntro only set fields that the loop reads on its
 * next step. A rank in _currentLevel, moved up and down by answer counts, becomes a blended
 * Difficulty that sets the time, answer count, scoring and the percentile window that questions
 * and distractors are drawn from. Failed questions are queued to return a few rounds later, and
 * the results panel shows score, accuracy, average response time and words read.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;


public class BubbleBabble : GameFramework {
	private const float kFadeTime = 0.25f;
	private const float kDescFadeTime = 0.3f;

	#region Public Vars
	//config
	[HideInInspector]
	public Config _config = null;
	/// <summary>
	/// Recomputed from _currentLevel by calculateCurrentDifficulty, and read by the state handlers
	/// for timing, scoring and question selection.
	/// </summary>
	public Config.Difficulty _currentDifficulty;

	//game objects
	public GameObject _scoreTarget = null;

	#endregion

	#region Internal Stuff

	private State _state = State.Startup; //current state
	private SoapBubble _selectedBubble = null;

	//stats
	private bool _firstTime = true;
	/// <summary>
	/// Seconds of grace after the menu timer reaches zero, during which the current question can
	/// still be answered; refilled from config each time gameRunner starts.
	/// </summary>
	private float _reserveTime;

	private int _correctAnswers = 0;
	private int _incorrectAnswers = 0;
	private int _totalRounds = 0;
	/// <summary>
	/// Wrong picks on the current question; StartRound resets it and StateWrongAnswer compares it
	/// with incorrectsAllowed.
	/// </summary>
	private int _incorrectAnswersThisRound;

	/// <summary>
	/// One entry per answer attempt, right or wrong, averaged for the results panel.
	/// </summary>
	private List<float> responseTimes;
	private int _wordsRead = 0;
	private int _correctOnFirstAttempt;
	private bool _firstAttempt;
	/// <summary>
	/// Progress toward a rank change. Both counters keep counting through mixed answers and are
	/// cleared together only when either one reaches its threshold.
	/// </summary>
	private int _correctCounter;
	private int _incorrectCounter;

	/// <summary>
	/// Gate checked by OnPressButton, so clicks while the bubbles are disabled cannot change state.
	/// </summary>
	private bool _inputAllowed;

	#endregion //Internal Stuff

	#region Extension Code 

	//adds score to current score
	private void AddScore(UnityEngine.Object source, int scoreDelta) {
		// Zero deltas are not reported; nonzero ones are credited to _scoreTarget.
		if (scoreDelta != 0)
			onScoreEvent(_scoreTarget, scoreDelta, true);
	}

	private float StartTime {
		get { return _currentDifficulty.levelTime; }
	}

	private int StartLevel {
		// Questionnaire runs begin at the configured start level; otherwise the rank already held
		// in _currentLevel is kept.
		get { return UserDataManager.instance.inQuestionnaire ? _config.startLevel : _currentLevel; }
	}
		
	/// <summary>
	/// Only active bubbles are touched, so hidden extras stay unclickable.
	/// </summary>
	private void EnableButtons()
	{
		_inputAllowed = true;
		//enable all buttons
		foreach (SoapBubble bubble in _bubbles)
			if (bubble.gameObject.activeSelf)
				bubble.Enable();
	}
	
	private void DisableButtons()
	{
		_inputAllowed = false;
		//disable all buttons
		foreach (SoapBubble bubble in _bubbles)
			if (bubble.gameObject.activeSelf)
				bubble.Disable();
	}
	
	//	gets called when a button is pressed (from button function notify)
	public void OnPressButton(GameObject obj) {

		// The selection is stored even when the press is ignored. The state changes only while
		// awaiting input with input allowed, and gameRunner reacts on its next step.
		_selectedBubble = obj.GetComponent<SoapBubble>();

		if(_selectedBubble != null) {
			//see if we are awaiting input
			if (_state == State.AwaitingInput && _inputAllowed) {
				//see if we found the correct button
				if(_selectedBubble.correct) {
					_state = State.CorrectAnswer;
				} else {
					_state = State.WrongAnswer;
				}
			}
		}
	}

	/// <summary>
	/// Set by the intro dismissal callback and polled every frame by StateIntro.
	/// </summary>
	volatile bool _introFinished = false;
	protected override void OnDismissIntro() {
        base.OnDismissIntro();
        _introFinished = true;
		// Starts the looping ambient clip assigned in Start.
		_audioPlayer.Play ();
	}

	private void OnCorrectAnswer()
	{
		_correctAnswers++;
		// Example: with rankAdjustment.correct at 3, the third correct answer since the counters
		// were last cleared adds rankChange.up to the rank and clears both counters.
		if (++_correctCounter >= _currentDifficulty.rankAdjustment.correct)
		{
			_correctCounter = 0;
			_incorrectCounter = 0;
			ChangeRank(_currentDifficulty.rankChange.up);
		}
	}
	
	private void OnIncorrectAnswer()
	{
		_incorrectAnswers++;
		_incorrectAnswersThisRound++;
		if (++_incorrectCounter >= _currentDifficulty.rankAdjustment.incorrect)
		{
			_incorrectCounter = 0;
			_correctCounter = 0;
			// rankChange.down is added as is, so it lowers the rank only if it is configured
			// negative.
			ChangeRank(_currentDifficulty.rankChange.down);
		}
	}

	private void ChangeRank(int delta)
	{
		// The rank is clamped to 0..maxRank; for example, rank 9 with maxRank 10 and delta +3
		// gives 12, which is stored as 10.
		_currentLevel += delta;
		
		if (_currentLevel < 0)
			_currentLevel = 0;
		
		if (_currentLevel > _config.maxRank)
			_currentLevel = _config.maxRank;
	}

	private void calculateCurrentDifficulty() {
		// Rank as a fraction of maxRank, such as 5 of 10 giving 0.5.
		// DifficultyHelper.AverageFields uses this fraction with the weights to blend the lowest
		// and highest presets.
		float mod = (float)_currentLevel / (float)_config.maxRank;

		_currentDifficulty = DifficultyHelper.AverageFields(_config.lowestDifficulty, _config.highestDifficulty, _config.difficultyWeights, mod);

		// Integer division snaps the time down to a multiple of levelTimeRounding: 97 seconds with
		// rounding 10 gives 97 / 10 = 9, then 9 * 10 = 90.
		_currentDifficulty.levelTime = Mathf.RoundToInt(_currentDifficulty.levelTime) / _config.levelTimeRounding * _config.levelTimeRounding;
	}

    #endregion

    /// <summary>
    /// Each line reads answer,type,question, and the split limit of 3 keeps any commas inside the
    /// question text. For example, apple,noun,A fruit, often red gives answer apple, type noun and
    /// question "A fruit, often red". Answers are also grouped by type in _wordMap, in file order,
    /// as the pool for distractors.
    /// </summary>
    private void LoadQuestions() {
        //load the questions here
        string[] questionFile = _wordsFile.text.Split(new char[] { '\n' });
        _questions = new List<Question>();
        _wordMap = new Dictionary<string, List<string>>();

        //go through each question and put them all into a list
        foreach (string questionLine in questionFile) {
            //skip blank lines
            if (questionLine == string.Empty)
                continue;

            //split up question and answer and type from the CSV
            string[] result = questionLine.Split(new char[] { ',' }, 3);
            string q = result[2];
            string a = result[0];
            string t = result[1];

            _questions.Add(new Question(q, a, t));

            if (!_wordMap.ContainsKey(t))
                _wordMap.Add(t, new List<string>());
            _wordMap[t].Add(a);
        }
    }

    //this function takes a question and finds suitable answers for the question
    //right answer will always be included
    private List<string> FindAnswersForQuestion(Question question, int numAnswers) {
		// Builds numAnswers empty slots, puts the right answer in one random slot, then fills the
		// rest with distinct words of the same type.
		List<string> answers = new List<string>();
		for(int i=0; i<numAnswers; i++)
			answers.Add(string.Empty);

		answers[UnityEngine.Random.Range(0, numAnswers)] = question.answer;


		// Size of the same-type pool; the percentiles are positions within it in file order.
		float t = _wordMap[question.type].Count;
		int nb = numAnswers - 1;
        float lower = _currentDifficulty.lowestPercentile;
        float upper = _currentDifficulty.highestPercentile;
		int sanity = 0;

		// The sanity cap of 1000 attempts ends the loop even when too few distinct words exist,
		// which leaves those slots empty.
		while (nb > 0 && sanity<1000) {
			int i = UnityEngine.Random.Range (0, numAnswers);
			// If the randomly chosen slot is already filled, this inner loop is skipped and the
			// outer loop picks another slot.
			while(answers[i] == string.Empty && sanity<1000) {
                // Integer Random.Range excludes its maximum: with 200 words and percentiles 0.2 to
                // 0.4, the index is drawn from 40 to 78.
                string s = _wordMap[question.type][UnityEngine.Random.Range((int)(lower * t), (int)(upper * t) - 1)];

                // Contains also rejects the right answer, so the right word appears in only one
                // bubble.
                if (!answers.Contains(s)) {
					answers[i] = s;
					nb--;
				}
				sanity++;
                // Each attempt widens the window by one percent on both sides, clamped to 0..1, so
                // a narrow or exhausted window gradually opens up.
                lower -= 0.01f;
                upper += 0.01f;
                if (lower < 0) lower = 0f;
                if (upper > 1) upper = 1f;
			}
		}

		return answers;
    }

    private Question FindNewQuestion() {
        // Failed questions whose countdown has run out come back first, even though they are
        // already marked used. The loop returns right after Remove, so iteration does not continue
        // over the changed list.
        foreach(Question reused in _reuseQuestions) {
            if(reused.countdown <= 0) {
                _reuseQuestions.Remove(reused);
                return reused;
            }
        }

        //select a random question within the difficulty percentiles
        float l = _currentDifficulty.lowestPercentile;
        float h = _currentDifficulty.highestPercentile;

        if (l < 0) l = 0f;
        if (h > 1) h = 1f;

        // With 300 questions and percentiles 0.1 to 0.3, this gives indices 30 to 88.
        int lower = (int)(_questions.Count * l);
        int upper = (int)(_questions.Count * h);
        int tries = 0;

        //pick a suitable question
        Question q = _questions[UnityEngine.Random.Range(lower, upper-1)];

        // Up to 500 random draws look for an unused question in the window.
        while (q.used && tries<500) {
            q = _questions[UnityEngine.Random.Range(lower, upper-1)];
            tries++;
        }

        // If every draw hit a used question, the window grows by five percent on each side for
        // another 500 draws. After that, the last drawn question is returned even if it was
        // already used.
        if (q.used) {
            l -= 0.05f;
            h += 0.05f;

            if (l < 0) l = 0f;
            if (h > 1) h = 1f;

            lower = (int)(_questions.Count * l);
            upper = (int)(_questions.Count * h);
            tries = 0;

            while (q.used && tries < 500) {
                q = _questions[UnityEngine.Random.Range(lower, upper - 1)];
                tries++;
            }
        }
        q.used = true;

        return q;
    }

    private void StartRound() {
        OnRoundStart();	

        int numAnswers = _currentDifficulty.numAnswers;

        //find a question we haven't used yet
        Question q = FindNewQuestion();
        _currentQuestion = q;

        //go find suitable answers
        List<string> answers = FindAnswersForQuestion(q, numAnswers);

        //setup the UI
        _description.text = q.question;
        _description.color = _descriptionColors[_colorIndex];
        // Cycles through the description colours, wrapping to the first after the last.
        if (++_colorIndex >= _descriptionColors.GetLength(0))
            _colorIndex = 0;
        TweenAlpha alpha = TweenAlpha.Begin(_description.gameObject, kFadeTime, 1.0f);
        alpha.ignoreTimeScale = false;
        // Undoes the shrink played by StateTransitioning, so the new definition appears at full
        // size.
        _definitionScaleTween.ResetToBeginning();
        _definitionScaleTween.enabled = false;
        _description.transform.localScale = Vector3.one;
        _definitionPosTween.ResetToBeginning();
        _definitionPosTween.PlayForward();

        //setup the soap bubbles with the correct answers 
        int i = 0;
        foreach (SoapBubble bubble in _bubbles) {
            // The first numAnswers bubbles get answers in slot order; the rest are hidden.
            if (i < numAnswers) {
                bubble.gameObject.SetActive(true);
                bubble.text = answers[i];
                // Correctness is decided by string equality with the answer, which
                // FindAnswersForQuestion keeps unique.
                bubble.correct = answers[i] == q.answer;
            } else {
                bubble.gameObject.SetActive(false);
            }
            ++i;
        }

        //reposition the bubbles in the grid
        _wordsRead += numAnswers;
        // Repositioning must happen before OnStart, which captures each bubble's grid position as
        // its on-screen target.
        _bubbleGrid.Reposition();

        //start the bubbles
        foreach (SoapBubble bubble in _bubbles) {
            if (bubble.gameObject.activeSelf)
                bubble.OnStart(_config.delayForAnswerAppearance);
        }
        _tubPosTween.delay = _config.delayForAnswerAppearance;
        _tubPosTween.ResetToBeginning();
        _tubPosTween.PlayForward();

        q.used = true;
        _firstAttempt = true;
        _promptBar.enter();

        // Schedules the question sound for when the answers appear; Update plays it.
        _questionClipTime = Time.time + _config.delayForAnswerAppearance;

		_incorrectAnswersThisRound = 0;
    }

	private int _colorIndex;

	#region Overrides

	[ContextMenu ("Save Config Now")]
	protected override void SaveConfig() {
		_config.Save<Config>("bubbleBabbleConfig.xml");
	}
	
	[ContextMenu ("Load Config Now")]
	protected override void LoadConfig() {
		// If Load returns null, the current config is kept.
		Config tmpConfig = _config.Load<Config>("bubbleBabble" + GameFramework.configSuffix, "lowestDifficulty", "highestDifficulty", "difficultyWeights");
		if (tmpConfig != null) _config = tmpConfig;
	}
    #endregion

    #region Game Loop
    /// <summary>
    /// Time at which Update plays the question clip; 0 means nothing is pending.
    /// </summary>
    private float _questionClipTime = 0.0f;

	// Use this for initialization
	void Awake () {
		base.Awake();

		// Resets the UI root fade, so the screen stays at its start value until gameRunner plays
		// the fade.
		TweenAlpha alpha = UnityEngine.Object.FindObjectOfType<UIRoot>().GetComponent<TweenAlpha> ();
		alpha.ResetToBeginning ();
		alpha.enabled = false;
	}

	void Start () {

		// The level is set before StartGame, which applies the restart offset to it.
		_currentLevel = StartLevel;

        _reuseQuestions = new List<Question>();

        foreach (SoapBubble bubble in _bubbles) {
            bubble.Hide(0.0f);
            _description.alpha = 0f;
        }
        _firstTime = true;

        LoadQuestions();

        _promptBar.text = Localization.Get("Prompt_BubbleBabble");

        // Pausing stops the ambient audio; resuming restarts it unless the game is already
        // complete.
        _menuBar.onPauseOrResume += (paused) => {
            if (paused)
                _audioPlayer.Stop();
            else if (_state != State.GameComplete)
                _audioPlayer.Play();
        };

		_audioPlayer.clip = _bubbleAmbientClip;
		_audioPlayer.loop = true;

        StartGame();
    }

    public AudioClip _correctClip;
    public AudioClip _incorrectClip;
    public AudioClip _showQuestionClip;
    public AudioClip _bubbleAmbientClip;
	public AudioClip _endGameClip;  

	public void Update() {
        // Fires once at the scheduled time, then clears the schedule.
        if (_questionClipTime > 0 && Time.time >= _questionClipTime) {
            _audioPlayer.PlayOneShot(_showQuestionClip);
            _questionClipTime = 0;
        }
	}

	public UIPanel _gamePanel = null;

    float StateStartup() {
        //first get the difficulty right
        calculateCurrentDifficulty();
		_menuBar.scoreReset();

        // Only the first game shows the intro; restarts go straight to Idle and set the timer
        // length here.
        _state = _firstTime ? State.Intro : State.Idle;
        if (_state == State.Idle) {
            _menuBar.maxTime = StartTime;
        }

        return 0.0f;
    }

	public UILabel _description;
	public UIGrid _bubbleGrid;

	public SoapBubble[] _bubbles;
	public Color[] _descriptionColors;

	public TextAsset _wordsFile = null;
	private Question _currentQuestion;
	private List<Question> _reuseQuestions;
    private List<Question> _questions;
    private Dictionary<string, List<string>> _wordMap;

    public UISprite _instructionSprite;
	public UILabel _instructionLabel;
	public TweenScale _introPopupScaleTween = null;
	public TweenAlpha _faderAlphaTween = null;
	public TweenPosition _definitionPosTween = null;
	public TweenPosition _tubPosTween = null;
	public TweenScale _definitionScaleTween = null;
	
	IEnumerator StateIntro() {
        _introFinished = false;
		_infoPanel.show();
		// Yields one frame at a time until OnDismissIntro sets the flag.
		while (!_introFinished) {
			yield return 0;
		}
		_menuBar.maxTime = StartTime;
		_state = State.Idle;
        // Gives the description time to fade before the first round.
        yield return new WaitForSeconds(kDescFadeTime);
    }
	
	float StateIdle() {
       	calculateCurrentDifficulty();
		StartRound();
        _state = State.AwaitingInput;
        return 0.0f;
    }

    /// <summary>
    /// Runs every frame while waiting, because it returns a zero delay. The EnableButtons call here
    /// also re-enables the bubbles after a wrong pick.
    /// </summary>
    float StateAwaitingInput() {
        //re-enable buttons
        EnableButtons();

        //see if we ran out of time, if so then we are done
        if (_menuBar.time <= 0.0f) {
            // Once the menu timer reaches zero, reserve time drains by frame time, and the game
            // ends only when it runs out, so the current question can still be answered. After any
            // answer, StateTransitioning ends the game because the timer is still at zero.
            if (_reserveTime <= 0f) {
                //player was too slow, end
                _state = State.GameComplete;
            } else {
                _reserveTime -= Time.deltaTime;
            }
        }
        return 0.0f;
    }

    float StateCorrectAnswer() {
        OnRoundComplete();

        // Stops the ambient loop before the correct-answer sound.
        _audioPlayer.Stop();
        if (_selectedBubble != null) {
            _audioPlayer.PlayOneShot(_correctClip);
            AddScore(_selectedBubble.gameObject, _currentDifficulty.score.correct);
            OnCorrectAnswer();
            // First-attempt credit is given only if no wrong pick was made on this question.
            if (_firstAttempt) 
                ++_correctOnFirstAttempt;

            _selectedBubble.OnCorrectChoice();
        }

        //jump to the end state
        _state = State.Transitioning;
        return 0.0f;
    }

    float StateWrongAnswer() {
		// Returned as the delay before AwaitingInput re-enables the bubbles.
		float wait = _config.waitAfterWrongAnswer;
        if (_selectedBubble != null) {
            _audioPlayer.PlayOneShot(_incorrectClip);
            AddScore(_selectedBubble.gameObject, _currentDifficulty.score.incorrect);
            OnIncorrectAnswer();

            _selectedBubble.OnIncorrectChoice();
            _firstAttempt = false;
            // Cleared so that later steps do not act on this bubble again.
            _selectedBubble = null;

            DisableButtons();
        }

		// Example: with incorrectsAllowed at 2, the third wrong pick fails the round. The question
		// is queued with countdown 5. This round's decrement in StateTransitioning and four more
		// rounds bring it to zero, so it returns five rounds later.
		if (_incorrectAnswersThisRound > _currentDifficulty.incorrectsAllowed) {
			OnRoundFailed();
			Question q = _currentQuestion;
			q.countdown = 5;
			q.correctCount = 0;
			_reuseQuestions.Add (q);
			_state = State.Transitioning;
			// No wrong-answer pause before moving on.
			wait = 0f;
		} else
			_state = State.AwaitingInput;


		return wait;
    }

    float StateTransitioning() {
        //look forward!
        foreach (Question q in _reuseQuestions) {
            q.countdown--;
        }

        float wait;
        wait = _config.waitAfterRightAnswer;

        TweenAlpha alpha = TweenAlpha.Begin(_description.gameObject, 0.5f, 0.0f);
        alpha.ignoreTimeScale = false;
        // The 0.5 second fade is timed to end when the wait does: with a wait of 1.5, it begins
        // after 1.0 seconds.
        alpha.delay = wait - 0.5f;

        _definitionScaleTween.ResetToBeginning();
        _definitionScaleTween.PlayForward();
        foreach (SoapBubble bubble in _bubbles) {
            bubble.OnDismiss();
        }

        DisableButtons();

        // Timer expiry is checked here only between rounds, not in the middle of a question.
        if (_menuBar.time <= 0) {
            _state = State.GameComplete;
        } else {
            _state = State.Idle;
        }
        return wait;
    }

    float StateComplete() {
        OnRoundEndGameOver();

        TweenAlpha alpha = TweenAlpha.Begin(_gamePanel.gameObject, kFadeTime, 0.0f);
        alpha.ignoreTimeScale = false;

        DisableButtons();

        //stop the audio
        _audioPlayer.Stop();

        //check for questionnaire
        if (CheckQuestionnaireContinue()) {
            return float.MaxValue;
        }

        //let them know it's all over
        _audioPlayer.PlayOneShot(_endGameClip);
        if (_resultsPanel != null) {
            _resultsPanel.gameObject.SetActive(true);
            _resultsPanel.resetStats();
            _resultsPanel.addStat("Score", _menuBar.score.ToString("N0"));

            float accuracy = 0f;
			// Guards against a game with no answers; for example, 8 right and 2 wrong give 80%.
			if (_correctAnswers + _incorrectAnswers != 0)
				accuracy = ((float)_correctAnswers / (float)(_correctAnswers + _incorrectAnswers)) * 100;

			_resultsPanel.addStat("Accuracy", accuracy.ToString("N0") +"%");

            float totalTime = 0f;
            foreach(float t in responseTimes) {
                totalTime += t;
            }
            if (responseTimes.Count > 0) 
                totalTime /= (float)responseTimes.Count;

            // The mean response is formatted to two decimals with leading zeros trimmed, so 0.75
            // shows as .75.
            _resultsPanel.addStat("Avg Response", totalTime.ToString("N2").TrimStart(new char[] { '0' }));
            _resultsPanel.addStat("Words Read", _wordsRead.ToString("N0"));

            _resultsPanel.showResults();
        }

        _promptBar.exit();
        _state = State.GameOver;

        return 0.0f;
    }

    IEnumerator gameRunner() {
		// Waits one frame before setup.
		yield return 0;

		//startup!
        calculateCurrentDifficulty();
        _menuBar.time = StartTime;
        _reserveTime = _config.reserveTime;

        TweenAlpha rootTween = FindObjectOfType<UIRoot>().GetComponent<TweenAlpha>();

        rootTween.PlayForward();
        // Waits for the UI root fade-in to finish before the first state runs.
        yield return new WaitForSeconds(rootTween.duration);

        float response = 0.0f;

        //and go!!
        while (_state != State.GameOver) {
            // Each handler returns the seconds to wait before the next step; a zero delay still
            // yields one frame.
            float delay = 0.0f;
            switch (_state) {
                case State.Startup:
                    delay = StateStartup();
                    break;
                case State.Intro:
                    yield return StartCoroutine(StateIntro());
                    break;
                case State.Idle:
                    delay = StateIdle();
                    // Response time is measured from half a second after the round starts.
                    response = Time.time + 0.5f;
                    break;
                case State.AwaitingInput:
                    delay = StateAwaitingInput();
                    break;
                case State.CorrectAnswer:
                    responseTimes.Add(Time.time - response);
                    delay = StateCorrectAnswer();
                    break;
                case State.WrongAnswer:
                    responseTimes.Add(Time.time - response);
                    // After a wrong pick, the next attempt is timed from this moment.
                    response = Time.time;
                    delay = StateWrongAnswer();
                    break;
                case State.Transitioning:
                    // Rounds counted here include failed ones.
                    _totalRounds += 1;
                    delay = StateTransitioning();
                    break;
                case State.GameComplete:
                    delay = StateComplete();
                    break;
				case State.GameOver:
					break;
            }
            yield return new WaitForSeconds(delay);
        }
        // Reports the final level and score once the state reaches GameOver.
        if (_currentSession != null) {
            _currentSession.finishGame(_currentLevel, _menuBar.score);
        }
    }

    public override void RestartGame() {
        // Makes StateStartup skip the intro on this and every later game.
        _firstTime = false;

        foreach (SoapBubble bubble in _bubbles) {
            bubble.Hide(0);
            _description.alpha = 0;
        }

        // Fades the game panel back in after StateComplete faded it out.
        TweenAlpha alpha = TweenAlpha.Begin(_gamePanel.gameObject, BubbleBabble.kFadeTime, 1.0f);
        alpha.ignoreTimeScale = false;

        StartGame();
    }

    void StartGame() {
        //start up the game data
        calculateCurrentDifficulty();
        // The difficulty for the current level supplies restartRankOffset, which
        // ApplyRestartOffset receives along with maxRank. The difficulty is then recomputed for
        // the level it returns.
        _currentLevel = ApplyRestartOffset(_currentLevel, _currentDifficulty.restartRankOffset, _config.maxRank);
        calculateCurrentDifficulty();

        if (_currentSession != null) {
            _currentSession.startGame();
        }

        //reset all the variables
        _selectedBubble = null;
        _correctAnswers = _incorrectAnswers = _incorrectAnswersThisRound = 0;
        _correctCounter = _incorrectCounter = _totalRounds = 0;

        DisableButtons();
        responseTimes = new List<float>();

        _wordsRead = 0;

        //start game thread
        _state = State.Startup;
        // gameRunner begins from the Startup state set just above.
        StartCoroutine(gameRunner());
    }

    /// <summary>
    /// Usual flow: Startup, Intro on the first game, Idle, AwaitingInput, then CorrectAnswer or
    /// WrongAnswer. WrongAnswer loops back to AwaitingInput until there are too many misses. Next
    /// come Transitioning, then Idle or GameComplete, and GameOver ends the runner.
    /// </summary>
    private enum State {
        Startup,
        Intro,
        Idle,
        AwaitingInput,
        CorrectAnswer,
        WrongAnswer,
        Transitioning,
        GameComplete,
        GameOver
    }
    #endregion

    #region Configuration
    /// <summary>
    /// One CSV entry plus per-game state: used marks it as drawn, and countdown holds the rounds
    /// left before a failed question is reused.
    /// </summary>
    private class Question {
        public string question;
        public string answer;
        public string type;
        public bool used;
        public int countdown;
        public int correctCount;

        public Question(string q, string a, string t) {
            // Double quotes are stripped from the question text only.
            question = q.Replace("\"", string.Empty);
            answer = a;
            type = t;
            used = false;
            countdown = 5;
            correctCount = 0;
        }
    }
    /// <summary>
    /// XML-loadable settings; the lowest and highest Difficulty presets are blended by rank using
    /// Weights.
    /// </summary>
    [Serializable]
    public class Config : XmlConfig {
		[DifficultyAttribute(DifficultyAttribute.Difficulty.Lowest)]
		public Difficulty lowestDifficulty;
		
		[DifficultyAttribute(DifficultyAttribute.Difficulty.Highest)]
		public Difficulty highestDifficulty;
		
		[DifficultyAttribute(DifficultyAttribute.Difficulty.Weights)]
		public Weights difficultyWeights;
		
		public int maxRank;

		public int levelTimeRounding;
		public int scoreRounding;

		[TooltipRange("Delay before answering again after wrong choice", 0.25f, 2.5f)]
		public float waitAfterWrongAnswer;
		[TooltipRange("Delay at end of round when selecting right choice", 0.25f, 2.5f)]
		public float waitAfterRightAnswer;
        [TooltipRange("How long to wait for answers to appear after showing definition", 0f, 2f)]
        public float delayForAnswerAppearance;

		[Tooltip("Start level for game")]
		public int startLevel;

        [Tooltip("Reserve Time to input")]
        public float reserveTime;

		/// <summary>
		/// One full set of tuning values; calculateCurrentDifficulty blends two of these and then
		/// rounds levelTime.
		/// </summary>
		[Serializable]
		public class Difficulty {
			[TooltipRange("Length of each game in seconds", 10, 600)]
			public int levelTime;
			[TooltipRange("Difficulty Percentile", 0f, 1f)]
			public float lowestPercentile;
			[TooltipRange("Difficulty Percentile", 0f, 1f)]
			public float highestPercentile;
			public Score score;
			public RankAdjustment rankAdjustment;
			public RankChange rankChange;
			[TooltipRange("Answers shown for each question", 2, 6)]
			public int numAnswers;
			[Tooltip("Incorrect answers allowed per round")]
			public int incorrectsAllowed;
            public int restartRankOffset;

			public Difficulty() {
				score = new Score();
				rankAdjustment = new RankAdjustment();
				rankChange = new RankChange();
			}
			
			[Serializable]
			public class Score {
				public int correct;
				public int incorrect;
			};
			
			[Serializable]
			public class RankAdjustment {
				public int correct;
				public int incorrect;
			};
			
			[Serializable]
			public class RankChange {
				public int up;
				public int down;
			};
		} //Difficulty
		
		/// <summary>
		/// Curves mirroring the fields of Difficulty, passed with the rank fraction to
		/// DifficultyHelper.AverageFields.
		/// </summary>
		[Serializable]
		public class Weights {
			public AnimationCurve levelTime;
            public AnimationCurve lowestPercentile;
            public AnimationCurve highestPercentile;
			public Score score;
			public RankAdjustment rankAdjustment;
			public RankChange rankChange;
			public AnimationCurve numAnswers;
			public AnimationCurve incorrectsAllowed;
            public AnimationCurve restartRankOffset;

			[Serializable]
			public class Score {
				public AnimationCurve correct;
				public AnimationCurve incorrect;
			};
			
			[Serializable]
			public class RankAdjustment {
				public AnimationCurve correct;
				public AnimationCurve incorrect;
			};
			
			[Serializable]
			public class RankChange {
				public AnimationCurve up;
				public AnimationCurve down;
			};
		} //Weights
    }
    #endregion
}
