using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using UI;

public class SudokuObjects : GameFramework {

	#region Config Variables
	[System.Serializable]
	public class Config : XmlConfig {
		[Difficulty(DifficultyAttribute.Difficulty.Lowest)]
		public Difficulty lowestDifficulty;
		[Difficulty(DifficultyAttribute.Difficulty.Highest)]
		public Difficulty highestDifficulty;
		[Difficulty(DifficultyAttribute.Difficulty.Weights)]
		public Weights difficultyWeights;
		
		[Tooltip("The maximum difficulty level")]
		public int maxLevel;
		[Tooltip("Number of levels to increase once the @Scoring.levelUp is triggered")]
		public int levelIncrease;
		[Tooltip("Number of levels to decrease once the @Scoring.levelUp is triggered")]
		public int levelDecrease;
		
		[TooltipRange("Round the averaged time to N seconds", 1f, 120f)]
		public float levelTimeRounding = 5;
		[TooltipRange("Round the current scoring to multiples of N", 1, 10000)]
		public int levelScoreRounding = 10;
		
		[System.Serializable]
		public class Difficulty {
			[TooltipRange("Number of sides and colors", 3, 9)]
			public int size;
			[TooltipRange("Level complexity", 0, 3)]
			public int complexity;
			[TooltipRange("Additional baked numbers", 0, 20)]
			public int additionalBaked;
			[TooltipRange("Number of rounds starting at this difficulty", 1, 50)]
			public int numRounds;

			[System.Serializable]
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
			
			[System.Serializable]
			public class Timing {
				[Tooltip("Estimated round time")]
				public int estRound;
				[Tooltip("Score modifier")]
				public float scoreMod;
				[Tooltip("Percentage difference for 'incorrect' answer")]
				public float penaltyClamp;

				[Tooltip("Percentage difference needed for 'correct' answer")]
				public float correctMult;
				[Tooltip("Percentage difference for 'incorrect' answer")]
				public float incorrectMult;
			}
			public Timing time;
			
			[Tooltip("The total time at the current difficulty level")]
			public float levelTime;
			public float timeToComplete;
			[Tooltip("The amount of time the completed solution is shown")]
			public float finishedHoldTime;
			public int restartRankOffset;
		}
		
		[System.Serializable]
		public class Weights {
			public AnimationCurve size;
			public AnimationCurve complexity;
			public AnimationCurve additionalBaked;
			public AnimationCurve numRounds;

			[System.Serializable]
			public class Scoring {
				public AnimationCurve correct;
				public AnimationCurve incorrect;
				public AnimationCurve levelUp;
				public AnimationCurve levelDown;
			}
			public Scoring score;

			[System.Serializable]
			public class Timing {
				public AnimationCurve estRound;
				public AnimationCurve scoreMod;
				public AnimationCurve penaltyClamp;
				public AnimationCurve correctMult;
				public AnimationCurve incorrectMult;
			}
			public Timing time;

			public AnimationCurve levelTime;
			public AnimationCurve timeToComplete;
			public AnimationCurve finishedHoldTime;
			public AnimationCurve restartRankOffset;
		}
	}
	
	[HideInInspector]
	public Config _config;
	public Config.Difficulty _currentDifficulty;
	
	[ContextMenu("Save Config Now")]
	protected override void SaveConfig () {
		_config.Save<Config>("sudokuObjectsConfig.xml");
	}
	
	[ContextMenu("Load Config Now")]
	protected override void LoadConfig () {
		#if !UNITY_WEBPLAYER
		Config newConfig = _config.Load<Config>("sudokuObjectsConfig.xml",
		                   	"lowestDifficulty",
		                   	"highestDifficulty",
		                   	"difficultyWeights");
		if (newConfig != null) {
			_config = newConfig;
		}
		#endif
	}
	
	#endregion
	
	public TweenPosition _answerTween;
	public float _fallTweenDelay;
	
	public UIGrid _answerGrid;
	private SudokuObjectsAnswer[] _answers;
	
	public UIGrid _squaresGrid;
	private SudokuObjectsCell[] _squares;
	private List<SudokuObjectsCell> _activeSquares;
	private List<SudokuObjectsCell> _openSquares;
	
	private List<SudokuObjectsCell> _conflictingSquares;
	
	private LatinSquaresData _levelData;
	private LatinSquaresData.LevelData _currentData;

