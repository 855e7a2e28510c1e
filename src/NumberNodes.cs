/*
 * Runs a timed number-path puzzle: a grid of numbered tiles is built, a random chain of
 * orthogonally adjacent tiles is picked, and the sum of that chain becomes the target the player
 * must reach by pressing or dragging across adjacent tiles. Start works out the difficulty, and
 * OnDismissIntro or RestartGame then call GenMap, which leads to StartGrid, then TransformSave
 * after a delay, then GenVal, GenRightVal and GenEnd to choose the solution, and Anim to drop the
 * tiles in. OnButtonPress and OnButtonDrag extend the selection and end in Win or Lose. A win
 * plays winRunner, then DestroyPath and RebuildBoard; a loss updates the level counters. Update
 * calls Finish once the menu bar timer reaches zero, and Finish shows the results.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Xml.Serialization;

public class NumberNodes : GameFramework
{
    #region SAVED CONFIG INPUTS
	[HideInInspector]
    public Config _config;

    /// <summary>
    /// Values for the current level, recomputed by calculateCurrentDifficulty whenever
    /// _currentLevel may have changed. NumberNodesElement reads value.min and value.max from it to
    /// label new tiles.
    /// </summary>
    public Config.Difficulty _currentDifficulty;

    /// <summary>
    /// Time.time at which the current puzzle became answerable; Win and Lose record the time
    /// elapsed since then. ReLose and NewElementGrid reset it.
    /// </summary>
    private float _responseTime = 0;

    class Stats
    {
        /// <summary>
        /// Streak counters that evaluateScore compares with levelUp and levelDown; both are zeroed
        /// whenever the level changes.
        /// </summary>
        public int currentCorrect = 0;
        public int currentIncorrect = 0;

        /// <summary>
        /// Totals for the whole game, used by Finish for the accuracy figure.
        /// </summary>
        public int correct = 0;
        public int incorrect = 0;

        /// <summary>
        /// One entry is added per answer, by either Win or Lose, so its count matches correct plus
        /// incorrect.
        /// </summary>
        public List<float> responseTimes;
    }

    private Stats _stats;

    /// <summary>
    /// True while winRunner animates a solved path; Update will not end the game during that time.
    /// </summary>
    private bool _animatingAnswer = false;

    [Serializable]
    public class Config : XmlConfig
    {
        [Difficulty(DifficultyAttribute.Difficulty.Lowest)]
        public Difficulty lowestDifficulty;

        [Difficulty(DifficultyAttribute.Difficulty.Highest)]
        public Difficulty highestDifficulty;

        [Difficulty(DifficultyAttribute.Difficulty.Weights)]
        public Weights difficultyWeights;

        public int restartRankOffset;

        [Tooltip("The maximum difficulty level")]
        public int maxLevel;

        [Tooltip("Start level for Fit Test version of game")]
        public int fitTestStartLevel;

        [Tooltip("Prompt for Remembering Sequence Phase")]
        public string rememberPrompt;
        [Tooltip("Prompt for Repeating Sequence Phase")]
        public string repeatPrompt;

        [Serializable]
        public class Difficulty
        {
            public int levelTime;

            [Serializable]
            public class GridSize
            {
                public int width;
                public int height;
            }
            public GridSize gridSize;


            [Serializable]
            public class Scoring
            {
                /// <summary>
                /// Points added for each tile of a solved path (see winRunner).
                /// </summary>
                public int correct;
                /// <summary>
                /// Points removed once per wrong answer (see Lose).
                /// </summary>
                public int incorrect;

                [Tooltip("Number of correct answers to trigger a level up")]
                public int levelUp;
                [Tooltip("Number of incorrect answers to trigger a level down")]
                public int levelDown;

                [Tooltip("Number of difficulty levels in increase when Level Up is triggered")]
                public int RankUp;
                /// <summary>
                /// evaluateScore adds this value to the level as it stands and then clamps the
                /// result to 0..maxLevel.
                /// </summary>
                [Tooltip("Number of difficulty levels in decrease when Level Down is triggered")]
                public int RankDown;
            }
            public Scoring score;

            [Serializable]
            public class MaxMin
            {
                public int min;
                public int max;
            }
            /// <summary>
            /// Range for tile labels. Random.Range with int arguments excludes the max, so max
            /// itself never appears.
            /// </summary>
            public MaxMin value;

            /// <summary>
            /// Number of tiles in the generated solution path. GenRightVal can produce fewer tiles
            /// if it gives up after 10 failed steps in a row.
            /// </summary>
            public int pathLength;

            public int restartRankOffset;

            public Difficulty()
            {
                gridSize = new GridSize();
                score = new Scoring();
                value = new MaxMin();
            }
        }

        [Serializable]
        public class Weights
        {
            public AnimationCurve levelTime;

            [Serializable]
            public class GridSize
            {
                public AnimationCurve width;
                public AnimationCurve height;
            }
            public GridSize gridSize;

            [Serializable]
            public class Scoring
            {
                public AnimationCurve correct;
                public AnimationCurve incorrect;
                public AnimationCurve levelUp;
                public AnimationCurve levelDown;
                public AnimationCurve RankUp;
                public AnimationCurve RankDown;
            }

            [Serializable]
            public class MaxMin
            {
                public AnimationCurve min;
                public AnimationCurve max;
            }
            public MaxMin value;

            public Scoring score;

            public AnimationCurve pathLength;

            public AnimationCurve restartRankOffset;
        }
    }
    #endregion

	[ContextMenu("Save Config Now")]	
	protected override void SaveConfig() 
	{
        this._config.Save<Config>("numberNodesConfig.xml");
	}
	
    [ContextMenu("Load Config Now")]	
	protected override void LoadConfig() 
	{
		// If the load returns null, the config already in use is kept.
		Config newConfig = this._config.Load<Config>("numberNodesConfig.xml", "lowestDifficulty", "highestDifficulty", "difficultyWeights");
		if(newConfig != null)
		{
			this._config = newConfig;		
		}
	}

    /// <summary>
    /// World positions where the tiles rest, indexed the same way as childs and filled by
    /// TransformSave.
    /// </summary>
    public List<Vector3> gridMap = new List<Vector3>();
    /// <summary>
    /// The player's current selection, ordered from head to tail. Tiles can be added at either end.
    /// </summary>
    public List<GameObject> path = new List<GameObject>();
    /// <summary>
    /// The generated solution path, which GenEnd sums to make the target.
    /// </summary>
    public List<GameObject> pathRight = new List<GameObject>();
    /// <summary>
    /// Connector objects between selected tiles. The entry at position k links path[k] and
    /// path[k+1], because roads are inserted at the same end as the tile they belong to.
    /// </summary>
    public List<GameObject> pathRoad = new List<GameObject>();

    /// <summary>
    /// One entry per cell: 1 means a visible tile, 0 a hidden tile that has zero scale.
    /// </summary>
    public int[] map;

    /// <summary>
    /// Clears every tile, road and selection, then resets flags, stats, timer and score before
    /// building a new board. _currentLevel is left unchanged.
    /// </summary>
    public override void RestartGame()
    {
        foreach (UISprite childss in GameObject.Find("_Grid").GetComponentsInChildren<UISprite>())
        {
            if (childss.gameObject != null)
                Destroy(childss.gameObject);
        }
        foreach (GameObject pr in pathRoad)
        {
            Destroy(pr);
        }
        this.gridMap.Clear();
        this.path.Clear();
        this.pathRight.Clear();
        this.pathRoad.Clear();
        wins = false;
        winer = false;
        _gameEnded = false;
        _menuBar.maxTime = StartTime;
        _stats = new Stats();
        _stats.responseTimes = new List<float>();
        _longestPath = 0;
        _menuBar.scoreReset();
        GenMap();
    }

    /// <summary>
    /// info is cleared here, and only after that can Update's timeout end the game.
    /// </summary>
    protected override void OnDismissIntro()
    {
        base.OnDismissIntro();
        GenMap();
        info = false;
        this._menuBar.maxTime = StartTime;
        this._currentSession.startGame();
        this._promptBar.text = Localization.Get(_config.rememberPrompt);
        this._promptBar.enter();
        _animatingAnswer = false;
    }

    /// <summary>
    /// The round length comes from the current difficulty's levelTime.
    /// </summary>
    float StartTime
    {
        get { return this._currentDifficulty.levelTime; }
    }

    int StartLevel
    {
        get { return UserDataManager.instance.inQuestionnaire ? this._config.fitTestStartLevel : 0; }
    }

    /// <summary>
    /// Maps the level to a fraction and has DifficultyHelper.AverageFields build the difficulty
    /// from the lowest and highest settings, the weight curves and that fraction. For example,
    /// level 5 with maxLevel 20 gives 0.25. The grid size is cached in width and height.
    /// </summary>
    void calculateCurrentDifficulty()
    {
        float percentile = (float)_currentLevel / (float)_config.maxLevel;
        this._currentDifficulty = DifficultyHelper.AverageFields<Config.Difficulty, Config.Weights>(_config.lowestDifficulty, _config.highestDifficulty, _config.difficultyWeights, percentile);

        height = _currentDifficulty.gridSize.height;
        width = _currentDifficulty.gridSize.width;

        // Both dimensions are rounded down to even numbers, for example 7 becomes 6. GenMap's
        // hidden centre block relies on this.
        if (height % 2 == 1)
            height = height - 1;
        if (width % 2 == 1)
            width = width - 1;
    }

    /// <summary>
    /// A level down is checked before a level up. A level down also tears down and rebuilds the
    /// board. RebuildBoard calls this method again, but the counters are already zero by then, so
    /// that second call only clamps the level.
    /// </summary>
    void evaluateScore()
    {
        if (this._stats.currentIncorrect >= this._currentDifficulty.score.levelDown)
        {
            this._stats.currentCorrect = 0;
            this._stats.currentIncorrect = 0;
            
            // RankDown is added, so its sign decides which way the level moves.
            this._currentLevel += this._currentDifficulty.score.RankDown;
            DestroyPath();
            RebuildBoard();            
        }
        else if (this._stats.currentCorrect >= this._currentDifficulty.score.levelUp)
        {
            this._stats.currentCorrect = 0;
            this._stats.currentIncorrect = 0;

            this._currentLevel += this._currentDifficulty.score.RankUp;            
        }

        if (this._currentLevel < 0)
            this._currentLevel = 0;

        if (this._currentLevel > this._config.maxLevel)
            this._currentLevel = this._config.maxLevel;
    }

    void AddScore(UnityEngine.Object source, int scoreDelta)
    {
        // A zero delta raises no score event.
        if (scoreDelta == 0)
            return;
        
        onScoreEvent(source, scoreDelta, true);       
    }

    void Start()
    {
        GameObject.Find("_Grid").transform.localPosition = new Vector3(0, -30, 0);

        // The first pass reads restartRankOffset for the starting level. ApplyRestartOffset moves
        // the level, and the second pass makes the difficulty match the new level.
        calculateCurrentDifficulty();
        _currentLevel = ApplyRestartOffset(_currentLevel, _currentDifficulty.restartRankOffset, _config.maxLevel);
        calculateCurrentDifficulty();

        // info holds off the timeout in Update until OnDismissIntro clears it.
        Invoke("ShowInfo", 1);
        info = true;
        _stats = new Stats();
        _stats.responseTimes = new List<float>();
    }

    void ShowInfo()
    {
        this._infoPanel.show();
    }

    /// <summary>
    /// Creates one Item0 clone per cell under _Grid. Names are the cell index padded to two digits,
    /// and later code reads them back with int.Parse.
    /// </summary>
    void GenMap()
    {             
        int num = -1; 
        map = new int[height * width];
        for (int i = 0; i < height * width; i++)
        {
            // Hides the 2x2 block at the centre of the grid. For width 6 and height 4,
            // height*width/2 is 12, so cells 8, 9, 14 and 15 (rows 1 and 2, columns 2 and 3) get
            // 0.
            if (height * width / 2 - width / 2 == i || height * width / 2 + width / 2 == i || height * width / 2 + width / 2 - 1 == i || height * width / 2 - width / 2 - 1 == i)
                map[i] = 0;
            else
                map[i] = 1;
        }
        foreach (int map_i in map)
        {
            num++;
            GameObject gameObject = (GameObject)Instantiate(GameObject.Find("Item0"));

            if (num < 10)
                gameObject.name = "0" + num;
            else
                gameObject.name = string.Empty + num;

            gameObject.transform.parent = GameObject.Find("_Grid").transform;

            if (map_i == 1)
                gameObject.transform.localScale = new Vector3(1, 1, 1);
            else
                gameObject.transform.localScale = new Vector3(0, 0, 0);
        }
        StartGrid();
    }


    void StartGrid()
    {
        // If the laid-out grid is wider than its widget, the grid is scaled down evenly. For
        // example, a widget 500 wide with cells 100 wide and 6 columns gives a scale of about
        // 0.833.
        _grid.maxPerLine = width;
        _grid.Reposition();
        if (_grid.GetComponent<UIWidget>().width < (_grid.cellWidth * width))
        {
            float pos = (_grid.GetComponent<UIWidget>().width) / (_grid.cellWidth * width); ;
            _grid.gameObject.transform.localScale = new Vector3(pos, pos, 1f);
        }

        // TransformSave runs after a short delay, once the new tiles are in place.
        Invoke("TransformSave", 0.1f);
    }

    void VerifyGrid()
    {
      
    }

    /// <summary>
    /// Ends the game only once: wins is set here so the check does not fire again, and Finish also
    /// guards with _gameEnded.
    /// </summary>
    void Update()
    {
        float time = this._menuBar.time;
        if (!info && !wins && time <= 0 && !_animatingAnswer)
        {
            time = 0;
            Finish();
            wins = true;
            path.Clear();
        }
    }
    void Finish()
    {
        // Accuracy is correct over all answers; for example, 3 correct and 1 incorrect gives 75%.
        // Both figures fall back to 0 when no answer was given.
        if (_resultsPanel != null && _gameEnded == false  &&_resultsPanel != null)
        {
            //show results
            _resultsPanel.gameObject.SetActive(true);
            _resultsPanel.resetStats();
            _resultsPanel.addStat("Score", _menuBar.score.ToString("N0"));

            float retAccuracy = 0;
            if((_stats.correct+ _stats.incorrect) != 0)
            {
                retAccuracy = ((float)_stats.correct/((float)_stats.incorrect + (float)_stats.correct))*100;
            }

            _resultsPanel.addStat("Accuracy", retAccuracy.ToString("N0") + "%");

            float avgResp = 0;
            foreach(float time in _stats.responseTimes)
            {
                avgResp += time;
            }
            if(_stats.incorrect+ _stats.correct > 0)
            {
                 avgResp = avgResp / ( _stats.incorrect + _stats.correct);
            }
            else
            {
                avgResp = 0;
            }

            // TrimStart removes the leading zero, so 0.85 seconds is shown as ".85".
            _resultsPanel.addStat("Avg Response", avgResp.ToString("N2").TrimStart(new char[] { '0' }));
            _resultsPanel.addStat("Longest Path", _longestPath.ToString("N0"));

            _resultsPanel.showResults();
            _audioPlayer.PlayOneShot(_finishClip);
            _gameEnded = true;

            if (_currentSession != null)
                _currentSession.finishGame(_currentLevel, _menuBar.score);
        }
    }


    
    int j;

    /// <summary>
    /// Records each tile's laid-out world position in gridMap as its resting slot. Each tile is
    /// then lifted 2 units so that Anim can move it back down. After that, the solution path is
    /// generated.
    /// </summary>
    void TransformSave()
    {                
        childs = GameObject.Find("_Grid").GetComponentsInChildren<UISprite>();
        UIGrid _Grid = GameObject.Find("_Grid").GetComponent<UIGrid>();

        _Grid.Reposition();

        foreach (UISprite child in childs)
        {
            child.GetComponentInChildren<UILabel>().enabled = true;
            child.enabled = true;
            gridMap.Add(child.transform.position);
        }

        // The drop animation starts from the last tile and works back to index 0.
        j = map.Length - 1;
        for (int i = 0; i < gridMap.Count; i++)
        {
            childs[i].transform.position = new Vector3(childs[i].transform.position.x, childs[i].transform.position.y + 2, childs[i].transform.position.z);
        }
        GenVal();
        Anim();
    }

    /// <summary>
    /// Drops one tile per call and schedules the next call after (3/n)² seconds for n tiles, for
    /// example about 0.0156 s for 24 tiles. Once every tile has dropped, the prompt changes to the
    /// repeat prompt. The chain only continues while the tile at j exists.
    /// </summary>
    void Anim()
    {
        if (j >= 0)
        {
            if (j < childs.Length && childs[j] != null && j < gridMap.Count)
            {
                iTween.MoveTo(childs[j].gameObject, gridMap[j], 0.15f);
                j--;
                Invoke("Anim", 3f / childs.Length * (3f / childs.Length));
            }
        }
        else
        {
            this._promptBar.exit();
            this._promptBar.text = Localization.Get(_config.repeatPrompt);
            this._promptBar.enter();
        }
    }
    int val;
    int pathLeng;
    public int pathLengConst;
    /// <summary>
    /// Picks a random start cell in 0..width*height-1. If that cell is hidden, it tries again by
    /// calling itself. gener counts failed steps and pathLeng counts tiles still to add.
    /// </summary>
    void GenVal()
    {
        gener = 0;
        pathLeng = _currentDifficulty.pathLength;
        val = UnityEngine.Random.Range(0, width * height);
        if (childs[val].gameObject.transform.localScale != new Vector3(0, 0, 0))
        {
            pathRight.Add(childs[val].gameObject);
            GenRightVal();
        }
        else
        {
            GenVal();
        }
    }
    /// <summary>
    /// Grows pathRight one step at a time from its last tile, whose index is read back from its
    /// name. pathLeng stops at 1, so pathLength 4 means the start tile plus 3 steps. After 10
    /// failed attempts in a row, generation stops early.
    /// </summary>
    void GenRightVal()
    {
        if (gener < 10)
        {
            gener++;
            val = int.Parse(pathRight[pathRight.Count - 1].name);
            if (pathLeng > 1)
            {
                int numberD = UnityEngine.Random.Range(0, 4);

                // Direction codes: 0 is one row down (+width), 1 is one row up (-width), 2 is
                // right and 3 is left. Right and left are rerolled when the tail sits on that edge
                // of its row, so a step never wraps into another row.
                bool rerollDirection = true;
                while (rerollDirection)
                {
                    numberD = UnityEngine.Random.Range(0, 4);
                    switch (numberD)
                    {
                        case 2:
                            if ((val + 1) % width != 0)
                                rerollDirection = false;
                            break;
                        case 3:
                            if (val % width != 0)
                                rerollDirection = false;
                            break;
                        default: rerollDirection = false; break;
                    }
                }
                switch (numberD)
                {
                    case 0:
                        val = val + width;
                        break;
                    case 1:
                        val = val - width;
                        break;
                    case 2:
                        val = val + 1;
                        break;
                    case 3:
                        val = val - 1;
                        break;
                }
                // A step off the top or bottom edge, onto a hidden cell, or onto a tile already in
                // the path adds nothing. It counts as a failed attempt, and the next call retries
                // from the same tail.
                if (val >= 0 && val <= childs.Length - 1)
                {
                    gen = false;
                    if (childs[val].gameObject.transform.localScale != new Vector3(0, 0, 0))
                    {                
                        foreach (GameObject gmObj in pathRight)
                        {                       
                            if (childs[val].gameObject.name == gmObj.name)
                            {
                                gen = true;
                            }
                        }
                        if (!gen)
                        {
                            pathLeng--;
                            gener = 0;
                            pathRight.Add(childs[val].gameObject);
                        }
                    }
                }

                GenRightVal();
            }
            else
            { 
                GenEnd();
            }
        }
        else
        {
            GenEnd();
        }
    }

    void GenEnd()
    {
        string str = "correct path: ";
        foreach (GameObject gmObj in pathRight)
        {           
            str = str + gmObj.name + ", ";
        }        
        // The target is the sum of the solution tiles' labels.
        sum = 0;
        foreach (GameObject gmObj in pathRight)
        {
            sum += int.Parse(gmObj.GetComponentInChildren<UILabel>().text);
        }
        _lbl.text = string.Empty + sum;

        // Any tile whose label equals the target is rerolled until it differs. Together with Win
        // requiring two or more tiles, this means no single tile can match the target.
        foreach (UISprite child in childs)
        {
            while (child.GetComponentInChildren<UILabel>().text == string.Empty + sum)
            {
                child.GetComponentInChildren<UILabel>().text = string.Empty + UnityEngine.Random.Range(_currentDifficulty.value.min, _currentDifficulty.value.max);
            }
        }
    }

    /// <summary>
    /// Pressing a tile that is already selected clears the whole selection and restores the full
    /// target. Any other tile is added if it is orthogonally adjacent to the tail or the head.
    /// Otherwise the answer counts as a loss.
    /// </summary>
    public void OnButtonPress(GameObject obj)
    {
        if (winer || loser) { return; }

        foreach (GameObject par in path)
        {
            if (obj.name == par.name)
            {
                foreach (GameObject pr in pathRoad)
                {
                    Destroy(pr);
                }
                pathRoad.Clear();
                foreach (GameObject p in path)
                {
                    p.GetComponent<UISprite>().spriteName = "simple";
                    p.GetComponent<UIButton>().normalSprite = "simple";
                }
                pathSum = 0;
                _lbl.text = string.Empty + sum;
                path.Clear();
                return;
            }
        }
        _audioPlayer.PlayOneShot(_slideClip);
        int delta1, delta2;
        bool addedAtHead = false;
        bool headWrapsRow = false;
        bool tailWrapsRow = false;
        // Two cells whose indices differ by 1 can still be in different rows. With width 6, cells
        // 5 and 6 differ by 1, but 5%6 is 5 and 6%6 is 0, so the move is flagged as wrapping and
        // refused.
        if (path.Count > 0)
        {
            delta1 = int.Parse(obj.name) - int.Parse(path[path.Count - 1].name);
            delta2 = int.Parse(obj.name) - int.Parse(path[0].name);

            int y1 = int.Parse(obj.name);
            int y2 = int.Parse(path[path.Count - 1].name);
            if ((y1 % width == width - 1 && y2 % width == 0) || (y2 % width == width - 1 && y1 % width == 0))
            {
                tailWrapsRow = true;
            }
            y2 = int.Parse(path[0].name);
            if ((y1 % width == width - 1 && y2 % width == 0) || (y2 % width == width - 1 && y1 % width == 0))
            {
                headWrapsRow = true;
            }
        }
        else
        {
            // With an empty selection, any tile is accepted as the first tail tile.
            delta1 = 1;
            delta2 = 1;
        }
        // Extending from the tail is tried before the head. addedAtHead records a head insertion.
        if (delta1 == 1 && !tailWrapsRow || delta1 == -1 && !tailWrapsRow || (delta1 == width || delta1 == -width))
        {
            addedAtHead = false;
            if (!loser && !winer)
            {
                pathSum += int.Parse(obj.GetComponentInChildren<UILabel>().text);
                _lbl.text = string.Empty + (sum - pathSum);
                obj.GetComponent<UISprite>().spriteName = "contr";
                obj.GetComponent<UIButton>().normalSprite = "contr";
                path.Add(obj);

                // The label shows how much of the target is left. Exactly zero with at least two
                // tiles is a win, and going past the target is a loss.
                if (sum - pathSum == 0 && path.Count > 1)
                {
                    Win();
                }
                if (sum - pathSum < 0)
                {
                    Lose();
                }
            }
        }
        else if (delta2 == 1 && !headWrapsRow || delta2 == -1 && !headWrapsRow || (delta2 == width || delta2 == -width))
        {
            addedAtHead = true;
            if (!loser && !winer)
            {
                pathSum += int.Parse(obj.GetComponentInChildren<UILabel>().text);
                _lbl.text = string.Empty + (sum - pathSum);
                obj.GetComponent<UISprite>().spriteName = "contr";
                obj.GetComponent<UIButton>().normalSprite = "contr";
                path.Insert(0, obj);

                if (sum - pathSum == 0 && path.Count > 1)
                {
                    Win();
                }
                if (sum - pathSum < 0)
                {
                    Lose();
                }
            }
        }
        else
        {
            // Lose calls OnRelease, which empties path, so no road is added below.
            Lose();
        }

        // The new road goes halfway between the new tile and its neighbour in the path. Horizontal
        // links (±1) are turned 90 degrees, and vertical links keep the road's default angle.
        if (path.Count > 1)
        {
            GameObject road = (GameObject)Instantiate(GameObject.Find("Road"));
            road.transform.parent = GameObject.Find("GamePanel").transform;
            road.transform.localScale = new Vector3(1, 1, 1);
            if (addedAtHead)
            {
                pathRoad.Insert(0, road);
                pathRoad[0].transform.position =
                    new Vector3((obj.transform.position.x + path[1].transform.position.x) / 2,
                                (obj.transform.position.y + path[1].transform.position.y) / 2, 0);
            }
            else
            {
                pathRoad.Add(road);
                pathRoad[pathRoad.Count - 1].transform.position =
                    new Vector3((obj.transform.position.x + path[path.Count - 2].transform.position.x) / 2,
                                (obj.transform.position.y + path[path.Count - 2].transform.position.y) / 2, 0);
            }
            if (!addedAtHead)
            {
                if (delta1 == 1 || delta1 == -1)
                {
                    pathRoad[pathRoad.Count - 1].transform.localEulerAngles = new Vector3(0, 0, 90);
                }
                
            }
            if (addedAtHead)
            {
                if (delta2 == 1 || delta2 == -1)
                {
                    pathRoad[0].transform.localEulerAngles = new Vector3(0, 0, 90);
                }
            }
        }
    }
    /// <summary>
    /// Unlike a press, dragging over a tile already in the selection does nothing. Drags with an
    /// empty selection are ignored. Adjacent tiles are passed on to OnButtonPress, which runs the
    /// same check again; any other tile is a loss.
    /// </summary>
    public void OnButtonDrag(GameObject obj)
    {
        if (winer || loser) { return; }

        foreach (GameObject par in path)
        {
            if (obj.name == par.name)
            {
                return;
            }
        }
        bool headWrapsRow = false;
        bool tailWrapsRow = false;
        if (path.Count > 0)
        {
            int delta1 = int.Parse(obj.name) - int.Parse(path[path.Count - 1].name);
            int delta2 = int.Parse(obj.name) - int.Parse(path[0].name);

            int y1 = int.Parse(obj.name);
            int y2 = int.Parse(path[path.Count - 1].name);
            if ((y1 % width == width - 1 && y2 % width == 0) || (y2 % width == width - 1 && y1 % width == 0))
            {
                tailWrapsRow = true;
            }
            y2 = int.Parse(path[0].name);
            if ((y1 % width == width - 1 && y2 % width == 0) || (y2 % width == width - 1 && y1 % width == 0))
            {
                headWrapsRow = true;
            }

            if ((delta1 == 1 && !tailWrapsRow || delta1 == -1 && !tailWrapsRow || delta1 == width || delta1 == -width) || (delta2 == 1 && !headWrapsRow || delta2 == -1 && !headWrapsRow || (delta2 == width || delta2 == -width)))
            {
                OnButtonPress(obj);
            }
            else
            {
                Lose();
            }
        }
    }

    /// <summary>
    /// Clears the selection and its roads and restores the repeat prompt. The remaining-sum label
    /// is left as it is; ReLose and winRunner set it themselves.
    /// </summary>
    public void OnRelease()
    {
        _promptBar.exit();

        foreach (GameObject pr in pathRoad)
        {
            Destroy(pr);
        }

        pathRoad.Clear();
        foreach (GameObject p in path)
        {
            p.GetComponent<UISprite>().spriteName = "simple";
            p.GetComponent<UIButton>().normalSprite = "simple";
        }
        pathSum = 0;
     
        path.Clear();

        _promptBar.text = Localization.Get(_config.repeatPrompt);
        _promptBar.enter();
       
    }


    /// <summary>
    /// evaluateScore runs before calculateCurrentDifficulty, because it must test the streak
    /// against the thresholds that were in force for this answer. A level down rebuilds the board
    /// at this point.
    /// </summary>
    void Lose()
    {
        _stats.responseTimes.Add(Time.time - _responseTime);
        _stats.incorrect++;
        _stats.currentIncorrect++;
        evaluateScore();
        calculateCurrentDifficulty();

        _audioPlayer.PlayOneShot(_incorrectClip);
        // The penalty is negated; AddScore skips it when it is zero.
        AddScore(_spr.gameObject, -_currentDifficulty.score.incorrect);

        // Input is blocked for one second, until ReLose restores the colour and target and
        // restarts the response timer.
        loser = true;
        _lbl.text = string.Empty;
        _spr.color = Color.red;
        OnRelease();
        Invoke("ReLose", 1f);
    }

    void ReLose()
    {
        this._spr.color = Color.white;
        this._lbl.text = string.Empty + sum;
        loser = false;
        _responseTime = Time.time;
    }

    /// <summary>
    /// winer blocks input until NewElementGrid clears it after the board is refilled.
    /// </summary>
    void Win()
    {
        _stats.responseTimes.Add(Time.time - _responseTime);
        _stats.correct++;
        _stats.currentCorrect++;

        winer = true;
        StartCoroutine(winRunner());
    }

    /// <summary>
    /// Scores each path tile in order, 0.2 s apart, and counts the label up from 0 to the target as
    /// it goes. For example, 4 tiles take 0.8 s, plus a 0.4 s pause at the end.
    /// </summary>
    IEnumerator winRunner()
    {
        _animatingAnswer = true;

        if (height != _currentDifficulty.gridSize.height || width != _currentDifficulty.gridSize.width)
        {
            sizeChanged = true;
        }
        else     
        {
            sizeChanged = false;
        }

        //figure out what the new difficulty level will be after this correct answer
        calculateCurrentDifficulty();

        _audioPlayer.PlayOneShot(_finishPathClip);
        

        _promptBar.exit();
        _spr.color = Color.green;
        _lbl.text = "0";

        winLength = path.Count;

        if (path.Count > _longestPath)
        {
            _longestPath = path.Count;
        }

        // clipIndex also indexes _correctShorts, so that array needs at least as many clips as
        // _correctClips. The index stops at the last clip for long paths.
        int clipIndex = 0;

        for (int i = 0; i < path.Count; i++)
        {
            AddScore(path[i], _currentDifficulty.score.correct);

            if (i == path.Count - 1)
            {
                _audioPlayer.PlayOneShot(_correctClips[clipIndex]);
            }
            else
            {
                _audioPlayer.PlayOneShot(_correctShorts[clipIndex]);
            }
            

            clipIndex++;

            if (clipIndex >= _correctClips.Length)
                clipIndex = _correctClips.Length -1;

            yield return new WaitForSeconds(0.2f);
            _lbl.text = string.Empty + (int.Parse(_lbl.text) + int.Parse(path[i].GetComponentInChildren<UILabel>().text));
        }

        yield return new WaitForSeconds(0.4f);

        // If time ran out during the animation, clearing this flag lets Update end the game on its
        // next frame. Otherwise the board is replaced.
        _animatingAnswer = false;

        if (_menuBar.time > 0)
        {
            DestroyPath();
            RebuildBoard();
            this._promptBar.text = Localization.Get(_config.rememberPrompt);
            this._promptBar.enter();
        }
    }

    /// <summary>
    /// Applies any level change earned by the streak, then rebuilds the whole grid at the new size.
    /// </summary>
    void RebuildBoard()
    {
        evaluateScore();
        calculateCurrentDifficulty();

        foreach (UISprite childss in GameObject.Find("_Grid").GetComponentsInChildren<UISprite>())
        {
            if (childss.gameObject!=null)
            Destroy(childss.gameObject);
        }
        this.gridMap.Clear();
        this.path.Clear();
        this.pathRight.Clear();
        this.pathRoad.Clear();

        GenMap();
    }

    /// <summary>
    /// Removes the selected tiles and their roads and empties their childs slots, using the index
    /// stored in each tile's name. UpdateGrid runs 0.4 s later. NewElementGrid, reached from there,
    /// is what clears winer after a win and restarts the response timer.
    /// </summary>
    void DestroyPath()
    {
        foreach (GameObject pr in pathRoad)
        {
            Destroy(pr);
        }
        pathRoad.Clear();
        for (int i = 0; i < path.Count; i++)
        {
            childs[int.Parse(path[i].name)] = null;
            Destroy(path[i]);
        }

        Invoke("UpdateGrid", 0.4f);
    }

    /// <summary>
    /// Lets tiles fall into empty slots: each slot is scanned from the bottom up, and the tile one
    /// row above moves down into an empty one. It is renamed to its new index so that names and
    /// childs indices still match. The pass is repeated once per path tile so that gaps can climb a
    /// column.
    /// </summary>
    void UpdateGrid() 
    {
        for (int j = 0; j < path.Count; j++)
        {
            for (int i = childs.Length - 1; i >= 0; i--)
            {
                if (childs[i] == null && i - width >= 0 && childs[i - width] != null)
                {
                   
                        if (childs[i - width].transform.localScale != new Vector3(0, 0, 0))
                        {                     
                            childs[i] = childs[i - width];
                            if (i < 10)
                                childs[i].name = "0" + i;
                            else
                                childs[i].name = string.Empty + i;
                            childs[i - width] = null;
                            childs[i].transform.position = new Vector3(childs[i].transform.position.x, childs[i].transform.position.y + 2, childs[i].transform.position.z);
                            iTween.MoveTo(childs[i].gameObject, gridMap[i], 0.5f);
                        }
                        else
                        {
                            // If the tile above is hidden, the tile three rows up is used instead.
                            childs[i] = childs[i - width * 3];
                            if (i < 10)
                                childs[i].name = "0" + i;
                            else
                                childs[i].name = string.Empty + i;
                            childs[i - width * 3] = null;
                            childs[i].transform.position = new Vector3(childs[i].transform.position.x, childs[i].transform.position.y + 2, childs[i].transform.position.z);
                            iTween.MoveTo(childs[i].gameObject, gridMap[i], 0.5f);
                        }
                    }
            }
        }
        NewElementGrid();
    }

    /// <summary>
    /// Every slot still empty gets a new Item0 clone. The clone starts 2 units above its stored
    /// resting position and moves into it.
    /// </summary>
    void NewElementGrid()
    {
        for (int i = childs.Length - 1; i >= 0; i--)
        {
            if (childs[i] == null)
            {
                GameObject gameObject = (GameObject)Instantiate(GameObject.Find("Item0"));

                gameObject.transform.parent = GameObject.Find("_Grid").transform;
                gameObject.transform.localScale = new Vector3(1, 1, 1);
                childs[i] = gameObject.GetComponentInChildren<UISprite>();
                if (i < 10)
                    childs[i].name = "0" + i;
                else
                    childs[i].name = string.Empty + i;

                childs[i].transform.position = gridMap[i];
                childs[i].GetComponentInChildren<UILabel>().enabled = true;
                childs[i].enabled = true;

                childs[i].transform.position = new Vector3(childs[i].transform.position.x, childs[i].transform.position.y + 2, childs[i].transform.position.z);
                iTween.MoveTo(childs[i].gameObject, gridMap[i], 0.5f);
            }
        }
        this.pathRight.Clear();
        this.path.Clear();

        OnRelease();
        this._spr.color = Color.white;
        this.winer = false;
        _responseTime = Time.time;
    }

    int gener;

    /// <summary>
    /// The target for the current board; pathSum is the running total of the player's selection.
    /// </summary>
    int sum;
    int pathSum;

    public UIGrid _grid;
    /// <summary>
    /// Tile sprites indexed by cell. Slots are set to null while tiles are removed and filled again
    /// by UpdateGrid and NewElementGrid.
    /// </summary>
    public UISprite[] childs;

    int winLength;
    int _longestPath;
    public UILabel _lbl;
    public UISprite _spr;

    /// <summary>
    /// loser and winer block input while a loss or win is being handled; info is true while the
    /// intro is showing; wins is set once the timer has ended the game.
    /// </summary>
    bool gen, loser, winer, info, wins;

    int height;
    int width;
    public static int maxCol = 6;
    public static int maxRow = 10;

    bool sizeChanged;

    public AudioClip[] _correctClips;
    public AudioClip[] _correctShorts;
    public AudioClip _incorrectClip;
    public AudioClip _finishPathClip;
    public AudioClip _endGameClip;
    public AudioClip _slideClip;
    public AudioClip _finishClip;

    private bool _gameEnded = false;
}
