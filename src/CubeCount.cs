/*
 * Runs a timed, round-based game: a random stack of cubes is dropped onto a tray, the player picks
 * the cube count from a grid of numeric answers, and the difficulty level moves up or down with
 * the results. One coroutine, gameRunner, drives a state machine held in _currentState. Answer
 * clicks, the intro panel and cube physics callbacks only change that state or a few flags, and
 * the coroutine acts on them in a later frame. Cubes come from a pool built once in Start, and
 * setupTest moves them between _cubesPool and _activeCubes. Difficulty values are recomputed from
 * _currentLevel before each round.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Behaviour for a cube count game.
/// </summary>
public class CubeCount : GameFramework
{
	/// <summary>
	/// Difficulty holds concrete values for one end of the range, and lowestDifficulty and
	/// highestDifficulty give the two ends. Weights holds one curve per matching field, and all
	/// three are passed together to DifficultyHelper.AverageFields.
	/// </summary>
	[Serializable]
	public class Config : XmlConfig
	{
		[Serializable]
		public class Difficulty
		{
			[Serializable]
			public class Field
			{
				public int width, length, height;
				public int minHoles, maxHoles;
				public int multicoloredCubesNumber;
			}

			[Serializable]
			public class Scoring
			{
				public int correct, incorrect;
				public int levelUp, levelDown;
			}

			public Field field;
			public Scoring score;

			[TooltipRange("Length of each game in seconds", 10, 10 * 60)]
			public float levelTime;

			public int restartRankOffset;
		}

		[Serializable]
		public class Weights
		{
			[Serializable]
			public class Field
			{
				public AnimationCurve width, length, height;
				public AnimationCurve minHoles, maxHoles;
				public AnimationCurve multicoloredCubesNumber;
			}

			[Serializable]
			public class Scoring
			{
				public AnimationCurve correct, incorrect;
				public AnimationCurve levelUp, levelDown;
			}

			public Field field;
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

		[Tooltip("The maximum difficulty level")]
		public int maxLevel = 50;

		[Tooltip("Number of levels to increase once the @Scoring.levelUp is triggered")]
		public int levelIncrease;

		[Tooltip("Number of levels to decrease once the @Scoring.levelUp is triggered")]
		public int levelDecrease;
	}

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
	/// currentCorrect and currentIncorrect count answers since the last level change, and
	/// evaluateScore clears them. correct and incorrect are game totals for the report.
	/// currentStreak resets on a wrong answer and picks the correct-answer clip.
	/// </summary>
	[Serializable]
	class Stats
	{
		public int currentCorrect, currentIncorrect;
		public int correct, incorrect, total;
		public List<float> responseTimes;
		public int longestStreak, currentStreak;
	}

	[HideInInspector]
	public Config _config;

	public Config.Difficulty _currentDifficulty;
	private Stats _stats;
	
	private TestState _currentState;

	public Texture[] _cubeTextures;
	public UIGrid _answersGrid;
	public TweenPosition _answersTween;
	private CubeCountAnswer[] _answers;
	private CubeCountAnswer _correctAnswer;
	private CubeCountSpin _spinner;
	public BoxCollider _tray;
	public float _fallTime;

	/// <summary>
	/// Number of active cubes below the settle speed, recounted by onCubeStopped. setupTest resets
	/// it to zero, and gameRunner reads zero as cubes not yet released.
	/// </summary>
	private int _cubesAsleep;
	private Queue<CubeCountCube> _cubesPool;
	private List<CubeCountCube> _activeCubes;

	public AudioClip[] _correctClips;
	public AudioClip _incorrectClip;
	public AudioClip _gameOverClip;
	public AudioClip[] _cubeHitClips; 

	[ContextMenu("Save Config Now")]
	protected override void SaveConfig()
	{
		_config.Save<Config>("cubeCountConfig.xml");
	}

	[ContextMenu("Load Config Now")]
	protected override void LoadConfig()
	{
		Config test = _config.Load<Config>("cubeCountConfig.xml",
			"lowestDifficulty",
			"highestDifficulty",
			"difficultyWeights");

		// The loaded config replaces _config only when Load returns one; otherwise the current
		// values stay.
		if (test != null)
		{
			_config = test;
		}
	}

	// Use this for initialization
	void Start ()
	{
		_promptBar.text = Localization.Get("Prompt_CubeCount");

		// Find the answer options
		_answers = _answersGrid.GetComponentsInChildren<CubeCountAnswer>();
		// Names are zero-padded index strings, so name order matches index order (for example "02"
		// sorts before "10"). The sorted index is the slot that setupTest uses for the correct
		// answer.
		for (int i = 0; i < _answers.Length; ++i)
		{
			_answers[i].name = i.ToString("D2");
		}
		Array.Sort(_answers, (left, right) => left.name.CompareTo(right.name));
		_answersGrid.Reposition();
		_answersTween.ResetToBeginning();

		// Create the cube objects
		_cubesPool = new Queue<CubeCountCube>();
		_activeCubes = new List<CubeCountCube>();
		_spinner = FindObjectOfType<CubeCountSpin>();
		// The one cube already in the scene serves as the template and the first pool entry. The
		// loop starts at 1, so the pool totals twice the highest difficulty's field volume; a 5 by
		// 5 by 5 field gives 250 cubes.
		CubeCountCube cube = FindObjectOfType<CubeCountCube>();
		_cubesPool.Enqueue(cube);

		// Create enough cubes (hidden) for the most complex test
		for (int i = 1; i < _config.highestDifficulty.field.height * _config.highestDifficulty.field.width * _config.highestDifficulty.field.length * 2; ++i)
		{
			_cubesPool.Enqueue(NGUITools.AddChild(cube.transform.parent.gameObject, cube.gameObject).GetComponent<CubeCountCube>());
		}

		foreach (CubeCountCube dupeCube in _cubesPool)
		{
			dupeCube.onCubeHit += onCubeHit;
			dupeCube.onCubeBounced += onCubeBounced;
			dupeCube.onCubeStopped += onCubeStopped;
			dupeCube.gameObject.SetActive(false);
		}

		startGame();
	}

	protected override void OnDismissIntro()
	{
		base.OnDismissIntro();

		// The first round starts only once gameRunner has shown the info panel. Its time limit
		// comes from the difficulty computed in the Starting state.
		if (_currentState == TestState.ShowingInfo)
		{			
			_menuBar.maxTime = _currentDifficulty.levelTime;
			setupTest();
			_currentState = TestState.ShowingTest;
		}
	}

	void startGame()
	{
		// Difficulty is computed first so that the restart offset comes from the current level's
		// values. gameRunner recomputes it in the Starting state after the level has been offset.
		calculateCurrentDifficulty();
		_currentLevel = ApplyRestartOffset(_currentLevel, _currentDifficulty.restartRankOffset, _config.maxLevel);
		_stats = new Stats();
		_stats.responseTimes = new List<float>();

		_currentState = TestState.Starting;

		if (_currentSession != null)
		{
			_currentSession.startGame();
		}

		StartCoroutine(gameRunner());
	}

	public void onAnswerClicked(CubeCountAnswer answer)
	{
		// _activeCubes.Count equals the round's cube count. Only the state changes here;
		// gameRunner scores the answer on its next frame.
		if (answer.answer == _activeCubes.Count)
		{
			// Correct!
			_currentState = TestState.CorrectAnswer;

			// The streak selects an ever-higher clip. Past the end of the array, a random clip
			// from the last third is used; with 9 clips that is index 6, 7 or 8.
			int index = _stats.currentStreak;
			if (index >= _correctClips.Length)
			{
				index = UnityEngine.Random.Range(_correctClips.Length / 3 * 2, _correctClips.Length);
			}

			_audioPlayer.PlayOneShot(_correctClips[index]);
		}
		else
		{
			// Wrong!
			_currentState = TestState.IncorrectAnswer;

			_audioPlayer.PlayOneShot(_incorrectClip);
		}
	}

	private void onCubeHit(CubeCountCube cube, CubeCountCube other, Vector3 velocity)
	{
		// Hit sounds are muted while cubes fall through the disabled tray between rounds.
		if (_currentState == TestState.Transitioning || cube == null)
		{
			return;
		}

		// A collision with something that carries no CubeCountCube plays the first clip in
		// addition to the speed-based one.
		if (other == null)
		{
			_audioPlayer.PlayOneShot(_cubeHitClips[0], 0.5f);
		}

		// The squared relative speed times 0.125 is rounded up, divided by the clip count and
		// clamped. With 4 clips, a squared speed of 40 gives 5 / 4 = clip 1, and 200 gives 25 / 4
		// = 6, clamped to clip 3.
		float magnitude = velocity.sqrMagnitude;
		int index = Mathf.Clamp(Mathf.CeilToInt(magnitude * 0.125f) / _cubeHitClips.Length, 0, _cubeHitClips.Length - 1);
		_audioPlayer.PlayOneShot(_cubeHitClips[index], 0.5f);
	}

	private void onCubeBounced(CubeCountCube cube, CubeCountCube other, Vector3 velocity)
	{
		float magnitude = velocity.sqrMagnitude;
		int index = Mathf.Clamp(Mathf.CeilToInt(magnitude * 0.5f) / _cubeHitClips.Length, 0, _cubeHitClips.Length - 1);
	}

	private void onCubeStopped(CubeCountCube cube, CubeCountCube other, Vector3 velocity)
	{
		// The count is rebuilt on every call because a cube may move again after reporting that it
		// stopped. gameRunner also calls this with null arguments for its periodic check.
		_cubesAsleep = 0;
		foreach (CubeCountCube activeCube in _activeCubes)
		{
			if (activeCube.rigidbody.velocity.sqrMagnitude < 0.1f)
			{
				++_cubesAsleep;
			}
		}

		// Only the first full settle during ShowingTest reveals the answers and allows spinning.
		if (_cubesAsleep == _activeCubes.Count && _currentState == TestState.ShowingTest)
		{
			_spinner.canRotate = true;
			_answersTween.PlayForward();
			_currentState = TestState.AwaitingInput;
		}
	}

	void setupTest()
	{
		// Clear any previous cubes
		foreach (CubeCountCube cube in _activeCubes)
		{
			cube.gameObject.SetActive(false);
			_cubesPool.Enqueue(cube);
		}
		_activeCubes.Clear();

		// Create a randomized cube field
		int fieldWidth = _currentDifficulty.field.width;
		int fieldDepth = _currentDifficulty.field.length;
		int fieldHeight = _currentDifficulty.field.height;

		// Start with a completely filled field
		int fieldCount = 0;
		// Each entry is the column height at that x, y position. The field starts full, so
		// fieldCount starts at width times length times height.
		int[,] field = new int[fieldWidth, fieldDepth];
		for (int x = 0; x < fieldWidth; ++x)
		{
			for (int y = 0; y < fieldDepth; ++y)
			{
				field[x, y] = fieldHeight;
				fieldCount += fieldHeight;
			}
		}

		int minHoles = _currentDifficulty.field.minHoles;
		int maxHoles = _currentDifficulty.field.maxHoles;
		// Random.Range with ints excludes the upper bound, so holes runs from minHoles to maxHoles
		// minus one, or equals minHoles when both are equal.
		int holes = UnityEngine.Random.Range(minHoles, maxHoles);

		int multiCube = _currentDifficulty.field.multicoloredCubesNumber;
		int totalCubes = fieldWidth * fieldHeight * fieldDepth - holes;

		// Make the boundaries to check when removing cubes
		FieldBoundary<int, int, bool>[] boundaries = new FieldBoundary<int, int, bool>[4];
		boundaries[0] = new FieldBoundary<int, int, bool>(fieldWidth - 1, -1, true);
		boundaries[1] = new FieldBoundary<int, int, bool>(fieldWidth - 1, 1, true);
		boundaries[2] = new FieldBoundary<int, int, bool>(fieldDepth - 1, -1, false);
		boundaries[3] = new FieldBoundary<int, int, bool>(fieldDepth - 1, 1, false);

		// Remove cubes until the target cube count is reached
		while (fieldCount > totalCubes)
		{
			int x = UnityEngine.Random.Range(0, fieldWidth);
			int y = UnityEngine.Random.Range(0, fieldDepth);

			int height = field[x, y];

			// Skip empty columns
			if (height <= 0)
			{
				continue;
			}

			bool canRemove = false;
			foreach (FieldBoundary<int, int, bool> boundary in boundaries)
			{
				bool validEdge = true;
				int index = boundary.horizontal ? x + boundary.adjustment : y + boundary.adjustment;
				if (index >= 0 && index <= boundary.limit)
				{
					// Within field boundaries; the neighbouring column must be lower than this one
					int adjacentHeight = boundary.horizontal ? field[index, y] : field[x, index];
					if (adjacentHeight > height - 1)
					{
						validEdge = false;
					}
				}

				if (validEdge == true)
				{
					canRemove = true;
					break;
				}
			}

			if (canRemove)
			{
				field[x, y]--;
				fieldCount--;
			}
		}

		// Create the fallen field
		Vector3 dropZone = new Vector3(-(fieldWidth - 1) * 0.5f, 10, -(fieldDepth - 1) * 0.5f);
		for (int z = 0; z < _currentDifficulty.field.height; ++z)
		{
			for (int x = 0; x < fieldWidth; ++x)
			{
				for (int y = 0; y < fieldDepth; ++y)
				{
					if (z < field[x, y])
					{
						// A cube is dequeued only for z below its column height, so exactly
						// fieldCount cubes become active.
						CubeCountCube cube = _cubesPool.Dequeue();

						cube.name = x.ToString("D2") + " " + z.ToString("D2") + " " + y.ToString("D2");
						
						cube.texture = randomValue(_cubeTextures);

						cube.transform.localPosition = new Vector3(
							dropZone.x + x * 1.01f,
							dropZone.y + _activeCubes.Count * 1.01f,
							dropZone.z + y * 1.01f);
						cube.transform.rotation = Quaternion.identity;

						_activeCubes.Add(cube);
					}
				}
			}
		}

		// goodAnswer is the slot that shows the true count. When the count is not above the slot
		// index, the slot becomes fieldCount - 1. For example, with 4 slots, 2 cubes and slot 3,
		// the slot becomes 1 and the answers read 1, 2, 3, 4.
		int goodAnswer = UnityEngine.Random.Range(0, _answers.Length);
		if (fieldCount <= goodAnswer)
		{
			goodAnswer -= (goodAnswer - fieldCount) + 1;
		}

		// Wrong answers are spaced by a tenth of the count, at least 1. With 27 cubes the step is
		// 2, so slot 1 of 4 gives 25, 27, 29, 31.
		int step = fieldCount / 10;
		if (step == 0)
		{
			step = 1;
		}

		for (int i = 0; i < _answers.Length; ++i)
		{
			_answers[i].answer = fieldCount - (goodAnswer - i) * step;
		}

		// The tray catches the new cubes; Transitioning disables it to drop them. Zeroing
		// _cubesAsleep tells gameRunner to activate the cubes.
		_tray.enabled = true;
		_cubesAsleep = 0;
	}
	
	public override void RestartGame()
	{
		startGame();
	}

	IEnumerator gameRunner()
	{
		yield return null;
		_menuBar.scoreReset();

		float responseTime = 0;
		float stuckCubeTime = 0;
		int asleepAtLastCheck = 0;
		while (_currentState != TestState.GameComplete)
		{
			if (_currentState == TestState.Starting || _currentState == TestState.Idle)
			{
				calculateCurrentDifficulty();
				if (_currentState == TestState.Starting)
				{
					_menuBar.time = _currentDifficulty.levelTime;

					_currentState = TestState.ShowingInfo;
					_infoPanel.show();
				}
				else
				{
					setupTest();
					_currentState = TestState.ShowingTest;
				}
			}
			else if (_currentState == TestState.ShowingTest)
			{
				// While no cube has settled, this keeps activating the cubes and pushes back
				// stuckCubeTime. The 2-second check below therefore starts counting only after a
				// cube comes to rest.
				if (_cubesAsleep == 0)
				{
					stuckCubeTime = Time.time;
					asleepAtLastCheck = 0;

					foreach (CubeCountCube cube in _activeCubes)
					{
						cube.gameObject.SetActive(true);
					}
				}

				// If the cubes have not all settled after 2 seconds, the settle check runs again
				// from here and, once no more cubes settle between checks, the answers are shown
				// anyway, so a cube that never goes below the threshold does not block the round.
				if (Time.time - stuckCubeTime > 2)
				{
					onCubeStopped(null, null, Vector3.zero);
					stuckCubeTime = Time.time;
					if (_currentState == TestState.ShowingTest && _cubesAsleep <= asleepAtLastCheck)
					{
						_spinner.canRotate = true;
						_answersTween.PlayForward();
						_currentState = TestState.AwaitingInput;
					}
					asleepAtLastCheck = _cubesAsleep;
				}

				// Restart the response timer
				responseTime = 0;

			}
			else if (_currentState == TestState.AwaitingInput)
			{
				// responseTime is cleared on every ShowingTest frame, so it records the first
				// frame in which an answer can be chosen.
				if (responseTime == 0)
				{
					responseTime = Time.time;
				}

				// Running out of time while waiting for an answer ends the game without scoring a
				// round.
				if (_menuBar.time <= 0)
				{
					_currentState = TestState.GameComplete;
				}
			}
			else if (_currentState == TestState.CorrectAnswer)
			{
				// evaluateScore may change _currentLevel, which takes effect when the Idle state
				// recomputes the difficulty.
				onScoreEvent(null, _currentDifficulty.score.correct, true);

				_stats.correct++;
				_stats.currentCorrect++;

				_stats.currentStreak++;
				if (_stats.currentStreak > _stats.longestStreak)
				{
					_stats.longestStreak = _stats.currentStreak;
				}

				evaluateScore();
				// Measured from the first AwaitingInput frame to the frame that handles the
				// answer.
				_stats.responseTimes.Add(Time.time - responseTime);
				responseTime = Time.time;

				_currentState = TestState.Transitioning;
			}
			else if (_currentState == TestState.IncorrectAnswer)
			{
				onScoreEvent(null, _currentDifficulty.score.incorrect, true);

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
				// Disabling the tray lets the cubes fall away while the answers slide back. After
				// _fallTime, Idle starts the next round, unless the timer has run out.
				_spinner.canRotate = false;
				_answersTween.PlayReverse();
				_tray.enabled = false;

				yield return new WaitForSeconds(_fallTime);

				if (_menuBar.time <= 0)
				{
					_currentState = TestState.GameComplete;
				}
				else
				{
					_currentState = TestState.Idle;
				}
			}

			// Every state except the end yields a frame, so each loop pass handles one state per
			// frame.
			if (_currentState != TestState.GameComplete)
			{
				yield return null;
			}
		}

		foreach (CubeCountCube cube in _activeCubes)
		{
			cube.gameObject.SetActive(false);
		}

		_promptBar.exit();

		// Play game over sound
		_audioPlayer.PlayOneShot(_gameOverClip);

		// Give report card
		{
			_resultsPanel.resetStats();
			
			_resultsPanel.addStat("Score", _menuBar.score.ToString("N0"));
			_resultsPanel.addStat("Correct", _stats.correct.ToString("N0"));
			
			// With no answers, accuracy stays 0; 3 correct and 1 incorrect give 75%.
			float accuracy = 0;
			if((_stats.correct + _stats.incorrect) != 0)
			{
				accuracy = ((float)_stats.correct / (_stats.incorrect + _stats.correct)) * 100;
			}
			
			_resultsPanel.addStat("Accuracy", accuracy.ToString("N0") + "%");
			_resultsPanel.addStat("Longest Streak", _stats.longestStreak.ToString("N0"));
			
			_resultsPanel.showResults();
		}

		// Report game stats
		if (_currentSession != null)
		{
			_currentSession.finishGame(_currentLevel, _menuBar.score);
		}
	}

	void evaluateScore()
	{
		// The incorrect limit is checked before the correct one. Either limit clears both counters
		// and adds the configured level step, and the level is then clamped to 0 through maxLevel.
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

		// Clamp against level cap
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
		// The level becomes a fraction of maxLevel; level 25 of 50 gives 0.5. That fraction is
		// passed with the lowest, highest and weight settings to DifficultyHelper.AverageFields.
		float percent = (float)_currentLevel / _config.maxLevel;
		_currentDifficulty = DifficultyHelper.AverageFields<Config.Difficulty, Config.Weights>(_config.lowestDifficulty, _config.highestDifficulty, _config.difficultyWeights, percent);
	}
}