	public int _largeSquareSize;
	public int _mediumSquareSize;
	public int _smallSquareSize;
	public int _squarePadding;

	public int _minAnswersPerRow;
	public int _maxAnswersPerRow;

	public Color _focusedAnswerColor;
	private Color _defaultAnswerColor;

	public Color _defaultNumberColor;
	public Color _bakedNumberColor;
	
	private SudokuObjectsAnswer _activeAnswer;
	private SudokuObjectsCell _activeCell;
	
	public Color[] _allShapeColors;
	public Color[] _shapeHighlightColors;
	
	private TestState _currentState;
	private Stats _stats;
	
	private int _largestBoard;
	private bool _canResetRound;
	
	public AudioClip[] _correctClips;
	public AudioClip _incorrectClip;
	public AudioClip _appearClip;
	public AudioClip _slotNumberClip;
	public AudioClip _clearNumberClip;
	public AudioClip _buttonPressClip;
	public AudioClip _sequenceCompleteClip;
	public AudioClip _gameOverClip;
	public AudioClip _finishClip;
	
	private void Start () {
		_answerTween.ResetToBeginning();
		_largestBoard = 0;

		_levelData = FindObjectOfType<LatinSquaresData>();

		_squares = _squaresGrid.gameObject.GetComponentsInChildren<SudokuObjectsCell>();
		_answers = _answerGrid.gameObject.GetComponentsInChildren<SudokuObjectsAnswer>();
			
		_conflictingSquares = new List<SudokuObjectsCell>();

		_defaultAnswerColor = _answers[0].GetComponentInChildren<UISprite>().color;
		
		// Init the ingame menu
		_menuBar._tweenPosition.enabled = false;
		_menuBar._tweenPosition.ResetToBeginning();
		_menuBar.onRoundResettable += () => {
			return (_currentState == TestState.AwaitingInput && _canResetRound);
		};

		_menuBar.onDoRoundReset += () => {
			if (_currentState != TestState.AwaitingInput || !_canResetRound) return false;

			onRestartClicked();
			return true;
		};

		_menuBar.onRoundSkippable += () => {
			return _currentState == TestState.AwaitingInput;
		};
		
		_menuBar.onDoRoundSkip += () => {
			if (_currentState != TestState.AwaitingInput) return false;

			_currentState = TestState.SkippingRound;
			return true;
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
			_currentState = TestState.ShowingTest;
		}
	}
	
	private void startGame () {
		calculateCurrentDifficulty(); //calculate current difficulty before calling setupTest()
		_currentLevel = ApplyRestartOffset(_currentLevel, _currentDifficulty.restartRankOffset, _config.maxLevel);
		
		if (_currentSession != null)
			_currentSession.startGame();
		
		_stats = new Stats();
		_stats.responseTimes = new List<float>();
		_largestBoard = 0;
		
		_currentState = TestState.Starting;
		StartCoroutine(gameRunner());
	}
	
