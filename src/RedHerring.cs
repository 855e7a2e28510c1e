using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Serialization;

using Random = UnityEngine.Random;

/// <summary>
/// Memory round game: dots show their colours for displayTime, turn blank, and the player taps
/// every dot of the named colour. The level drifts up or down with streaks and the round loop runs
/// in gameRunner until the timer and reserve time are spent.
/// </summary>
public class RedHerring : GameFramework {
	[HideInInspector]
	public RedHerring.Config _config;

	public RedHerring.Config.Difficulty _currentDifficulty;

	private RedHerring.TestState _currentState;
	private RedHerring.Stats _stats;

	public UIGrid _answerGrid;
	private RedHerringGroup[] _shapeGroups;
	private RedHerringGroup _answerGroup;

	private List<RedHerringShape> _correctAnswers;
	private List<RedHerringShape> _activeShapes;

	public Color[] _colorTypes;
	public string[] _colorNames;
	public float _shapeAppearDelay;

	//current level shape setup
	private List<RedHerringShape> _correctShapes;
	private List<RedHerringShape> _incorrectShapes;
	//visible answer count
	private int _attempts;
	private int _correctAnswer;

	//total seconds of extra time. reduced on correct answer.
	private float _reserveTime;

	//audio
	public AudioClip[] _correctClips;
	public AudioClip _appearClip;
	public AudioClip _incorrectClip;
	public AudioClip _stageCompleteClip;
	public AudioClip _gameOverClip;

	//flag for play correct sound
	private bool _leveledDown = false;

	private int _currentAnswerClip = 0;

	//writes the current configuration to an xml file
	[ContextMenu ("Save Config Now")]
	protected override void SaveConfig() {
		_config.Save<RedHerring.Config>("redHerringConfig.xml");
	}
	//reads the current configuration to an xml file
	[ContextMenu ("Load Config Now")]
	protected override void LoadConfig() {
		// The three names are the difficulty fields to read from the file. A null result keeps the
		// existing config instead of wiping it.
		RedHerring.Config tempConfig = _config.Load<RedHerring.Config>("redHerringConfig.xml","lowestDifficulty","highestDifficulty","difficultyWeights");

		if(tempConfig != null)
			_config = tempConfig;
	}

	private void Start() {
		_shapeGroups = _answerGrid.GetComponentsInChildren<RedHerringGroup>();

		startGame();
	}

	public override void RestartGame() {
		// Only restarts after the results screen, so a second runner coroutine never starts
		// alongside a live one.
		if(_currentState == RedHerring.TestState.GameComplete)
			startGame();
	}

	protected override void OnDismissIntro()
	{
		base.OnDismissIntro ();

		// Only the first round passes through ShowingInfo. Later rounds go from Idle straight to
		// ShowingTest, so dismissing the intro again does nothing.
		if(_currentState == RedHerring.TestState.ShowingInfo)
		{
			_menuBar.maxTime = _currentDifficulty.levelTime;
			_currentState = RedHerring.TestState.ShowingTest;
		}
	}

	//1. setup game
	private void startGame() {
		// Difficulty must be computed first because restartRankOffset comes from the current
		// level's settings.
		calculateCurrentDifficulty();

		//apply the restart rank offset to the current level
		_currentLevel = ApplyRestartOffset(_currentLevel, _currentDifficulty.restartRankOffset, _config.maxLevel);

		if(_currentSession != null)
			_currentSession.startGame();
		
		//clear the stats counter
		_stats = new RedHerring.Stats();
		// Average response is computed from this list at game end, so it must exist before the
		// first answer.
		_stats.responseTimes = new List<float>();
		//start, and wait for the test config to end
		_currentState = RedHerring.TestState.Starting;
		StartCoroutine(gameRunner());
	}

