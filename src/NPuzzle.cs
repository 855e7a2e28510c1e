/*
 * Runs a grid puzzle in which the player swaps adjacent squares until no row or column repeats a
 * value, over a number of rounds set by an adaptive difficulty level. Each round, GenerateLevel
 * builds a solved cyclic grid, scrambles it with random neighbour swaps and keeps a snapshot for
 * restarts. Touch events from NPuzzleSquare select and swap squares through ProcessPair, and then
 * CheckForWin scores the solve time and moves the level up or down. GoOut and GoIn animate between
 * rounds, and gameRunner polls the shared _currentState until StateComplete shows the results and
 * sets GameOver. startGame must run first, since it builds the difficulty, grid and runner that
 * the other methods rely on.
 */
using System;
using System.Xml.Serialization;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Facebook.MiniJSON;

using Math = System.Math;


public class NPuzzle : GameFramework
{
	/// <summary>
	/// Tuning loaded from nPuzzleConfig.xml: the two difficulty end points and per-field weight
	/// curves, which calculateCurrentDifficulty passes to DifficultyHelper.AverageFields with the
	/// level ratio.
	/// </summary>
	[System.Serializable]

	public class Config : XmlConfig
	{
		[DifficultyAttribute(DifficultyAttribute.Difficulty.Lowest)]
		public Difficulty		lowestDifficulty;

		[DifficultyAttribute(DifficultyAttribute.Difficulty.Highest)]
		public Difficulty		highestDifficulty;

		[DifficultyAttribute(DifficultyAttribute.Difficulty.Weights)]
		public Weights			difficultyWeights;

		/// <summary>
		/// Upper bound for _currentLevel and the divisor of the level ratio; with 50, level 10
		/// gives a ratio of 0.2.
		/// </summary>
		[Tooltip("The maximum difficulty level")]
		public int                      maxLevel = 50;

		/// <summary>
		/// One full set of per-level settings; _currentDifficulty holds the set computed for the
		/// current level.
		/// </summary>
		[System.Serializable]
		public class Difficulty
		{
			[System.Serializable]
			public class GridSize
			{
				public int size = 3;
			}
			[System.Serializable]
			public class Score
			{
				public int correct;
				public int incorrect;
			}
			/// <summary>
			/// Inputs to the solve-time score and the rank change in CheckForWin; estRound is the
			/// reference time for both.
			/// </summary>
			[System.Serializable]
			public class Timing
			{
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
			[System.Serializable]
			public class RankChange
			{
				public int up;
				public int down;
			}
			public GridSize			gridSize;
			/// <summary>
			/// Number of random neighbour swaps GenerateLevel applies in each scramble pass.
			/// </summary>
			public int 				SwapToSolve;

			[TooltipRange("Length of each game in seconds", 10, 600)]
			public float			levelTime;
			public float			timeToComplete;

			[TooltipRange("Number of rounds starting at this level", 1, 50)]
			public int 				numRounds;
			public Score				score; 
			public Timing			time;
			public RankChange			rankChange;
			/// <summary>
			/// Passed to ApplyRestartOffset by startGame when a game begins.
			/// </summary>
			public int 				restartRankOffset;
		}

		/// <summary>
		/// Mirrors Difficulty field by field with one curve each, and is passed as the weights to
		/// DifficultyHelper.AverageFields.
		/// </summary>
		[System.Serializable]
		public class Weights
		{
			[System.Serializable]
			public class GridSize
			{
				public AnimationCurve size;
			}
			[System.Serializable]
			public class Score
			{
				public AnimationCurve correct;
				public AnimationCurve incorrect;
			}
			[System.Serializable]
			public class Timing
			{
				public AnimationCurve estRound;
				public AnimationCurve scoreMod;
				public AnimationCurve penaltyClamp;