	private void setupTest () {
		OnRoundStart();

		int difficultyBasedComplexity = _currentDifficulty.complexity;

		_currentData = _levelData.randomLevel[_currentDifficulty.size - 1, difficultyBasedComplexity];
		if (_currentData == null) {
			for (int iii = difficultyBasedComplexity - 1; iii >= 0; iii--) {
				_currentData = _levelData.randomLevel[_currentDifficulty.size - 1, iii];
				if (_currentData != null) {
					break;
				}
			}
		}

		int squareScale = 0;
		if (_currentDifficulty.size >= 5) {
			squareScale = _smallSquareSize;
		} else if (_currentDifficulty.size == 4) {
			squareScale = _mediumSquareSize;
		} else if (_currentDifficulty.size <= 3) {
			squareScale = _largeSquareSize;
		}
		
		_activeSquares = new List<SudokuObjectsCell>();
		_openSquares = new List<SudokuObjectsCell>();

		_squaresGrid.maxPerLine = _currentDifficulty.size;
		_squaresGrid.cellWidth = squareScale + _squarePadding;
		_squaresGrid.cellHeight = _squaresGrid.cellWidth;
		
		int activeSquareCount = _currentDifficulty.size;
		
		for (int iii = 0; iii < activeSquareCount; iii++) {
			for (int jjj = 0; jjj < activeSquareCount; jjj++) {
				SudokuObjectsCell square = _squares[iii * activeSquareCount + jjj];
				if (!square.gameObject.activeSelf) {
					square.gameObject.SetActive(true);
				}
				
				square.color = _allShapeColors[_currentData.cells[iii * activeSquareCount + jjj].color];
				
				if (_currentData.cells[iii * activeSquareCount + jjj].filled) {
					square.collider.enabled = false;
					square.bake();
					square.number = _currentData.cells[iii * activeSquareCount + jjj].number;
				} else {
					square.collider.enabled = true;
					square.number = 0;
					square.numberColor = _defaultNumberColor;
					square.rowIndex = iii;
					square.columnIndex = jjj;
					square.colorIndex = _currentData.cells[iii * activeSquareCount + jjj].color;
					_openSquares.Add(square);
				}
				
				square.size = squareScale;
				
				_activeSquares.Add(square);
			}
		}

		for (int iii = 0; iii < _currentDifficulty.additionalBaked; iii++) {
			generateHint();
		}
		
		for (int iii = _activeSquares.Count; iii < _squares.Length; iii++) {
			_squares[iii].gameObject.SetActive(false);
		}
		
		_squaresGrid.Reposition();

		// For 5x5 and 4x4, scale the bakground down
		if (_currentDifficulty.size > 4) {
			_squaresGrid.transform.localScale = new Vector3(0.8f, 0.8f, 0.0f);
			_answerGrid.transform.localScale = new Vector3(0.7f, 0.7f, 0.0f);
		}
		else if (_currentDifficulty.size > 3) {
			_squaresGrid.transform.localScale = new Vector3(0.9f, 0.9f, 0.0f);
			_answerGrid.transform.localScale = new Vector3(0.85f, 0.85f, 0.0f);
		}
		
		for (int iii = 0; iii < _currentDifficulty.size; iii++) {
			SudokuObjectsAnswer answer = _answers[iii];
			
			if (!answer.gameObject.activeSelf) {
				answer.gameObject.SetActive(true);
			}
			answer.number = iii + 1;
			answer.name = answer.number.ToString();
		}
		for (int iii = _currentDifficulty.size; iii < _answers.Length; iii++) {
			_answers[iii].gameObject.SetActive(false);
		}
		
		_answerGrid.maxPerLine = _currentDifficulty.size;
		_answerGrid.GetComponent<UIWidget>().height = (int)_answerGrid.cellHeight;
		_answerGrid.Reposition();

		// when we have an odd number, center the oddness
		if (_currentDifficulty.size >= _maxAnswersPerRow && _currentDifficulty.size % 2 == 1) {
			float moveOver = _answerGrid.cellWidth * 0.5f;
			for (int i = _answerGrid.maxPerLine; i < _currentDifficulty.size; i++) {
				Vector3 pos = _answers[i].transform.localPosition;
				pos.x += moveOver;
				_answers[i].transform.localPosition = pos;
			}	
		}
	}
	
