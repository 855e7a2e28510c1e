#define ALLOW_SCRUMBLED_REVERSE

using System;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class RoboBrain : GameFramework {
	[Serializable]
	public class Config : XmlConfig {
		[Difficulty(DifficultyAttribute.Difficulty.Lowest)]
		public Difficulty lowestDifficulty;

		[Difficulty(DifficultyAttribute.Difficulty.Highest)]
		public Difficulty highestDifficulty;

		[Serializable]
		public class Difficulty {
			[TooltipRange("Number of letters unscrambled from the start of the word", 1, 20)]
			public int unscrambledFromStart;

			[TooltipRange("Number of letters unscrambled from the end of the word", 1, 20)]
			public int unscrambledFromEnd;

			[TooltipRange("Chance of the whole word being completely reversed", 0f, 1f)]
			public float reverseWordOrderFrequency;

			[TooltipRange("Minimum number of letters in total to scramble", 2, 20)]
			public int minScrambledTotal;

			[TooltipRange("Minimum number of letters in a row to scramble", 1, 20)]
			public int minScrambledClusterLength;

			[TooltipRange("Maximum number of letters in a row to scramble", 1, 20)]
			public int maxScrambledClusterLength;

			[TooltipRange("Chance of the word cluster being completely reversed", 0f, 1f)]
			public float reverseClusterOrderFrequency;

			[TooltipRange("Word difficulty rating", 0, 10)]
			public int wordDifficultyRating;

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

			public int restartRankOffset;
		}

		[Serializable]
		public class Weights {
			public AnimationCurve unscrambledFromStart;
			public AnimationCurve unscrambledFromEnd;
			public AnimationCurve reverseWordOrderFrequency;
			public AnimationCurve minScrambledTotal;
			public AnimationCurve minScrambledClusterLength;
			public AnimationCurve maxScrambledClusterLength;
			public AnimationCurve reverseClusterOrderFrequency;
			public AnimationCurve wordDifficultyRating;

			[Serializable]
			public class Scoring {
				public AnimationCurve correct;
				public AnimationCurve incorrect;
				public AnimationCurve levelUp;
				public AnimationCurve levelDown;
			}

			public Scoring score;
			public AnimationCurve levelTime;
			public AnimationCurve restartRankOffset;
		}

		[Difficulty(DifficultyAttribute.Difficulty.Weights)]
		public Weights difficultyWeights;

		[TooltipRange("Round the averaged time to N seconds", 1f, 120f)]
		public float levelTimeRounding = 5f;

		[TooltipRange("Round the current scoring to multiples of N", 1, 10000)]
		public int levelScoreRounding = 10;

		[Tooltip("The maximum difficulty level")]
		public int maxLevel;

		[Tooltip("Number of levels to increase once the @Scoring.levelUp is triggered")]
		public int levelIncrease;

		[Tooltip("Number of levels to decrease once the @Scoring.levelUp is triggered")]
		public int levelDecrease;

		[Tooltip("Reserve Time to input")]
		public float reserveTime;
	}

	[HideInInspector]
	public Config _config;

	public Config.Difficulty _currentDifficulty;
	public TweenPosition _answerTween;
	public TweenPosition _beltTween;
	private Vector3 _beltDistance;
	public TweenPosition _conveyorTween;
	private TweenPosition _bubbleTween;
	private RoboAnswer[] _answers;
	private RoboRobot _robot;
	private RoboBubble _bubble;
	private string _correctAnswer;
	public float _answerHoldTime;
	public TextAsset _wordsFile;
	private Dictionary<string, WordDefinition> _allWords;
	private List<string> _usedWords;

	internal class WordDefinition {
		public string type;
		public int difficulty;
		public string definition;

		public override string ToString() {
			return type + ": " + difficulty + ": " + definition;
		}
	}

	private List<string> _scrambledVariants;

	public Color[] _scrambledColors;
	public Color _definintionColor;
	public Color _unscrambledColor;

	public int _scrambleCycles;
	public int _colorHoldCycles;
	float _reserveTime;

	[Serializable]
	class Stats {
		public int currentCorrect;
		public int currentIncorrect;
		public int correct;
		public int incorrect;
		public int total;
		public List<float> responseTimes;
		public int currentStreak;
		public int longestStreak;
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

	private TestState _currentState;

	private Stats _stats;

	public AudioClip[] _correctClips;
	public AudioClip _incorrectClip;
	public AudioClip _sequenceCompleteClip;
	public AudioClip _gameOverClip;
	public AudioClip _ambientClip;

	[ContextMenu("Save Config Now")]
	protected override void SaveConfig() {
		_config.Save<Config>("roboBrainConfig.xml");
	}

	[ContextMenu("Load Config Now")]
	protected override void LoadConfig() {
		Config config = _config.Load<Config>("roboBrainConfig.xml", "lowestDifficulty", "highestDifficulty", "difficultyWeights");
		if (config != null) {
			_config = config;
		}
	}

	void Start() {
		_beltDistance = _beltTween.to - _beltTween.from;
		_allWords = new Dictionary<string, WordDefinition>();
		_usedWords = new List<string>();
		foreach (string line in _wordsFile.text.Split(new char[] { '\r', '\n' })) {
			if (line.Length < 1) {
				continue;
			}
			string[] pieces = line.Split(new char[] { ',' }, 4);
			if (_allWords.ContainsKey(pieces[0].ToUpper())) {
				continue;
			}
			int wordDifficulty = -1;
			if (!int.TryParse(pieces[2], out wordDifficulty)) {
				continue;
			}
			_allWords[pieces[0].ToUpper()] = new WordDefinition();
			_allWords[pieces[0].ToUpper()].type = pieces[1];
			_allWords[pieces[0].ToUpper()].definition = pieces[3];
			_allWords[pieces[0].ToUpper()].difficulty = wordDifficulty;
		}

		_bubble = FindObjectOfType<RoboBubble>();

		_robot = FindObjectOfType<RoboRobot>();
		_answers = FindObjectsOfType<RoboAnswer>();
		foreach (RoboAnswer answer in _answers) {
			answer.timesChosenWrong = 0;
		}

		_bubbleTween = _bubble.GetComponentInChildren<TweenPosition>();

		_bubbleTween.ResetToBeginning();
		_answerTween.ResetToBeginning();
		_conveyorTween.ResetToBeginning();

		_promptBar.text = Localization.Get("Prompt_RoboBrain");

		_audioPlayer.clip = _ambientClip;
		_audioPlayer.loop = true;

		_menuBar.onPauseOrResume += paused => {
			if (paused) {
				_audioPlayer.Stop();
			}
			else if (_currentState != TestState.GameComplete) {
				_audioPlayer.Play();
			}
		};

		startGame();
	}

	public override void RestartGame() {
		if (_currentState == TestState.GameComplete) {
			startGame();
		}
	}

	protected override void OnDismissIntro() {
		base.OnDismissIntro();
		if (_currentState == TestState.ShowingInfo) {
			_menuBar.maxTime = _currentDifficulty.levelTime;
			_currentState = TestState.Starting;
			_audioPlayer.Play();
		}
	}

	void startGame() {
		calculateCurrentDifficulty();
		_currentLevel = ApplyRestartOffset(_currentLevel,	_currentDifficulty.restartRankOffset, _config.maxLevel);

		if (_currentSession != null) {
			_currentSession.startGame();
		}

		_stats = new Stats();
		_stats.responseTimes = new List<float>();
		_currentState = TestState.Starting;
		StartCoroutine(gameRunner());
	}

	void setupTest() {
		List<string> words = new List<string>(_allWords.Keys);
		List<string> selectedWords = new List<string>();

		int attempts = words.Count;
		while (selectedWords.Count < _answers.Length && --attempts > 0) {
			int ndx = UnityEngine.Random.Range(0, words.Count);
			if (_allWords[words[ndx]].difficulty == _currentDifficulty.wordDifficultyRating) {
				string type = _allWords[words[ndx]].type;
				int difficulty = _allWords[words[ndx]].difficulty;

				selectedWords.Clear();
				foreach (string word in _allWords.Keys) {
					if (_allWords[word].type == type && _allWords[word].difficulty == _currentDifficulty.wordDifficultyRating && !_usedWords.Contains(word)) {
						selectedWords.Add(word);
					}
				}
			}
		}

		if (selectedWords.Count < _answers.Length && _usedWords.Count > 0) {
			_usedWords.Clear();
			setupTest();
			return;
		}

		List<string> testSet = randomSubset(_answers.Length, selectedWords);
		_correctAnswer = randomValue(testSet);

		string[] definitionSegments = _allWords[_correctAnswer].definition.Split(' ');
		_usedWords.Add(_correctAnswer);
		_bubble.text = string.Empty;

		_scrambledVariants = new List<string>();
		List<Color> colorSequence = new List<Color>();

		colorSequence.Add(new Color(_unscrambledColor.r, _unscrambledColor.g, _unscrambledColor.b, 0f));
		colorSequence.AddRange(randomSubset(_scrambledColors.Length, _scrambledColors));
		colorSequence.AddRange(randomSubset(_scrambledColors.Length, _scrambledColors));

		string lastPieces = string.Empty;
		foreach (Color color in colorSequence) {
			string piece = "[" + NGUIText.EncodeColor(_definintionColor) + "]";
			string colorCode = string.Empty;
			string stopCode = string.Empty;
			if (color.a == 0f || color == Color.white) {
				lastPieces = string.Empty;
				piece = string.Empty;
				if (color.b == 1f && color.a == 0f) {
					colorCode += "[b]";
					stopCode += "[/b]";
				}
				if (color.r == 1f && color.a == 0f) {
					colorCode += "[i]";
					stopCode = "[/i]" + stopCode;
				}
				if (color.a == 0f && color.r < 1f && color.g < 1f && color.b < 1f) {
					colorCode = colorCode + "[" + NGUIText.EncodeColor(color) + "]";
					stopCode = "[-]" + stopCode;
				}
			}
			else {
				colorCode = "[" + NGUIText.EncodeColor(color) + "]";
				stopCode = "[-]";
			}
			foreach (string p in definitionSegments) {
				int startLetter = p.ToLower().IndexOfAny("abcdefghijklmnopqrstuvwxyz".ToCharArray());
				int endLetter = p.ToLower().LastIndexOfAny("abcdefghijklmnopqrstuvwxyz".ToCharArray());

				if (endLetter > 0 && char.IsPunctuation(p[endLetter - 1])) {
					--endLetter;
				}

				int actualLength = endLetter - startLetter + 1;
				int minLength = Mathf.CeilToInt(_currentDifficulty.minScrambledTotal * 0.5f);

				int scrambleLength = endLetter - startLetter - _currentDifficulty.unscrambledFromStart - _currentDifficulty.unscrambledFromEnd;
				if (scrambleLength < _currentDifficulty.minScrambledTotal && _currentDifficulty.minScrambledTotal <= actualLength / 2) {
					startLetter += Mathf.FloorToInt(actualLength * 0.5f - minLength);
					endLetter -= Mathf.FloorToInt(actualLength * 0.5f - minLength);
				}
				else {
					startLetter += _currentDifficulty.unscrambledFromStart;
					endLetter -= _currentDifficulty.unscrambledFromEnd;
				}

				if (startLetter >= endLetter) {
					piece += p + " ";
					continue;
				}

				string scrambledSegment = p.Substring(startLetter, endLetter - startLetter + 1);
				string prefixCode = (startLetter > 0 ? p.Substring(0, startLetter) : string.Empty);
				string suffixCode = (endLetter < p.Length - 1 ? p.Substring(endLetter + 1) : string.Empty);
				prefixCode += colorCode;
				suffixCode = stopCode + suffixCode;

				char[] scrambledCharacters = null;
#if ALLOW_SCRUMBLED_REVERSE
				if (UnityEngine.Random.value < _currentDifficulty.reverseWordOrderFrequency) {
					scrambledCharacters = scrambledSegment.ToLower().ToCharArray();
					Array.Reverse(scrambledCharacters);
				}
				else {
#endif
					string reversedParts = string.Empty;
					int parser = 0;
					int size = 0;
					do {
						size = UnityEngine.Random.Range(_currentDifficulty.minScrambledClusterLength, _currentDifficulty.maxScrambledClusterLength);
						int endSegment = Mathf.Min(parser + size, scrambledSegment.Length);
						string chunk = scrambledSegment.ToLower().Substring(parser, endSegment - parser);
						char[] ary = null;
#if ALLOW_SCRUMBLED_REVERSE
						if (UnityEngine.Random.value < _currentDifficulty.reverseClusterOrderFrequency) {
							ary = chunk.ToCharArray();
							Array.Reverse(ary);
						}
						else {
#endif
							ary = randomSubset(chunk.Length, chunk.ToCharArray()).ToArray();
#if ALLOW_SCRUMBLED_REVERSE
						}
#endif
						reversedParts += new string(ary);
						parser += chunk.Length;
					}
					while (parser < scrambledSegment.Length);
					scrambledCharacters = reversedParts.ToCharArray();
#if ALLOW_SCRUMBLED_REVERSE
				}
#endif
				if (char.IsUpper(p[startLetter])) {
					scrambledCharacters[0] = char.ToUpper(scrambledCharacters[0]);
				}
				for (int idx = 0; idx < scrambledSegment.Length; ++idx) {
					if (scrambledSegment[idx] == '\'' && scrambledCharacters[idx] != '\'') {
						for (int count = 0; count < idx; ++count) {
							if (scrambledCharacters[count] == '\'') {
								scrambledCharacters[count] = scrambledSegment[count];
								scrambledCharacters[idx] = scrambledSegment[idx];
							}
						}
					}
					if (scrambledSegment[idx] == '-' && scrambledCharacters[idx] != '-') {
						for (int count = 0; count < idx; ++count) {
							if (scrambledCharacters[count] == '-') {
								scrambledCharacters[count] = scrambledSegment[count];
								scrambledCharacters[idx] = scrambledSegment[idx];
							}
						}
					}
				}
				piece += prefixCode + new string(scrambledCharacters) + suffixCode + " ";
			}
			lastPieces = NGUIText.StripSymbols(piece);
			_scrambledVariants.Add(piece);

			if (_scrambledVariants.Count >= _scrambleCycles + _colorHoldCycles) {
				break;
			}
		}
		if (_scrambledVariants.Count > 2) {
			string picked = _scrambledVariants[0];
			_scrambledVariants.RemoveAt(0);
			for (int idx = 0; idx < _colorHoldCycles; ++idx) {
				_scrambledVariants.Add(picked);
			}
		}

		_scrambledVariants.Add(lastPieces);
		_bubble.text = _scrambledVariants[0];

		for (int idx = 0; idx < _answers.Length; ++idx) {
			_answers[idx].text = testSet[idx];
			_answers[idx].timesChosenWrong = 0;
		}
	}

	public void onAnswerClicked(GameObject source) {
		if (_currentState != TestState.AwaitingInput) {
			return;
		}
		RoboAnswer selected = source.GetComponent<RoboAnswer>();
		_robot.text = selected.text;

		_stats.total++;
		if (_correctAnswer == selected.text) {
			_currentState = TestState.CorrectAnswer;
		}
		else {
			selected.timesChosenWrong++;
			_currentState = TestState.IncorrectAnswer;
		}
	}
	private IEnumerator gameRunner() {
		yield return 0;

		calculateCurrentDifficulty();
		_reserveTime = _config.reserveTime;
		_menuBar.scoreReset();
		_menuBar.time = _currentDifficulty.levelTime;
		float responseTime = 0f;

		_conveyorTween.PlayForward();

		_currentState = TestState.ShowingInfo;
		_infoPanel.show();

		while (_currentState != TestState.GameComplete) {
			if (_currentState == TestState.Starting || _currentState == TestState.Idle) {
				calculateCurrentDifficulty();
				setupTest();

				_beltTween.from.x = -_beltDistance.x;
				_beltTween.to.x = 0;
				_beltTween.ResetToBeginning();

				_robot.state = RoboRobot.State.Idle;
				_currentState = TestState.ShowingTest;
			}
			else if (_currentState == TestState.ShowingTest) {
				_promptBar.enter();
				_bubbleTween.PlayForward();
				_beltTween.PlayForward();
				float numShuffledVariants = _scrambledVariants.Count;
				foreach (string shuffledName in _scrambledVariants) {
					_bubble.text = shuffledName;
					yield return new WaitForSeconds(_beltTween.duration / numShuffledVariants);
				}
				_answerTween.PlayForward();
				yield return new WaitForSeconds(_answerTween.duration);
				_currentState = TestState.AwaitingInput;
				responseTime = Time.time;
			}
			else if (_currentState == TestState.AwaitingInput) {
				if (_menuBar.time <= 0f)
				{
					if (_reserveTime <= 0f)
					{
						_currentState = TestState.GameComplete;
					}
					else {
						_reserveTime -= Time.deltaTime;
					}
				}
			}
			else if (_currentState == TestState.CorrectAnswer) {
				_stats.responseTimes.Add(Time.time - responseTime);
				responseTime = Time.time;

				_bubble.text = _allWords[_correctAnswer].definition;

				_answerTween.PlayReverse();
				onScoreEvent(_robot.gameObject, _currentDifficulty.score.correct, true);
				_stats.currentStreak++;
				if (_stats.currentStreak > _stats.longestStreak) {
					_stats.longestStreak = _stats.currentStreak;
				}

				int idx = _stats.currentStreak;
				if (idx >= _correctClips.Length) {
					idx = UnityEngine.Random.Range(_correctClips.Length / 3 * 2, _correctClips.Length);
				}
				_audioPlayer.PlayOneShot(_correctClips[idx]);

				_robot.state = RoboRobot.State.HappyAnswer;
				yield return new WaitForSeconds(_answerHoldTime);
				_robot.state = RoboRobot.State.HappyFace;
				yield return new WaitForSeconds(_answerHoldTime);

				_bubbleTween.PlayReverse();

				_stats.correct++;
				_stats.currentCorrect++;

				evaluateScore();

				_beltTween.from.x = 0;
				_beltTween.to.x = _beltDistance.x;
				_beltTween.ResetToBeginning();
				_beltTween.PlayForward();

				yield return new WaitForSeconds(_beltTween.duration);
				if (_menuBar.time <= 0f) {
					_currentState = TestState.GameComplete;
				}
				else {
					_currentState = TestState.Transitioning;
				}
			}
			else if (_currentState == TestState.IncorrectAnswer) {
				RoboAnswer lastStraw = null;
				foreach (RoboAnswer answer in _answers) {
					answer.collider.enabled = false;
					if (answer.timesChosenWrong >= 2) {
						lastStraw = answer;
					}
				}
				if (lastStraw != null) {
					_bubble.text = _allWords[_correctAnswer].definition;
					foreach (RoboAnswer a in _answers) {
						if (a == lastStraw) {
							a.buttonColor = a.wrongColor;
						}
						else if (a.text == _correctAnswer) {
							a.buttonColor = a.rightColor;
						}
						else {
							a.buttonColor = new Color(a.defaultColor.r, a.defaultColor.g, a.defaultColor.b, 0.5f);
						}
					}
				}

				onScoreEvent(_robot.gameObject, _currentDifficulty.score.incorrect, true);

				_audioPlayer.PlayOneShot(_incorrectClip);

				_robot.state = RoboRobot.State.SadAnswer;
				yield return new WaitForSeconds(_answerHoldTime);
				_robot.state = RoboRobot.State.SadFace;
				if (lastStraw != null) {
					yield return new WaitForSeconds(_answerHoldTime);
					_answerTween.PlayReverse();
					yield return new WaitForSeconds(_answerTween.duration);
					foreach (RoboAnswer a in _answers) {
						a.buttonColor = a.defaultColor;
					}
					_bubbleTween.PlayReverse();
				}

				_stats.incorrect++;
				_stats.currentIncorrect++;
				_stats.currentStreak = 0;

				evaluateScore();

				_stats.responseTimes.Add(Time.time - responseTime);
				responseTime = Time.time;
				if (lastStraw != null) {
					_beltTween.from.x = 0;
					_beltTween.to.x = _beltDistance.x;
					_beltTween.ResetToBeginning();
					_beltTween.PlayForward();

					yield return new WaitForSeconds(_beltTween.duration);
					foreach (RoboAnswer answer in _answers) {
						answer.collider.enabled = true;
					}
					_currentState = TestState.Transitioning;
				}
				else {
					foreach (RoboAnswer answer in _answers) {
						answer.collider.enabled = true;
					}
					_currentState = TestState.AwaitingInput;
				}
			}
			else if (_currentState == TestState.Transitioning) {
				_currentState = TestState.Idle;
			}
			if (_currentState != TestState.GameComplete) {
				yield return 0;
			}
		}

		_promptBar.exit();
		_answerTween.PlayReverse();
		_conveyorTween.PlayReverse();
		_bubbleTween.PlayReverse();

		_beltTween.to.x = _beltDistance.x;
		_beltTween.PlayForward();

		_audioPlayer.Stop();
		_audioPlayer.PlayOneShot(_gameOverClip);

		yield return new WaitForSeconds(_beltTween.duration);

		_resultsPanel.resetStats();
		_resultsPanel.addStat("Score", _menuBar.score.ToString("N0"));

		float accuracy = 0f;
		if (_stats.correct + _stats.incorrect != 0) {
			accuracy = (float)_stats.correct / (float)(_stats.incorrect + _stats.correct) * 100f;
		}
		_resultsPanel.addStat("Accuracy", accuracy.ToString("N0") + "%");

		float responseSum = 0f;
		foreach (float time in _stats.responseTimes) {
			responseSum += time;
		}
		if (_stats.responseTimes.Count > 0) {
			responseSum /= _stats.responseTimes.Count;
		}

		_resultsPanel.addStat("Avg Response", responseSum.ToString("N2").TrimStart(new char[] { '0' }));
		_resultsPanel.addStat("Robots Programmed", _stats.correct.ToString("N0"));

		_resultsPanel.showResults();

		if (_currentSession != null) {
			_currentSession.finishGame(_currentLevel, _menuBar.score);
		}
	}

	void evaluateScore()
	{
		if (_stats.currentIncorrect >= _currentDifficulty.score.levelDown) {
			_stats.currentCorrect = 0;
			_stats.currentIncorrect = 0;
			_currentLevel += _config.levelDecrease;
		}
		else if (_stats.currentCorrect >= _currentDifficulty.score.levelUp) {
			_stats.currentCorrect = 0;
			_stats.currentIncorrect = 0;
			_currentLevel += _config.levelIncrease;
		}
		if (_currentLevel < 0) {
			_currentLevel = 0;
		}
		if (_currentLevel > _config.maxLevel) {
			_currentLevel = _config.maxLevel;
		}
	}

	private void calculateCurrentDifficulty()
	{
		_currentLevel = Mathf.Clamp(_currentLevel, 0, _config.maxLevel);

		float preferredDifficulty = (float)_currentLevel / (float)_config.maxLevel;

		_currentDifficulty = DifficultyHelper.AverageFields<Config.Difficulty, Config.Weights>(
			_config.lowestDifficulty, _config.highestDifficulty, _config.difficultyWeights, preferredDifficulty);

		DifficultyHelper.Round(ref _currentDifficulty.levelTime, _config.levelTimeRounding);
	}
}