	//3. setup next sequence of tests
	private void setupTest() {
		foreach(RedHerringGroup group in _shapeGroups) {
			group.text = string.Empty;
		}
		
		//get the number of circles to show
		List<RedHerringGroup> currentShapeGroups = new List<RedHerringGroup>();

		// Groups beyond numCircles are hidden. If numCircles is larger than the group count, the
		// extra circles are carried by 2x and 3x clusters below.
		for(int i = 0; i < _shapeGroups.Length && i < _currentDifficulty.numCircles; i++) {
			currentShapeGroups.Add(_shapeGroups[i]);
		}

		//set active the groups to show,the others get hidden
		foreach (RedHerringGroup group in _shapeGroups)
		{
			if(!currentShapeGroups.Contains(group))
			{
				group.gameObject.SetActive(false);
			}
			else
			{
				if(!group.gameObject.activeSelf)
					group.gameObject.SetActive(true);
			}
		}
		//update the answer bank position to center
		_answerGrid.Reposition();

		//update the stats counter
		_stats.dotsSeen += _currentDifficulty.numCircles;


		int tempNumCircles = _currentDifficulty.numCircles;

		//center the answers for an odd number of choices
		if(currentShapeGroups.Count < _shapeGroups.Length && currentShapeGroups.Count % 2 == 1 && currentShapeGroups.Count >= 3) {
			RedHerringGroup lastCluster = currentShapeGroups[currentShapeGroups.Count-1];

			float verticalOffset = _answerGrid.cellHeight * -0.5f;

			// All groups except the last three move up by half a cell.
			for(int i = 0; i < currentShapeGroups.Count-3; i++) {
				currentShapeGroups[i].transform.localPosition = new Vector3(currentShapeGroups[i].transform.localPosition.x, currentShapeGroups[i].transform.localPosition.y + verticalOffset);
			}

			// verticalOffset is negative, so subtracting 1.5 times it moves the last cluster down
			// by 0.75 of a cell height.
			lastCluster.transform.localPosition = new Vector3(0, lastCluster.transform.localPosition.y-verticalOffset*1.5f);

			// The two groups before the last one move up a full cell.
			for(int i = currentShapeGroups.Count-3; i < currentShapeGroups.Count-1; i++) {
				currentShapeGroups[i].transform.localPosition = new Vector3(currentShapeGroups[i].transform.localPosition.x, currentShapeGroups[i].transform.localPosition.y + verticalOffset*2);
			}
		}

		//first pass for 2X and 3X shapes
		foreach(RedHerringGroup group in currentShapeGroups) {

			//optimization for non-multiples of currentShapeGroups.Count to prevent a cluster of 3 from a multiple of 2*currentShapeGroups.Count
			//check the the cluster sizing frequency
			if((_currentDifficulty.cluster3xFrequency > 0 && tempNumCircles > _shapeGroups.Length*2) || (_currentDifficulty.cluster1xFrequency == 0 && tempNumCircles % 2 == 1)) {
				// A group takes 3 when 3x clusters are allowed and more than twice the group count
				// remain, or when singles are disallowed and an odd number remain. For example,
				// with 6 groups, 14 circles and 3x enabled, the first group takes 3 and leaves 11.
				group.numClusters = 3;
				tempNumCircles -= 3;
			}
			else if((_currentDifficulty.cluster2xFrequency > 0 && tempNumCircles > _shapeGroups.Length) || (_currentDifficulty.cluster1xFrequency == 0 && tempNumCircles % 2 == 0)) {
				group.numClusters = 2;
				tempNumCircles -= 2;
			}
			else {
				//we really only *need* %/_shapeGroups.Length groups since we can have up to 3 shapes per cluster
				group.numClusters = 1;
			}
		}

		_correctAnswers = new List<RedHerringShape>();
		_activeShapes = new List<RedHerringShape>();

		// Counts how many shapes got each colour. numAnswers caps each colour, so no colour
		// appears more than numAnswers times in a round.
		int[] currentColorCount = new int[_colorTypes.Length];

		//second pass to assign shapes
		foreach (RedHerringGroup group in currentShapeGroups) {
			for(int i=0; i < group.cluster.numShapes; i++) {
				RedHerringShape currentShape = group.cluster[i];
				_activeShapes.Add(currentShape);

				currentShape.visible = false;
				currentShape.filled = true;
				currentShape.correct = false;

				//choose a random color not the required number of colors that are not the answer color
				int count = 0;
				// This retries until a colour with spare capacity is found. If colour count times
				// numAnswers is smaller than the shapes in play, no colour fits; the cap of about
				// 10000 tries then stops the loop and the shape keeps no new colour.
				while(true) {
					int tempNext = Random.Range(0, _colorTypes.Length);
					if(currentColorCount[tempNext] < _currentDifficulty.numAnswers) {
						currentColorCount[tempNext]++;
						currentShape.color = _colorTypes[tempNext];
						// Stored separately because color is overwritten with white once the dots
						// go blank. FadeInColor later reveals this value.
						currentShape.CorrectColor = currentShape.color;
						break;
					}
					//safe guard hack
					if(count++ > 10000)
						break;
				}
			}
		}

		//randomly choose a color to show. discard colors that will not appear as answers to speed up the search
		while(true) {
			int nextAnswer = Random.Range(0, _colorTypes.Length);
			if(currentColorCount[nextAnswer] > 0) {
				_correctAnswer = nextAnswer;
				break;
			}
		}

		//record correct colors
		foreach(RedHerringShape shape in _activeShapes) {
			// Matches by exact colour value against _colorTypes. Two identical entries in
			// _colorTypes would resolve to the first index only.
			if(System.Array.IndexOf(_colorTypes, shape.color) == _correctAnswer) {
				_correctAnswers.Add(shape);
			}
		}

		//shuffle the grid so shapes are randomized in placement
		shuffle(currentShapeGroups);

		// total accumulates every target dot shown across the game.
		_stats.total += _correctAnswers.Count;
	}