	private void generateHint () {
		//We call this function assuming that we'll always add one number to the board
		//for the sake of ease of loop coding, _currentDifficulty.size is the number of rows/columns
		//but, _squares.Count == _currentDifficulty.size * _currentDifficulty.size
		
		if (_openSquares.Count == 0) {
			return;
		}
		
		int[] columnCount = new int[_currentDifficulty.size];
		int[] rowCount = new int[_currentDifficulty.size];
		int[] shapeCount = new int[9]; //count for 9 available shapes
		
		foreach (SudokuObjectsCell sq in _openSquares) {
			columnCount[sq.columnIndex]++;
			rowCount[sq.rowIndex]++;
			shapeCount[sq.colorIndex]++;
		}
		
		int maxRowOpen = 0;
		List<int> maxRowIndeces = new List<int>();
		
		int maxColumnOpen = 0;
		List<int> maxColumnIndeces = new List<int>();
		
		for (int iii = 0; iii < _currentDifficulty.size; iii++) {
			if (rowCount[iii] > maxRowOpen) {
				maxRowIndeces.Clear();
				maxRowOpen = rowCount[iii];
				maxRowIndeces.Add(iii);
			}
			else if (rowCount[iii] == maxRowOpen) {
				maxRowIndeces.Add(iii);
			}
			
			if (columnCount[iii] > maxColumnOpen) {
				maxColumnIndeces.Clear();
				maxColumnOpen = columnCount[iii];
				maxColumnIndeces.Add(iii);
			}
			else if (columnCount[iii] == maxColumnOpen) {
				maxColumnIndeces.Add(iii);
			}
		}
		
		int maxShapeOpen = 0;
		List<int> maxShapeIndeces = new List<int>();
		
		for (int iii = 0; iii < 9; iii++) {
			if (shapeCount[iii] > maxShapeOpen) {
				maxShapeIndeces.Clear();
				maxShapeOpen = shapeCount[iii];
				maxShapeIndeces.Add(iii);
			}
			else if (shapeCount[iii] == maxShapeOpen) {
				maxShapeIndeces.Add(iii);
			}
		}
		
		List<int> lineScore = new List<int>();
		for (int iii = 0; iii < _openSquares.Count; iii++) {
			lineScore.Add(0);
			if (maxColumnIndeces.Contains(_openSquares[iii].columnIndex)) {
				lineScore[iii]++;
			}
			if (maxRowIndeces.Contains(_openSquares[iii].rowIndex)) {
				lineScore[iii]++;
			}
			if (maxShapeIndeces.Contains(_openSquares[iii].colorIndex)) {
				lineScore[iii]++;
			}
		}
		
		int maxLineScore = 0;
		List<int> maxLinesIndeces = new List<int>();
		
		for (int iii = 0; iii < lineScore.Count; iii++) {
			if (lineScore[iii] > maxLineScore) {
				maxLinesIndeces.Clear();
				maxLineScore = lineScore[iii];
				maxLinesIndeces.Add(iii);
			}
			else if (lineScore[iii] == maxLineScore) {
				maxLinesIndeces.Add(iii);
			}
		}
		
		//we now have an array of potential indexes that we can pull from.
		//pick one of them at random
		SudokuObjectsCell target = _openSquares[randomValue(maxLinesIndeces)];
		
		int currentSquareIndex = target.rowIndex * _currentDifficulty.size + target.columnIndex;
		
		target.collider.enabled = false;
		target.bake();
		target.number = _currentData.cells[currentSquareIndex ].number;
		
		_openSquares.Remove(target);
	}
	
	public void onBackClicked () {
		if (_activeCell != null) {
			_activeCell.dim();
			_activeCell = null;
		}
		else if (_activeAnswer != null) {
			_activeAnswer.color = _defaultAnswerColor;
			_activeAnswer = null;
		}
		_promptBar.text = Localization.Get("Prompt_SudokuObjects_DragOrTapObject");
	}
	
	public void onAnswerClicked (GameObject source) {
		SudokuObjectsAnswer answer = source.GetComponent<SudokuObjectsAnswer>();
	
		if (_currentState != TestState.AwaitingInput) return;
		
		if (_activeCell != null) {
			_promptBar.text = Localization.Get("Prompt_SudokuObjects_DragOrTapObject");
			_audioPlayer.PlayOneShot(_buttonPressClip);
			_activeCell.number = answer.number;
			_activeCell.dim();
			
			_openSquares.Remove(_activeCell);
			
			evaluateBoard();

			foreach (SudokuObjectsCell sq in getConflictingSquares(_activeCell)) {
				if (!_conflictingSquares.Contains(sq)) {
					_conflictingSquares.Add(sq);
					sq.falseHighlight();
				}
			}
			
			_activeCell = null;
		}
		else if (_activeAnswer != answer) {
			if (_activeAnswer != null) {
				_activeAnswer.color = _defaultAnswerColor;
				_activeAnswer = null;
			}
			
			_audioPlayer.PlayOneShot(_buttonPressClip);
			
			_promptBar.text = Localization.Get("Prompt_SudokuObjects_TapTileToSlot");
			answer.color = _focusedAnswerColor;
			_activeAnswer = answer;
		}
		else if (_activeAnswer == answer) {
			_audioPlayer.PlayOneShot(_buttonPressClip);
			_promptBar.text = Localization.Get("Prompt_SudokuObjects_DragOrTapObject");
			_activeAnswer.color = _defaultAnswerColor;
			_activeAnswer = null;
		}
	}

