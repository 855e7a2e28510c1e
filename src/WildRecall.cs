/*
 * Runs an n-back memory game: the player sees a run of animal images and, for each new one,
 * answers yes or no to whether it shows the same animal as the image nBackValue positions earlier.
 * The gameRunner coroutine is a state machine over TestState that advances once per frame, while
 * the UI handlers onYesAnswer and onNoAnswer act only in AwaitingInput and hand off to
 * processAnswer, which sets CorrectAnswer or IncorrectAnswer for the coroutine to pick up.
 * _pastAnimals is the shared window between them: generateNewAnimal appends, gameRunner trims it
 * to nBackValue+1 entries, and processAnswer compares its last entry with its first. Difficulty
 * comes from calculateCurrentDifficulty, which blends the lowest and highest configs by the
 * current level, and evaluateScore moves that level from runs of right or wrong answers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class WildRecall : GameFramework
{
	[Serializable]
	public class Config : XmlConfig
	{
		/// <summary>
		/// One full set of tuning values; the config holds two of these as endpoints, and the live
		/// _currentDifficulty is blended between them.
		/// </summary>
		[Serializable]
		public class Difficulty
		{
			[TooltipRange("Number of positions back to check", 1, 10)]
			public int nBackValue;
			
			[TooltipRange("Chance to have a similar background to the nBack image", 0, 100)]
			public int similarBackgroundWeight;
			
			[TooltipRange("Chance to have a similar family to the nBack animal", 0, 100)]
			public int similarFamilyWeight;
			
			/// <summary>
			/// The three weights are summed into one range in generateNewAnimal, so only their
			/// ratios matter; they need not add up to 100.
			/// </summary>
			[TooltipRange("Chance to have a different family and background than the nBack animal", 0, 100)]
			public int uniqueWeight;
			
			[TooltipRange("Amount of time between displaying images", 0f, 10f)]
			public float transitionTime;
			
			[TooltipRange("Amount of time to display images during initial display sequence", 0f, 10f)]
			public float stimulusUpTime;

			[Serializable]
			public class Scoring {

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
			/// Passed to ApplyRestartOffset in startGame to shift the starting level of a new game.
			/// </summary>
			public int restartRankOffset;
		}

		[Difficulty(DifficultyAttribute.Difficulty.Lowest)]
		public Difficulty lowestDifficulty;

		[Difficulty(DifficultyAttribute.Difficulty.Highest)]
		public Difficulty highestDifficulty;

		[Difficulty(DifficultyAttribute.Difficulty.Weights)]
		public Weights difficultyWeights;
		
		/// <summary>
		/// One curve per Difficulty field of the same name, passed with the two endpoints to
		/// DifficultyHelper.AverageFields to shape how each field moves between lowest and highest.
		/// </summary>
		[Serializable]
		public class Weights
		{
			public AnimationCurve nBackValue;
			
			public AnimationCurve similarBackgroundWeight;
			
			public AnimationCurve similarFamilyWeight;
			
			public AnimationCurve uniqueWeight;
			
			public AnimationCurve transitionTime;
			
			public AnimationCurve stimulusUpTime;

			[Serializable]
			public class Scoring
			{
				public AnimationCurve correct;
				
				public AnimationCurve incorrect;
				
				public AnimationCurve levelUp;
				
				public AnimationCurve levelDown;
			}

			public Scoring score;

			public AnimationCurve levelTime;
			
			public AnimationCurve restartRankOffset;
		}

		[Tooltip("The maximum difficulty level")]
		public int maxLevel;

		[Tooltip("Number of levels to increase once the @Scoring.levelUp is triggered")]
		public int levelIncrease;
		
		/// <summary>
		/// This value is added to the level, not subtracted, so it lowers the level only when
		/// configured as a negative number.
		/// </summary>
		[Tooltip("Number of levels to decrease once the @Scoring.levelUp is triggered")]
		public int levelDecrease;

		/// <summary>
		/// Extra seconds the player may still answer after the menu bar timer runs out, before the
		/// game ends.
		/// </summary>
		[Tooltip("Reserve Time to input")]
		public float reserveTime;

		[TooltipRange("Round the averaged time to N seconds", 1f, 120f)]
		public float levelTimeRounding = 5f;
		
		[TooltipRange("Round the current scoring to multiples of N", 1, 10000)]
		public int levelScoreRounding = 10;
	}
	
	[HideInInspector]
	public Config _config;

	public Config.Difficulty _currentDifficulty;

	public TweenPosition _buttonTween;

	/// <summary>
	/// Per-game copy of the config's reserveTime, counted down frame by frame in the AwaitingInput
	/// state.
	/// </summary>
	private float _reserveTime;


	public UITexture _animal;

	private TweenAlpha	_animalAlpha;
	
	private TweenPosition	_animalIn;
	
	private TweenPosition	_animalOut;


	public UIProgressBar _assetBundleProgressBar;


	private TextureBundle	_allAnimals;
	
	/// <summary>
	/// Rolling window of shown images; the newest is the one being answered and index 0 is the one
	/// it is compared against.
	/// </summary>
	private List<Texture2D>	_pastAnimals;
	
	/// <summary>
	/// Set once the opening run of nBackValue images has been shown; cleared whenever the test is
	/// rebuilt.
	/// </summary>
	private bool			_startSequenceShown;

	[ContextMenu("Save Config Now")]
	protected override void SaveConfig()
	{
		_config.Save<Config>("wildRecallConfig.xml");
	}

	[ContextMenu("Load Config Now")]
	protected override void LoadConfig()
	{
		Config loadedConfig = _config.Load<Config>("wildRecallConfig.xml", "lowestDifficulty", "highestDifficulty", "difficultyWeights");
		// A failed load leaves the existing config in place.
		if(loadedConfig != null)
		{
			_config = loadedConfig;
		}
	}

	private void Start()
	{
		_animalAlpha = _animal.GetComponent<TweenAlpha>();
		_animalAlpha.ResetToBeginning();

		// The image carries two TweenPosition components, told apart by tweenGroup, for sliding in
		// and sliding out.
		TweenPosition[] tweens = _animal.GetComponents<TweenPosition>();
		foreach(TweenPosition tween in tweens)
		{
			if(tween.tweenGroup == (int)EventGroup.In)
			{
				_animalIn = tween;
			}
			else if(tween.tweenGroup == (int)EventGroup.Out)
			{
				_animalOut = tween;
			}
		}
		_animalIn.ResetToBeginning();
		_animalOut.ResetToBeginning();
		_buttonTween.ResetToBeginning();

		if(_assetBundleProgressBar != null)
		{
			_assetBundleProgressBar.gameObject.SetActive(false);
		}

		// Loads the animal set bundled with the scene from Resources, at a path named after the
		// scene, so a game can start before any asset bundle arrives.
		_allAnimals = Resources.Load<GameObject>(Application.loadedLevelName + "/allAnimals").GetComponent<TextureBundle>();
	
		startGame();
	}

	// final fetch with assetbundles asynchronously...
	protected override void onTextureBundleLoaded()
	{
		TextureBundle bundleAnimals = (_textureBundle.mainAsset as GameObject).GetComponent<TextureBundle>();
		// If the downloaded bundle has no TextureBundle, the local set stays in use.
		if(bundleAnimals == null)
		{
			return;
		}
		_allAnimals = bundleAnimals;

		// A game in progress keeps running and draws its later images from the new set; only a
		// finished game is restarted.
		if(_currentState == TestState.GameComplete)
		{
			startGame();
		}
	}

	public override void RestartGame()
	{
		if(_currentState == TestState.GameComplete)
		{
			startGame();
		}
	}
	public AudioClip[] _correctClips;
	public AudioClip _incorrectClip;
	public AudioClip _questionAppearClip;
	public AudioClip _stageClearedClip;
	public AudioClip _gameOverClip;

	protected override void OnDismissIntro()
	{
		base.OnDismissIntro ();
		// The intro gate: gameRunner waits in ShowingInfo until this switches it to Starting.
		if(_currentState == TestState.ShowingInfo)
		{
			_menuBar.maxTime = _currentDifficulty.levelTime;
			_currentState = TestState.Starting;
		}
	}

	private void startGame()
	{
		calculateCurrentDifficulty();
		// The level is clamped by calculateCurrentDifficulty first, so the restart offset works on
		// a valid level and is then recomputed in gameRunner.
		_currentLevel = ApplyRestartOffset(_currentLevel, _currentDifficulty.restartRankOffset, _config.maxLevel);
		if(_currentSession != null)
		{
			_currentSession.startGame();
		}

		_stats = new Stats();
		_stats.responseTimes = new List<float>();
		// gameRunner overwrites this with ShowingInfo after its first frame, so play waits for the
		// intro to be dismissed.
		_currentState = TestState.Starting;
		_startSequenceShown = false;
		_pastAnimals = new List<Texture2D>();
		StartCoroutine(gameRunner());
	}

	private void setupTest()
	{
		// Rebuilds the opening run: with an empty list each call takes the random branch of
		// generateNewAnimal, giving nBackValue unrelated images.
		_pastAnimals.Clear();
		for(int i = 0; i < _currentDifficulty.nBackValue; ++i)
		{
			generateNewAnimal();
		}
	}

	private void generateNewAnimal()
	{
		// Until the window is full there is nothing to compare against, so any image will do.
		if(_pastAnimals.Count < _currentDifficulty.nBackValue)
		{
			_pastAnimals.Add(randomValue<Texture2D>((Texture2D[])_allAnimals));
		}
		else
		{
			// animal info strucutre: animal_type_background_backgroundIndex_animalIndex
			int t = UnityEngine.Random.Range(0, _currentDifficulty.similarBackgroundWeight + _currentDifficulty.similarFamilyWeight + _currentDifficulty.uniqueWeight);
			// The image the new one will be judged against: after the add, processAnswer reads the
			// same entry at Count-nBackValue-1.
			Texture2D nBackAnimal = _pastAnimals[_pastAnimals.Count - _currentDifficulty.nBackValue];

			List<Texture2D> conflictingBackground = sameBackgroundTextures(nBackAnimal);
			List<Texture2D> conflictingFamily = sameTypeTextures(nBackAnimal);
			List<Texture2D> conflictingAnimal = sameAnimalTextures(nBackAnimal);

			// same animal test...
			if(UnityEngine.Random.value < 0.5f)
			{
				// different background...
				if(t < _currentDifficulty.similarBackgroundWeight)
				{	
					// avoid background/same animal conflict...
					Texture2D generated = randomValue<Texture2D>(conflictingAnimal);
					// Retries are capped at 100; after that the last pick is kept even if it still
					// clashes, so a set with too few variants cannot hang the game.
					int tokenCount = 0;
					// Picks a different image of the same animal that also does not share the
					// nBack background.
					while(tokenCount < 100 && (conflictingBackground.Contains(generated) || generated == nBackAnimal))
					{
						++tokenCount;
						generated = randomValue<Texture2D>(conflictingAnimal);
					}
					
					_pastAnimals.Add(generated);
				}
				// same background...
				else
				{
					// avoid background/same animal conflict...
					Texture2D generated = randomValue<Texture2D>(conflictingAnimal);
					
					int tokenCount = 0;
					// Any image of the same animal except the exact nBack image.
					while(tokenCount < 100 && generated == nBackAnimal)
					{
						++tokenCount;
						generated = randomValue<Texture2D>(conflictingAnimal);
					}
					
					_pastAnimals.Add(generated);
				}
			}
			// different animal test...
			else
			{
				// different background...
				if(t < _currentDifficulty.similarBackgroundWeight)
				{	
					// An empty list means the nBack image's background code was 'X' or nothing
					// else matched, so it falls back to any other animal.
					if(conflictingBackground.Count > 0)
					{
						// avoid background/same animal conflict...
						Texture2D generated = randomValue<Texture2D>(conflictingBackground);
						
						int tokenCount = 0;
						// A shared background must not come from the same animal, or the correct
						// answer would flip to yes.
						while(tokenCount < 100 && conflictingAnimal.Contains(generated))
						{
							++tokenCount;
							generated = randomValue<Texture2D>(conflictingBackground);
						}
						
						_pastAnimals.Add(generated);
					}
					else
					{
						// slight hack...
						_pastAnimals.Add(randomValue<Texture2D>(differentAnimalTextures(nBackAnimal)));
					}
				}
				// same family...
				else if(t < _currentDifficulty.similarFamilyWeight + _currentDifficulty.similarBackgroundWeight)
				{	
					if(conflictingFamily.Count > 0)
					{
						// avoid background/same animal conflict...
						Texture2D generated = randomValue<Texture2D>(conflictingFamily);
						
						int tokenCount = 0;
						while(tokenCount < 100 && conflictingAnimal.Contains(generated))
						{
							++tokenCount;
							generated = randomValue<Texture2D>(conflictingFamily);
						}
						
						_pastAnimals.Add(generated);
					}
					else
					{
						// slight hack...
						_pastAnimals.Add(randomValue<Texture2D>(differentAnimalTextures(nBackAnimal)));
					}
				}
				else
				{
					// slight hack...
					_pastAnimals.Add(randomValue<Texture2D>(differentAnimalTextures(nBackAnimal)));
				}
			}
		}
	}

	private List<Texture2D>	sameTypeTextures(Texture2D animalTexture)
	{
		// Finds every image whose type code, the character right after the first underscore in the
		// name, matches the given image.
		List<Texture2D> textures = new List<Texture2D>();

		char type = animalTexture.name.ToCharArray()[animalTexture.name.IndexOf("_")+1];
		// 'X' marks an image with no type, which matches nothing and yields an empty list.
		if(type == 'X')
		{
			return textures;
		}
		
		foreach(Texture2D texture in _allAnimals)
		{
			if(texture.name.ToCharArray()[texture.name.IndexOf("_")+1] == type)
			{
				textures.Add(texture);
			}
		}
		
		return textures;
	}

	private List<Texture2D>	sameBackgroundTextures(Texture2D animalTexture)
	{
		List<Texture2D> textures = new List<Texture2D>();
		
		// The background code is the second character after the first underscore; 'X' again means
		// no match.
		char background = animalTexture.name.ToCharArray()[animalTexture.name.IndexOf("_")+2];
		if(background == 'X')
		{
			return textures;
		}
		
		foreach(Texture2D texture in _allAnimals)
		{
			if(texture.name.ToCharArray()[texture.name.IndexOf("_")+2] == background)
			{
				textures.Add(texture);
			}
		}
		
		return textures;
	}

	private List<Texture2D>	sameAnimalTextures(Texture2D animalTexture)
	{
		List<Texture2D> textures = new List<Texture2D>();
		
		// The animal key is everything before the first underscore except its last character; for
		// a name starting "wolf1_" the key is "wolf".
		string animal = animalTexture.name.Substring(0, animalTexture.name.IndexOf("_")-1);
		foreach(Texture2D texture in _allAnimals)
		{
			if(texture.name.Substring(0, texture.name.IndexOf("_")-1) == animal)
			{
				textures.Add(texture);
			}
		}
		
		return textures;
	}

	private List<Texture2D>	differentAnimalTextures(Texture2D animalTexture)
	{
		List<Texture2D> textures = new List<Texture2D>();
		
		string animal = animalTexture.name.Substring(0, animalTexture.name.IndexOf("_")-1);
		foreach(Texture2D texture in _allAnimals)
		{
			// Same key as sameAnimalTextures, inverted, so the two lists split the whole set.
			if(texture.name.Substring(0, texture.name.IndexOf("_")-1) != animal)
			{
				textures.Add(texture);
			}
		}
		
		return textures;
	}

	private IEnumerator gameRunner()
	{
		// Waits one frame before the first difficulty read and UI setup.
		yield return 0;
		calculateCurrentDifficulty();
		_menuBar.time = _currentDifficulty.levelTime;
		_menuBar.scoreReset();
				
		_reserveTime = _config.reserveTime;
		float responseTime = 0;
		int prevLevel = 0;
		_stats.currentStreak = 0;
		_stats.longestStreak = 0;

		_currentState = TestState.ShowingInfo;
		_infoPanel.show();
		
		while(_currentState != TestState.GameComplete)
		{
			// create a new starting situation when problem's been resolved or when levels changed...
			if(_currentState == TestState.Starting || _currentState == TestState.Idle)
			{
				if(_currentState == TestState.Starting || prevLevel != _currentLevel)
				{
					// nBackValue is captured before the difficulty is recalculated so a change in
					// it can be detected.
					int numBack = _currentDifficulty.nBackValue;

					calculateCurrentDifficulty();
					
					// Each transition is split evenly between the fade and the slide in or out.
					_animalIn.duration = _currentDifficulty.transitionTime / 2f;
					_animalOut.duration = _currentDifficulty.transitionTime / 2f;
					_animalAlpha.duration = _currentDifficulty.transitionTime / 2f;
					
					// refresh all the test animals...
					if(_currentState == TestState.Starting || numBack != _currentDifficulty.nBackValue)
					{
						// A rebuild mid-game clears the prompt and pauses before the new opening
						// run.
						if(_currentState == TestState.Idle)
						{
							_promptBar.exit();						
							yield return new WaitForSeconds(_currentDifficulty.stimulusUpTime);
						}
						_startSequenceShown = false;
						setupTest();
					}
				}		
			
				prevLevel = _currentLevel;
				
				_currentState = TestState.ShowingTest;
	
				// The answer buttons are withdrawn until the next image is in place.
				_buttonTween.PlayReverse();
			}
			// show the initial sequence...
			else if(_currentState == TestState.ShowingTest)
			{
				// show initial sequence...
				if(_startSequenceShown == false)
				{
					// move this down so it doesn't show it immediately...
					_startSequenceShown = true;

					// The plural prompt is a localized format string applied to nBackValue.
					if(_currentDifficulty.nBackValue == 1)
					{
						yield return new WaitForSeconds(_promptBar.slowTransition(Localization.Get("Prompt_WildRecall_Start_Singular")));
					}
					else
					{
						yield return new WaitForSeconds(_promptBar.slowTransition(_currentDifficulty.nBackValue.ToString(Localization.Get("Prompt_WildRecall_Start_Plural"))));
					}

					for(int i = 0; i < _currentDifficulty.nBackValue; ++i)
					{
						_animal.mainTexture = _pastAnimals[i];
						_audioPlayer.PlayOneShot(_questionAppearClip);
						_animal.transform.position = new Vector3(0,0,0);
						_animalAlpha.PlayForward();
						// Each opening image stays up for stimulusUpTime plus its fade-in time.
						yield return new WaitForSeconds(_currentDifficulty.stimulusUpTime + _animalAlpha.duration);
						if(i == _currentDifficulty.nBackValue - 1)
						{
							_promptBar.exit();
						}
						_animalAlpha.PlayReverse();
						yield return new WaitForSeconds(_animalAlpha.duration + 0.05f);
					}

				}
				
				// prompt a response...
				if(_currentDifficulty.nBackValue <= 1)
				{
					_promptBar.text = Localization.Get("Prompt_WildRecall_Answer_Singular");

				}
				else
				{
					_promptBar.text = _currentDifficulty.nBackValue.ToString(Localization.Get("Prompt_WildRecall_Answer_Plural"));
				}

				// show the current test value for response...
				generateNewAnimal();
				_animal.mainTexture = _pastAnimals[_pastAnimals.Count-1];
				// Keeps the window at nBackValue+1 images so index 0 is always the comparison
				// image for the newest one.
				if(_pastAnimals.Count > _currentDifficulty.nBackValue+1)
				{
					_pastAnimals.RemoveAt(0);
				}
				
				_animalAlpha.PlayForward();
				_animalIn.ResetToBeginning();
				_animalIn.PlayForward();
				_buttonTween.PlayForward();
				_promptBar.enter();

				_audioPlayer.PlayOneShot(_questionAppearClip);

				yield return new WaitForSeconds(_animalIn.duration + 0.05f);
				
				// Timing starts once the image has slid in, not when it was chosen.
				responseTime = Time.time;
				
				_currentState = TestState.AwaitingInput;
			}
			else if(_currentState == TestState.AwaitingInput)
			{
				if(_menuBar.time <= 0)
				{
					// Once the main timer has run out, reserve time drains each frame the player
					// waits, and the game ends when it is spent.
					if(_reserveTime <= 0)
					{
						_currentState = TestState.GameComplete;
					
					}
					else
					{
						_reserveTime -= Time.deltaTime;
					}
				}
			}
			else if(_currentState == TestState.CorrectAnswer)
			{
				// no need to wait around...
				_stats.currentStreak ++;
				if(_stats.currentStreak > _stats.longestStreak)
				{
					_stats.longestStreak = _stats.currentStreak;
				}
				// Response time runs from the image finishing its slide-in to the answer being
				// handled here.
				_stats.responseTimes.Add(Time.time - responseTime);
				yield return new WaitForSeconds(_animalOut.duration + 0.05f);

				responseTime = Time.time;
				
				
				// hack to cause it to end the game after this was the last question...
				if(_menuBar.time <= 0)
				{
					_currentState = TestState.GameComplete;
				}
				else
				{
					_currentState = TestState.Idle;
				}
			}
			else if(_currentState == TestState.IncorrectAnswer)
			{
				// no need to wait around...
				_stats.responseTimes.Add(Time.time - responseTime);
				yield return new WaitForSeconds(_animalOut.duration + 0.05f);
				// The streak resets only after the wait, so it stays unchanged during the exit
				// animation.
				_stats.currentStreak = 0;
				
				responseTime = Time.time;
				
				// hack to cause it to end the game after this was the last question...
				if(_menuBar.time <= 0)
				{
					_currentState = TestState.GameComplete;
				}
				else
				{
					_currentState = TestState.Idle;
				}
			}
			else if(_currentState == TestState.Transitioning)
			{
				_audioPlayer.PlayOneShot(_stageClearedClip);
				_promptBar.exit();
				yield return new WaitForSeconds(_animalAlpha.duration + 0.05f);
				

				// hack to cause it to end the game after this was the last question...
				if(_menuBar.time <= 0)
				{
					_currentState = TestState.GameComplete;
				}
				else
				{
					_currentState = TestState.Idle;
				}
			}

			// Yields every pass so the polling states advance once per frame; without it the loop
			// would spin without returning control.
			if(_currentState != TestState.GameComplete)
			{
				yield return 0;
			}
		}
		
		// play game over...
		_audioPlayer.PlayOneShot(_gameOverClip);
		_buttonTween.PlayReverse();
		_promptBar.exit();
		_animalAlpha.PlayReverse();

		_resultsPanel.resetStats();
		_resultsPanel.addStat("Score", _menuBar.score.ToString("N0"));
		_resultsPanel.addStat("Correct", _stats.correct.ToString("N0"));
		
		float responseSum = 0f;
		foreach(float time in _stats.responseTimes)
		{
			responseSum += time;
		}
		// Guards against dividing by zero when no answers were given; the average then shows as
		// zero.
		if(_stats.responseTimes.Count > 0)
		{
			responseSum /= _stats.responseTimes.Count;
		}
		// Leading zeros are trimmed, so an average of 0.754 seconds formats as "0.75" and shows as
		// ".75".
		_resultsPanel.addStat("Avg Response", responseSum.ToString("N2").TrimStart(new char[]{'0'}));
		_resultsPanel.addStat("Longest Streak", _stats.longestStreak.ToString("N0"));
		_resultsPanel.showResults();

		if(_currentSession != null)
		{
			_currentSession.finishGame(_currentLevel, _menuBar.score);
		}
	}

	private class Stats
	{
		/// <summary>
		/// Counters since the last level change, reset by evaluateScore when it moves the level.
		/// </summary>
		public int					currentCorrect;
		public int					currentIncorrect;
		
		public int					correct;
		public int					incorrect;
		public int					total;

		public List<float>			responseTimes;
		
		public int					currentStreak;
		public int					longestStreak;
	}


	private Stats _stats;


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

	private TestState _currentState;

	private void processAnswer(GameObject source, bool correct)
	{	
		_animalAlpha.PlayReverse();
		_buttonTween.PlayReverse();
	
	
		// With the window trimmed to nBackValue+1, this is index 0, the image shown nBackValue
		// steps before the current one.
		Texture2D match = _pastAnimals[_pastAnimals.Count - _currentDifficulty.nBackValue - 1];
		Texture2D test = _pastAnimals[_pastAnimals.Count-1];
		
		_animalOut.ResetToBeginning();
		_animalOut.PlayForward();
		
		// correct carries the player's claim of a match; the answer is right when that claim
		// equals whether the two images show the same animal.
		if(sameAnimalTextures(match).Contains(test) == correct)
		{
			onScoreEvent(_animal, _currentDifficulty.score.correct, true);
			_stats.total++;
			_stats.correct++;
			_stats.currentCorrect++;

			// The streak has not yet counted this answer, so the first right answer in a run plays
			// clip 0.
			int clipIndex = _stats.currentStreak;
			if(clipIndex >= _correctClips.Length)
			{
				// Past the end of the list a clip is picked from the last third; with 9 clips that
				// is index 6, 7 or 8.
				clipIndex = UnityEngine.Random.Range(_correctClips.Length/3 * 2, _correctClips.Length);
			}

			_audioPlayer.PlayOneShot(_correctClips[clipIndex]);
			_currentState = TestState.CorrectAnswer;
		}
		else
		{
			onScoreEvent(_animal, _currentDifficulty.score.incorrect, true);
			_stats.total++;
			_stats.incorrect++;
			_stats.currentIncorrect++;
			_currentState = TestState.IncorrectAnswer;
			_audioPlayer.PlayOneShot(_incorrectClip);
		}
		
	
		evaluateScore();
	}

	public	 void onYesAnswer(GameObject source)
	{
		if(_currentState != TestState.AwaitingInput)
		{
			return;
		}

		processAnswer(source, true);
	}
	
	public void onNoAnswer(GameObject source)
	{
		if(_currentState != TestState.AwaitingInput)
		{
			return;
		}

		processAnswer(source, false);
	}
	
	private void evaluateScore()
	{
		// Too many wrong answers is checked first, so it wins if both thresholds are reached at
		// once.
		if(_stats.currentIncorrect >= _currentDifficulty.score.levelDown)
		{
			// bringing across from reference...
			_stats.currentCorrect = 0;
			_stats.currentIncorrect = 0;
			
			// decrease the level a number of levels...
			_currentLevel += _config.levelDecrease;
		}
		else if(_stats.currentCorrect >= _currentDifficulty.score.levelUp)
		{
			// bringing across from reference...
			_stats.currentCorrect = 0;
			_stats.currentIncorrect = 0;
			
			// increase the level a number of levels...
			_currentLevel += _config.levelIncrease;
		}
		
		// Whatever the config adds, the level stays between 0 and maxLevel.
		if(_currentLevel < 0)
		{
			_currentLevel = 0;
		}
		
		if(_currentLevel > _config.maxLevel)
		{
			_currentLevel = _config.maxLevel;
		}
	}

	private void calculateCurrentDifficulty()
	{
		// Clamping here keeps delta between 0 and 1.
		_currentLevel = Mathf.Clamp(_currentLevel, 0, _config.maxLevel);
		// Level 5 of maxLevel 20 gives delta 0.25, a quarter of the way from lowest to highest.
		float delta = (float)_currentLevel / (float)(_config.maxLevel);
		

		_currentDifficulty = DifficultyHelper.AverageFields<Config.Difficulty, Config.Weights> (_config.lowestDifficulty, _config.highestDifficulty, _config.difficultyWeights, delta);

		// Passes the blended level time through DifficultyHelper.Round with levelTimeRounding.
		DifficultyHelper.Round(ref _currentDifficulty.levelTime, _config.levelTimeRounding);

	}
}