				public AnimationCurve correctMult;
				public AnimationCurve incorrectMult;

			}
			[System.Serializable]
			public class RankChange
			{
				public AnimationCurve up;
				public AnimationCurve down;
			}
			public GridSize			gridSize;
			public AnimationCurve 	SwapToSolve;
			public AnimationCurve	levelTime;
			public AnimationCurve	timeToComplete;
			public AnimationCurve 	numRounds;
			public Score				score; 
			public Timing			time;
			public RankChange			rankChange;
			public AnimationCurve 	restartRankOffset;
		}
	}
	
	
	[HideInInspector]
	public Config	_config;
	public Config.Difficulty _currentDifficulty;
	Stats			_stats;
	State			_currentState;
	public AudioClip _swapClip;
	public AudioClip _incorrectClip;
	public AudioClip _endGameClip;
	public AudioClip	_finishClip;
	/// <summary>
	/// Value of every square right after scrambling, indexed like _squares, so onRestartClicked can
	/// put the round back to its starting layout.
	/// </summary>
	int[] _roundValues;
	
	[SerializeField] UIGrid		_squaresGrid;
	GameObject _square;
	[SerializeField] public TweenPosition _celebratingAnim;
	public TweenPosition	_goOutInAnim;
	/// <summary>
	/// Active squares in hierarchy order; CheckCorrect and GenerateLevel read index i as row i /
	/// size, column i % size.
	/// </summary>
	NPuzzleSquare[]		_squares;
	
	/// <summary>
	/// Per-game tallies reset by startGame and reported by StateComplete; currentTime is when the
	/// current round's grid was generated.
	/// </summary>
	int successess;
	int failures;
	float globalTime;
	float currentTime;
	int gamesPlayed;
	
	NPuzzleSquare square1;
	NPuzzleSquare square2;
	/// <summary>
	/// Square selected by a press and waiting for a partner; null when nothing is selected.
	/// </summary>
	NPuzzleSquare downSquare;
	/// <summary>
	/// Set when the selected square is pressed again, so the following release deselects it.
	/// </summary>
	bool sameSquare;
	/// <summary>
	/// True while ProcessPair's swap animation runs; presses, drags and restarts are ignored
	/// meanwhile.
	/// </summary>
	bool swapping;
	
	#region Savable Interface
	[ContextMenu("Save Config Now")]
	protected override void SaveConfig()
	{
		_config.Save<Config>("nPuzzleConfig.xml");
	}
	
	[ContextMenu("Load Config Now")]
	protected override void LoadConfig()
	{
		// When Load returns null, the existing _config is kept.
		Config loadConfig = _config.Load<Config>("nPuzzleConfig.xml", "lowestDifficulty", "highestDifficulty", "difficultyWeights");
		if (loadConfig != null)
		{
			_config = loadConfig;
		}

	}
	#endregion
	
	/// <summary>
	/// Grid side length from the current difficulty; the grid holds size * size squares.
	/// </summary>
	private int size
	{
		get
		{
			return _currentDifficulty.gridSize.size;
		}
	}

	/// <summary>
	/// Looked up on every access, so it covers whichever squares are currently active under the
	/// grid.
	/// </summary>
	public TweenScale[] _celebratingSize
	{
		get
		{
			return _squaresGrid.gameObject.GetComponentsInChildren<TweenScale>();
		}
	}

	void OnEnable()
	{
		// The menu bar may skip a round only while one is being played; a skip runs the same exit
		// animation as a solved round.
		_menuBar.onRoundSkippable += () => _currentState == State.Running;
		_menuBar.onDoRoundSkip += () => 
		{
			if(_currentState != State.Running)
				return false;
			GoOut();
			return true;
		};
		
		startGame();
	}
		
	public void onRestartClicked()
	{
		// A swap still in progress would set its pending values over the restored ones.
		if(_currentState == State.RoundComplete || swapping)
		{
			return;
		}
		// Restores each square's scrambled value from the snapshot taken at the end of
		// GenerateLevel.
		for (int i = 0; i<_squares.Length; i++)
		{
			_squares[i].Value = _roundValues[i];
		}
	}
	
	/// <summary>
	/// Puts the celebration scale tweens back to a 1x target and stops them before a fresh game,
	/// undoing the 1.1x target set by CheckForWin.
	/// </summary>
	public override void RestartGame()
	{
		foreach(var c in _celebratingSize)
		{
			c.to = new Vector3(1f, 1f, 1f);
			c.ResetToBeginning();
			c.enabled = false;
		}
		_celebratingAnim.ResetToBeginning();
		_celebratingAnim.enabled = false;
		
		startGame();
	}
	