	public void onSquareClicked(GameObject source) {
		SudokuObjectsCell square = source.GetComponent<SudokuObjectsCell>();
		
		if (_currentState != TestState.AwaitingInput) return;
		
		if (_activeAnswer != null) {
			_audioPlayer.PlayOneShot(_buttonPressClip);
			
			if (square.number == _activeAnswer.number) {
				_audioPlayer.PlayOneShot(_clearNumberClip);
				_openSquares.Add(square);
				square.number = 0;
				
				if (_conflictingSquares.Contains(square)) {
					_conflictingSquares.Remove(square);
					square.dim();
				}

				List<SudokuObjectsCell> previouslyConflicting = new List<SudokuObjectsCell>(_conflictingSquares);
				_conflictingSquares.Clear();
				foreach (SudokuObjectsCell sq in previouslyConflicting) {
					foreach(SudokuObjectsCell conflicting in getConflictingSquares(sq)) {
						if(!_conflictingSquares.Contains(conflicting)) {
							_conflictingSquares.Add(conflicting);
						}
					}
				}

				foreach (SudokuObjectsCell sq in previouslyConflicting) {
					if (!_conflictingSquares.Contains(sq)) {
						sq.dim();
					}

				}
			} else {
				square.number = _activeAnswer.number;
				_openSquares.Remove(square);

				evaluateBoard();
				_canResetRound = true;
				
				foreach (SudokuObjectsCell sq in getConflictingSquares(square)) {
					if (!_conflictingSquares.Contains(sq)) {
						_conflictingSquares.Add(sq);
						sq.falseHighlight();
					}
				}
				
				bool conflictsChanged = true;
				while (conflictsChanged) {
					conflictsChanged = false;
					foreach (SudokuObjectsCell sq in _conflictingSquares) {
						if (getConflictingSquares(sq).Count == 0) {
							_conflictingSquares.Remove(sq);
							sq.dim();
							conflictsChanged = true;
							break;
						}
					}
				}
			}

			_openSquares.Remove(square);
			evaluateBoard();
		} else {
			if (square.number != 0) {
				_promptBar.text = Localization.Get("Prompt_SudokuObjects_DragOrTapObject");
				_audioPlayer.PlayOneShot(_clearNumberClip);
				_openSquares.Add(square);
				square.number = 0;
				
				if (_conflictingSquares.Contains(square)) {
					_conflictingSquares.Remove(square);
					square.dim();
					
					List<SudokuObjectsCell> previouslyConflicting = new List<SudokuObjectsCell>(_conflictingSquares);
					_conflictingSquares.Clear();
					foreach (SudokuObjectsCell sq in previouslyConflicting) {
						foreach(SudokuObjectsCell conflicting in getConflictingSquares(sq)) {
							if(!_conflictingSquares.Contains(conflicting)) {
								_conflictingSquares.Add(conflicting);
							}
						}
					}
					
					foreach (SudokuObjectsCell sq in previouslyConflicting) {
						if (!_conflictingSquares.Contains(sq)) {
							sq.dim();
						}
						
					}
				}
			}
			else if (square != _activeCell) {
				if (_activeCell != null) {
					_activeCell.dim();
					_activeCell = null;
				}
				
				_audioPlayer.PlayOneShot(_buttonPressClip);
				
				_promptBar.text = Localization.Get("Prompt_SudokuObjects_TapNumberToSlot");
				square.highlight(true);
				_activeCell = square;
			}
			else if (square == _activeCell) {
				_audioPlayer.PlayOneShot(_buttonPressClip);
				_promptBar.text = Localization.Get("Prompt_SudokuObjects_DragOrTapObject");
				square.dim();
				_activeCell = null;
			}
		}		
	}
			
	public void onDragStart () {
		_audioPlayer.PlayOneShot(_slotNumberClip);
		
		_promptBar.text = Localization.Get("Prompt_SudokuObjects_DropTileToSlot");
	
		foreach (SudokuObjectsAnswer ans in _answers) {
			ans.color = _defaultAnswerColor;
			ans.collider.enabled = false;
		}
	
		if (_activeCell != null) {
			_activeCell.dim();
			_activeCell = null;
		} else if (_activeAnswer != null) {
			_activeAnswer = null;
		}
	}
	
	public void onDrop () {
		_promptBar.text = Localization.Get("Prompt_SudokuObjects_DragOrTapObject");
		
		_audioPlayer.PlayOneShot(_buttonPressClip);
	}
	