	public void onShapeClicked(GameObject source) {
		if(_currentState != RedHerring.TestState.AwaitingInput)
			return;

		RedHerringShape shapeClicked = source.GetComponent<RedHerringShape>();
		// Disables the collider so the same dot cannot be counted twice.
		shapeClicked.allowInput = false;

		//determine if is listed as correct
		if(_correctAnswers.Contains(shapeClicked)) {
			shapeClicked.correct = true;
			_correctShapes.Add(shapeClicked);

			//remove from search list
			_correctAnswers.Remove(shapeClicked);
			_stats.correct++;
			_stats.currentCorrect++;

			evaluateScore();

			onScoreEvent(source, _currentDifficulty.score.correct, string.Empty);

			//play the correct answer sound
			_audioPlayer.PlayOneShot(_correctClips[_currentAnswerClip]);
			// After the last clip, playback keeps alternating the final two clips instead of
			// wrapping to the first. With a single clip, it repeats index 0.
			if(++_currentAnswerClip >= _correctClips.Length)
				_currentAnswerClip = Mathf.Max(0, _correctClips.Length - 2);

			//if we have complete the current color set, zoom through the rest of the count.
			//we can terminate instantly if no more remain, or we can accept a small delay of responding to the correct before advancing the test
			if(_correctAnswers.Count == 0) {
				// A completed round returns before the attempt decrement, so finishing on the last
				// attempt is never scored as a miss.
				_currentState = RedHerring.TestState.CorrectAnswer;
				return;
			}
		}
		else {
			shapeClicked.incorrect = true;
			_incorrectShapes.Add(shapeClicked);

			_stats.currentIncorrect++;
		}

		// Correct and wrong taps both use up an attempt. The budget equals the number of target
		// dots, so any wrong tap guarantees failure unless every target has already been found.
		_attempts--;

		if(_attempts <= 0) {
			// The miss is counted once per round here, not per wrong tap.
			_stats.incorrect++;

			evaluateScore();

			onScoreEvent(source, _currentDifficulty.score.incorrect, string.Empty);

			_audioPlayer.PlayOneShot(_incorrectClip);

			_currentState = RedHerring.TestState.IncorrectAnswer;
		}
	}