	/// <summary>
	/// Play starts only after the intro is dismissed: the state switches to Running and the prompt
	/// is shown.
	/// </summary>
	protected override void OnDismissIntro()
	{
		base.OnDismissIntro();
		StateStartup();
		ShowPrompt();
	}
	
	/// <summary>
	/// Makes the grid hold exactly size * size active squares, reusing existing children and
	/// cloning child 0 for any shortfall, then caches them in _squares.
	/// </summary>
	void initGrid()
	{
		_squaresGrid.maxPerLine = size;
		_square = _squaresGrid.transform.GetChild(0).gameObject;
		
		for(int i = 1; i < _squaresGrid.transform.childCount; i++)
		{
			_squaresGrid.transform.GetChild(i).gameObject.SetActive(i < size * size);
		}
		
		// GetComponentsInChildren skips inactive objects by default, so this counts only the
		// squares left enabled above.
		int numActiveSquares = _squaresGrid.GetComponentsInChildren<NPuzzleSquare>().Length;
		for(int i = numActiveSquares; i < size*size; i++)
		{
			GameObject go = Instantiate(_square) as GameObject;
			go.transform.parent = _squaresGrid.transform;
			go.transform.localScale = Vector3.one;
			// Named with its index because NPuzzleSquare.ID parses the name as the grid position.
			go.gameObject.name = i.ToString();
		}
		_squaresGrid.Reposition();
		
		_squares = _squaresGrid.GetComponentsInChildren<NPuzzleSquare>();
		
	}
	
	
	/// <summary>
	/// Difficulty is computed twice: first to read restartRankOffset for the current level, then
	/// again for the level after the offset and the floor at 0.
	/// </summary>
	void startGame()
	{
		calculateCurrentDifficulty();
		_currentLevel = ApplyRestartOffset(_currentLevel, _currentDifficulty.restartRankOffset, _config.maxLevel);
		if(_currentLevel < 0) _currentLevel = 0;
		
		calculateCurrentDifficulty();

		_stats = new Stats();
		_stats.responseTimes = new List<float>();
		successess = 0;
		failures = 0;
		globalTime = 0;
		gamesPlayed = 0;

		_currentState = State.Startup;
		if (_currentSession != null)
		{
			_currentSession.startGame();
		}
		GenerateLevel();
		StartCoroutine(gameRunner());

	}
	
	public bool CanScale()
	{
		return _currentState == State.Running;
	}
	
	bool IdsMatches(int ID)
	{
		if(ID == square1.ID + 1 || ID == square1.ID - 1 || ID == square1.ID - size || ID == square1.ID + size)
		{
			return true;
		}
		return false;
	}
	
	/// <summary>
	/// A first press selects and pulses a square, a second press on it marks it for deselection on
	/// release, a press on a valid neighbour starts a swap, and any other square takes over the
	/// selection.
	/// </summary>
	public void onSquarePressed(GameObject source)
	{
		if(_currentState != State.Running)
		{
			return;
		}
		
		NPuzzleSquare select = source.GetComponent<NPuzzleSquare>();
		if(select !=null && !swapping)
		{
			if(downSquare == null)
			{
				downSquare = select;
				downSquare.GetComponent<TweenScale>().enabled = true;
				downSquare.GetComponent<TweenScale>().ResetToBeginning();
				downSquare.GetComponent<TweenScale>().PlayForward();
			}
			else if(downSquare == select)
			{
				sameSquare = true;
			}
			else if(ValidSwap(downSquare, select))
			{
				square1 = downSquare;
				square2 = select;
				downSquare = null;
				sameSquare = false;
				
				swapping = true;
				StartCoroutine(ProcessPair());
			}
			else
			{
				downSquare.GetComponent<TweenScale>().ResetToBeginning();
				downSquare.GetComponent<TweenScale>().enabled = false;
				downSquare = select;
				downSquare.GetComponent<TweenScale>().enabled = true;
				downSquare.GetComponent<TweenScale>().ResetToBeginning();
				downSquare.GetComponent<TweenScale>().PlayForward();
				sameSquare = false;
			}
		}
	}
	
