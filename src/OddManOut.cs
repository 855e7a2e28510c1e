/*
 * Runs a timed game in which a grid of Person tiles all show one shared sprite pattern except a
 * single target, and the player presses the tile that differs. The gameRunner coroutine reads
 * _state on each pass and calls the matching State method. OnPress and OnDismissIntro only change
 * _state or timers, and the loop acts on that on its next pass. StartRound builds the sprite names
 * from the current difficulty. calculateCurrentDifficulty blends that difficulty from the config
 * by how far _currentLevel is toward maxLevel. Answers move the score, streaks and level, and the
 * run ends when the time runs out.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class OddManOut : GameFramework 
{
	private const int kMinDifficulty = 0;
	private const int kMaxDifficulty = 100;
	/// <summary>
	/// Seconds the loop waits after a round is laid out; also the fade-out time for tiles at game
	/// end.
	/// </summary>
	private const float kTimeToStartRound = 0.25f;

	[HideInInspector]
	public Config _config;
	public Config.Difficulty _currentDifficulty;

	public UIGrid _grid;
	public Person[] _people;

	private int _score;
	private int _correctCount;
	private int _incorrectCount;
	/// <summary>
	/// Extra seconds of input allowed after the menu bar's time reaches zero; it drains only in
	/// StateAwaitingInput.
	/// </summary>
	private float _reserveTime;
	private int _currentStreak;
	private int _longestStreak;
	
	/// <summary>
	/// Answers counted since the last level change; both counters reset together whenever either
	/// one triggers.
	/// </summary>
	private int _correctCountForLevelUp;
	private int _incorrectCountForLevelDown;
	
	private Person _selectedPerson;
	/// <summary>
	/// Tiles holding the target name this round; StartRound fills it with exactly one.
	/// </summary>
	private List<Person> _peopleToFind;
	
	//< Audio
	public AudioClip[] _correctClips;
	
	public AudioClip _incorrectClip;
	
	public AudioClip _finishStageClip;
	public AudioClip _endGameClip;
	
	public AudioClip _appearClip;
	//>
	
	enum State
	{
		Startup,
		Idle,
		ShowingInfo,		
		ShowingTest,
		AwaitingInput,
		CorrectAnswer,
		IncorrectAnswer,
		GameComplete,
		GameOver
	}
	/// <summary>
	/// StartGame sets Startup before the loop runs, so the first pass shows the info panel.
	/// </summary>
	private State _state = State.Idle;
	
	/// <summary>
	/// Reading gives the bar's current time, but assigning sets the bar's maximum time.
	/// </summary>
	private float timeLeft
	{
		get
		{
			return _menuBar.time;
		}
		set
		{
			_menuBar.maxTime = value;
		}
	}
	
	/// <summary>
	/// Tiles that are not collidable ignore presses. Otherwise the tile's feedback plays at once,
	/// while scoring waits for gameRunner to see the new state.
	/// </summary>
	public void OnPress(GameObject obj)
	{
		_selectedPerson = obj.GetComponent<Person>();
		if(!_selectedPerson.collidable)
		{
			return;
		}
		if(_peopleToFind.Contains(_selectedPerson))
		{
			_state = State.CorrectAnswer;
			_selectedPerson.OnCorrectChoice();
		}
		else
		{
			_state = State.IncorrectAnswer;
			_selectedPerson.OnIncorrectChoice();
			// On a miss the target is lit as well, so the player sees the right answer.
			_peopleToFind[0].Highlight();
		}
		
		// Blocks any second press this round; Person.OnStart re-enables each collider after the
		// tile's next slide-in.
		foreach (Person person in _people) {
			person.collider.enabled = false;	
		}
	}
	
	/// <summary>
	/// The score never drops below zero, but listeners get the full delta: with a score of 10 and a
	/// delta of -20, the score becomes 0 and -20 is reported.
	/// </summary>
	void AddScore(GameObject source, int scoreDelta) 
	{
		_score += scoreDelta;
		if(_score < 0)
		{
			_score = 0;
		}
		onScoreEvent(this, scoreDelta, true);
	}
	
	/// <summary>
	/// Each name has seven characters: a two-character person code, one shirt character, three
	/// pattern bits and a suffix. Person.spriteName strips the suffix and uses it for mirroring.
	/// All non-targets share one name, and the rolls below choose how the target differs.
	/// </summary>
	void StartRound()
	{
		_peopleToFind = new List<Person>();
		
		if(_appearClip != null)
		{
			_audioPlayer.PlayOneShot(_appearClip);
		}
		
		//we can always have 3 people in a row
		const int maxRowSize = 3;
		//determine how many characteristics can be odd
		var oddManOutDiff = _currentDifficulty.differentCharacteristics;
		
		//roll for the odd man out being inverted from the others
		string correctSuffix = string.Empty, wrongSuffix = string.Empty;
		// Inversion spends one allowed difference and gives the target the opposite suffix from
		// the others, so it alone is mirrored.
		if (Random.value < _currentDifficulty.invertChance && oddManOutDiff > 0) {
			oddManOutDiff--;
			if (Random.value < 0.5f) //Coinflip
			{
				correctSuffix = "1";
				wrongSuffix = "0";
			}
			else
			{
				correctSuffix = "0";
				wrongSuffix = "1";
			}
		}
		else if (Random.value < 0.5f)
		{
			correctSuffix = "1";
			wrongSuffix = "1";
		}
		else
		{
			correctSuffix = "0";
			wrongSuffix = "0";
		}
		
		//roll for the odd man out being a different person
		var oddPerson = string.Empty + Random.Range(1,5) + "0";
		var wrongPattern = oddPerson;
		// The target rerolls until its person code differs from the others', spending another
		// difference.
		if (Random.value < _currentDifficulty.personChance && oddManOutDiff > 0) {
			oddManOutDiff--;
			while(oddPerson == wrongPattern) {
				oddPerson = string.Empty + Random.Range(1,5) + "0";
			}
		}
		var correctPattern = oddPerson;
		
		//now, roll for the shirt
		if (Random.value < _currentDifficulty.shirtChance) //roll for the shirt being different
		{
			// This roll spends a difference without checking that one is left; if the count ends
			// at zero or below, the bit loop flips nothing.
			oddManOutDiff--;
			if (Random.value < 0.5f) //Coinflip
			{
				wrongPattern += '0';
				correctPattern += '1';
			}
			else
			{
				wrongPattern += '1';
				correctPattern += '0';
			}
		}
		else //coinflip
		if (Random.value < 0.5f)
		{   
			wrongPattern += '0';
			correctPattern += '0';
		}
		else
		{
			wrongPattern += '1';
			correctPattern += '1';
		}
		
		// Rows are clamped to 2 or 3, so four or six tiles from the start of _people are used.
		var rows = 2 * _currentDifficulty.rows;
		var peopleToFindCount = 1;
		
		//generate the pattern
		for (int i = 0; i < maxRowSize; i++) 
		{
			// Three random bits complete the shared name, e.g. "30" plus shirt '1' plus "010"
			// gives "301010".
			if(Random.value < 0.5f)
			{
				wrongPattern += "1";
			}
			else
			{
				wrongPattern += "0";
			}
		}
		
		//generate random indecies for the rest of the characters, which won't be the same as the other correct ones
		var comparisonIndicies = new List<int>();
		// Picks oddManOutDiff distinct bit positions in 0..2 and retries duplicates, so the count
		// must not exceed three.
		while(comparisonIndicies.Count < oddManOutDiff)
		{
			var randomIndex = Random.Range(0, maxRowSize);
			if(!comparisonIndicies.Contains(randomIndex))
			{
				comparisonIndicies.Add(randomIndex);
			}
		}
		
		var oddOffset = 3;
		//now, go through all bits and change each of the odd one if it matches the odd character
		for (int i = 0; i < maxRowSize; i++) 
		{
			// Copies the shared bits and flips the chosen ones: with "301010" and position 1
			// chosen, the target's bits become "000".
			var bit = wrongPattern[i + oddOffset];
			if(comparisonIndicies.Contains(i))
			{
				if(bit == '0')
				{
					bit = '1';
				}
				else
				{
					bit = '0';
				}
			}
			
			correctPattern += bit;
		}
		
		// Repeats passes until one tile becomes the target. Each pass gives every other tile a
		// 1-in-100 chance and rewrites the shared name on the rest, so only the target keeps the
		// target name.
		while(_peopleToFind.Count < peopleToFindCount)
		{
			var i = 0;
			
			foreach (var person in _people) 
			{
				if(i++ < rows) 
				{
					person.active = true;
					if(_peopleToFind.Contains(person)) 
					{
						continue;	
					}
					if(Random.Range(0, 100) == 0 && _peopleToFind.Count < peopleToFindCount) 
					{
						_peopleToFind.Add(person);
						person.spriteName = correctPattern + correctSuffix;
					}
					else 
					{
						person.spriteName = wrongPattern + wrongSuffix;	
					}
				}
				else 
				{
					person.active = false;
				}
			}
		}
		
		// The grid is positioned first because OnStart records each tile's current position as its
		// slide-in destination.
		_grid.Reposition();
		
		foreach(var person in _people) 
		{
			if(person.active) 
			{
				person.OnStart();
			}
		}
	}
	
	/// <summary>
	/// Blends the two difficulties at level/maxLevel (level 25 of 100 gives 0.25), then snaps the
	/// values.
	/// </summary>
	void calculateCurrentDifficulty()
	{
		float percentThroughGame = (float)_currentLevel / (float)_config.maxLevel;
		_currentDifficulty = DifficultyHelper.AverageFields<Config.Difficulty, Config.Weights>(_config.lowestDifficulty, _config.highestDifficulty, _config.difficultyWeights, percentThroughGame);
			
		// Rounds to a multiple of ten: 34 gives 30 and 35 gives 40. Integer division truncates
		// toward zero, so -34 gives -20.
		_currentDifficulty.scoring.correctAnswer = ((_currentDifficulty.scoring.correctAnswer + 5) / 10) * 10;
		_currentDifficulty.scoring.incorrectAnswer = ((_currentDifficulty.scoring.incorrectAnswer + 5) / 10) * 10;

		// Floors to a multiple of levelTimeRounding: 47 with rounding 5 gives 45. The divisor is
		// cast to int, so the rounding must be at least 1.
		_currentDifficulty.levelTime = (int)(Mathf.RoundToInt((float)_currentDifficulty.levelTime) / (int)_config.levelTimeRounding * _config.levelTimeRounding);
		
		int rowsClamped = _currentDifficulty.rows;
		if(rowsClamped < 2)
		{
			rowsClamped = 2;
		}
		else if(rowsClamped > 3)
		{
			rowsClamped = 3;
		}
				
		_currentDifficulty.rows = rowsClamped;
	}
	
	void OnEndRound()
	{
		foreach(var person in _people) 
		{
			person.OnEndRound();
		}	
	}
	
	void OnEndGame()
	{
		foreach(var person in _people) 
		{
			person.OnEndGame();	
		}	
	}
	
	#region Config
	[ContextMenu("Save Config Now")]
	protected override void SaveConfig()
	{
		_config.Save<Config>(@"oddManOutConfig.xml");	
	}
	
	[ContextMenu("Load Config Now")]
	protected override void LoadConfig()
	{
		var config = _config.Load<Config>(@"oddManOutConfig.xml", "lowestDifficulty", "highestDifficulty", "difficultyWeights");
		if(config != null)
		{
			_config = config;
		}
	}
	#endregion
	
	/// <summary>
	/// XML-saved settings: the lowest and highest Difficulty, weight curves matching Difficulty's
	/// fields one for one, and rules for moving levels.
	/// </summary>
	[System.Serializable]
	public class Config : XmlConfig
	{
		[DifficultyAttribute(DifficultyAttribute.Difficulty.Lowest)]
		public Difficulty lowestDifficulty;
		[DifficultyAttribute(DifficultyAttribute.Difficulty.Highest)]
		public Difficulty highestDifficulty;
		[DifficultyAttribute(DifficultyAttribute.Difficulty.Weights)]
		public Weights difficultyWeights;
		
		/// <summary>
		/// Added to the level on restart; the result is then clamped to 0..maxLevel.
		/// </summary>
		public int restartLevelOffset;
		public int maxLevel;
		public int levelIncrease;
		/// <summary>
		/// Added, not subtracted, on a level-down; the result is held at 0 or above.
		/// </summary>
		public int levelDecrease;
		public float levelTimeRounding;
		
		/// <summary>
		/// Copied into _reserveTime at the start of each run.
		/// </summary>
		[Tooltip("Reserve Time to input")]
		public float reserveTime;
		
		[System.Serializable]
		public class Difficulty
		{
			[TooltipRange("Characteristics different for odd man out", 1, 3)]
			public int differentCharacteristics;
			[TooltipRange("Rows of pictures shown", 2, 3)]
			public int rows;
			[TooltipRange("Chance odd man out will have a different shirt", 0f, 1f)]
			public float shirtChance;
			[TooltipRange("Chance odd man out will be a different person", 0f, 1f)]
			public float personChance;
			[TooltipRange("Chance odd man out will be inverted from others", 0f, 1f)]
			public float invertChance;
			[TooltipRange("The amount of time to wait when showing what the correcet answer was", 0f, 5f)]
			public float holdTime;
			/// <summary>
			/// levelUp and levelDown are answer counts that trigger a level change, not point
			/// values.
			/// </summary>
			public Scoring scoring = new Scoring();
			public int levelTime;

			public int restartRankOffset;

			#region Types
			[System.Serializable]
			public class Scoring
			{
				public int correctAnswer;
				public int incorrectAnswer;
				public int levelUp;
				public int levelDown;
			}
			#endregion

		}
		
		[System.Serializable]
		public class Weights
		{
			public AnimationCurve differentCharacteristics;
			public AnimationCurve rows;
			public AnimationCurve shirtChance;
			public AnimationCurve personChance;
			public AnimationCurve invertChance;
			public AnimationCurve holdTime;
			public Scoring scoring;
			public AnimationCurve levelTime;

			public AnimationCurve restartRankOffset;

			#region Types
			[System.Serializable]
			public class Scoring
			{
				public AnimationCurve correctAnswer;
				public AnimationCurve incorrectAnswer;
				public AnimationCurve levelUp;
				public AnimationCurve levelDown;
			}
			#endregion
		}
	}
	
	void Start()
	{
		StartGame();
	}
	
	void StartGame()
	{
		calculateCurrentDifficulty();
		
		// Difficulty is computed before the restart offset because the offset comes from it, and
		// again afterwards since the level may have moved.
		_currentLevel = ApplyRestartOffset(_currentLevel, _currentDifficulty.restartRankOffset, _config.maxLevel);
		_score = 0;
		_correctCount = 0;
		_incorrectCount = 0;
		_currentStreak = 0;
		_longestStreak = 0;
		
		_correctCountForLevelUp = 0;
		_incorrectCountForLevelDown = 0;
		
		_state = State.Startup;
		
		
		calculateCurrentDifficulty();
		
		_promptBar.text = Localization.Get("Prompt_OddManOut");
		_menuBar.scoreReset();
		_menuBar.time = 0;
		
		if (_currentSession != null) {
			_currentSession.startGame ();
		}
		
		StartCoroutine(gameRunner());
	}
	
	/// <summary>
	/// Level 10 with an offset of -3 restarts at 7, always within 0..maxLevel.
	/// </summary>
	public override void RestartGame()
	{
		_currentLevel += _config.restartLevelOffset;
		
		if(_currentLevel < 0) 
		{
			_currentLevel = 0;
		}
		
		if(_currentLevel >= _config.maxLevel) 
		{
			_currentLevel = _config.maxLevel;
		}
		
		StartGame();
	}
	
	/// <summary>
	/// Only a dismissal during ShowingInfo starts play: score and time limit begin with round one,
	/// and ShowingTest lets the loop lay out that round.
	/// </summary>
	protected override void OnDismissIntro()
	{
		base.OnDismissIntro();
		
		if(_state == State.ShowingInfo)
		{
			//scoring and timing start at round one!
			_score = 0;
			_menuBar.scoreReset();
			timeLeft = _currentDifficulty.levelTime;
			
			_state = State.ShowingTest;
		}
	}
	
	/// <summary>
	/// Recomputing here lets the level change from the last answer apply to the next round.
	/// </summary>
	float StateStart()
	{
		calculateCurrentDifficulty();
		
		if(_state == State.Startup)
		{
			_state = State.ShowingInfo;
			_infoPanel.show();
		}
		else if(_state != State.GameComplete)
		{
			_state = State.ShowingTest;
		}

		return 0.1f;
	}
	
	float StateShowingTest()
	{
		StartRound();
		
		_promptBar.enter();
		
		_state = State.AwaitingInput;
		
		return kTimeToStartRound;
	}
	
	/// <summary>
	/// Once the bar's time is out, the reserve drains by each frame's deltaTime and the game
	/// completes when it is gone.
	/// </summary>
	float StateAwaitingInput()
	{
		if(_menuBar.time <= 0.0f)
		{
			if(_reserveTime <= 0.0f)
			{
				_state = State.GameComplete;
			} else 
			{
				_reserveTime -= Time.deltaTime;
			}
		}
		return 0.0f;
	}
	
	float StateGameComplete()
	{
		if(_endGameClip != null)
		{
			_audioPlayer.PlayOneShot(_endGameClip);
		}
		
		//hide people before showing the results
		foreach(var person in _people)
		{
			TweenAlpha.Begin(person.gameObject, kTimeToStartRound, 0);
		}
		
		_promptBar.exit();
		
		OnEndGame();
		
		if(_resultsPanel != null)
		{
			_resultsPanel.gameObject.SetActive(true);
			
			_resultsPanel.resetStats();
			
			_resultsPanel.addStat("Score", _score.ToString("N0"));
			_resultsPanel.addStat("Correct", _correctCount.ToString("N0"));
			
			// Percent of all answers: 7 right and 3 wrong give 70; with no answers it stays 0.
			float accuracy = 0;
			if(_correctCount + _incorrectCount != 0)
			{
				accuracy = ((float)_correctCount / (float)(_correctCount + _incorrectCount)) * 100f;
			}
			_resultsPanel.addStat("Accuracy", accuracy.ToString("N0") + "%");
			_resultsPanel.addStat("Longest Streak", _longestStreak.ToString("N0"));
			
			_resultsPanel.showResults();

			// The session hears of the finish only when a results panel exists.
			if(_currentSession != null) {
				_currentSession.finishGame(_currentLevel, _menuBar.score);
			}            
		}
		
		_state = State.GameOver;
		
		return 0.0f;
	}
	
	float StateCorrectAnswer()
	{
		AddScore(_selectedPerson.gameObject, _currentDifficulty.scoring.correctAnswer);
		_correctCount++;
		_currentStreak++;
		if(_currentStreak > _longestStreak)
		{
			_longestStreak = _currentStreak;
		}
		
		// The streak picks the clip; past the array's end it picks one at random from the last
		// third, e.g. 9 clips and a streak of 12 give an index from 6 to 8.
		int clipId = _currentStreak;
		if(clipId >= _correctClips.Length)
		{
			clipId = Random.Range(_correctClips.Length / 3 * 2, _correctClips.Length);
		}
		_audioPlayer.PlayOneShot(_correctClips[clipId]);

		// Counts correct answers since the last change, not only those in a row.
		if(++_correctCountForLevelUp >= _currentDifficulty.scoring.levelUp)
		{
            _correctCountForLevelUp = 0;
			_incorrectCountForLevelDown = 0;

            _currentLevel += _config.levelIncrease;
			if(_currentLevel > _config.maxLevel)
			{
                _currentLevel = _config.maxLevel;
			}
        }
            
		_peopleToFind.Remove(_selectedPerson);
		
		float delay = 0.0f;
		
		// Idle makes the next pass call StateStart, which lays out a new round.
		if(_peopleToFind.Count == 0)
		{
			if(_finishStageClip != null)
			{
				_audioPlayer.PlayOneShot(_finishStageClip);
			}
			
			_state = State.Idle;
			delay = 1.0f;
			
			OnEndRound();
		}
		else
		{
			_state = State.AwaitingInput;
		}
		
		return delay;
	}
	
	/// <summary>
	/// A wrong press always ends the round; the returned second is split around the colour reset in
	/// gameRunner.
	/// </summary>
	float StateIncorrectAnswer()
	{
		var delay = 1.0f;

		_audioPlayer.PlayOneShot(_incorrectClip);
		
		AddScore(_selectedPerson.gameObject, _currentDifficulty.scoring.incorrectAnswer);
		_incorrectCount++;
		_currentStreak = 0;
		
        if(++_incorrectCountForLevelDown >= _currentDifficulty.scoring.levelDown)
        {
            _correctCountForLevelUp = 0;
			_incorrectCountForLevelDown = 0;
			
            _currentLevel += _config.levelDecrease;
			if(_currentLevel < 0)
			{
				_currentLevel = 0;
			}
        }
        
		_state = State.Idle;
		

		return delay;
	}
	
	/// <summary>
	/// Each pass runs one handler, then waits the delay it returned. The answer states wait inside
	/// their own case so feedback plays out first.
	/// </summary>
	IEnumerator gameRunner()
	{
		yield return 0;
		
		calculateCurrentDifficulty();
		
		// Sets the bar's current time, while timeLeft would set its maximum.
		_menuBar.time = _currentDifficulty.levelTime;
		_reserveTime = _config.reserveTime;
		
		while(_state !=  State.GameOver)
		{
			float delay = 0.0f;
			float waitTime = 0.0f;
			
			switch(_state)
			{
				case State.Startup:
					delay = StateStart();
					break;
				case State.Idle:
					delay = StateStart();
				
					// Checked after StateStart has set ShowingTest, so running out of time here
					// replaces the next round with game end.
					if(timeLeft <= 0)
					{
						_state = State.GameComplete;
					}
					break;
				case State.ShowingTest:
					delay = StateShowingTest();
					break;
				case State.AwaitingInput:
					delay = StateAwaitingInput();
					break;
				case State.GameComplete:
					delay = StateGameComplete();
					break;
				case State.CorrectAnswer:
					waitTime = StateCorrectAnswer();
				
					// With a one-second delay this waits 0.5 s, resets the colour, then waits at
					// least 0.5 s more.
					yield return new WaitForSeconds(waitTime/2.0f);
				
					_selectedPerson.ResetColor();
				
					yield return new WaitForSeconds(Mathf.Max(waitTime/2.0f, 0.5f));
				
					_selectedPerson = null;
					break;
				case State.IncorrectAnswer:
					waitTime = StateIncorrectAnswer();
				
					// Holds both highlights for holdTime plus 0.5 s, fades them back over one
					// second, then sends the other tiles off.
					yield return new WaitForSeconds(_currentDifficulty.holdTime + waitTime/2.0f);
				
					_peopleToFind[0].ResetColor(waitTime);
					_selectedPerson.ResetColor(waitTime);
				
					OnEndRound();
				
					_selectedPerson = null;
				
					yield return new WaitForSeconds(Mathf.Max(waitTime/2.0f, 0.5f));
					break;
			}
			
			// GameComplete skips the wait so the results appear on the next pass.
			if(_state != State.GameComplete)
			{
				yield return new WaitForSeconds( delay);
			}
		}
	}
}