	//2. setup the next question
	private IEnumerator gameRunner() {
		//using this 'yield' to delay the initial rendering. need help to understand why the component's Awake() doesn't cause the tweens to close in the first frame of gameplay
		yield return 0;

		calculateCurrentDifficulty();

		//setup the local state and time vars to sync to the timer component
		_menuBar.time = _currentDifficulty.levelTime;
		_menuBar.scoreReset();

		_reserveTime = _config.reserveTime;

		float responseTime = 0;

		// Looping background audio. Stopped only when the loop exits.
		_audioPlayer.loop = true;
		_audioPlayer.Play();

		_correctShapes = new List<RedHerringShape>();
		_incorrectShapes = new List<RedHerringShape>();

		//start and loops until the timer finishes
		while(_currentState != RedHerring.TestState.GameComplete) {
			//end of each round, we either return to the player, or setup the next one		
			if(_currentState == RedHerring.TestState.Starting || _currentState == RedHerring.TestState.Idle) {
				//check max difficulty
				calculateCurrentDifficulty();

				setupTest();

				if(_currentState == RedHerring.TestState.Starting) {
					_currentState = RedHerring.TestState.ShowingInfo;
					_infoPanel.show();
				}
				else
					_currentState = RedHerring.TestState.ShowingTest;
			}
			//show the target circle and animate
			else if(_currentState == RedHerring.TestState.ShowingTest) {
				_audioPlayer.PlayOneShot(_appearClip);

				foreach(RedHerringGroup group in _shapeGroups)
					group.hidden = false;

				//show the circle on the way down
				foreach(RedHerringShape shape in _activeShapes) {
					shape.allowInput = false;

					shape.visible = true;
				}

				//update the prompt
				_promptBar.text = Localization.Get(_config.rememberPromptText);
				_promptBar.enter();

				//wait a few seconds for all of the shapes to get voer with
				yield return new WaitForSeconds(_currentDifficulty.displayTime);

				//show the grid and prompt for which ones are the same
				foreach(RedHerringGroup group in _shapeGroups) {
					group.hidden = true;
				}

				_promptBar.exit();

				//need to bridge a gap before enabling updates to the shapes
				yield return new WaitForSeconds(_shapeGroups[0].GetComponent<TweenAlpha>().duration);

				foreach(RedHerringShape shape in _activeShapes) {
					shape.allowInput = true;
					shape.filled = false;
					shape.color = Color.white;
				}

				//count the number of times the user is allowed to click shapes before failing. it decements for every wrong answer
				_attempts = _correctAnswers.Count;

				//turn on the answer visuals
				foreach(RedHerringGroup group in _shapeGroups) {
					group.hidden = false;
				}

				// Plural "s" is appended only when the count is greater than 1.
				_promptBar.text = _correctAnswers.Count+" "+Localization.Get(_colorNames[_correctAnswer])+" "+Localization.Get("Prompt_RedHerring_EndWords")+(_correctAnswers.Count > 1 ? "s" : string.Empty);
				_promptBar.enter();

				_currentAnswerClip = 0;

				_currentState = RedHerring.TestState.AwaitingInput;

				//start response timer
				responseTime = Time.time;
			}
			else if(_currentState == RedHerring.TestState.AwaitingInput) {
				//if we've run out of time, start closing the animators
				if(_menuBar.time <= 0) {
					if(_reserveTime <= 0) {
						_currentState = RedHerring.TestState.GameComplete;
					}
					else {
						_reserveTime -= Time.deltaTime;
					}
				}
			}
			else if(_currentState == RedHerring.TestState.CorrectAnswer) {
				_stats.responseTimes.Add(Time.time - responseTime);
				//hide the checks and alerts
				foreach(RedHerringShape shape in _correctShapes) {
					shape.FadeInColor();
				}
				_correctShapes.Clear();

				_currentState = RedHerring.TestState.Transitioning;
			}
			else if(_currentState == RedHerring.TestState.IncorrectAnswer) {
				_stats.responseTimes.Add(Time.time - responseTime);
				
				// Running out of attempts, with or without a level drop, reveals the answers and
				// moves on.
				if(_leveledDown || _attempts <= 0) {
					//give the player some time to see what the correct is
					_correctShapes.AddRange(_correctAnswers);
					foreach(RedHerringShape shape in _correctShapes) {
						shape.FadeInColor();
					}
					_correctShapes.Clear();

					foreach(RedHerringShape shape in _incorrectShapes) {
						shape.incorrect = true;
						shape.FadeInColor();
					}
					_incorrectShapes.Clear();

					_leveledDown = false;

					yield return new WaitForSeconds(1);

					_currentState = RedHerring.TestState.Transitioning;
				}
				else
					_currentState = RedHerring.TestState.AwaitingInput;
			}
			else if(_currentState == RedHerring.TestState.Transitioning) {
				//hide the checks and alerts
				_promptBar.exit();

				// currentIncorrect resets each round, so level-down counts wrong taps in a single
				// round. currentCorrect carries across rounds until a level change.
				_stats.currentIncorrect = 0;

				yield return new WaitForSeconds(_currentDifficulty.answerTime);

				//all flit outside of screen
				foreach(RedHerringGroup group in _shapeGroups) {
					group.hidden = true;
				}

				yield return new WaitForSeconds(_currentDifficulty.answerTime);
				
				if(_menuBar.time <= 0) {
					_currentState = RedHerring.TestState.GameComplete;
				}
				else
					_currentState = RedHerring.TestState.Idle;
			}

			//return something so that the game loop doesn't crash unity
			if(_currentState != RedHerring.TestState.GameComplete)
				yield return 0;
		}

		//hide the info alert boxes
		foreach(RedHerringGroup group in _shapeGroups) {
			group.hidden = true;
		}

		_promptBar.exit();

		_audioPlayer.Stop();
		_audioPlayer.PlayOneShot(_gameOverClip);

		_resultsPanel.resetStats();
		_resultsPanel.addStat("Score", _menuBar.score.ToString("N0"));
		_resultsPanel.addStat("Correct", _stats.correct.ToString("N0"));

		float responseSum = 0;
		foreach(float time in _stats.responseTimes) {
			responseSum += time;
		}
		if(_stats.responseTimes.Count > 0)
			responseSum /= (float)_stats.responseTimes.Count;

		// Strips the leading zero, for example 0.75 becomes .75. Values of 10 or more keep their
		// digits.
		_resultsPanel.addStat("Avg Response", responseSum.ToString("N2").TrimStart(new char[]{'0'}));

		_resultsPanel.addStat("Dots Seen", _stats.dotsSeen.ToString("N0"));

		_resultsPanel.showResults();

		//session log
		if(_currentSession != null)
			_currentSession.finishGame(_currentLevel, _menuBar.score);
	}