	/// <summary>
	/// Deselects only after a second press on the selected square, so a single tap leaves it
	/// selected for a later press or drag.
	/// </summary>
	public void onSquareReleased(GameObject source)
	{
		NPuzzleSquare select = source.GetComponent<NPuzzleSquare>();
		if(select !=null && downSquare != null && !swapping)
		{
			if(sameSquare && select == downSquare)
			{
				downSquare.GetComponent<TweenScale>().ResetToBeginning();
				downSquare.GetComponent<TweenScale>().enabled = false;
				downSquare = null;
				sameSquare = false;
			}
		}
	}
	
	/// <summary>
	/// Dragging from the selected square onto a valid neighbour swaps them the same way a second
	/// press does.
	/// </summary>
	public void OnSquareDrag(GameObject source)
	{
		NPuzzleSquare select = source.GetComponent<NPuzzleSquare>();
		if(select != null && downSquare != null && !swapping && ValidSwap(downSquare, select))
		{
			square1 = downSquare;
			square2 = select;
			downSquare = null;
			sameSquare = false;
			
			swapping = true;
			StartCoroutine(ProcessPair());
		}
	}
	
	/// <summary>
	/// Checks adjacency in row-major ids. With size 3, ids 2 and 3 differ by 1 but sit in the last
	/// and first columns of different rows, so the edge test rejects them; ids 1 and 4 differ by
	/// size and pass.
	/// </summary>
	bool ValidSwap(NPuzzleSquare s1, NPuzzleSquare s2)
	{
		int id1 = s1.ID;
		int id2 = s2.ID;
		
		// Check if wrapping around the edges
		if(((id1 % size == size - 1) && (id2 % size == 0)) || ((id2 % size == size - 1) && (id1 % size == 0)))
		{
			return false;
		}
		
		if(id1 == id2 + 1 || id2 == id1 + 1 || id1 == id2 + size || id2 == id1 + size)
		{
			return true;
		}
		return false;
	}
	
	/// <summary>
	/// Both squares fly sprite copies toward each other while Swap delays the value exchange by
	/// 0.299 seconds; the 0.3 second wait lets that land before swapping is cleared and the grid is
	/// checked.
	/// </summary>
	IEnumerator ProcessPair()
	{
		_audioPlayer.PlayOneShot(_swapClip);
		Vector3 square1Pos = square1.sprite.transform.position;
		square1.MoveTo(square2.sprite.transform.position);
		square2.MoveTo(square1Pos);
		square1.Swap(square2);
		
		yield return new WaitForSeconds(0.3f);
		swapping = false;
		// Called without the check-button flag, so a swap that leaves the grid unsolved costs
		// nothing.
		CheckForWin();
		square1 = null;
		square2 = null;
		yield break;
	}
	
	/// <summary>
	/// Check-button handler; a wrong check is penalised in CheckForWin, and the button does nothing
	/// once the round is solved.
	/// </summary>
	public void onCheckForWin()
	{
		if(_currentState == State.RoundComplete)
		{
			return;
		}
		CheckForWin(true);
	}
	