	public void onDropped (bool successful, SudokuObjectsCell square) {
		foreach (SudokuObjectsAnswer ans in _answers) {
			ans.collider.enabled = true;
		}
	
		_promptBar.text = Localization.Get("Prompt_SudokuObjects_DragOrTapObject");
	
		if (successful) {
			_canResetRound = true;
			evaluateBoard();
		
			foreach (SudokuObjectsCell sq in getConflictingSquares(square)) {
				if (!_conflictingSquares.Contains(sq)) {
					_conflictingSquares.Add(sq);
					sq.falseHighlight();
				}
			}
		
			bool conflictsChanged = true;
			while (conflictsChanged) {
				conflictsChanged = false;
				foreach (SudokuObjectsCell sq in _conflictingSquares) {
					if (getConflictingSquares(sq).Count == 0) {
						_conflictingSquares.Remove(sq);
						sq.dim();
						conflictsChanged = true;
						break;
					}
				}
			}
		}
	}
	
	private void evaluateBoard () {
		bool isFilled = true;
		for (int iii = 0; iii < _currentData.cells.Length; iii++) {
			isFilled &= _squares[iii].number != 0;
		}
		
		if (isFilled) {
			bool isCorrect = true;
			int activeSquareCount = _currentDifficulty.size;
			List<int> activeRow = new List<int>();
			
			for (int iii = 0; iii < activeSquareCount * 2 && isCorrect; iii++) {
				activeRow.Clear();
				for (int jjj = 0; jjj < activeSquareCount && isCorrect; jjj++) {
					int number = -1;
					if (iii < activeSquareCount) {
						number = _squares[iii * activeSquareCount + jjj].number;
					} else {
						number = _squares[(iii % activeSquareCount) + (activeSquareCount * jjj)].number;
					}
					if (activeRow.Contains(number)) {
						isCorrect = false;
					} else {
						activeRow.Add(number);
					}
				}
			}
			
			if (!isCorrect) {
				_currentState = TestState.IncorrectAnswer;
			} else if (isCorrect) {
				_currentState = TestState.CorrectAnswer;
			}
		}
	}
	
	private List<SudokuObjectsCell> getConflictingSquares (SudokuObjectsCell check) {
		List<SudokuObjectsCell> conflictingSquares = new List<SudokuObjectsCell>();
		int checkIndex = -1;
		for (int iii = 0; iii < _squares.Length; iii++) {
			if (check == _squares[iii]) {
				checkIndex = iii;
				break;
			}
		}
		
		int checkRow = Mathf.FloorToInt((float)checkIndex / (float)_currentDifficulty.size);
		int checkColumn = checkIndex % _currentDifficulty.size;
		
		for (int iii = 0; iii < _squares.Length; iii++) {
			if (iii != checkIndex && _squares[iii].gameObject.activeSelf) {
				if ((iii % _currentDifficulty.size == checkColumn) || //same column
				    Mathf.FloorToInt((float)iii / (float)_currentDifficulty.size) == checkRow) {  //same row
					if (_squares[iii].number == check.number) {
						
						if (conflictingSquares.Count == 0) {
							conflictingSquares.Add(check);
						}
						conflictingSquares.Add(_squares[iii]);
					}
				}
			}
		}

		return conflictingSquares;
	}
	
	public void onRestartClicked () {
		_canResetRound = false;
		int activeSquareCount = _currentDifficulty.size;
		for (int iii = 0; iii < activeSquareCount * activeSquareCount; iii++) {
			if (_squares[iii].collider.enabled) {
				_squares[iii].number = 0;
			}
		}
		
		for (int iii = 0; iii < activeSquareCount; iii++) {
			_answers[iii].color = _defaultAnswerColor;
			_answers[iii].collider.enabled = true;
		}

		_activeAnswer = null;

		_audioPlayer.PlayOneShot(_clearNumberClip);

		_stats.responseTime = Time.time;
		
		foreach (SudokuObjectsCell sq in _conflictingSquares) {
			sq.dim();
		}
		_conflictingSquares.Clear();
	}
	
	private void startFallOff () {
		foreach (SudokuObjectsCell cell in _activeSquares) {
			cell.fallOff(0f);
		}
	}
	