	private void evaluateScore() {
		// Level-down is checked first and wins when both thresholds are met. levelDecrease is
		// added, so it must be configured as a negative number to lower the level.
		if(_stats.currentIncorrect >= _currentDifficulty.score.levelDown) {
			_currentLevel += _config.levelDecrease;
			_stats.currentCorrect = 0;
			_leveledDown = true;
		}
		else if(_stats.currentCorrect >= _currentDifficulty.score.levelUp) {
			_currentLevel += _config.levelIncrease;
			_stats.currentCorrect = 0;
		}
		
		//rails
		if(_currentLevel < 0)
			_currentLevel = 0;
		else if(_currentLevel > _config.maxLevel)
			_currentLevel = _config.maxLevel;
	}
	
	//Field interpolation
	private void calculateCurrentDifficulty() {
		//raise max level before writing here to increase the horizontal resolution of the difficulty curve
		_currentLevel = Mathf.Clamp(_currentLevel, 0, _config.maxLevel);
		// maxLevel of 0 divides by zero here. percentLevel ranges from 0 to 1; for example, level
		// 5 of 20 gives 0.25.
		float percentLevel = (float)_currentLevel/(float)_config.maxLevel;

		//to debug, try returning _config.lowestDifficulty or .highestDifficulty
		_currentDifficulty = DifficultyHelper.AverageFields(_config.lowestDifficulty,_config.highestDifficulty,_config.difficultyWeights, percentLevel);

		//update levelTime roundings
		DifficultyHelper.RoundUp(ref _currentDifficulty.levelTime, _config.levelTimeRounding);
	}

	//////////RedHerring/////////
	[System.Serializable]
	public class Config : GameFramework.XmlConfig
	{
		[DifficultyAttribute(DifficultyAttribute.Difficulty.Lowest)]
		public RedHerring.Config.Difficulty lowestDifficulty;
		[DifficultyAttribute(DifficultyAttribute.Difficulty.Highest)]
		public RedHerring.Config.Difficulty highestDifficulty;
		[DifficultyAttribute(DifficultyAttribute.Difficulty.Weights)]
		public RedHerring.Config.Weights difficultyWeights;