	void calculateCurrentDifficulty()
	{
		// normalize level across the range of Config.maxLevel to build a percentage across the full range
		if(_currentLevel > _config.maxLevel)
		{
			_currentLevel = _config.maxLevel;
		}
		float ratio = (float)_currentLevel / (float)_config.maxLevel;
		// The ratio, the two difficulty end points and the weight curves go to
		// DifficultyHelper.AverageFields, whose result sets grid size, scrambling, scoring and
		// round count.
		_currentDifficulty =  
			DifficultyHelper.AverageFields<Config.Difficulty, Config.Weights>(_config.lowestDifficulty,
			                                                                  _config.highestDifficulty,
			                                                                  _config.difficultyWeights,
			                                                                  ratio);
	}
	void CheckForWin(bool isCheckButton = false)
	{
		//Check if grid is correctly solved
		bool isCorrect = CheckCorrect();
		if(isCorrect)
		{
			_currentState = State.RoundComplete;
			_audioPlayer.Stop();
			_audioPlayer.PlayOneShot(_endGameClip);

			foreach(NPuzzleSquare sqr in _squares)
			{
				// Blocks square input until NextRound, so the solved grid cannot change during the
				// celebration.
				sqr.active = false;
			}

			float timeTaken = Time.time-currentTime;
			// With correct 100, scoreMod 0.5 and estRound 20, a 10 s solve gives 100 + 100*0.5*0.5
			// = 125. A 60 s solve gives 1 - 3 = -2, which is raised to -penaltyClamp (say -0.5),
			// for 75. The cast truncates.
			int scoreIncrease = (int)(_currentDifficulty.score.correct + ( _currentDifficulty.score.correct * _currentDifficulty.time.scoreMod * Mathf.Max(1 - (timeTaken/_currentDifficulty.time.estRound), -_currentDifficulty.time.penaltyClamp)));
			onScoreEvent(this.gameObject, scoreIncrease);
			
			// The speed ratio estRound / timeTaken picks the rank change: below incorrectMult adds
			// rankChange.down, at or above correctMult adds rankChange.up, and anything between
			// leaves the level as it is. A 10 s solve with estRound 20 gives 2.
			if((_currentDifficulty.time.estRound/timeTaken) < _currentDifficulty.time.incorrectMult)
			{
				_currentLevel += _currentDifficulty.rankChange.down;
			}
			else if((_currentDifficulty.time.estRound/timeTaken) >= _currentDifficulty.time.correctMult)
			{
				_currentLevel += _currentDifficulty.rankChange.up;
			}
			
			if(_currentLevel < 0)
			{
				_currentLevel = 0;
			}
			
			if(_currentLevel > _config.maxLevel)
			{
				_currentLevel = _config.maxLevel;
			}
			foreach(var c in _celebratingSize)
			{
				c.to = new Vector3(1.1f, 1.1f, 1.1f);
				c.ResetToBeginning();
				c.Toggle();
			}
			
			_celebratingAnim.ResetToBeginning();
			_celebratingAnim.Toggle();
			// Moves on to the next round after three celebration lengths.
			Invoke("GoOut", _celebratingAnim.duration * 3);
			gamesPlayed++;
			successess++;
			globalTime += Time.time - currentTime;
		}
		else if(isCheckButton)
		{
			_audioPlayer.PlayOneShot(_incorrectClip);
			failures++;
			foreach(NPuzzleSquare sqr in _squares)
			{
				// A wrong check sends -50 for every square, so a 3x3 grid sends nine events.
				onScoreEvent(sqr.gameObject, -50);
			}
		}
	}
	
	/// <summary>
	/// Solved means no row and no column repeats a value. For each i, pairs j &lt; k are compared
	/// in row i and in column i; break leaves only the k loop, but completed stays false.
	/// </summary>
	bool CheckCorrect()
	{
		bool completed = true;
		for(int i = 0; i < size; i++)
		{
			for(int j = 0; j < size - 1; j++)
			{
				int ij = j + size * i;
				int ji = i + size * j;
				for(int k = j+1; k < size; k++)
				{
					
					int ik = k + size * i;
					int ki = i + size * k;
					if(_squares[ij].Value == _squares[ik].Value || _squares[ji].Value == _squares[ki].Value)
					{
						completed = false;
						break;
					}
				}
			}
		}
		
		return completed;
	}
	
	void NextRound()
	{
		_currentState = State.Running;
		foreach(var c in _celebratingSize)
		{
			c.ResetToBeginning();
			c.enabled = false;
		}
		_celebratingAnim.ResetToBeginning();
		_celebratingAnim.enabled = false;

		// Recomputed because CheckForWin may have changed the level, so the grid size can differ
		// between rounds.
		calculateCurrentDifficulty();

		GenerateLevel();
		foreach(NPuzzleSquare sqr in _squares)
		{
			sqr.active = true;
		}
	}
	
