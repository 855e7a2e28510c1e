/*
 * Runs a memory game: coloured dots appear one at a time and fade, then the player recalls them by
 * picking the dot of a named colour or number, or by pressing them in order of appearance or by
 * number. The gameRunner coroutine drives a state machine, while callbacks from each SpottySpot
 * (OnSpotHalfFade, OnSpotFade, OnSpotPressed) advance a round and set the state it reacts to.
 * Answers change the score and a rank, which calculateCurrentDifficulty turns into parameters by
 * blending the lowest and highest configured difficulties. Play ends once the menu bar timer
 * reaches zero and a reserve grace period has passed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Serialization;

using UnityEngine;

public class SpottyRecall : GameFramework {
	
	/// <summary>
	/// calculateCurrentDifficulty divides by maxRank, scoreRounding and levelTimeRounding, so these
	/// must be nonzero in the loaded config.
	/// </summary>
	[HideInInspector]
	public Config _config;
	
	public Config.Difficulty _currentDifficulty;
	
	/// <summary>
	/// Running tallies toward a rank change; both reset whenever the rank moves either way, so
	/// progress toward going up is lost on a level down and vice versa.
	/// </summary>
	private int _levelUpCount = 0;
	private int _levelDownCount = 0;
	
	private State _state;
	private GameMode _gameMode;
	
	public AudioClip _correctClip;
	public AudioClip _correctClip2;
	public AudioClip _incorrectClip;
	public AudioClip _endGameClip;
	public AudioClip _finishClip;
	
	public AudioClip _bubblesClip;
	
	/// <summary>
	/// Set in Awake so every SpottySpot can route its callbacks here; only the most recently
	/// awakened instance is reachable.
	/// </summary>
	public static SpottyRecall Instance { get; private set; }
	
	public SpottyPatterns spottyPatterns;
	private SpottyColors spottyColors;
	
	/// <summary>
	/// Index into _spots of the dot currently appearing; it reaches _spots.Count once the last dot
	/// has started fading.
	/// </summary>
	private int currentSpot;
	/// <summary>
	/// The round's dots in shuffled appearance order; the order modes remove from its front as
	/// correct presses arrive, so it also tracks what is left to press.
	/// </summary>
	private List<SpottySpot> _spots;
	/// <summary>
	/// Target for the specific colour and number modes, picked at random in startAnswering.
	/// </summary>
	private SpottySpot selectedSpot;
	/// <summary>
	/// All dots of the round minus those already pressed correctly in the order modes;
	/// RoundComplete searches it when revealing the answer.
	/// </summary>
	private List<SpottySpot> _allCurrentSpots;
	
	private int successess;
	private int failures;
	
	/// <summary>
	/// Sum of seconds from the start of answering to the end of each finished round; divided by
	/// gamesPlayed it gives the average response on the results panel.
	/// </summary>
	private float globalTime;
	private float currentTime;
	
	private int gamesPlayed;
	
	/// <summary>
	/// Mark when the timer was seen at zero, used by Update for the reserve grace period.
	/// </summary>
	private bool endTimeSet;
	private float endTime;
	
	/// <summary>
	/// Wrong presses in the current round: the first costs score, the second ends the round, and
	/// RoundComplete resets it.
	/// </summary>
	public int numWrong;
	
	/// <summary>
	/// Forwards to the framework's score event with the on-screen indicator always shown.
	/// </summary>
	private void AddScore(UnityEngine.Object source, int scoreDelta){
		bool showIndicator = true;
		onScoreEvent(source, scoreDelta, showIndicator);
	}
	
	// Calculate the appropriate difficulty settings based on the player's current level
	private void calculateCurrentDifficulty(){
		
		// Clamps the level into 0..maxRank so curveStep stays within 0..1; for example level 5
		// with maxRank 20 gives 0.25.
		if (_currentLevel < 0){
			_currentLevel = 0;
		}
		if (_currentLevel > _config.maxRank){
			_currentLevel = _config.maxRank;
		}
		
		// What fraction between our minimum and maximum difficulty are we?
		float curveStep = (float)_currentLevel / (float)_config.maxRank;
		
		// calculate current parameter values
		_currentDifficulty = DifficultyHelper.AverageFields(_config.lowestDifficulty, _config.highestDifficulty, _config.difficultyWeights, curveStep);
		
		// Rounds scores to a multiple of scoreRounding by integer division: 137 with a rounding of
		// 25 becomes 5 * 25 = 125; negative values move toward zero, so -137 becomes -125.
		_currentDifficulty.score.correct = _currentDifficulty.score.correct / _config.scoreRounding * _config.scoreRounding;
		_currentDifficulty.score.incorrect = _currentDifficulty.score.incorrect / _config.scoreRounding * _config.scoreRounding;
		// levelTime is rounded the same way, with levelTimeRounding truncated to an int: 95 with a
		// rounding of 10 gives 90.
		_currentDifficulty.levelTime = (int)(Mathf.RoundToInt(_currentDifficulty.levelTime) / (int)_config.levelTimeRounding * _config.levelTimeRounding);
	}
	
	[ContextMenu("Save Config Now")]
	protected override void SaveConfig(){
		// Writes to spottyRecallConfig.xml; also reachable from the inspector context menu.
		_config.Save<Config>("spottyRecallConfig.xml");
	}
	
	[ContextMenu("Load Config Now")]
	protected override void LoadConfig(){
		// Reads the same file and keeps the current config when Load returns null.
		Config c = _config.Load<Config>("spottyRecallConfig.xml", "lowestDifficulty", "highestDifficulty", "difficultyWeights");
		if(c != null){
			_config = c;
		}
	}
	
	/// <summary>
	/// Receives rankChange.up after a correct answer and rankChange.down after a wrong one;
	/// positive values accumulate toward rankChangeCount.correct and negative ones, by magnitude,
	/// toward rankChangeCount.incorrect. With up = 2 and a correct count of 4, two correct answers
	/// reach 4 and raise the level by 2.
	/// </summary>
	private void OnLevelCountChange(int change){
		
		bool rankChange = false;
		
		if(change > 0) {
			// Level up
			_levelUpCount += change;
			if(_levelUpCount >= _currentDifficulty.rankChangeCount.correct) {
				_levelUpCount = 0;
				_levelDownCount = 0;
				_currentLevel += _currentDifficulty.rankChange.up;
				rankChange = true;
			}
		} else if(change < 0) {
			// Level down
			_levelDownCount -= change;
			if(_levelDownCount >= _currentDifficulty.rankChangeCount.incorrect) {
				_levelDownCount = 0;
				_levelUpCount = 0;
				_currentLevel += _currentDifficulty.rankChange.down;
				rankChange = true;
			}
		}
		
		// Clamps the new level to 0..maxRank and recomputes difficulty only when the level moved,
		// so parameters stay fixed between rank changes.
		if(rankChange) {
			if(_currentLevel > _config.maxRank) {
				_currentLevel = _config.maxRank;
			}
			if(_currentLevel < 0) {
				_currentLevel = 0;
			}
			
			calculateCurrentDifficulty();
		}
	}
	
	/// <summary>
	/// Leaving the intro switches ShowingInfo to Startup, which gameRunner picks up to begin the
	/// first round; in any other state only the base class reacts.
	/// </summary>
	protected override void OnDismissIntro(){
		base.OnDismissIntro();
		if(_state == State.ShowingInfo){
			_state = State.Startup;
		}
	}
	
	private void StartGame(){
		
		// Difficulty is computed first because the restart offset comes from it; the level
		// returned by ApplyRestartOffset replaces _currentLevel.
		calculateCurrentDifficulty();
		
		_currentLevel = ApplyRestartOffset(_currentLevel, _currentDifficulty.restartRankOffset, _config.maxRank);
		
		if(_currentSession != null){
			_currentSession.startGame();
		}
		
		// Resets per-game statistics and rank tallies; gameRunner then moves the state on to
		// ShowingInfo while the intro is shown.
		successess = 0;
		failures = 0;
		globalTime = 0;
		gamesPlayed = 0;
		_levelUpCount = 0;
		_levelDownCount = 0;
		
		endTimeSet = false;
		
		_state = State.Startup;
		StartCoroutine(gameRunner());
	}
	
	/// <summary>
	/// Picks the next game mode by weighted random choice and returns how long its prompt takes, or
	/// 0 at startup when no prompt is shown.
	/// </summary>
	private float SetupGame(){
		
		GameMode prevMode = _gameMode;
		
		float totalOdds = _currentDifficulty.gameModes.orderOfAppearance +
					_currentDifficulty.gameModes.orderOfNumbers +
					_currentDifficulty.gameModes.specificColor +
					_currentDifficulty.gameModes.specificNumber;
		
		float randOdd = 0;
		
		// Redraws up to 100 times until the mode differs from the previous round's, so modes
		// alternate when more than one has weight; if only one does, the loop gives up and keeps
		// it. Each branch subtracts the earlier weights: with specificNumber 1, specificColor 1
		// and orderOfNumbers 2, a draw of 2.5 gives 2.5 - 1 - 1 = 0.5 < 2, so OrderOfNumbers.
		for(int i = 0; _gameMode == prevMode && i < 100; i++){
			randOdd = UnityEngine.Random.Range(0,totalOdds);
			if(randOdd < _currentDifficulty.gameModes.specificNumber){
				_gameMode = GameMode.SpecificNumber;
			} else if(randOdd - _currentDifficulty.gameModes.specificNumber < _currentDifficulty.gameModes.specificColor){
				_gameMode = GameMode.SpecificColor;
			} else if(randOdd - _currentDifficulty.gameModes.specificNumber - 
					_currentDifficulty.gameModes.specificColor < _currentDifficulty.gameModes.orderOfNumbers){
				_gameMode = GameMode.OrderOfNumbers;
			} else if(randOdd - _currentDifficulty.gameModes.specificNumber - 
					_currentDifficulty.gameModes.specificColor - _currentDifficulty.gameModes.orderOfNumbers < 
					_currentDifficulty.gameModes.orderOfAppearance){
				_gameMode = GameMode.OrderOfAppearance;
			}
		}
		
		// Default can only remain on the first call when no draw matched, such as when all weights
		// are zero: Random.Range(0, 0) returns 0 and no 0 < 0 test passes.
		if(_gameMode == GameMode.Default){
			_gameMode = GameMode.SpecificNumber;
		}
		
		// Show the text prompt...
		if(_state != State.Startup){
			// Outside startup, after RoundComplete has set Running, the prompt is shown here; at
			// startup StateStartup shows it instead.
			return EnterPrompt();
		}
		
		return 0;
	}
	
	/// <summary>
	/// Shows the mode's localized instruction through slowTransition and hands back its return
	/// value, which callers use as a wait in seconds; Default yields 0.
	/// </summary>
	private float EnterPrompt(){
		switch(_gameMode){
			case GameMode.OrderOfAppearance:
				return _promptBar.slowTransition(Localization.Get("Prompt_SpottyRecall_OOA"), 0.2f, 0.5f);
			case GameMode.OrderOfNumbers:
				return _promptBar.slowTransition(Localization.Get("Prompt_SpottyRecall_OON"), 0.2f, 0.5f);
			case GameMode.SpecificNumber:
				return _promptBar.slowTransition(Localization.Get("Prompt_SpottyRecall_SN"), 0.2f, 0.5f);
			case GameMode.SpecificColor:
				return _promptBar.slowTransition(Localization.Get("Prompt_SpottyRecall_SC"), 0.2f, 0.5f);
		}
		
		return 0;
	}
	
	private IEnumerator enterPrompt(){
		yield return new WaitForSeconds(0.5f);
		EnterPrompt();
	}
	
	/// <summary>
	/// Restarts from level 0; StartGame still applies the restart offset to it.
	/// </summary>
	public override void RestartGame (){
		_currentLevel = 0;
		StartGame();
	}
	
	private void Awake(){
		base.Awake();
		spottyColors = GetComponent<SpottyColors>();
		
		Instance = this;
	}

	// Use this for initialization
	private void Start(){
		// Pauses audio while paused; on resume it plays again unless the game is already complete.
		_menuBar.onPauseOrResume += (bool paused) =>
		{
			if(paused){
				_audioPlayer.Pause();
			} else if(_state != State.GameComplete){
				_audioPlayer.Play();
			}
		};
	
		numWrong = 0;
		// maxTime stays 0 until StateStartup sets it from the difficulty's levelTime.
		_menuBar.maxTime = 0;
		
		StartGame();
	}
	
	// Update is called once per frame
	private void Update () {
		
		// Only Running, Answering and RoundComplete take part in the timeout check.
		if(_state == State.GameOver || _state == State.ShowingInfo 
				|| _state == State.GameComplete || _state == State.Startup){
			return;
		}
		
		float time = _menuBar.time;
		// Reserve grace period: while Running, or the first time zero is seen, endTime is
		// refreshed to now, so only in Answering or RoundComplete can reserveTime seconds pass and
		// end the game. Correct presses in the order modes also refresh endTime, extending the
		// grace.
		if(time <= 0){
			if(!endTimeSet || _state == State.Running){
				endTime = Time.time;
				endTimeSet = true;
			} else {
				if(Time.time - endTime >= _config.reserveTime){
					_state = State.GameComplete;
				}
			}
		}
	}
	
	/// <summary>
	/// Called after each answer so an expired timer ends the game at once, without waiting out the
	/// reserve period in Update.
	/// </summary>
	private void CheckEndGame(){
		// Are we time-based and out of time?
		float time = _menuBar.time;
		if(time <= 0){
			_state = State.GameComplete;
		}
	}
	
	// handle the startup state
	private float StateStartup() {
		// Recomputes difficulty because the rank may have changed since StartGame, then sizes the
		// timer from levelTime and returns the prompt's duration for gameRunner to wait on.
		calculateCurrentDifficulty();
		
		// Reset the time based on the current difficulty
		_menuBar.maxTime = _currentDifficulty.levelTime;
		_menuBar.scoreReset();
		
		_state = State.Running;
		return EnterPrompt();
	}
	
	// handle the game's running state
	private float StateRunning() { 
		// Running and Answering have no per-tick work; progress comes from the spot callbacks.
		return 0;
	}
	
	private float StateAnswering(){
		return 0;
	}
	
	/// <summary>
	/// Runs after OnCorrectChoice or a second wrong answer sets RoundComplete. When the round ended
	/// on two mistakes, the answer is revealed first: the target's colour or number is restored, or
	/// the remaining spots fade one by one in the required order, each followed by twice its fade
	/// duration.
	/// </summary>
	private IEnumerator RoundComplete(){
		if(numWrong > 1){
			if(_gameMode == GameMode.SpecificColor){
				selectedSpot.SetColor(spottyColors.getColorByKey(selectedSpot.colorKey));
				yield return new WaitForSeconds(1);
			} else if(_gameMode == GameMode.SpecificNumber){
				selectedSpot.SetTextActive(true);
				yield return new WaitForSeconds(1);
			} else if(_gameMode == GameMode.OrderOfNumbers){
				for(int i = 0; i < _spots.Count; i++){
					foreach(SpottySpot tSpot in _allCurrentSpots){
						// Only spots that still take presses are matched, comparing each one's
						// current label with the remembered text of each remaining _spots entry in
						// order.
						if(tSpot.collider.enabled == true && _spots[i].text == tSpot.GetText()){
							tSpot.FadeAway();
							yield return new WaitForSeconds(tSpot.fadeAwayTween.duration * 2);
						}
					}
				}
			} else {
				for(int i = 0; i < _spots.Count; i++){
					foreach(SpottySpot tSpot in _allCurrentSpots){
						// Order-of-appearance spots are matched by sprite colour against each
						// remaining entry's colour, which relies on no two dots sharing a colour.
						if(tSpot.collider.enabled == true && spottyColors.getColorByKey(_spots[i].colorKey) == tSpot.displaySprite.color){
							tSpot.FadeAway();
							yield return new WaitForSeconds(tSpot.fadeAwayTween.duration * 2);
						}
					}
				}
			}
		}
		
		for(int i = 0; i < _spots.Count; i++){
			_spots[i].FlyAway();
		}
		// Resets the mistake count and sets Running before SetupGame so that SetupGame shows the
		// next prompt; gameRunner then calls showSpots.
		numWrong = 0;
		_state = State.Running;
		yield return new WaitForSeconds(0.5f);
		yield return new WaitForSeconds(SetupGame());
	}
	
	// handle the game's complete state
	private float StateComplete(){
		// Plays the end sounds, fills the results panel, reports to the session if there is one,
		// hides all patterns and sets GameOver, which ends gameRunner's loop.
		_audioPlayer.Stop();
		_audioPlayer.PlayOneShot(_endGameClip);
		
		// Show the results...
		if(_resultsPanel != null){
			
			_resultsPanel.gameObject.SetActive(true);
			_resultsPanel.resetStats();
			
			_resultsPanel.addStat("Score", _menuBar.score.ToString("N0"));
			
			// With no answers at all, successess is set to 1 so accuracy reads 100% instead of
			// dividing by zero; otherwise 3 right and 1 wrong give 100 * 3 / 4 = 75 by integer
			// division.
			if(successess + failures == 0){
				successess = 1;
			}
			
			int accuracy = 100 * successess / (successess + failures);
			
			_resultsPanel.addStat("Accuracy", accuracy.ToString("N0") + "%");
			
			float averageTime = 0;
			if(gamesPlayed != 0){
				averageTime = globalTime / gamesPlayed;
			}
			
			// Average seconds per finished round to two decimals with leading zeros trimmed: 0.85
			// shows as .85.
			_resultsPanel.addStat("Avg Response", averageTime.ToString("N2").TrimStart('0'));
			
			_resultsPanel.showResults();
			
			_audioPlayer.PlayOneShot(_finishClip);
			
			if(_currentSession != null){
				_currentSession.finishGame(_currentLevel, _menuBar.score);
			}
		}
		
		for(int i = 0; i < spottyPatterns.Patterns.Length; i++){
			spottyPatterns.Patterns[i].transform.gameObject.SetActive(false);
		}
		
		_promptBar.exit();
		
		_state = State.GameOver;
		
		return 0;
	}
	
	/// <summary>
	/// Called by each spot midway through its fade; it advances currentSpot and activates the next
	/// dot, so dots appear in a chain. After the last dot, currentSpot equals _spots.Count and no
	/// further dot is shown.
	/// </summary>
	public void OnSpotHalfFade(){
		currentSpot++;
		if(currentSpot < _spots.Count){
			_audioPlayer.PlayOneShot(_bubblesClip);
			// Pattern 2 is the randomly placed layout from SpottyPatterns.GetSpots, so the spot
			// keeps that position instead of returning to its stored one.
			_spots[currentSpot].Activate(_currentDifficulty.difficultyRamp.patternOfDots == 2);
		}
	}
	
	/// <summary>
	/// Only a fade that ends once currentSpot has reached _spots.Count starts the answering phase.
	/// </summary>
	public void OnSpotFade(){
		if(currentSpot == _spots.Count){
			StartCoroutine(startAnswering());
			_promptBar.exit();
		}
	}
	
	public void OnSpotPressed(SpottySpot spot){
		// Presses are ignored while the round is being resolved.
		if(_state == State.RoundComplete){
			return;
		}
		
		if(_gameMode == GameMode.SpecificColor || _gameMode == GameMode.SpecificNumber){
			// In the specific modes one wrong press is allowed; OnIncorrectChoice ends the round
			// on the second.
			if(selectedSpot == spot){
				// Correct!
				OnCorrectChoice(spot);
				for(int i = 0; i < _spots.Count; i++){
					_spots[i].FlyAway();
				}
			} else {
				// Wrong...
				OnIncorrectChoice(spot);
			}
		} else if(_gameMode == GameMode.OrderOfNumbers){
			// Hit the spots in numerical order...
			if(spot.GetText() == _spots[0].text){
				// The correctly pressed spot is faded and removed from both lists; the round
				// scores once _spots is empty, and endTime is refreshed so the reserve grace
				// restarts from this press.
				spot.FadeAway();
				_spots.RemoveAt(0);
				_allCurrentSpots.Remove(spot);
				if(_spots.Count == 0){
					OnCorrectChoice(spot);
				} else {
					_audioPlayer.PlayOneShot(_correctClip2);
				}
				endTime = Time.time;
			} else {
				OnIncorrectChoice(spot);
			}
		} else {
			// Hit the spots in order...
			if(spot == _spots[0]){
				// Same as the number-order case, but the pressed spot itself must be the next one
				// that appeared.
				spot.FadeAway();
				_spots.RemoveAt(0);
				_allCurrentSpots.Remove(spot);
				if(_spots.Count == 0){
					OnCorrectChoice(spot);
				} else {
					_audioPlayer.PlayOneShot(_correctClip2);
				}
				endTime = Time.time;
			} else {
				OnIncorrectChoice(spot);
			}
		}
	}
	
	/// <summary>
	/// Waits half a second, then enters Answering, starts the response timer and picks selectedSpot
	/// at random. Colliders are enabled so spots take presses, and the mode decides which cue is
	/// hidden: colours turn white, numbers are hidden, or new random numbers are shown without
	/// overwriting each spot's remembered text.
	/// </summary>
	private IEnumerator startAnswering(){
		
		yield return new WaitForSeconds(0.5f);
		
		_promptBar.enter();
		_state = State.Answering;
		
		currentTime = Time.time;
		
		selectedSpot = _spots[UnityEngine.Random.Range(0, _spots.Count)];
		
		for(int i = 0; i < _spots.Count; i++){
			_spots[i].collider.enabled = true;
		}
		
		switch(_gameMode){
			case GameMode.SpecificColor:
				_promptBar.text = Localization.Get("Prompt_SpottyRecall_SC1") + Localization.Get(selectedSpot.colorKey) + Localization.Get("Prompt_SpottyRecall_SC2");
				for(int i = 0; i < _spots.Count; i++){
					_spots[i].SetColor(Color.white);
				}
				break;
			case GameMode.SpecificNumber:
				_promptBar.text = Localization.Get("Prompt_SpottyRecall_SN1") + selectedSpot.GetText() + Localization.Get("Prompt_SpottyRecall_SN2");
				for(int i = 0; i < _spots.Count; i++){
					_spots[i].SetTextActive(false);
				}
				break;
			case GameMode.OrderOfNumbers:
				_promptBar.text = Localization.Get("Prompt_SpottyRecall_OON1");
				
				List<int> numbers = new List<int>();
				for(int i = 1; i <= _spots.Count; i++){
					numbers.Add(i);
				}
				
				for(int i = 0; i < _spots.Count; i++){
					int n = UnityEngine.Random.Range(0, numbers.Count);
					// setString false changes only the label, so spot.text keeps the number shown
					// while the dots appeared, which OnSpotPressed and RoundComplete compare
					// against.
					_spots[i].SetText(numbers[n].ToString(), false);
					numbers.RemoveAt(n);
				}
				break;
			default:
				_promptBar.text = Localization.Get("Prompt_SpottyRecall_OOA1");
				break;
		}
	
		for(int i = 0; i < _spots.Count; i++){
			// Replays the appear tweens so the faded spots show again for answering.
			_spots[i].startAlphaTween.enabled = true;
			_spots[i].startScaleTween.enabled = true;
			
			// Halves the appear tweens so the spots reappear for answering twice as fast; this
			// compounds on each call, but showSpots resets the durations every round.
			_spots[i].startAlphaTween.duration = _spots[i].startAlphaTween.duration / 2;
			_spots[i].startScaleTween.duration = _spots[i].startScaleTween.duration / 2;
			
			_spots[i].startAlphaTween.ResetToBeginning();
			_spots[i].startScaleTween.ResetToBeginning();
		}
	}
	
	/// <summary>
	/// Builds a round: picks the pattern for numberOfDots and patternOfDots, shuffles its spots
	/// into appearance order, sets colours, text and tween timings, then activates the first dot
	/// while OnSpotHalfFade activates the rest. Does nothing if the game is over or no pattern
	/// matched.
	/// </summary>
	IEnumerator showSpots(){
		
		yield return new WaitForSeconds(0.5f);

		if(_state == State.GameOver){
			yield break;
		}
		
		int numberOfDots = _currentDifficulty.difficultyRamp.numberOfDots;
		var spots = spottyPatterns.GetSpots(numberOfDots, (int)_currentDifficulty.difficultyRamp.patternOfDots);
		
		if(spots == null){
			yield break;
		}
		
		// Copies the list so removals during answering leave the pattern's own list intact.
		_spots = new List<SpottySpot>(spots._spots);
		
		// randomize the spots
		for (int i = 0; i < _spots.Count; i++){
			// Fisher–Yates shuffle: each index swaps with a random one at or after it.
			var temp = _spots[i];
			int randomIndex = UnityEngine.Random.Range(i, _spots.Count);
			_spots[i] = _spots[randomIndex];
			_spots[randomIndex] = temp;
		}
		
		float speed = _currentDifficulty.difficultyRamp.speedOfDotsAppearance;
		
		// Timings scale inversely with speed: a base of 1 s at speed 2 gives 0.5 s. The disappear
		// duration is halved again, and the second fade tween is delayed by dtdel + dtdur so it
		// starts when the first ends.
		float atdur = _config.baseAppearTweenDuration / speed;
		float dtdel = _config.baseDisappearTweenDelay / speed;
		float dtdur = _config.baseDisappearTweenDuration / speed * 0.5f;
		
		spots.transform.gameObject.SetActive(true);
		
		// colors is indexed by spot, so this assumes the returned array has an entry for every
		// spot of the pattern.
		SpottyColor[] colors = spottyColors.GetDifferentRandomColors(numberOfDots);
		
		for(int i = 0; i < _spots.Count; i++){
			// Spots start inactive; Activate re-enables each one in turn.
			_spots[i].gameObject.SetActive(false);
			_spots[i].SetColor(colors[i].color, colors[i].key);
			_spots[i].SetTextColor(colors[i].textColor);
			
			_spots[i].startAlphaTween.duration = atdur;
			_spots[i].startScaleTween.duration = atdur;
			
			_spots[i].fadeTween[0].delay = dtdel;
			_spots[i].fadeTween[0].duration = dtdur;
			
			_spots[i].fadeTween[1].delay = dtdel + dtdur;
			_spots[i].fadeTween[1].duration = dtdur;
		}
		
		currentSpot = 0;
		
		// Number modes label the spots 1..numberOfDots in random order and remember each label in
		// text; other modes clear it.
		if(_gameMode == GameMode.SpecificNumber || _gameMode == GameMode.OrderOfNumbers){
			List<int> numbers = new List<int>();
			for(int i = 1; i <= numberOfDots; i++){
				numbers.Add(i);
			}
			
			for(int i = 0; i < _spots.Count; i++){
				int n = UnityEngine.Random.Range(0, numbers.Count);
				_spots[i].SetText(numbers[n].ToString(), true);
				numbers.RemoveAt(n);
			}
		} else {
			for(int i = 0; i < _spots.Count; i++){
				_spots[i].SetText("", true);
			}
		}
		
		_audioPlayer.PlayOneShot(_bubblesClip);
		_spots[currentSpot].Activate(_currentDifficulty.difficultyRamp.patternOfDots == 2);
		
		// Snapshot of the round's dots for RoundComplete's reveal.
		_allCurrentSpots = new List<SpottySpot>(_spots);
	}
	
	// Do the descriptions and get the game setup
	IEnumerator gameRunner() {
		// Waits one frame before reading difficulty.
		yield return 0;

		calculateCurrentDifficulty();
		
		// When the game first starts time times are round numbers...
		_menuBar.time = _currentDifficulty.levelTime;
		
		SetupGame();
		
		_infoPanel.show();
		_state = State.ShowingInfo;

		// Each pass handles the current state and then waits; Startup and RoundComplete do their
		// own waiting and start showSpots, while the other handlers return 0, so the loop polls
		// again on the next frame.
		while(_state != State.GameOver) {
			float delay = 0;
			switch(_state){
				case State.Startup:
					yield return new WaitForSeconds(StateStartup());
					StartCoroutine(showSpots());
				break;
				case State.Running:
					delay = StateRunning();
				break;
				case State.Answering:
					delay = StateAnswering();
				break;
				case State.GameComplete:
					delay = StateComplete();
				break;
				case State.RoundComplete :
					yield return StartCoroutine(RoundComplete());
					StartCoroutine(showSpots());
				break;
			}
			yield return new WaitForSeconds(delay);
		}
		
		// Game over... Return to caller...
	}
	
	/// <summary>
	/// Each wrong press counts as a failure and a rank-down step, but only the first in a round
	/// costs score; the second ends the round and records its response time.
	/// </summary>
	public void OnIncorrectChoice(SpottySpot spot){
		numWrong++;
		if(numWrong == 1){
			AddScore(spot.gameObject, _currentDifficulty.score.incorrect);
		}
		_audioPlayer.PlayOneShot(_incorrectClip);
		OnLevelCountChange(_currentDifficulty.rankChange.down);
		failures++;
		if(numWrong > 1){
			globalTime += Time.time - currentTime;
			gamesPlayed++;
			_state = State.RoundComplete;
		}
		
		CheckEndGame();
	}
	
	/// <summary>
	/// Scores, counts a success and a rank-up step, records the response time and ends the round.
	/// </summary>
	public void OnCorrectChoice(SpottySpot spot){
		AddScore(spot.gameObject, _currentDifficulty.score.correct);
		_audioPlayer.PlayOneShot(_correctClip);
		OnLevelCountChange(_currentDifficulty.rankChange.up);
		
		successess++;
		globalTime += Time.time - currentTime;
		gamesPlayed++;
		
		_state = State.RoundComplete;
		
		CheckEndGame();
	}
	
	/// <summary>
	/// Serialized settings: the lowest and highest difficulties and the weight curves that
	/// calculateCurrentDifficulty blends between, plus base tween timings, the rank range, rounding
	/// steps and reserveTime.
	/// </summary>
	[System.Serializable]
	public class Config : GameFramework.XmlConfig {
		
		[DifficultyAttribute(DifficultyAttribute.Difficulty.Lowest)]
		public Difficulty lowestDifficulty;
		[DifficultyAttribute(DifficultyAttribute.Difficulty.Highest)]
		public Difficulty highestDifficulty;
		[DifficultyAttribute(DifficultyAttribute.Difficulty.Weights)]
		public Weights difficultyWeights;
		
		public float baseAppearTweenDuration;
		public float baseDisappearTweenDelay;
		public float baseDisappearTweenDuration;
		
		public int maxRank;
		public float levelTimeRounding;
		public int scoreRounding;
		public float delayAfterDescription;
		public float reserveTime;
		
		[System.Serializable]
		public class Difficulty {
			public int levelTime;
			public GameModes gameModes = new GameModes();
			public DifficultyRamp difficultyRamp = new DifficultyRamp();
			public Score score = new Score();
			public RankChange rankChange = new RankChange();
			public RankChangeCount rankChangeCount = new RankChangeCount();
			public int restartRankOffset;
			
			[System.Serializable]
			public class GameModes {
				public float orderOfNumbers;
				public float specificNumber;
				public float orderOfAppearance;
				public float specificColor;
			}
			
			[System.Serializable]
			public class DifficultyRamp {
				public float speedOfDotsAppearance;
				public int numberOfDots;
				public int patternOfDots;
			}
			
			[System.Serializable]
			public class Score {
				public int correct;
				public int incorrect;
			}
			
			[System.Serializable]
			public class RankChange {
				public int up;
				public int down;
			}
			
			[System.Serializable]
			public class RankChangeCount {
				public int correct;
				public int incorrect;
			}
		}
		
		[System.Serializable]
		public class Weights {
			public AnimationCurve levelTime;
			public GameModes gameModes;
			public DifficultyRamp difficultyRamp;
			public Score score;
			public RankChange rankChange;
			public RankChangeCount rankChangeCount;
			public AnimationCurve numConveyors;
			public AnimationCurve conveyorSpeed;
			public AnimationCurve bagDensity;
			public AnimationCurve chanceForNeededBag;
			public AnimationCurve handlerScale;
			public AnimationCurve numBagTypes;
			public AnimationCurve numHandlers;
			public AnimationCurve restartRankOffset;
			
			[System.Serializable]
			public class GameModes {
				public AnimationCurve orderOfNumbers;
				public AnimationCurve specificNumber;
				public AnimationCurve orderOfAppearance;
				public AnimationCurve specificColor;
			}
			
			[System.Serializable]
			public class DifficultyRamp {
				public AnimationCurve speedOfDotsAppearance;
				public AnimationCurve numberOfDots;
				public AnimationCurve patternOfDots;
			}
			
			[System.Serializable]
			public class Score {
				public AnimationCurve correct;
				public AnimationCurve incorrect;
				public AnimationCurve miss;
				public AnimationCurve outOfRange;
			}
			
			[System.Serializable]
			public class RankChange {
				public AnimationCurve up;
				public AnimationCurve down;
			}
			
			[System.Serializable]
			public class RankChangeCount {
				public AnimationCurve correct;
				public AnimationCurve incorrect;
			}
		}
	}
	
	/// <summary>
	/// Default is only the starting value before the first SetupGame.
	/// </summary>
	private enum GameMode {
		Default,
		SpecificNumber,
		SpecificColor,
		OrderOfNumbers,
		OrderOfAppearance
	}
	
	/// <summary>
	/// Startup is the zero value, so a new instance begins there.
	/// </summary>
	private enum State {
		Startup,
		ShowingInfo,
		Running,
		Answering,
		RoundComplete,
		GameComplete,
		GameOver
	}
}
