/*
 * Runs a timed shape-and-color detection game: a prompt names a target color and shape, a row of
 * shapes appears, and the player answers whether the target is among them. Start wires up the
 * tweens and audio, and startGame launches the gameRunner coroutine, which steps a TestState
 * machine one state per frame. The button handlers feed answers back through validateAnswer, which
 * switches that state. Each answer moves _currentLevel through evaluateScore, and
 * calculateCurrentDifficulty turns that level into _currentDifficulty by blending the lowest and
 * highest config. Correct answers raise the tower and scroll the background layers, wrong ones
 * lower them, and the outro turns the accumulated scroll into a height score.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class BrickLayer : GameFramework
{
	/// <summary>
	/// Loaded from and saved to brickLayerConfig.xml. A level between 0 and maxLevel picks a point
	/// between lowestDifficulty and highestDifficulty, shaped by difficultyWeights.
	/// </summary>
	[System.Serializable]
	public class Config : XmlConfig
	{
		[System.Serializable]
		public class Difficulty
		{
			[System.Serializable]
			public class Stimulus
			{
				[TooltipRange("Number of stimulus colors, limited by @colorTints", 1, 20)]
				public int colors;
				[TooltipRange("Number of stimulus shapes, limited by @shapeNames", 1, 20)]
				public int shapes;
				[TooltipRange("Percentage chance of matching either correct shape or color", 0, 1)]
				public float decoy;
			}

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

			public Stimulus stimulus;
			[TooltipRange("Number of shapes shown at the same time", 1, 4)]
			public int numStreams;
			[TooltipRange("Length of the precalculated sequence of shapes", 1, 1000)]
			public int sequenceLength;

			public Scoring score;
			[Tooltip("The total time at the current difficulty level")]
			public float levelTime;

			/// <summary>
			/// Passed with the level and maxLevel to ApplyRestartOffset each time startGame runs.
			/// </summary>
			public int restartRankOffset;
		}

		[Tooltip("The height the tower moves each correct answer (for display)")]
		public float towerMoveHeight;

		[Tooltip("The maximum difficulty level")]
		public int maxLevel;

		/// <summary>
		/// Added to _currentLevel as-is by evaluateScore, and the result is then clamped to
		/// 0..maxLevel.
		/// </summary>
		[Tooltip("Number of levels to increase once the @Scoring.levelUp is triggered")]
		public int levelIncrease;
		/// <summary>
		/// Also added, not subtracted, in evaluateScore, so the direction of a level-down comes
		/// from the sign stored here.
		/// </summary>
		[Tooltip("Number of levels to decrease once the @Scoring.levelUp is triggered")]
		public int levelDecrease;
		
		[TooltipRange("Round the averaged time to N seconds", 1.0f, 120.0f)]
		public float levelTimeRounding = 5;
		
		[TooltipRange("Round the current scoring to multiples of N", 1, 10000)]
		public int levelScoreRounding = 10;
		
		
		/// <summary>
		/// One curve per Difficulty field, handed to DifficultyHelper.AverageFields together with
		/// the two endpoint difficulties.
		/// </summary>
		[System.Serializable]
		public class Weights
		{
			[System.Serializable]
			public class Stimulus
			{
				public AnimationCurve colors;
				public AnimationCurve shapes;
				public AnimationCurve decoy;
			}
			
			[System.Serializable]
			public class Scoring
			{
				public AnimationCurve correct;
				public AnimationCurve incorrect;
				public AnimationCurve levelUp;
				public AnimationCurve levelDown;
			}


			public Stimulus stimulus;
			public AnimationCurve numStreams;
			public AnimationCurve sequenceLength;
			
			public Scoring score;
			public AnimationCurve levelTime;

			public AnimationCurve restartRankOffset;
		}


		[Difficulty(DifficultyAttribute.Difficulty.Lowest)]
		public Difficulty lowestDifficulty;

		[Difficulty(DifficultyAttribute.Difficulty.Highest)]
		public Difficulty highestDifficulty;
		[Difficulty(DifficultyAttribute.Difficulty.Weights)]
		public Weights difficultyWeights;
	}

	[HideInInspector]
	public Config _config;

	/// <summary>
	/// Recomputed from _currentLevel by calculateCurrentDifficulty. Every spawning, timing and
	/// scoring step reads this blended copy.
	/// </summary>
	public Config.Difficulty _currentDifficulty;

	/// <summary>
	/// These lists share indices with _colorTints and the stimulus subsets, so a color index must
	/// be valid in both _colorNames and _colorTints.
	/// </summary>
	public string[] _shapeNames;
	public string[] _colorNames;
	
	public Color[] _colorTints;
	public Color[] _colorBorders;

	public string _correctAnswerPrefix;

	UIGrid _shapeGrid;
	/// <summary>
	/// One slot per possible stream. Only the first numStreams slots are activated on each trial.
	/// </summary>
	BrickLayerShape[] _shapes;
	
	public UISprite _tower;
	TweenPosition _towerTween;

	/// <summary>
	/// _towerTweenAdvance is one step of tower travel: the foreground height times _factor, so
	/// tower moves and layer scrolling use the same units.
	/// </summary>
	Vector3 _towerTweenStart;
	Vector3 _towerTweenAdvance;

	TweenPosition _scoreTweenOut;
	TweenPosition _scoreTweenDown;
	UILabel _scoreLabel;

	public TweenPosition _buttonsTween;
	List<TweenAlpha> _buttonsFadeTweens;

	/// <summary>
	/// Distractor pools for the current round: the chosen subsets with the target color and shape
	/// taken out.
	/// </summary>
	List<int> _availableColors;
	List<int> _availableShapes;
	
	List<int> _currentColors;
	List<int> _currentShapes;

	/// <summary>
	/// Marks which trials of a round show the target. _currentSequenceIter counts trials and wraps
	/// modulo the list length.
	/// </summary>
	List<bool> _currentSequence;
	int _currentSequenceIter;

	int _correctColor;
	int _correctShape;
	bool _correctVisible;
	string _currentPrompt;
	
	public BrickLayerLayer _foreground;
	public BrickLayerLayer _midground;
	public BrickLayerLayer _background;
	public BrickLayerBackground _backgroundColor;

	float _fadeTime = 0.1f;
	float _growTime = 0.2f;
	/// <summary>
	/// Fraction of its full scroll a layer moves per step. Since 1/0.013 is about 76.9, 77 net
	/// correct steps carry the layers from 0 to the clamp at 1.
	/// </summary>
	float _factor = 0.013f;

	/// <summary>
	/// Starting is the zero member, so a fresh component begins in Starting and the state check in
	/// startGame passes on the first call.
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
	bool _paused;
	Stats _stats;
	
	public AudioClip _correctClip,
					 _incorrectClip,
					 _gameOverClip,
					 _shapesAppearClip,
					 _ambientClip,
					 _countClip;

	public TweenAlpha[] _resultsTweens;

    [ContextMenu("Save Config Now")]
    protected override void SaveConfig()
    {
        _config.Save<Config>("brickLayerConfig.xml");
    }

    [ContextMenu("Load Config Now")]
    protected override void LoadConfig()
    {
		// The extra names list the Config fields given to Load. A null result leaves the
		// serialized inspector config in place.
		var tconfig = _config.Load<Config>("brickLayerConfig.xml", "lowestDifficulty", "highestDifficulty", "difficultyWeights");

        if (tconfig != null)
        {
            this._config = tconfig;
        }
    }

	/// <summary>
	/// Expects at least one BrickLayerShape in the scene, and the first one's parent must carry the
	/// UIGrid that lays out the slots.
	/// </summary>
	void Start()
	{
		_shapes = FindObjectsOfType<BrickLayerShape>();
        _shapeGrid = _shapes[0].transform.parent.GetComponent<UIGrid>();

		_towerTweenAdvance = new Vector3(0, _foreground.GetComponent<UIWidget>().height * _factor);
		_towerTweenStart = _tower.transform.localPosition;

		_scoreLabel = _tower.GetComponentInChildren<UILabel>();
		// Tween groups tell the tower's TweenPosition components apart: group 0 moves the tower,
		// group 1 slides the score label out, and group 2 drops it during the outro count.
		foreach(var tw in _tower.GetComponentsInChildren<TweenPosition>())
		{
			if(tw.tweenGroup == 0)
				_towerTween = tw;
			else if(tw.tweenGroup == 1)
				_scoreTweenOut = tw;
			else if(tw.tweenGroup == 2)
				_scoreTweenDown = tw;
		}

		foreach (var shape in _shapes)
			shape.gameObject.SetActive(false);

		_paused = false;
        // Resuming restarts the ambient loop unless the game has ended, so ambience doesn't follow
        // the game-over sound. _paused also silences the outro count ticks.
        _menuBar.onPauseOrResume += (bool paused) =>
        {
			if (paused)
			{
				_audioPlayer.Stop();
			}
			else if(_currentState != TestState.GameComplete)
				_audioPlayer.Play();
			_paused = paused;
        };

		_buttonsTween.ResetToBeginning();
		_buttonsFadeTweens = new List<TweenAlpha>();
		// Only answer buttons that carry a TweenAlpha are collected. Their colliders are switched
		// on and off to gate input.
		foreach (var tw in _buttonsTween.GetComponentsInChildren<UIEventTrigger>())
		{
			var fade = tw.GetComponent<TweenAlpha>();
			if(fade != null)
				_buttonsFadeTweens.Add(fade);
		}

		startGame();
	}

	/// <summary>
	/// The level is recalculated and passed through ApplyRestartOffset before the state check.
	/// Fresh Stats and the coroutine are created only from Starting, so a call mid-game changes the
	/// level without launching a second runner.
	/// </summary>
	public void startGame()
	{     
		calculateCurrentDifficulty();
		_currentLevel = ApplyRestartOffset(_currentLevel, _currentDifficulty.restartRankOffset, _config.maxLevel);

		if (_currentState == TestState.Starting)
		{
			if(_currentSession != null)
				_currentSession.startGame();

			_stats = new Stats();
			_stats.responseTimes = new List<float>();

			StartCoroutine(gameRunner());
		}
	}

	public override void RestartGame()
	{
		// Toggling the results tweens hides the panel that the last outro showed, before the state
		// returns to Starting.
		foreach(var tw in _resultsTweens)
			tw.Toggle();
		
		_currentState = TestState.Starting;
		startGame();
	}

	/// <summary>
	/// The runner waits in ShowingInfo after showing the intro panel. Dismissing it here hands
	/// control to Idle and sets the menu bar's maximum time.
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
	/// Prepares a round: picks the color and shape subsets, the visibility sequence and the target,
	/// builds the prompt, and disables the answer buttons until the shapes are shown.
	/// </summary>
	void setupTest()
	{
		_availableColors = new List<int>();
		_availableShapes = new List<int>();

		_currentColors = randomSubset(_currentDifficulty.stimulus.colors, _colorNames.Length);
		_currentShapes = randomSubset(_currentDifficulty.stimulus.shapes, _shapeNames.Length);
		_currentSequence = binarySequence(_currentDifficulty.sequenceLength / 2, _currentDifficulty.sequenceLength);
		_currentSequenceIter = 0;

		_correctColor = randomValue(_currentColors);
		_correctShape = randomValue(_currentShapes);

		string color = _colorNames[_correctColor];
		// Only the first letter is upper-cased, so a color named red becomes Red. An empty name
		// would have no first character.
		color = char.ToUpper(color[0]) + color.Substring(1);
		string shape = _shapeNames[_correctShape];
		shape = char.ToUpper(shape[0]) + shape.Substring(1);
		_currentPrompt = _correctAnswerPrefix + color + " " + shape;

		// The target is removed before the subsets are copied into the distractor pools that
		// spawnShape draws from.
		_currentColors.Remove(_correctColor);
		_currentShapes.Remove(_correctShape);

		foreach (var c in _currentColors)
			_availableColors.Add(c);

		foreach (var s in _currentShapes)
			_availableShapes.Add(s);
		
		_towerTween.duration = _growTime;
		foreach (var fade in _buttonsFadeTweens)
			fade.collider.enabled = false;

		_buttonsTween.PlayForward();
	}

	/// <summary>
	/// Places the target in at most one slot. Each active slot gets the same chance until one takes
	/// it, and the last slot is forced. With numStreams 3 and the target visible, slots 0 and 1
	/// each try with chance 1/3, and slot 2 gets 1.0 if neither took it.
	/// </summary>
	void spawnShapes()
	{
		_correctVisible = _currentSequence[_currentSequenceIter++ % _currentSequence.Count];

		float chance = 0.0f;

		if (_correctVisible && _currentDifficulty.numStreams > 0)
			chance = 1.0f / _currentDifficulty.numStreams;

		for (int i = 0; i < _shapes.Length; ++i)
		{
			_shapes[i].gameObject.SetActive(i < _currentDifficulty.numStreams);
			if(i >= _currentDifficulty.numStreams)
				continue;

			if (chance > 0.0f && i == _currentDifficulty.numStreams - 1)
				chance = 1.0f;

			if(spawnShape(i, chance))
				chance = 0.0f;
			
			_shapes[i].fadeIn(_fadeTime);
		}
        _shapeGrid.repositionNow = true;

		_audioPlayer.PlayOneShot(_shapesAppearClip);
	}

	/// <summary>
	/// Returns true when it placed the target. A chance of 1.0 always places it, since Random.value
	/// never exceeds 1, while a chance of 0 places a distractor unless Random.value is exactly 0.
	/// </summary>
	bool spawnShape(int index, float chance)
	{
		if (chance < Random.value)
		{
			int color = randomValue(_availableColors);
			int shape = randomValue(_availableShapes);

			if (_correctColor == color && _correctShape == shape)
			{
				if (Random.value < 0.5f)
					color = randomValue(_currentColors);
				else
					shape = randomValue(_currentShapes);
			}
			else if (Random.value < _currentDifficulty.stimulus.decoy)
			{
				// With probability decoy, a distractor takes the target's color or its shape, each
				// half the time, making a near-match.
				if (Random.value < 0.5f)
					color = _correctColor;
				else
					shape = _correctShape;
			}
			
			
			_shapes[index].setShape(_shapeNames[shape], _colorTints[color]);
			return false;
		}
		else
		{
			_shapes[index].setShape(_shapeNames[_correctShape], _colorTints[_correctColor]);
		}
		return true;
	}

	/// <summary>
	/// Each pass of the loop handles one state and then yields a frame, so AwaitingInput is polled
	/// every frame until validateAnswer switches the state or the time runs out. After GameComplete
	/// it plays the outro and reports results.
	/// </summary>
	IEnumerator gameRunner()
	{
		yield return 0;

		// Setting from and to both to the start position snaps the tower back to its base on a
		// restart.
		_towerTween.from = _towerTweenStart;
		_towerTween.to = _towerTweenStart;
		_towerTween.ResetToBeginning();
		_towerTween.PlayForward();

        _scoreTweenOut.ResetToBeginning();
		_scoreLabel.text = string.Empty;

		calculateCurrentDifficulty();

        _menuBar.scoreReset();
        _menuBar.time = _currentDifficulty.levelTime;

		float responseTime = 0.0f;

		_audioPlayer.clip = _ambientClip;
		_audioPlayer.loop = true;

		while (_currentState != TestState.GameComplete)
		{
			switch (_currentState)
			{
				case TestState.Starting:
				{
					_currentState = TestState.ShowingInfo;
			
					_infoPanel.show();
				} break;
				case TestState.Idle:
				{
					_audioPlayer.Play();

					calculateCurrentDifficulty();
					setupTest();

					yield return new WaitForSeconds(_promptBar.slowTransition(_currentPrompt, 0.1f, 0.25f));
		
					// Time is checked after the prompt transition, so no round starts once the
					// clock has run out.
					if(_menuBar.time <= 0.0f)
					{
						_currentState = TestState.GameComplete;
					}
					else
						_currentState = TestState.ShowingTest;
				} break;
				case TestState.ShowingTest:
				{
                    spawnShapes();
					yield return new WaitForSeconds(_fadeTime);

					// Buttons are enabled only after the fade-in wait, and the response timer
					// starts at that moment.
					foreach (var button in _buttonsFadeTweens)
						button.collider.enabled = true;

					responseTime = Time.time;
					_currentState = TestState.AwaitingInput;
				} break;
				case TestState.AwaitingInput:
				{
					if(_menuBar.time <= 0.0f)
					{
						_currentState = TestState.GameComplete;
					}
				} break;
				case TestState.CorrectAnswer:
				{
					_stats.responseTimes.Add(Time.time - responseTime);

                    // Below y 60 the tower itself climbs a full step. Above it, the tower bobs up
                    // half a step and back while all layers and the background color scroll by
                    // _factor, so the scenery shows the climb instead.
                    if (_towerTween.transform.localPosition.y < 60.0f)
                    {
                        _towerTween.duration = _growTime;
                        _towerTween.from = _towerTween.transform.localPosition;
                        _towerTween.to = _towerTween.from + _towerTweenAdvance;
                        _towerTween.ResetToBeginning();
                        _towerTween.PlayForward();
						yield return new WaitForSeconds(_growTime / 2.0f);
                    }
                    else
                    {
                        _towerTween.duration = _growTime / 2.0f;
                        _towerTween.from = _towerTween.transform.localPosition;
                        _towerTween.to = _towerTween.from + _towerTweenAdvance / 2;
                        _towerTween.ResetToBeginning();
                        _towerTween.PlayForward();
						yield return new WaitForSeconds(_growTime / 2.0f);

                        _towerTween.duration = _growTime;
                        _towerTween.from = _towerTween.transform.localPosition;
                        _towerTween.to = _towerTween.from - _towerTweenAdvance / 2;
                        _towerTween.ResetToBeginning();
                        _towerTween.PlayForward();

                        _foreground.shift(_growTime, _factor);
                        _midground.shift(_growTime, _factor);
                        _background.shift(_growTime, _factor);

                        _backgroundColor.shift(_growTime, _factor);
                    }

					responseTime = Time.time;
					_currentState = TestState.Transitioning;

				} break;
				case TestState.IncorrectAnswer:
				{
					_stats.responseTimes.Add(Time.time - responseTime);
                    // Mirrors the correct case. While the tower is above y 20, or the scenery has
                    // no scroll left to undo, it drops a full step but never below its start.
                    // Otherwise it dips and returns while the layers scroll back by _factor.
                    if (_towerTween.transform.localPosition.y > 20.0f || _foreground.factor <= 0)
                    {
                        _towerTween.duration = _growTime;
                        _towerTween.from = _towerTween.transform.localPosition;
                        _towerTween.to = _towerTween.from - _towerTweenAdvance;
                        if (_towerTween.to.y < _towerTweenStart.y)
                            _towerTween.to.y = _towerTweenStart.y;

                        _towerTween.ResetToBeginning();
                        _towerTween.PlayForward();

						yield return new WaitForSeconds(_growTime / 2.0f);
					}
                    else
                    {
                        _towerTween.duration = _growTime / 2.0f;
                        _towerTween.from = _towerTween.transform.localPosition;
                        _towerTween.to = _towerTween.from - _towerTweenAdvance / 2;
                        _towerTween.ResetToBeginning();
                        _towerTween.PlayForward();

						yield return new WaitForSeconds(_growTime / 2.0f);

                        _towerTween.duration = _growTime;
                        _towerTween.from = _towerTween.transform.localPosition;
                        _towerTween.to = _towerTween.from + _towerTweenAdvance / 2;
                        _towerTween.ResetToBeginning();
                        _towerTween.PlayForward();

                        _foreground.shift(_growTime, -_factor);
                        _midground.shift(_growTime, -_factor);
                        _background.shift(_growTime, -_factor);

                        _backgroundColor.shift(_growTime, -_factor);
                    }

					responseTime = Time.time;
					_currentState = TestState.Transitioning;

				} break;
				case TestState.Transitioning:
				{
					foreach(var shape in _shapes)
						shape.fadeOut(_fadeTime);

					yield return new WaitForSeconds(_fadeTime);

					// After the fade-out, the game ends on time-out. Once sequenceLength trials
					// are done a new round starts with a fresh prompt; otherwise the next trial is
					// shown.
					if(_menuBar.time <= 0.0f)
					{
						_currentState = TestState.GameComplete;
					}
					else if (_currentSequenceIter >= _currentDifficulty.sequenceLength)
						_currentState = TestState.Idle;
					else
						_currentState = TestState.ShowingTest;

				} break;
			}
			
			// No extra frame is spent after reaching GameComplete, so the outro starts at once.
			if (_currentState != TestState.GameComplete)
				yield return 0;
		}

        //--- outro
		foreach(var shape in _shapes)
			shape.fadeOut(_fadeTime);

		_promptBar.exit();

        _buttonsTween.PlayReverse();
		_audioPlayer.PlayOneShot(_shapesAppearClip);
		_scoreTweenOut.PlayForward();
		_scoreLabel.text = "0 ft";

		yield return new WaitForSeconds(_scoreTweenOut.duration + 0.1f);

		// The foreground's scroll factor stands for all layers, and the outro length grows with
		// it: a factor of 0.26 gives 0.26*10+1 = 3.6 seconds.
		float currentFactor = _foreground.factor;
		float duration = currentFactor * 10 + 1;

		if (currentFactor > 0)
		{
			_foreground.reset(duration);
			_midground.reset(duration);
			_background.reset(duration);
			_backgroundColor.reset(duration);

			_towerTween.duration = duration;
			_towerTween.from = _towerTween.transform.localPosition;
			// currentFactor/_factor converts scroll back into tower steps, e.g. 0.26/0.013 = 20
			// steps. The tower therefore rises by as much as the scenery drops while everything
			// resets.
			_towerTween.to = _towerTween.transform.localPosition + _towerTweenAdvance * (currentFactor / _factor);
			_towerTween.ResetToBeginning();
			_towerTween.PlayForward();
		}

		_scoreTweenDown.duration = duration;
		_scoreTweenDown.to = _scoreTweenDown.from - _towerTweenAdvance * (currentFactor / _factor) - new Vector3(0, _tower.transform.localPosition.y + 160.0f);
		_scoreTweenDown.ResetToBeginning();
		_scoreTweenDown.PlayForward();

		// Counts tower steps: the tower's offset above -160 measured in steps, plus the scrolled
		// steps, rounded and multiplied by towerMoveHeight. With a step of 13, tower y of -134 and
		// factor 0.26, that is 26/13 + 20 = 22 steps.
		float height = (Mathf.RoundToInt((_tower.transform.localPosition.y + 160.0f) / _towerTweenAdvance.y + currentFactor / _factor)) * _config.towerMoveHeight;
		float tempTime = 0.0f;
		// Counts the label up with the score tween's progress for the outro duration, ticking each
		// frame unless paused.
		while (tempTime < duration)
		{
			_scoreLabel.text = ((int)(_scoreTweenDown.tweenFactor * height)).ToString("N0") + " ft";
			if(!_paused)
				_audioPlayer.PlayOneShot(_countClip);
			yield return 0;
			tempTime += Time.deltaTime;
		}

		_scoreLabel.text = height.ToString("N0") + " ft";

		yield return new WaitForSeconds(2.5f);

		foreach(var results in _resultsTweens)
			results.Toggle();

        _audioPlayer.Stop();
		_audioPlayer.PlayOneShot(_gameOverClip);

		_resultsPanel.resetStats();
		_resultsPanel.addStat("Score", _menuBar.score.ToString("N0"));
		_resultsPanel.addStat("Correct", _stats.correct.ToString("N0"));
		// Accuracy stays at zero when no answers were given. For example, 18 correct and 2
		// incorrect give 90%.
		float accuracy = 0.0f;
		if (_stats.correct + _stats.incorrect != 0)
			accuracy = ((float)_stats.correct) / (_stats.incorrect + _stats.correct) * 100.0f;
		_resultsPanel.addStat("Accuracy", accuracy.ToString("N0") + "%");
		_resultsPanel.addStat("Height", height.ToString("N0"));
		_resultsPanel.showResults();

		if(_currentSession != null)
			_currentSession.finishGame(_currentLevel, _menuBar.score);
	}

	public void onCorrectButtonClicked()
	{
		validateAnswer(true);
	}
	
	public void onIncorrectButtonClicked()
	{
		validateAnswer(false);
	}
	
	/// <summary>
	/// Acts only in AwaitingInput, so clicks during animations and repeated clicks are ignored. A
	/// press is correct when it matches whether the target was shown, and a missed answer always
	/// scores as incorrect. The buttons stay disabled until the next trial enables them.
	/// </summary>
	void validateAnswer(bool correctPressed, bool missed = false)
	{
		if (_currentState == TestState.AwaitingInput)
		{
            foreach (var button in _buttonsFadeTweens)
                button.collider.enabled = false;

			if (!missed)
			{
                if ((_correctVisible && correctPressed) || (!_correctVisible && !correctPressed))
                {
                    _audioPlayer.PlayOneShot(_correctClip);
					_stats.correct++; _stats.currentCorrect++;

                    evaluateScore();
                    onScoreEvent(_buttonsTween.gameObject, _currentDifficulty.score.correct);
                    _currentState = TestState.CorrectAnswer;
                    return;
                }
			}
			_audioPlayer.PlayOneShot(_incorrectClip);
			_stats.incorrect++; _stats.currentIncorrect++;

            evaluateScore();
            onScoreEvent(_buttonsTween.gameObject, _currentDifficulty.score.incorrect);
			_currentState = TestState.IncorrectAnswer;
		}
	}

	/// <summary>
	/// Level-down is checked first, so when both counters reach their thresholds the level drops.
	/// Either change resets both counters, which therefore count answers since the last change, not
	/// answers in a row. With levelUp 5, the fifth correct answer since then applies levelIncrease.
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
			_currentLevel = 0;
		if (_currentLevel > _config.maxLevel)
			_currentLevel = _config.maxLevel;
	}

	/// <summary>
	/// Maps the level to t in 0..1, so level 5 of maxLevel 20 gives 0.25. It then blends the lowest
	/// and highest difficulty at t using the weight curves and passes levelTime through
	/// DifficultyHelper.RoundUp with levelTimeRounding.
	/// </summary>
	void calculateCurrentDifficulty()
	{
		_currentLevel = Mathf.Clamp(_currentLevel, 0, _config.maxLevel);
		float t = ((float)(_currentLevel)) / ((float)_config.maxLevel);
		_currentDifficulty = DifficultyHelper.AverageFields(_config.lowestDifficulty, _config.highestDifficulty, _config.difficultyWeights, t);

		DifficultyHelper.RoundUp(ref _currentDifficulty.levelTime, _config.levelTimeRounding);
	}


	/// <summary>
	/// currentCorrect and currentIncorrect count answers since the last level change, while correct
	/// and incorrect are the game totals.
	/// </summary>
	class Stats
	{
		public int currentCorrect;
		public int currentIncorrect;
		
		public int correct;
		public int incorrect;
		public int total;

		public List<float> responseTimes;
	}
}