	/// <summary>
	/// Slides the board upward out of view, from y 0 to 1000. The one-shot finish handler then
	/// starts the next round and slides it back in, or marks the game complete once the menu's
	/// rounds are used up.
	/// </summary>
	void GoOut()
	{
		_goOutInAnim.ResetToBeginning();
		_goOutInAnim.enabled = true;
		_goOutInAnim.Toggle();
		
		_goOutInAnim.from.y = 0;
		_goOutInAnim.to.y = 1000;

		var del = new EventDelegate(() => {
			// With maxRound 5, round 4 continues to round 5, while round 5 ends the game.
			if(_menuBar.round + 1 <= _menuBar.maxRound)
			{
				NextRound();
				GoIn();
				
			}
			else
			{
				_currentState = State.GameComplete;
			}
		});
		del.oneShot = true;
		_goOutInAnim.AddOnFinished(del);
	}
	
	/// <summary>
	/// Slides the board in from y -1000 to 0 and advances the menu bar's round counter.
	/// </summary>
	void GoIn()
	{
		_goOutInAnim.from.y = -1000;
		_goOutInAnim.to.y = 0;
		
		_goOutInAnim.ResetToBeginning();
		_goOutInAnim.enabled = true;
		_goOutInAnim.Toggle();
		
		_menuBar.round++;
	}

	void GenerateLevel()
	{
		initGrid();
		
		int[] solve = new int[_squares.Length];
		//set the actual grid to the solve point
		int currentLevel = 1;
		int inc = 0;
		// ar is a cyclic run of 1..size starting at a random value, and row i holds ar shifted
		// right by i. With size 3 and ar = 2,3,1, the rows are 2,3,1 / 1,2,3 / 3,1,2.
		int[] ar = new int[size];
		ar[0] = UnityEngine.Random.Range(0, size) + 1;
		for (int i = 1; i < size; i++)
		{
			ar[i] = ar[i-1] % size + 1;
		}
		for (int i = 0; i < size; i++)
		{
			for (int j = 0; j < size; j++)
			{
				int ind;
				// Past the row end the index wraps to the row start; for size 3, row 1, j 2, it
				// gives 3 + 3 - 3 = 3.
				if (j+inc > size - 1)
				{
					ind = i * size + (j + inc) - size;
				}
				else
				{
					ind = i * size + j + inc;
				}
				solve[ind] = ar[j];
				_squares[ind].Value = solve[ind];
				
			}
			inc++;
		}
		
		// Repeats the whole scramble pass while the grid is still solved, so a round never starts
		// complete.
		do
		{
			for(int i = 0; i < _currentDifficulty.SwapToSolve; i++)
			{
				int val = 0;
				// Range excludes its max, so s runs from 0 to size*size - 2; each direction flips
				// to its opposite at the array's first or last index or its outer row, so s + val
				// stays inside the grid.
				int s = UnityEngine.Random.Range(0, size * size - 1);
				int dir = UnityEngine.Random.Range(0, 4);
				switch(dir)
				{
				case 0: //left
					if(s == 0)
					{
						val = 1;
					}
					else
					{
						val = -1;
					}
					break;
				case 1: //right
					if(s == size * size - 1)
					{
						val = -1;
					}
					else
					{
						val = 1;
					}
					break;
				case 2: //down
					if(s > size * (size - 1) - 1)
					{
						val = -size;
					}
					else
					{
						val = size;
					}
					break;
				case 3: //up
					if(s < size)
					{
						val = size;
					}
					else
					{
						val = -size;
					}
					break;
				}
				_squares[s].InstantSwap(_squares[s + val]);
			}
		} while(CheckCorrect());


		_roundValues = new int[_squares.Length];
		for(int i = 0; i < _squares.Length; i++)
		{
			_roundValues[i] = _squares[i].Value;
		}

		// Grids of side 5 or more use 85-pixel cells with 90/80 sprites; smaller grids use
		// 100-pixel cells with 100/90 sprites.
		if(size > 4)
		{
			_squaresGrid.cellWidth = 85;
			_squaresGrid.cellHeight = 85;
			_squaresGrid.Reposition();
			foreach(NPuzzleSquare sqr in _squares)
			{
				sqr.transform.GetChild(0).GetComponent<UISprite>().SetDimensions(90, 90);
				sqr.GetComponent<UISprite>().SetDimensions(80, 80);
			}
		}
		else
		{
			_squaresGrid.cellWidth = 100;
			_squaresGrid.cellHeight = 100;
			_squaresGrid.Reposition();
			foreach(NPuzzleSquare sqr in _squares)
			{
				sqr.transform.GetChild(0).GetComponent<UISprite>().SetDimensions(100, 100);
				sqr.GetComponent<UISprite>().SetDimensions(90, 90);
			}
		}
		// Start of the round timer that CheckForWin uses for the solve time.
		currentTime = Time.time;
	}
	
