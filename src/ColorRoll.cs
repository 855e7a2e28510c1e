/*
 * Runs a timed color-matching game. Reference balls with colored wedge patterns sit in an answer
 * grid, balls with the same patterns roll along one or more lanes, and the player clicks the
 * answer ball that matches a rolling ball before its roll ends. The gameRunner coroutine advances
 * a state machine once per frame. onAnswerClicked and the lanes' onRollFinished callback report
 * results back through the shared _currentState and _stats. The level rises or falls with counts
 * of correct and incorrect answers, and it sets the difficulty interpolated from the config. Start
 * loads the wedge pattern tables before calling startGame, because setupTest draws patterns from
 * them.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Serialization;

/// <summary>
/// One ball's wedge layout: a list of indices into the round's active colors, one entry per wedge.
/// </summary>
[System.Serializable]
public class ColorPattern {
	public List<int> sequence;

	public ColorPattern () {
		sequence = new List<int>(); 
	}

	public int this[int index] {
		get {
			return sequence[index];
		}		
	}
}

/// <summary>
/// Every stored pattern for one color count. Start reads arrays of these from XML, and setupTest
/// indexes them by wedge count and then by color count.
/// </summary>
[System.Serializable]
public class CachedCombination {
	public int numColors;
	//https://gamedevelopment.tutsplus.com/tutorials/xml-data-binding--gamedev-282
	[SerializeField]
	public List<ColorPattern> combinations;
	
	public CachedCombination() {
		combinations = new List<ColorPattern>();
		numColors = 0;
	}
	public CachedCombination(int numColors) {
		this.numColors = numColors;
		combinations = new List<ColorPattern>();
	}
	/// <summary>
	/// Declared without override, so it hides object.ToString and runs only when called through a
	/// CachedCombination reference. It reports 0 combinations when the list is null.
	/// </summary>
	public string ToString() {
		return "colors: " + numColors + ", combinations: " + ((combinations != null) ? combinations.Count : 0);
	}
}

public class ColorRoll : GameFramework {
	/// <summary>
	/// Starting and Idle both build a new round, and only Starting also plays the intro tweens.
	/// Transitioning waits until every lane has stopped, then onRollFinished moves to Idle.
	/// </summary>
	private enum TestState {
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

	// Do not add comments to the config file.
	[System.Serializable]
	public class Config : GameFramework.XmlConfig
	{
		/// <summary>
		/// calculateCurrentDifficulty blends lowestDifficulty and highestDifficulty field by field,
		/// using the matching difficultyWeights curves, at the fraction currentLevel / maxLevel.
		/// </summary>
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
		[Tooltip("Start level for game")]
		public int startLevel;
		[TooltipRange("Round the averaged time to N seconds", 1f, 120f)]
		public float levelTimeRounding = 5f;
		[TooltipRange("Round the current scoring to multiples of N", 1, 10000)]
		public int levelScoreRounding = 10;

		[System.Serializable]
		public class Difficulty
		{
			[TooltipRange("Number of lanes or rows", 1, 5)]
			public int lanes;
			[TooltipRange("Number of possible shapes shown", 1, 24)]
			public int shapes;
			[TooltipRange("Number of active colors chosen from the palette", 3, 6)]
			public int colors;
			[TooltipRange("Minimum number of slices", 2, 8)]
			public int minWedges;
			[TooltipRange("Maximum number of slices", 2, 8)]
			public int maxWedges;
			[TooltipRange("Total time a shape will be rolling", 0f, 10f)]
			public float rollSpeed;
			[TooltipRange("0 - disallow, 1- allow", 0, 1)]
			public int allowInverse;
			[TooltipRange("Amount of time to display the answers before rolling starts", 0, 10)]
			public float displayTime;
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
			};
			public Scoring score;
			[Tooltip("The total time at the current difficulty level")]
			public float levelTime;

			/// <summary>
			/// startGame passes this, together with the current level and maxLevel, to
			/// ApplyRestartOffset to pick the level the new game starts at.
			/// </summary>
			public int restartRankOffset;
		}

		/// <summary>
		/// Holds one curve per Difficulty field under the same name, handed to
		/// DifficultyHelper.AverageFields alongside the two Difficulty settings.
		/// </summary>
		[System.Serializable]
		public class Weights
		{
			public AnimationCurve lanes;
			public AnimationCurve shapes;
			public AnimationCurve colors;
			public AnimationCurve minWedges;
			public AnimationCurve maxWedges;
			public AnimationCurve rollSpeed;
			public AnimationCurve allowInverse;
			public AnimationCurve displayTime;
			[System.Serializable]
			public class Scoring
			{
				public AnimationCurve correct;
				public AnimationCurve incorrect;
				public AnimationCurve levelUp;
				public AnimationCurve levelDown;
			};
			public Scoring score;
			public AnimationCurve levelTime;
			public AnimationCurve restartRankOffset;
		}

	}

	[HideInInspector]
	public Config _config;

	#region Fields
	// config is dynamic by nature so that we can increase difficulty as the test progresses
	public Config.Difficulty _currentDifficulty;

	/// <summary>
	/// The full palette; each round picks _currentDifficulty.colors of these, and pattern indices
	/// refer to that subset, not to this array.
	/// </summary>
	public Color[] _wedgeColors;

	public UIGrid _answerGrid;
	/// <summary>
	/// Played forward to bring the answer balls in, and reversed when the level changes.
	/// </summary>
	TweenPosition _answerGridTween;
	ColorRollBall[] _answerBalls;

	public TweenPosition _answerTween;
	/// <summary>
	/// The second TweenPosition on the _answerTween object; it nudges the answer panel 5 units
	/// right each time a roll is missed.
	/// </summary>
	TweenPosition _missedAnswerTween;

	public UIGrid _lanesGrid;
	ColorRollLane[] _lanes;
	Color[] _laneColors;
	float _defaultLaneHeight;
	// reduce the height of the grid before increasing the height
	float _maxLaneHeight;
	// gets adjusted when lane count increases to 5
	float _defaultLaneWidth;

	List<Color> _activeColors;
	/// <summary>
	/// The candidate pool for one round; setupTest removes every pattern it draws, so no pattern
	/// appears twice among the answers.
	/// </summary>
	List<ColorPattern> _activePatterns;
	/// <summary>
	/// The sequences shown on the active answer balls; every lane ball is drawn from this list, so
	/// each rolling ball has a matching answer.
	/// </summary>
	List<int[]> _currentShapes;
	/// <summary>
	/// Indexed as [wedge count][color count]; entry 0 is never loaded.
	/// </summary>
	CachedCombination[][] _allWedgePatterns;
	[Tooltip("Data files for each range of wedge pieces.  First entry is never used (can't have 1 slice)")]
	public TextAsset[] _allWedgeData;

	/// <summary>
	/// Shared by gameRunner, onAnswerClicked, onRollFinished and the pause handler; the handlers
	/// check it to ignore input outside the right phase.
	/// </summary>
	TestState _currentState;
	#endregion

	#region Session Stats
	/// <summary>
	/// currentCorrect and currentIncorrect are zeroed every round and on each level change, and are
	/// compared against levelUp and levelDown. The other counters and responseTimes cover the whole
	/// game and feed the results panel.
	/// </summary>
	class Stats {
		// number of ball clicks at the moment
		public int currentCorrect;
		// number of clicks on the wrong sprite
		public int currentIncorrect;
		public int correct;
		public int incorrect;
		public int total;
		public List<float> responseTimes;
		public int currentStreak;
		public int longestStreak;
	};
	Stats _stats;
	#endregion

	#region Audio
	public AudioClip[] _correctClips;
	public AudioClip[] _shortClips;
	public AudioClip _incorrectClip;
	public AudioClip _gameOverClip;
	public AudioClip _startRollClip;
	public AudioClip _stageClearClip;

	/// <summary>
	/// The number of hits waiting for soundQueue to play; it grows on each correct lane match and
	/// goes back to 0 when the queue finishes.
	/// </summary>
	int _clipCount;
	bool _clipsPlaying;
	#endregion

	[ContextMenu("Save Config Now")]
	protected override void SaveConfig()
	{
		_config.Save<Config>("colorRollConfig.xml");
	}

	[ContextMenu("Load Config Now")]
	protected override void LoadConfig() {
		Config loaded = _config.Load<Config>("colorRoll" + configSuffix,
		                                     "lowestDifficulty",
		                                     "highestDifficulty",
		                                     "difficultyWeights");
		// A failed load leaves the current config in place.
		if (loaded != null) {
			_config = loaded;
		}
	}

	/// <summary>
	/// While a questionnaire is active this gives the configured start level; otherwise it gives
	/// the level reached so far.
	/// </summary>
	int StartLevel
	{
		get
		{
			if (UserDataManager.instance.inQuestionnaire)
			{
				return _config.startLevel;
			}
			else
			{
				return _currentLevel;
			}
		}
	}

	public Color[] wedgeColors {
		get {
			// Returns a copy of the active colors; ColorRollExplosion indexes it with the digits
			// of a ball's colorData.
			return _activeColors.ToArray();
		}
	}

	// Use this for initialization
	void Start () {
		// Index i holds the patterns with i wedges. The loop starts at 1, so entry 0 stays null.
		_allWedgePatterns = new CachedCombination[_allWedgeData.Length][];

		//based off example on https://stackoverflow.com/questions/8518569/xmlserializer-with-utf8-encoding-error
		for (int i = 1; i < _allWedgeData.Length && i < _allWedgePatterns.Length; ++i) { 
			_allWedgePatterns[i] = new XmlSerializer(typeof(CachedCombination[])).Deserialize(new MemoryStream(_allWedgeData[i].bytes)) as CachedCombination[]; 
		} 

		_answerGridTween = _answerGrid.GetComponent<TweenPosition>();
		// make it relative
		_answerTween.from = _answerTween.transform.localPosition + _answerTween.from - _answerTween.to;
		_answerTween.to = _answerTween.transform.localPosition;
		_answerTween.Sample(0, false);

		// Relies on the panel object carrying at least two TweenPosition components; the second
		// one is the miss shake.
		_missedAnswerTween = _answerTween.GetComponents<TweenPosition>()[1];
		_missedAnswerTween.from = _answerTween.to;
		_missedAnswerTween.to = _answerTween.to + new Vector3(5, 0, 0);

		_answerBalls = _answerGrid.GetComponentsInChildren<ColorRollBall>();

		for (int i = 0; i < _answerBalls.Length; i++) {
			_answerBalls[i].name = "ball " + (i+1);
			_answerBalls[i].gameObject.SetActive(false);
		}

		_lanes = _lanesGrid.GetComponentsInChildren<ColorRollLane>();
		_defaultLaneHeight = _lanesGrid.cellHeight;
		// For example, a grid 400 units tall with 4 lanes gives setupLanes a cellHeight of 100.
		_maxLaneHeight = Mathf.Round(NGUIMath.CalculateRelativeWidgetBounds(_lanesGrid.transform).extents.y*2);
		_defaultLaneWidth = Mathf.RoundToInt(NGUIMath.CalculateRelativeWidgetBounds(_lanesGrid.transform).extents.x*2);

		for (int i = 0; i < _lanes.Length; i++) {
			// Lanes and their balls are numbered in reverse child order, so the first child
			// becomes "lane N".
			_lanes[i].name = "lane " + (_lanes.Length-i);
			_lanes[i]._ball.name = "ball " + (_lanes.Length-i);
			// Subscribed once here; startGame does not subscribe again, so a restart does not
			// double the callbacks.
			_lanes[i].onRollFinished += onRollFinished;
			_lanes[i]._ball.gameObject.SetActive(false);
			_lanes[i].gameObject.SetActive(false);
		}

		//audio prompt
		_promptBar.text = Localization.Get("Prompt_ColorRoll");

		_audioPlayer.clip = _startRollClip;
		_audioPlayer.loop = true;
		// The rolling loop clip plays only while balls roll, so resuming restarts it only in
		// AwaitingInput.
		_menuBar.onPauseOrResume += delegate(bool paused) {
			if (paused) {
				_audioPlayer.Pause();
			} else {
				if (_currentState == TestState.AwaitingInput)
					_audioPlayer.Play();
			}
		};

		startGame();
	}

	public override void RestartGame()
	{
		// Ignored until the game is over, so a second gameRunner cannot start while one is
		// running.
		if (_currentState == TestState.GameComplete)
		{
			startGame();
		}
	}

	protected override void OnDismissIntro()
	{
		base.OnDismissIntro();

		// gameRunner spins in ShowingInfo, which no branch handles, until dismissing the intro
		// sets Starting and builds the first round.
		if (_currentState == TestState.ShowingInfo)
		{
			_menuBar.maxTime = _currentDifficulty.levelTime;
			_currentState = TestState.Starting;
		}
	}

	void startGame() {
		// The difficulty is computed first, so restartRankOffset comes from the current level.
		calculateCurrentDifficulty();
		_currentLevel = ApplyRestartOffset(_currentLevel, _currentDifficulty.restartRankOffset, _config.maxLevel);

		if (_currentSession != null)
		{
			_currentSession.startGame();
		}

		_clipCount = 0;
		_clipsPlaying = false;

		_stats = new Stats();
		_stats.responseTimes = new List<float>();

		_currentState = TestState.Starting;
		StartCoroutine(gameRunner());
	}

	/// <summary>
	/// Builds colorData as the color indices joined as digits; pattern {2,0,3} gives "203". Clicks
	/// and misses compare these strings, and clearWedges empties the string first.
	/// </summary>
	void setupBall(ColorRollBall ball, int[] colorPattern) {
		ball.clearWedges();
		foreach (int c in colorPattern) {
			ball.addWedge(_activeColors[c]);
			ball.colorData+=c;
		}
	}

	void setupTest() {
		// # of active colors is defined by the current difficulty
		_activeColors = new List<Color>();
		_activeColors = randomSubset(_currentDifficulty.colors, _wedgeColors);

		// build pattern list based on active colors, or simply add ALL possible combinations?
		_activePatterns = new List<ColorPattern>();
		// Collects every pattern from minWedges to maxWedges wedges, for color counts 1 through
		// colors, which are stored at j+1.
		for (int i = _currentDifficulty.minWedges; i <= _currentDifficulty.maxWedges; i++) {
			// active colors we need, the index is offset by 1 - the array profile doesn't have a no-colors entry
			// {colors, sequence[]}
			for (int j = 0; j < _currentDifficulty.colors; j++) {
				if (_allWedgePatterns[i] != null && _allWedgePatterns[i][j] != null) {
					_activePatterns.AddRange (_allWedgePatterns[i][j+1].combinations);
				}
			}
		}

		// build pattern list based on active colors, or simply add ALL possible combinations?
		bool restart = false;
		_currentShapes = new List<int[]>();
		// Draws patterns at random without replacement until there are as many answer shapes as
		// shapes.
		for (int i = 0; i < _currentDifficulty.shapes; i++) {
			// random pattern sequence semi-based on wedge counts
			int randomPattern = Random.Range(0, _activePatterns.Count);

			bool add = true;
			// remove ColorPatterns that are inverse
			if (_currentDifficulty.allowInverse==0) {
				foreach (int[] sequence in _currentShapes) {
					List<int> snew = new List<int>(sequence);
					// sort both lists
					List<int> sold = new List<int>(_activePatterns[randomPattern].sequence.ToArray());
					snew.Sort();
					sold.Sort();
					if (snew.ToArray().SequenceEqual(sold.ToArray())) {
						add = false;
						break;
					}
				}
			}
			if (add) {
				_currentShapes.Add(_activePatterns[randomPattern].sequence.ToArray());
				_activePatterns.RemoveAt(randomPattern);
			} else {
				// not a shape we can keep, did not allow inverses
				_activePatterns.RemoveAt(randomPattern);
				i--;
			}

			// If the pool empties before every slot is filled, restart is set and i jumps past the
			// end to stop the loop.
			if (_activePatterns.Count () == 0 && (i+1) < _currentDifficulty.shapes) {
				restart = true;
				i = _currentDifficulty.shapes;
			}
		}
		//hack - if the shape count == 0 error
		if (restart) {
			_currentDifficulty.minWedges--;
			setupTest();
			return;
		}

		//expected to be same dimensions
		for (int i = 0; i < _answerBalls.Length; i++) {
			if (i < _currentDifficulty.shapes) {
				_answerBalls[i].gameObject.SetActive(true);
				setupBall(_answerBalls[i], _currentShapes[i]);
			} else {
				_answerBalls[i].gameObject.SetActive(false);
			}
		}

		// The grid is laid out after the balls are activated, so the positions read below are
		// final.
		_answerGrid.Reposition();

		// ResetToBeginning with .from set proves too problematic to figure out
		for (int i = 0; i < _answerBalls.Length; i++) {
			TweenPosition tween = _answerBalls[i].GetComponent<TweenPosition>();
			tween.from = _answerBalls[i].transform.localPosition;
			tween.to = _answerBalls[i].transform.localPosition + new Vector3(5, 0);
		}
	}

	void setupLanes() {
		// For example, with _maxLaneHeight 400 and 3 lanes, each cell is 133 high.
		_lanesGrid.cellHeight = Mathf.RoundToInt(_maxLaneHeight / _currentDifficulty.lanes);

		for (int i = 0; i < _lanes.Length; i++) {
			if (i < _currentDifficulty.lanes) {
				ColorRollLane lane = _lanes[i];
				lane.gameObject.SetActive(true);
				lane.reset();
				lane.width = Mathf.RoundToInt(_defaultLaneWidth);
				lane.height = Mathf.RoundToInt(_lanesGrid.cellHeight);
				// rollSpeed is used directly as the number of seconds one roll takes.
				lane._laneTween.duration = _currentDifficulty.rollSpeed;
			}
		}

		_lanesGrid.Reposition();

		for (int i = 0; i < _currentDifficulty.lanes; i++) {
			_lanes[i].visible = true;
		}
	}

	/// <summary>
	/// Waits one frame, shows the info panel, then steps the state machine once per frame until
	/// GameComplete.
	/// </summary>
	IEnumerator gameRunner() {
		yield return 0;

		calculateCurrentDifficulty();
		_menuBar.time = _currentDifficulty.levelTime;
		_menuBar.scoreReset();
		_currentState = TestState.ShowingInfo;
		_infoPanel.show();

		while (_currentState != TestState.GameComplete) {
			if (_currentState == TestState.Starting || _currentState == TestState.Idle) {
				_stats.currentCorrect = 0;
				_stats.currentIncorrect = 0;
				calculateCurrentDifficulty();
				setupTest();
				setupLanes();

				if (_currentState == TestState.Starting) {
					// Intro only: enters the prompt, sets the active lanes' TweenHeight to full,
					// and waits while the answer panel slides in.
					_promptBar.enter();
					for (int i = 0; i < _currentDifficulty.lanes; i++) {
						_lanes[i].GetComponent<TweenHeight>().tweenFactor = 1;
					}
					_answerTween.PlayForward();
					
					yield return new WaitForSeconds(_answerTween.duration);
				}
				_answerGridTween.PlayForward();

				//wait for just show answers, then begin rolling
				if (_currentState == TestState.Starting) {
					yield return new WaitForSeconds(_lanes[0].GetComponent<TweenPosition>().duration);
				}

				// Gives the player displayTime seconds to study the answers before any ball rolls.
				yield return new WaitForSeconds(_currentDifficulty.displayTime);

				//setup the shapes to spin...
				for (int i = 0; i < _currentDifficulty.lanes; i++) {
					_lanes[i]._ball.gameObject.SetActive(true);
					// age is reset so a response time measures from the start of this roll.
					setupBall(_lanes[i]._ball, _currentShapes[Random.Range(0, _currentShapes.Count)]);
					_lanes[i]._laneTween.ResetToBeginning();
					_lanes[i]._ball.transform.localPosition = _lanes[i]._laneTween.transform.localPosition;
					_lanes[i]._ball.age = 0;
				}
				_currentState = TestState.ShowingTest;
			}
			else if (_currentState == TestState.ShowingTest) {
				// Rolling starts only if time remains; otherwise the game ends here.
				if (_menuBar.time > 0) {
					for (int i = 0; i < _currentDifficulty.lanes; i++) {
						_lanes[i].startRoll();
					}
					_audioPlayer.Play();
					_currentState = TestState.AwaitingInput;
				} else {
					_currentState = TestState.GameComplete;
				}
			}
			else if (_currentState == TestState.AwaitingInput) {
				if (_menuBar.time <= 0) {
					_currentState = TestState.GameComplete;
				}
				else {
					int prevLevel = _currentLevel;

					// levelDown is checked first, so it wins when both thresholds are reached on
					// the same frame. levelDecrease is added as given, so a level drop needs a
					// negative value; for example, level 4 with -1 becomes level 3.
					if (_stats.currentIncorrect >= _currentDifficulty.score.levelDown) {
						_stats.currentIncorrect = 0;
						_stats.currentCorrect = 0;
						_currentLevel+=_config.levelDecrease;
					}
					else if (_stats.currentCorrect >= _currentDifficulty.score.levelUp) {
						_stats.currentIncorrect = 0;
						_stats.currentCorrect = 0;
						_currentLevel+=_config.levelIncrease;
					}

					// Keeps the level in 0..maxLevel.
					if (_currentLevel < 0) {
						_currentLevel = 0;
					}
					if (_currentLevel > _config.maxLevel) {
						_currentLevel = _config.maxLevel;
					}
					
					//start transition
					if (prevLevel != _currentLevel) {
						_currentState = TestState.Transitioning;

						_audioPlayer.PlayOneShot(_stageClearClip);
						_answerGridTween.PlayReverse();

						for (int i = 0; i < _currentDifficulty.lanes; i++) {
							_lanes[i]._laneTween.duration = 1;
						}
					}
				}
			}
			else if (_currentState == TestState.CorrectAnswer) {
				_currentState = TestState.Transitioning;
			}
			else if (_currentState == TestState.IncorrectAnswer) {
				_currentState = TestState.AwaitingInput;
			}
			else if (_currentState == TestState.Transitioning) {
			}
			
			// Does not yield on the frame the game ends, so the teardown runs at once.
			if (_currentState != TestState.GameComplete) {
				yield return 0;
			}
		}

		_answerTween.PlayReverse();

		//deactivate rollers
		foreach (ColorRollLane lane in _lanes) {
			lane.reset();
			lane.visible = false;
		}

		_audioPlayer.Stop();

		// While the questionnaire continues, the coroutine waits indefinitely, so no results or
		// session finish follow.
		if (CheckQuestionnaireContinue())
		{
			yield return new WaitForSeconds(float.MaxValue);
		}

		//play incorrect, gameOver sounds
		_audioPlayer.PlayOneShot(_gameOverClip);

		_resultsPanel.resetStats();
		_resultsPanel.addStat("Score", _menuBar.score.ToString("N0"));
		_resultsPanel.addStat("Correct", _stats.correct.ToString("N0"));
		// The mean response time is 0 when nothing was answered. Leading zeros are trimmed, so
		// 0.85 shows as ".85" and 0 shows as ".00".
		float responseSum = 0;
		foreach (float time in _stats.responseTimes) {
			responseSum += time;
		}
		if (_stats.responseTimes.Count > 0) {
			responseSum /= _stats.responseTimes.Count;
		}
		_resultsPanel.addStat("Avg Response", responseSum.ToString("N2").TrimStart(new char[]{'0'}));
		_resultsPanel.showResults();

		if (_currentSession != null)
		{
			_currentSession.finishGame(_currentLevel, _menuBar.score);
		}
	}

	/// <summary>
	/// Called when a lane's ball completes its roll unclicked, which counts as a miss and breaks
	/// the streak. Outside Transitioning, it scores an incorrect event for each active answer ball
	/// sharing the pattern, shakes the panel and relaunches the lane with a new shape. During
	/// Transitioning the ball is not relaunched, and once no lane is moving the state becomes Idle.
	/// </summary>
	void onRollFinished(ColorRollBall ball) {
		// any match to current answers checks out - iterate over all possible lanes
		_stats.currentStreak = 0;
		int activeLanes = 0;
		foreach (ColorRollLane lane in _lanes) {
			if (lane.moving) {
				activeLanes++;
			}
			//IF we are going to count a miss under this condition
			//use case - a correctly played move FAILS because you chekced the wrong color
			if (lane.gameObject.activeSelf && lane._ball == ball) {
				foreach (ColorRollBall answerBall in _answerBalls) {
					if (!answerBall.gameObject.activeSelf) {
						continue;
					}
					if (answerBall.gameObject.activeSelf && answerBall.colorData == ball.colorData
					    && _currentState != TestState.Transitioning) {
						//now counts as missed
						onScoreEvent(lane.scoreTarget, _currentDifficulty.score.incorrect, true);
					}
				}
				if (_currentState != TestState.Transitioning) {
					_missedAnswerTween.ResetToBeginning();
					_missedAnswerTween.PlayForward();
					_audioPlayer.PlayOneShot(_incorrectClip);
					_stats.total++;
					setupBall(lane._ball, _currentShapes[Random.Range(0, _currentShapes.Count)]);
					lane.startRoll();
				}
			}
		}

		if (_currentState == TestState.Transitioning && activeLanes==0) {
			// Puts the rolling loop clip back for the next round.
			_audioPlayer.clip = null;
			_audioPlayer.clip = _startRollClip;
			_currentState = TestState.Idle;
		}
	}

	//consider a clicked answer ball was correct or incorrect
	public void onAnswerClicked(GameObject source) {
		if (_currentState != TestState.AwaitingInput) {
			return;
		}

		ColorRollBall clickedBall = source.GetComponent<ColorRollBall>();
		if (clickedBall != null) {
			bool correct = false;
			for (int i = 0; i < _lanes.Length; i++) {
				ColorRollLane lane = _lanes[i];
				if (lane.gameObject.activeSelf && lane._ball.colorData == clickedBall.colorData) {
					if (lane._laneTween.tweenFactor < 0.05f || lane._laneTween.tweenFactor > 0.95f) {
						continue;
					}
					//correct due to match!
					_clipCount++;
					onScoreEvent(lane._ball.gameObject, _currentDifficulty.score.correct, string.Empty);

					//can't test positions that quick.  can't for-loop these during update
					ColorRollExplosion.Create(lane._ball.gameObject, lane._ball.colorData);

					//store response time stats before reseting the ball's timer
					_stats.responseTimes.Add(lane._ball.age);
					lane.reset();
					setupBall(lane._ball, _currentShapes[Random.Range(0, _currentShapes.Count)]);
					lane._ball.age = 0f;
					lane.startRoll();
					correct = true;

					_stats.currentStreak++;
					if (_stats.currentStreak > _stats.longestStreak) {
						_stats.longestStreak = _stats.currentStreak;
					}
					_stats.correct++;
					_stats.currentCorrect++;
					_stats.total++;
				}
			}
			if (!_clipsPlaying) {
				StartCoroutine (soundQueue());
			}
			// When no lane matched, the clicked ball shakes and flashes, and the click scores as
			// incorrect.
			if (!correct) {
				_stats.currentStreak = 0;
				//break feedback
				TweenPosition tween = source.GetComponent<TweenPosition>();
				tween.ResetToBeginning();
				tween.PlayForward();
				source.GetComponent<TweenColor>().ResetToBeginning();
				source.GetComponent<TweenColor>().PlayForward();

				_audioPlayer.PlayOneShot(_incorrectClip);
				onScoreEvent(source, _currentDifficulty.score.incorrect, true);
				
				_stats.incorrect++;
				_stats.currentIncorrect++;
			}
		}
	}


	/// <summary>
	/// Plays one sound per queued hit: short clips 0.1 seconds apart, then a correct clip for the
	/// last one. For example, 3 hits play short[0], short[1], then correct[2], or the last correct
	/// clip if the index runs past the array. The loop rereads _clipCount, so hits during playback
	/// extend the sequence. While timeScale is 0 it waits frame by frame without advancing.
	/// </summary>
	IEnumerator soundQueue() {
		int clipIndex = 0;
		// This loop yields after a short clip, and waits a frame at a time while timeScale is 0.
		while (clipIndex < _clipCount) {
			if (Time.timeScale > 0) {
				//until we get to the last sound, play a short effect
				if (_clipCount - clipIndex != 1) {
					//play random short sounds past index range
					if (clipIndex >= _shortClips.Length) {
						_audioPlayer.PlayOneShot(_shortClips[Random.Range(_shortClips.Length-2,_shortClips.Length-1)]);
					}
					else {
						_audioPlayer.PlayOneShot(_shortClips[clipIndex]);
					}
					yield return new WaitForSeconds(0.1f);
				}
				//play last correct sound
				else {
					if (clipIndex < _correctClips.Length) {
						_audioPlayer.PlayOneShot(_correctClips[clipIndex]);
					}
					else {
						_audioPlayer.PlayOneShot(_correctClips[_correctClips.Length-1]);
					}
				}
				++clipIndex;
			}
			else {
				yield return null;
			}
		}
		_clipCount = 0;

		yield return 0;
	}

	/// <summary>
	/// Clamps the level, then blends the config at level / maxLevel; level 5 of 20 gives 0.25.
	/// levelTime is then rounded to multiples of levelTimeRounding.
	/// </summary>
	void calculateCurrentDifficulty()
	{
		// range check
		_currentLevel = Mathf.Clamp(_currentLevel, 0, _config.maxLevel);
		
		// figure out how far we are through the test as a 0-1 factor
		float param = (float)_currentLevel / (float)_config.maxLevel;

		// Then calculate the required difficulty
		_currentDifficulty = DifficultyHelper.AverageFields<Config.Difficulty, Config.Weights>(_config.lowestDifficulty, _config.highestDifficulty, _config.difficultyWeights, param);
		
		DifficultyHelper.Round(ref _currentDifficulty.levelTime, _config.levelTimeRounding);
	}
}
