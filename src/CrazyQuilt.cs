/*
 * Runs a timed n-back matching game. A sequence of fractal tiles slides past, and the player
 * answers yes or no to whether the tile now shown is the same image as the one nBack tiles
 * earlier; a rotated copy still counts as a match. A single coroutine, gameRunner, drives an enum
 * state machine: on each pass it calls one State method and waits the delay that method returns.
 * Button handlers only queue a response, which StateAwaitingInput picks up on its next pass. Rank
 * moves with counts of right or wrong answers, and every difficulty value is rebuilt from rank, so
 * a change in nBack restarts the round with a fresh sequence.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class CrazyQuilt : GameFramework
{	
	const float kMinFadeForShow = 0.15f; // Above 0 to account for floating point precision.
	const float kTimeToShowAnswer = 0.05f;
	
	[System.Serializable]
	public class Config : XmlConfig {
		/// <summary>
		/// Difficulty at rank 0; calculateCurrentDifficulty blends from this toward
		/// highestDifficulty as rank rises toward maxRank.
		/// </summary>
		[Difficulty(DifficultyAttribute.Difficulty.Lowest)]
		public Difficulty lowestDifficulty;
		
		[Difficulty(DifficultyAttribute.Difficulty.Highest)]
		public Difficulty highestDifficulty;
		
		/// <summary>
		/// Curves handed to DifficultyHelper.AverageFields together with the two Difficulty
		/// endpoints, laid out with the same field names.
		/// </summary>
		[Difficulty(DifficultyAttribute.Difficulty.Weights)]
		public Weights difficultyWeights;
		
		/// <summary>
		/// Upper bound for rank. ChangeRank clamps rank to 0..maxRank, and rank divided by maxRank
		/// is the blend factor.
		/// </summary>
		public int maxRank;
		public int levelIncrease;
		/// <summary>
		/// ChangeRank adds this to rank as it is, so it lowers the rank only when configured as a
		/// negative number.
		/// </summary>
		public int levelDecrease;
		
		/// <summary>
		/// levelTime is cut down to a whole multiple of this value; it is cast to int first, so any
		/// fraction is dropped.
		/// </summary>
		public float levelTimeRounding;
		public int scoreRounding;
		
		/// <summary>
		/// Seconds that StateAwaitingInput counts down after the level timer reaches zero; answers
		/// are still graded until it runs out.
		/// </summary>
		[Tooltip("Reserve Time to input")]
		public float reserveTime;
		
		[System.Serializable]
		public class Difficulty {
			
			[TooltipRange("How far back the tile to compare with current is", 1, 10)]
			public int nBack;
			[TooltipRange("Chance a new tile will match the nBack tile", 0f, 1f)]
			public float matchingChance;
			[TooltipRange("Chance to rotate the tile from the original tile (if it matches)", 0f, 1f)]
			public float rotationChance;
			
			[TooltipRange("Number of seconds to take for the transition", 0f, 5f)]
			public float transitionSpeed;

			[TooltipRange("Number of seconds to wait while displaying the initial tiles in a round", 0f, 5f)]
			public float displayTime;

			[System.Serializable]
			public class Scoring {
				/// <summary>
				/// Score deltas passed to AddScore for a right or a wrong answer.
				/// </summary>
				public int correct;
				public int incorrect;
				
				/// <summary>
				/// Number of right (or wrong) answers since the last rank change that triggers the
				/// next change; both counters reset when either threshold fires.
				/// </summary>
				public int levelUp;
				public int levelDown;
			}
			public Scoring score = new Scoring();
			
			/// <summary>
			/// Seconds on the level timer, rounded down by calculateCurrentDifficulty.
			/// </summary>
			public int levelTime;
			/// <summary>
			/// Passed to ApplyRestartOffset when a game starts, to move the starting rank.
			/// </summary>
			public int restartRankOffset;
		}
		
		[System.Serializable]
		public class Weights {
			public AnimationCurve nBack;
			public AnimationCurve matchingChance;
			public AnimationCurve rotationChance;
			public AnimationCurve transitionSpeed;
			public AnimationCurve displayTime;
			
			[System.Serializable]
			public class Scoring {
				public AnimationCurve correct;
				public AnimationCurve incorrect;
				public AnimationCurve levelUp;
				public AnimationCurve levelDown;
			}
			public Scoring score;
			
			public AnimationCurve levelTime;
			public AnimationCurve restartRankOffset;
		};
	}
	
	[HideInInspector]
	public Config _config;
	/// <summary>
	/// Blended difficulty for the current rank, rebuilt whenever rank changes; game logic reads
	/// this rather than the config endpoints.
	/// </summary>
	public Config.Difficulty _currentDifficulty;
	private bool _resetDifficulty = false;
	private float _endTime;
	private List<int> _fractals;

    public AudioClip[] _correctClips;
	public AudioClip _incorrectClip;
	public AudioClip _endGameClip;
	public AudioClip _slideClip;
	public UILabel _infoText;
	
	public FractalTile _currentTile;
	public FractalTile _nextTile;
	
	public UISprite _yesButton;
	public UISprite _noButton;
	
	public UIProgressBar _assetBundleProgressBar;
	private TextureBundle _imageList;

	public UIPanel _gamePanel;
	
	/// <summary>
	/// Tiles of the current round in the order shown. The last entry is the tile being judged, and
	/// the entry nBack before it is the one it is compared with.
	/// </summary>
	List<TileData> _currentRoundFractals;
	/// <summary>
	/// Whether the last queued tile matches; StateAwaitingInput grades the queued answer against
	/// it.
	/// </summary>
	bool _currentMatch;
	int _numMatchesInRow;

	private int _correctAnswers;
	private int _incorrectAnswers;
	private int _correctInRow;
	private int _longestStreak;
	
	private int _correctCounter;
	private int _incorrectCounter;
	
	/// <summary>
	/// Grace seconds left after the timer expires, refilled from config when gameRunner starts.
	/// </summary>
	private float _reserveTime;
	
	private bool _firstRound;
	
	public GameObject _arrow;
	private TweenPosition[] _arrowTweens;
	
	public TweenPosition _buttonTween;
	/// <summary>
	/// Seconds from each tile becoming answerable to the answer; averaged on the results panel.
	/// </summary>
	public List<float> _responseTimes;
	
	/// <summary>
	/// Time at which the current tile became answerable.
	/// </summary>
	private float _responseTime;
	
	private bool _newlyAwaiting;
	
	/// <summary>
	/// One shown tile: an index into _imageList and whether it is turned 90 degrees.
	/// </summary>
	private struct TileData {
		public TileData(int fractalIn, bool rotatedIn) { fractal = fractalIn; rotated = rotatedIn; }
		public int fractal;
		public bool rotated;
	};
	
	/// <summary>
	/// The score event is raised on the current tile's object.
	/// </summary>
	private void AddScore(UnityEngine.Object source, int scoreDelta) {
		onScoreEvent(_currentTile.gameObject, scoreDelta, true);
	}
	
	/// <summary>
	/// Example: maxRank 10, rank 9, delta +3 gives 12, which is clamped to 10; the difficulty is
	/// then rebuilt for the new rank.
	/// </summary>
	private void ChangeRank(int delta) {
		_currentLevel += delta;
		if(_currentLevel < 0) _currentLevel = 0;
		if(_currentLevel > _config.maxRank) _currentLevel = _config.maxRank;
		
		calculateCurrentDifficulty();
	}
	
	/// <summary>
	/// The blend factor is rank over maxRank: 0 at rank 0 and 1 at maxRank. Example of the
	/// rounding: levelTime 97 with rounding 10 gives 97 / 10 = 9 by integer division, times 10 =
	/// 90.
	/// </summary>
	private void calculateCurrentDifficulty() {
		float factor = ((float)_currentLevel/(float)_config.maxRank);
		_currentDifficulty = DifficultyHelper.AverageFields<Config.Difficulty, Config.Weights>(_config.lowestDifficulty, _config.highestDifficulty, _config.difficultyWeights, factor);
		
		// Round down to a multiple of _config.levelTimeRounding
		_currentDifficulty.levelTime = (int)(Mathf.RoundToInt(_currentDifficulty.levelTime) / (int)_config.levelTimeRounding * _config.levelTimeRounding);
	}
	
	[ContextMenu("Save Config Now")]
	protected override void SaveConfig() {
		_config.Save<Config>("crazyQuiltConfig.xml");
	}
	
	[ContextMenu("Load Config Now")]
	protected override void LoadConfig() {
		Config config = _config.Load<Config>("crazyQuiltConfig.xml", "lowestDifficulty", "highestDifficulty", "difficultyWeights");
		if(config != null) {
			_config = config;
		}
	}
	
	/// <summary>
	/// -1 means no answer is pending, 1 means yes and 0 means no. The button handlers set it and
	/// StateAwaitingInput consumes it.
	/// </summary>
	private int _queuedResponse;
	
	/// <summary>
	/// Queues a yes and disables both buttons, so only one answer is taken per tile; gameRunner
	/// re-enables them once the next tile is in place.
	/// </summary>
	public void OnPressYes() {
		_queuedResponse = 1;
		_yesButton.collider.enabled = false;
		_noButton.collider.enabled = false;
	}
	
	public void OnPressNo() {
		_queuedResponse = 0;
		_yesButton.collider.enabled = false;
		_noButton.collider.enabled = false;
	}

	/// <summary>
	/// Right answers need not be consecutive: a wrong answer does not reset _correctCounter, only a
	/// rank change does.
	/// </summary>
	private void OnCorrectAnswer() {
		_correctAnswers++;
		
		_correctCounter++;
		if(_correctCounter >= _currentDifficulty.score.levelUp) {
			_correctCounter = 0;
			_incorrectCounter = 0;
			
			ChangeRank(_config.levelIncrease);
		}
	}
	
	/// <summary>
	/// Wrong answers likewise accumulate across right ones until levelDown is reached.
	/// </summary>
	private void OnIncorrectAnswer() {
		_incorrectAnswers++;
		
		_incorrectCounter++;
		if(_incorrectCounter >= _currentDifficulty.score.levelDown) {
			_correctCounter = 0;
			_incorrectCounter = 0;
			
			ChangeRank(_config.levelDecrease);
		}
	}
	
	// State Machine for this game
	private enum State {
		Startup,
		/// <summary>
		/// Builds a new round and plays its opening sequence.
		/// </summary>
		Idle,
		/// <summary>
		/// gameRunner has no case for this state, so it loops each frame until OnDismissIntro moves
		/// it to Startup.
		/// </summary>
		ShowingInfo,
		AwaitingInput,
		CorrectAnswer,
		WrongAnswer,
		GameComplete,
		GameOver
	};
	private State _state = State.Startup;

	/// <summary>
	/// Leaves ShowingInfo for Startup; a dismissal in any other state changes nothing here.
	/// </summary>
	protected override void OnDismissIntro() {
		base.OnDismissIntro();
		if(_state == State.ShowingInfo) {
			_state = State.Startup;
		}
	}
	
	/// <summary>
	/// Resets counters and UI, then starts gameRunner. The restart offset comes from the difficulty
	/// of the rank before it is applied; gameRunner and StateStartup rebuild the difficulty for the
	/// new rank.
	/// </summary>
	private void StartGame() {
		calculateCurrentDifficulty();
		
		_currentLevel = ApplyRestartOffset(_currentLevel, _currentDifficulty.restartRankOffset, _config.maxRank);
		
		_state = State.Startup;
		
		_currentRoundFractals = new List<TileData>();
		_responseTimes = new List<float>();
		
		_correctAnswers = _incorrectAnswers = 0;
		_correctCounter = _incorrectCounter = 0;
		_correctInRow = 0;
		
		_queuedResponse = -1;
		
		_yesButton.collider.enabled = false;
		_noButton.collider.enabled = false;
		
		_buttonTween.ResetToBeginning();
		
		// Arrow tweens are slotted by tweenGroup, so they must use groups 0 and 1: group 0 is
		// reset here and group 1 plays in StateComplete.
		_arrowTweens = new TweenPosition[2];
		foreach (TweenPosition tween in _arrow.GetComponents<TweenPosition>()) {
			_arrowTweens[((TweenPosition)tween).tweenGroup] = tween;
		}
		_arrowTweens[0].ResetToBeginning();
		
		if (_currentSession != null) {
             _currentSession.startGame();
         }

		StartCoroutine(gameRunner());
	}
	
	/// <summary>
	/// Fades the game panel back in, since StateComplete faded it out, then starts over.
	/// </summary>
	public override void RestartGame() {
		TweenAlpha.Begin(_gamePanel.gameObject, 0.25f, 1);
		
		StartGame();
	}

	void Awake() {
		base.Awake();
	}
	
	void Start () {
		if(_assetBundleProgressBar != null) {
			_assetBundleProgressBar.gameObject.SetActive(false);
		}
		// Built-in fractal set, loaded from Resources under the scene name; onTextureBundleLoaded
		// can swap in a downloaded set later.
		_imageList = Resources.Load<GameObject>(Application.loadedLevelName+"/allFractals").GetComponent<TextureBundle>();
		
		StartGame();
	}
	
	/// <summary>
	/// Switches to the bundle's TextureBundle if it has one, and restarts the game with the new
	/// images if it has already finished.
	/// </summary>
	protected override void onTextureBundleLoaded() {
		TextureBundle bundleImages = (_textureBundle.mainAsset as GameObject).GetComponent<TextureBundle>();

		if (bundleImages == null) {
            return;
		}
		_imageList = bundleImages;

		if (_state == State.GameComplete) {
			StartGame();
		}
	}

	/// <summary>
	/// Appends the next tile to judge. The comparison tile sits nBack entries before the new one;
	/// with fewer entries it keeps index -1, which no real image has. Example with nBack 2 and [A,
	/// B]: the comparison tile is A, so a match appends A with its rotation flipped at
	/// rotationChance, and a non-match appends an image different from both A and B.
	/// </summary>
	private void QueueNextImage() {
		TileData newFractal = new TileData(-1, false);
		TileData backFractal = new TileData(-1, false);
		
		if(_currentRoundFractals.Count >= _currentDifficulty.nBack) {
			backFractal = _currentRoundFractals[_currentRoundFractals.Count - _currentDifficulty.nBack];
		}
		
		if(Random.value < _currentDifficulty.matchingChance) {
			newFractal = backFractal;
			
			_currentMatch = true;
			_numMatchesInRow++;
			
			if(Random.value < _currentDifficulty.rotationChance) {
				newFractal.rotated = !backFractal.rotated;
			} else {
				newFractal.rotated = backFractal.rotated;
			}
		} else {
			newFractal.fractal = Random.Range(0, _imageList.Length);
			// Redraws until the image differs from both the comparison tile and the tile just
			// shown, so a non-match never repeats either picture.
			while(newFractal.fractal == backFractal.fractal || newFractal.fractal == _currentRoundFractals[_currentRoundFractals.Count - 1].fractal) {
				newFractal.fractal = Random.Range(0, _imageList.Length);
			}
			
			newFractal.rotated = Random.value < 0.5f;
			
			_currentMatch = false;
			_numMatchesInRow = 0;
		}
		
		_currentRoundFractals.Add(newFractal);
	}
	
	/// <summary>
	/// Clears the round and fills it to nBack tiles, each a different image from the one before;
	/// the first is unrotated. QueueNextImage then adds the first tile to judge, so the round holds
	/// nBack + 1 tiles. Returns 0 as the state delay.
	/// </summary>
	private float InitializeRound()
	{
		_firstRound = false;
		
		_currentRoundFractals.Clear();
		
		_currentRoundFractals.Add(new TileData(Random.Range(0, _imageList.Length), false));
		while(_currentRoundFractals.Count < _currentDifficulty.nBack) {
			TileData newFractal = new TileData(Random.Range(0, _imageList.Length), Random.value < 0.5f);
			while(newFractal.fractal == _currentRoundFractals[_currentRoundFractals.Count - 1].fractal) {
				newFractal = new TileData(Random.Range(0, _imageList.Length), Random.value < 0.5f);
			}
			_currentRoundFractals.Add(newFractal);
		}
		
		QueueNextImage();
		
		return 0;
	}
	
	/// <summary>
	/// Plays the opening sequence: a prompt to remember, tile 0 faded in, then each later tile slid
	/// in over transitionSpeed with displayTime between them. The last tile slid in is the first
	/// one to judge; the buttons slide in and only then become clickable.
	/// </summary>
	private IEnumerator DisplayInitialTiles() {
		if(_currentDifficulty.nBack == 1) {
			yield return new WaitForSeconds(_promptBar.slowTransition(Localization.Get("Prompt_CrazyQuilt_Remember1"), 0.2f));
		} else {
			yield return new WaitForSeconds(_promptBar.slowTransition(Localization.Get("Prompt_CrazyQuilt_RememberNa") + _currentDifficulty.nBack + Localization.Get("Prompt_CrazyQuilt_RememberNb"), 0.2f));
		}
		
		_currentTile.texture = _imageList[_currentRoundFractals[0].fractal];
		_currentTile.rotate(_currentRoundFractals[0].rotated);
		
		_currentTile.GetComponent<TweenAlpha>().PlayReverse();
		
		yield return new WaitForSeconds(_currentTile.GetComponent<TweenAlpha>().duration + _currentDifficulty.displayTime);
		
		yield return new WaitForSeconds(_promptBar.fadeOutText());
		
		for(int i = 1; i < _currentRoundFractals.Count; i++) {
			_nextTile.texture = _imageList[_currentRoundFractals[i].fractal];
			_nextTile.rotate(_currentRoundFractals[i].rotated);
			
			_nextTile.SlideUp(_currentDifficulty.transitionSpeed);
			_currentTile.SlideUp(_currentDifficulty.transitionSpeed);
			
			_audioPlayer.PlayOneShot(_slideClip);
			
			yield return new WaitForSeconds(_currentDifficulty.transitionSpeed);
			
			// Copies the incoming image onto the current tile before both snap back, so once reset
			// the current tile shows the image that just slid in.
			_currentTile.texture = _nextTile.texture;
			_currentTile.rotate(_nextTile.isRotated);
			
			yield return null;
			
			_currentTile.SnapDown();
			_nextTile.SnapDown();
			
			if(i < _currentRoundFractals.Count) {
				yield return new WaitForSeconds(_currentDifficulty.displayTime);
			}
		}
		
		if(_currentDifficulty.nBack == 1) {
			yield return new WaitForSeconds(_promptBar.slowTransition(Localization.Get("Prompt_CrazyQuilt_Compare1"), 0.2f, 0.25f));
		} else {
			yield return new WaitForSeconds(_promptBar.slowTransition(Localization.Get("Prompt_CrazyQuilt_CompareNa") + _currentDifficulty.nBack + Localization.Get("Prompt_CrazyQuilt_CompareNb"), 0.2f, 0.25f));
		}
		
		_buttonTween.PlayForward();
		
		yield return new WaitForSeconds(_buttonTween.duration);
		
		_yesButton.collider.enabled = true;
		_noButton.collider.enabled = true;
		
		yield break;
	}
	
	/// <summary>
	/// Queues the next tile, loads it onto _nextTile and slides both tiles; returns transitionSpeed
	/// for gameRunner to wait on.
	/// </summary>
	private float ShowNextTile() {
		QueueNextImage();
		
		_nextTile.texture = _imageList[_currentRoundFractals[_currentRoundFractals.Count - 1].fractal];
		_nextTile.rotate(_currentRoundFractals[_currentRoundFractals.Count - 1].rotated);
		
		_currentTile.SlideUp(_currentDifficulty.transitionSpeed);
		_nextTile.SlideUp(_currentDifficulty.transitionSpeed);
		
		_audioPlayer.PlayOneShot(_slideClip);
		_responseTime = Time.time - _currentDifficulty.transitionSpeed;
		return _currentDifficulty.transitionSpeed;
	}

    public void OnPromptReady() {

    }
	
	/// <summary>
	/// Sets the level timer's maximum, shows one random starting tile and hides the next tile, then
	/// moves to Idle. Idle clears the tile added here when it builds the round.
	/// </summary>
	float StateStartup() {
		calculateCurrentDifficulty();
		_menuBar.maxTime = _currentDifficulty.levelTime;
		
		_longestStreak = 0;
		
		_fractals = new List<int>();
			
		_currentRoundFractals.Add(new TileData(Random.Range(0, _imageList.Length), (Random.value < _currentDifficulty.rotationChance)));
			
		_currentTile.texture = _imageList[_currentRoundFractals[_currentRoundFractals.Count - 1].fractal];
		_currentTile.rotate(_currentRoundFractals[_currentRoundFractals.Count - 1].rotated);
		
		_currentTile.GetComponent<TweenAlpha>().tweenFactor = 1;
		_currentTile.GetComponent<TweenAlpha>().PlayForward();
		
		_nextTile.GetComponent<TweenAlpha>().tweenFactor = 0;
		_nextTile.GetComponent<TweenAlpha>().PlayReverse();
		
		_numMatchesInRow = 0;
		
		_promptBar.text = string.Empty;
		_promptBar.enter();
		
		_state = State.Idle;
		
		return 0;
	}
	
	/// <summary>
	/// Disables input while the round is rebuilt; gameRunner plays the opening sequence after this.
	/// </summary>
	float StateIdle() {
		_yesButton.collider.enabled = false;
		_noButton.collider.enabled = false;
		
		return InitializeRound();
	}
	
	/// <summary>
	/// Runs once per frame while waiting. After the timer reaches zero, reserve time drains by the
	/// frame time and the game ends when it is gone; answers given before then are still graded.
	/// </summary>
	float StateAwaitingInput() {
		if(_menuBar.time <= 0) {
			if(_reserveTime <= 0) {
				_state = State.GameComplete;
			} else {
				_reserveTime -= Time.deltaTime;
			}
		}
		
		if(_queuedResponse >= 0 && _state != State.GameComplete) {
			// Response time is measured from when the tile became answerable.
			_responseTimes.Add(Time.time - _responseTime);
			if((_currentMatch && _queuedResponse == 1) || (!_currentMatch && _queuedResponse == 0)) {
				_state = State.CorrectAnswer;
			} else {
				_state = State.WrongAnswer;
			}
			
			_queuedResponse = -1;
		}
		
		return 0;
	}
	
	/// <summary>
	/// Chooses the streak clip: past the last clip, the index jumps back into the upper half.
	/// Example with 8 clips: Random.Range(4, 7) picks 4, 5 or 6, because the integer maximum is
	/// exclusive.
	/// </summary>
	float StateCorrectAnswer() {
		if(_correctInRow >= _correctClips.Length) {
			_correctInRow = Random.Range(_correctClips.Length/2, _correctClips.Length-1);
		}
		
		_audioPlayer.PlayOneShot(_correctClips[_correctInRow]);
		_correctInRow++;
		
		if(_correctInRow > _longestStreak) {
			_longestStreak = _correctInRow;
		}
		
		AddScore(!_currentMatch?_noButton.gameObject:_yesButton.gameObject, _currentDifficulty.score.correct);
		
		int oldNback = _currentDifficulty.nBack;
		
		bool levelChanged = false;
        
		OnCorrectAnswer();
		
		// Only a change in nBack counts here: a rank change that keeps nBack continues the current
		// sequence.
		if(_currentDifficulty.nBack != oldNback) {
			levelChanged = true;
		}
		
		// Once the timer has run out, the game ends at the next answer, even during reserve time.
		if(_menuBar.time <= 0) {
			_state = State.GameComplete;
		} else {
			// A new nBack means a new round: the tile fades and Idle rebuilds after the fade.
			if(levelChanged) {
				_state = State.Idle;
				
				_currentTile.GetComponent<TweenAlpha>().PlayForward();
				return _currentTile.GetComponent<TweenAlpha>().duration;
			} else {
				_state = State.AwaitingInput;
				
				return ShowNextTile();
			}
		}
		
		return 0;
	}
	
	/// <summary>
	/// Same flow as StateCorrectAnswer, except the streak resets and a miss may lower rank.
	/// </summary>
	float StateWrongAnswer() {
		_correctInRow = 0;
		
		_audioPlayer.PlayOneShot(_incorrectClip);
		
		AddScore(!_currentMatch?_yesButton.gameObject:_noButton.gameObject, _currentDifficulty.score.incorrect);
		
		int oldNback = _currentDifficulty.nBack;
		
		bool levelChanged = false;

        OnIncorrectAnswer();
		
		if(_currentDifficulty.nBack != oldNback) {
			levelChanged = true;
		}
		
		if(_menuBar.time <= 0) {
			_state = State.GameComplete;
		} else {
			if(levelChanged) {
				_state = State.Idle;
				
				_currentTile.GetComponent<TweenAlpha>().PlayForward();
				return _currentTile.GetComponent<TweenAlpha>().duration;
			} else {
				_state = State.AwaitingInput;
				
				return ShowNextTile();
			}
		}
		
		return 0;
	}
	
	/// <summary>
	/// Plays the end sound, fades the game panel out, fills the results panel and reports to the
	/// session, then sets GameOver so gameRunner exits.
	/// </summary>
	float StateComplete() {
		_audioPlayer.PlayOneShot(_endGameClip);
		
		_arrowTweens[1].ResetToBeginning();
		_arrowTweens[1].PlayForward();
		
		_promptBar.exit();
			
		TweenAlpha.Begin(_gamePanel.gameObject, 0.5f, 0);
		
		if(_resultsPanel != null) {
			_resultsPanel.gameObject.SetActive(true);
			_resultsPanel.resetStats();
			_resultsPanel.addStat("Score", _menuBar.score.ToString("N0"));
			_resultsPanel.addStat("Correct", _correctAnswers.ToString("N0"));
			
			float avgResponse = 0;
			foreach(float time in _responseTimes) {
				avgResponse += time;
			}
			if(_responseTimes.Count > 0) {
				avgResponse /= _responseTimes.Count;
			}
			// Example: an average of 0.456 s formats as 0.46, and trimming the leading zero gives
			// .46; with no responses it shows .00.
			_resultsPanel.addStat("Avg Response", avgResponse.ToString("N2").TrimStart(new char[] {'0'}));
			
			_resultsPanel.addStat("Longest Streak", _longestStreak.ToString("N0"));
			
			_resultsPanel.showResults();
		}
		
		if (_currentSession != null) {
             _currentSession.finishGame(_currentLevel, _menuBar.score);
         }
		
		
		_state = State.GameOver;
		return 0;
	}
	
	/// <summary>
	/// Waits one frame, sets up the timer and reserve time, and waits for the root fade. It then
	/// shows the intro and runs one state per pass until GameOver, ending each pass by waiting the
	/// delay the state returned.
	/// </summary>
	IEnumerator gameRunner() {
		yield return null; // allow any level initialization code to run
		
		calculateCurrentDifficulty();
		
		_menuBar.time = _currentDifficulty.levelTime;
		
		_reserveTime = _config.reserveTime;
		
		_firstRound = true;
		
		// Buttons slide over half a transition.
		_buttonTween.duration = _currentDifficulty.transitionSpeed/2.0f;
		
		TweenAlpha rootTween = FindObjectOfType<UIRoot>().GetComponent<TweenAlpha>();
		yield return new WaitForSeconds(rootTween.duration);
		
		_menuBar.scoreReset();
		_menuBar.time = _currentDifficulty.levelTime;
		
		_infoPanel.show();
		_state = State.ShowingInfo;
		
		while(_state != State.GameOver) {
			float delay = 0;
			
			float waitTime;
			
			int oldNback;
			
			switch(_state) {
				case State.Startup:
					delay = StateStartup();
					break;
				case State.Idle:
					StateIdle();
					yield return StartCoroutine(DisplayInitialTiles());
					_responseTime = Time.time;
					_state = State.AwaitingInput;
					
					break;
				case State.AwaitingInput:
					delay = StateAwaitingInput();
					break;
				case State.CorrectAnswer:
					// Buttons slide out over the first half of the wait and, if nBack held, back
					// in over the second half; input reopens only after both halves.
					_buttonTween.duration = _currentDifficulty.transitionSpeed/2.0f;
					_buttonTween.PlayReverse();
					
					oldNback = _currentDifficulty.nBack;
					waitTime = StateCorrectAnswer();
					
					yield return new WaitForSeconds(waitTime/2.0f);
					
					if(oldNback == _currentDifficulty.nBack) {
						_buttonTween.PlayForward();
					}
					
					yield return new WaitForSeconds(waitTime/2.0f);
					
					_yesButton.collider.enabled = true;
					_noButton.collider.enabled = true;
					
					_responseTime = Time.time;
					
					// Same copy-then-snap as in DisplayInitialTiles, so the tile that slid in
					// comes to rest on _currentTile.
					_currentTile.texture = _nextTile.texture;
					_currentTile.rotate(_nextTile.isRotated);
					
					yield return null;
					
					_nextTile.SnapDown();
					_currentTile.SnapDown();
					
					break;
				// Mirrors the CorrectAnswer case.
				case State.WrongAnswer:
					_buttonTween.duration = _currentDifficulty.transitionSpeed/2.0f;
					_buttonTween.PlayReverse();
					
					oldNback = _currentDifficulty.nBack;
					waitTime = StateWrongAnswer();
					
					yield return new WaitForSeconds(waitTime/2.0f);
					
					if(oldNback == _currentDifficulty.nBack) {
						_buttonTween.PlayForward();
					}
					
					yield return new WaitForSeconds(waitTime/2.0f);
					
					_yesButton.collider.enabled = true;
					_noButton.collider.enabled = true;
					
					_responseTime = Time.time;
					
					_currentTile.texture = _nextTile.texture;
					_currentTile.rotate(_nextTile.isRotated);
					
					yield return null;
					
					_nextTile.SnapDown();
					_currentTile.SnapDown();
					break;
				case State.GameComplete:
					delay = StateComplete();
					break;
				case State.GameOver:
					break;
			}
			
			yield return new WaitForSeconds(delay);
		}
	}
}