	private IEnumerator gameRunner () {
		TweenAlpha rootTween = FindObjectOfType<UIRoot>().GetComponent<TweenAlpha>();
		yield return new WaitForSeconds(rootTween.duration);
		
		if (!_levelData.dataLoaded) {
			_levelData.DoLoad();
			
			// if it's not been loaded, wait for it.
			while (!_levelData.dataLoaded) {
				yield return 0;
			}

			yield return new WaitForSeconds(_menuBar._tweenPosition.duration);
			_menuBar.SlideOn();
			yield return new WaitForSeconds(_menuBar._tweenPosition.duration);
		}
				
		calculateCurrentDifficulty();
		
		_menuBar.maxRound = _currentDifficulty.numRounds;
		_menuBar.round = 1;
		_menuBar.scoreReset();
		
		_stats.responseTime = 0f;
		
		while (_currentState != TestState.GameComplete) {
			if ((_currentState == TestState.Starting) || (_currentState == TestState.Idle)) {
				if (_currentState != TestState.Idle) {
					_promptBar.text = Localization.Get("Prompt_SudokuObjects_DragOrTapNumber");
					_promptBar.enter();
				}
				calculateCurrentDifficulty();
				
				setupTest();

				float delayOffset = 0f;
				for (int iii = (_currentDifficulty.size * _currentDifficulty.size) - 1; iii >= 0; iii--) {
					delayOffset += _fallTweenDelay;
					_squares[iii].fallOff(delayOffset);
				}

				for (int iii = 0; iii < _currentDifficulty.size * _currentDifficulty.size; iii++) {
					_squares[iii].show();
				}
				
				_answerTween.delay = _currentDifficulty.size * _currentDifficulty.size * _fallTweenDelay * 0.5f;
				_answerTween.PlayForward();

				if (_activeAnswer != null) {
					_activeAnswer.color = _defaultAnswerColor;
				}
				
				_activeAnswer = null;
				_activeCell = null;

				if (_currentState == TestState.Starting) {
					_currentState = TestState.ShowingInfo;
					_infoPanel.show();
				} else {
					_currentState = TestState.ShowingTest;
				}
			}
			
			else if (_currentState == TestState.ShowingTest) {
				_currentState = TestState.AwaitingInput;
				_stats.responseTime = Time.time;
			}
			else if (_currentState == TestState.AwaitingInput) {
				//nothing for now
			}
			else if (_currentState == TestState.CorrectAnswer) {
				OnRoundComplete();
				
				if (_currentDifficulty.size > _largestBoard) {
					_largestBoard = _currentDifficulty.size;
				}
				
				_stats.total++;
				_stats.correct++;
				
				float roundTime = Time.time - _stats.responseTime;
				if (_currentDifficulty.time.estRound / roundTime < _currentDifficulty.time.incorrectMult) {
					_stats.currentIncorrect++;
				} else if (_currentDifficulty.time.estRound / roundTime >= _currentDifficulty.time.correctMult) {
					_stats.currentCorrect++;
				}
				
				_stats.responseTimes.Add(roundTime);
				_stats.responseTime = Time.time;
				
				onScoreEvent(_squaresGrid.gameObject, (int)(_currentDifficulty.score.correct + _currentDifficulty.score.correct * _currentDifficulty.time.scoreMod * Mathf.Max(1f - (roundTime / _currentDifficulty.time.estRound), -_currentDifficulty.time.penaltyClamp)), true);

				evaluateScore();
				
				_answerTween.PlayReverse();

				int index = 0;
				int direction = 1;

				List<SudokuObjectsCell> randomAnswers = randomSubset(_activeSquares.Count, _activeSquares);

				float delay = 0.2f;

				foreach (SudokuObjectsCell cell in randomAnswers) {
					if (cell.collider.enabled) {
						cell.highlight(false);
						_audioPlayer.PlayOneShot(_correctClips[index]);
						
						index += direction;
						if (index + 1 == _correctClips.Length && direction == 1) {
							direction = -1;
						} else if (index == 0 && direction == -1) {
							direction = 1;
						}
						
						cell.Glow();
						
						yield return new WaitForSeconds(delay);
						delay -= 0.01f;
						if (delay < 0.1f) {
							delay = 0.1f;
						}
					}
				}

				yield return new WaitForSeconds(_currentDifficulty.finishedHoldTime);
				
				_currentState = TestState.Transitioning;
			}
			else if (_currentState == TestState.IncorrectAnswer) {
				_audioPlayer.PlayOneShot(_incorrectClip);
				
				_stats.total++;
				_stats.incorrect++;

				evaluateScore();

				_currentState = TestState.AwaitingInput;
			}
			else if (_currentState == TestState.Transitioning) {
				_answerTween.PlayReverse();
				startFallOff();

				_audioPlayer.PlayOneShot(_sequenceCompleteClip);

				yield return new WaitForSeconds(_answerTween.duration);
				
				foreach (SudokuObjectsCell sq in _activeSquares) {
					sq.dim();
					sq.reset();
				}
				foreach (SudokuObjectsCell sq in _conflictingSquares) {
					sq.dim();
				}
				_conflictingSquares.Clear();

				evaluateScore();
				calculateCurrentDifficulty();
				
				if (_menuBar.round >= _menuBar.maxRound) {
					_currentState = TestState.GameComplete;
				} else {
					_menuBar.round++;
					_currentState = TestState.Idle;
				}
			}
			else if (_currentState == TestState.SkippingRound) {
				_answerTween.PlayReverse();
				startFallOff();

				_audioPlayer.PlayOneShot(_sequenceCompleteClip);

				yield return new WaitForSeconds(_answerTween.duration);
				
				foreach (SudokuObjectsCell sq in _activeSquares) {
					sq.dim();
					sq.reset();
				}
				foreach (SudokuObjectsCell sq in _conflictingSquares) {
					sq.dim();
				}
				_conflictingSquares.Clear();
				
				_currentLevel = ApplyRestartOffset(_currentLevel, -1, _config.maxLevel);
				
				_currentState = TestState.Idle;
			}
			
			if (_currentState != TestState.GameComplete) {
				yield return 0;
			}
		}
		
		_answerTween.PlayReverse();
		_promptBar.exit();
		_audioPlayer.Stop();
		_audioPlayer.PlayOneShot(_gameOverClip);
		yield return new WaitForSeconds(_answerTween.duration);
		
		OnRoundEndGameOver();
		
		foreach (SudokuObjectsCell sq in _activeSquares) {
			sq.dim();
			sq.reset();
		}
		
		startFallOff();
		yield return new WaitForSeconds(_fallTweenDelay);

		_resultsPanel.resetStats();
		_resultsPanel.addStat("Score", _menuBar.score.ToString("N0"));
		_resultsPanel.addStat("Grids Complete", _stats.correct.ToString("N0"));
		_resultsPanel.addStat("Largest Grid", Mathf.Pow((float)_largestBoard, 2f ).ToString("N0"));
		
		float responseSum = 0f;
		foreach (float time in _stats.responseTimes) {
			responseSum += time;
		}

		if (_stats.responseTimes.Count > 0) {
			responseSum /= _stats.responseTimes.Count;
		}
		
		_resultsPanel.addStat("Avg Response", responseSum.ToString("N2").TrimStart(new[]{'0'}));
		_resultsPanel.showResults();
		
		if (_currentSession != null)
			_currentSession.finishGame(_currentLevel, _menuBar.score);
	}
	
	[System.Serializable]
	private class Stats {
		public int currentCorrect;
		public int currentIncorrect;
		public int correct;
		public int incorrect;
		
		public int total;
		
		public List<float> responseTimes; //keep a running list of round times
		public float responseTime;
	}
	
	private void evaluateScore() {
		if (_stats.currentIncorrect >= _currentDifficulty.score.levelDown) {
			_stats.currentCorrect = 0;
			_stats.currentIncorrect = 0;
			
			_currentLevel += _config.levelDecrease;
		} else if (_stats.currentCorrect >= _currentDifficulty.score.levelUp) {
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
	
	private void calculateCurrentDifficulty () {
		_currentLevel = Mathf.Clamp(_currentLevel, 0, _config.maxLevel);
		
		float currentTime = (float)_currentLevel / (float)_config.maxLevel;
		_currentDifficulty = DifficultyHelper.AverageFields(_config.lowestDifficulty, _config.highestDifficulty, _config.difficultyWeights, currentTime);
		
		DifficultyHelper.Round(ref _currentDifficulty.levelTime, _config.levelTimeRounding);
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
		SkippingRound,
		GameComplete
	}
}