	void ShowPrompt()
	{
		_promptBar.text = Localization.Get("Prompt_NPuzzle");
		_promptBar.enter();
	}
	
	IEnumerator doTheGame()
	{
		yield return new WaitForSeconds(0.5f);
		if(_currentState == State.GameComplete)
		{
			yield return false;
		}
	}
	
	/// <summary>
	/// Shared by OnDismissIntro and the Startup state: it resets the menu score and lets input
	/// through. Each state method returns the delay gameRunner waits before its next check.
	/// </summary>
	float StateStartup()
	{
		StartCoroutine(doTheGame());
		_menuBar.scoreReset();
		_currentState = State.Running;
		return 0f;
	}
	
	float StateRunning()
	{
		return 0f;
	}
	
	float StateAnswering()
	{
		
		return 0f;
	}
	
	float RoundComplete()
	{
		return 0f;
	}
	
	/// <summary>
	/// Shows the results after the last round, then sets GameOver, which ends gameRunner's loop;
	/// the prompt closes and GameOver is set even without a results panel.
	/// </summary>
	float StateComplete()
	{
		_audioPlayer.Stop();
		if(_resultsPanel != null)
		{
			_resultsPanel.gameObject.SetActive(true);
			_resultsPanel.resetStats();

			_resultsPanel.addStat("Score", _menuBar.score.ToString("N0"));
			
			// Forces a nonzero divisor when no puzzle was solved or wrongly checked.
			if(successess + failures == 0)
			{
				failures = 1;
			}
			int accuracy  = (100*successess)/(successess + failures);
			
			_resultsPanel.addStat("Puzzles Solved", successess.ToString("N0"));
			
			float avgTime = 0;
			if(gamesPlayed != 0)
			{
				avgTime = globalTime/gamesPlayed;
			}
			
			// TrimStart removes leading zeros, so 0.75 shows as .75 while 12.50 is unchanged.
			_resultsPanel.addStat("Avg Solve Time", avgTime.ToString("N2").TrimStart(new char[]{'0'}));
			
			_resultsPanel.showResults();
			_audioPlayer.PlayOneShot(_finishClip);

			if(_currentSession != null)
			{
				_currentSession.finishGame(_currentLevel, _menuBar.score);
			}
		}
		_promptBar.exit();
		_currentState = State.GameOver;
		return 0f;

	}
	
	enum State
	{
		Startup,
		ShowingInfo,
		Running,
		Answering,
		RoundComplete,
		GameComplete,
		GameOver
	}
	
	[System.Serializable]
	class Stats
	{
		public int currentCorrect;
		public int currentIncorrect;
		public int correct;
		public int incorrect;
		public int total;
		
		/// <summary>
		/// The player's response time for each round of play.
		/// </summary>
		public List<float> responseTimes;
	}

	/// <summary>
	/// Waits one frame, sets up the menu rounds and the info panel, then polls _currentState using
	/// each handler's delay. ShowingInfo has no case, so the loop idles until OnDismissIntro moves
	/// the state to Running.
	/// </summary>
	IEnumerator gameRunner()
	{
		yield return 0;
		_menuBar.maxRound = _currentDifficulty.numRounds;
		_menuBar.round = 1;
		_infoPanel.show();
		_currentState = State.ShowingInfo;
		
		while(_currentState != State.GameOver)
		{
			
			
			float delay = 0f;
			switch(_currentState)
			{
			case State.Startup:
				delay = StateStartup();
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
			case State.RoundComplete:
				delay = RoundComplete();
				break;
			}
			
			yield return new WaitForSeconds(delay);
		}
	}

	
}