		//averaged difficulty levels
		[TooltipRange("Round the averaged time to N seconds", 1f, 120f)]
		public float levelTimeRounding = 5;
		[TooltipRange("Round the current scoring to multiples of N", 1, 10000)]
		public int levelScoreRounding = 10;
		
		//maximum difficulty level
		[Tooltip("The maximum difficulty level")]
		public int maxLevel;

		//flags for advancing levels on response
		[Tooltip("Number of levels to increase once the @Scoring.levelUp is triggered")]
		public int levelIncrease;
		/// <summary>
		/// This value is applied when Scoring.levelDown triggers, and it is added to the level.
		/// </summary>
		[Tooltip("Number of levels to decrease once the @Scoring.levelUp is triggered")]
		public int levelDecrease;

		//default last sentence of promt
		public string rememberPromptText;

		//reserve time
		[Tooltip("Reserve Time to input")]
		public float reserveTime;

		public Config() {
		}

		//difficulty data
		[System.Serializable]
		public class Difficulty
		{
			//number of circles to show at a time.
			[TooltipRange("Number of circles to show", 1, 24)]
			public int numCircles;
			//number of answers to show.
			[TooltipRange("Number of answers to show", 1, 24)]
			public int numAnswers;
			//how often the number of circles appear as a large 2x answer
			[TooltipRange("Frequency of answers appearing as a large shape", 0f, 1f)]
			public float cluster1xFrequency;
			//how often a circle will appear as a cluster of 2
			[TooltipRange("Frequency of answers appearing in a cluster with 2 shapes", 0f, 1f)]
			public float cluster2xFrequency;
			//how often the number of circles appear as a large 3x answer
			[TooltipRange("Frequency of answers appearing in a cluster with 3 shapes", 0f, 1f)]
			public float cluster3xFrequency;

			//Time to show flights of shapes
			[TooltipRange("Stimulus display time", 0f, 10f)]
			public float displayTime;
			[TooltipRange("Answer display time", 0f, 10f)]
			public float answerTime;

			[System.Serializable]
			public class Scoring
			{
				//correct answer points
				[Tooltip("Correct Score")]
				public int correct;
				//incorrect answer points
				[Tooltip("Incorrect Score")]
				public int incorrect;
				
				//correct count to trigger promotion to next level
				[Tooltip("Number of correct answers to trigger a level up")]
				public int levelUp;
				//miss count to trigger demotion to previous level
				[Tooltip("Number of incorrect answers to trigger a level down")]
				public int levelDown;
				
				public Scoring() {}
			}
			
			//scoring
			public Scoring score;
			
			//total level time
			[Tooltip("The total time at the current difficulty level")]
			public float levelTime;
			
			public int restartRankOffset;
			
		}

		[System.Serializable]
		public class Weights
		{
			//number of circles to show at a time.
			public AnimationCurve numCircles;
			//number of answers to show.
			public AnimationCurve numAnswers;
			//how often the number of circles appear as a large 2x answer
			public AnimationCurve cluster1xFrequency;
			//how often a circle will appear as a cluster of 2
			public AnimationCurve cluster2xFrequency;
			//how often the number of circles appear as a large 3x answer
			public AnimationCurve cluster3xFrequency;

			//Time to show flights of shapes
			public AnimationCurve displayTime;
			public AnimationCurve answerTime;

			[System.Serializable]
			public class Scoring
			{
				//correct answer points
				public AnimationCurve correct;
				//incorrect answer points
				public AnimationCurve incorrect;
				
				//correct count to trigger promotion to next level
				public AnimationCurve levelUp;
				//miss count to trigger demotion to previous level
				public AnimationCurve levelDown;
				
				public Scoring() {}
			}
			
			//scoring
			public Scoring score;
			
			//total level time
			public AnimationCurve levelTime;
			
			public AnimationCurve restartRankOffset;
			
		}
	}
	
	//transient stats
	private class Stats
	{
		public int currentCorrect = 0;
		public int currentIncorrect = 0;
		
		public int correct = 0;
		public int incorrect = 0;
		
		public int total = 0;
		
		public List<float> responseTimes;
		
		public int dotsSeen = 0;
	}
	
	private enum TestState {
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
}
