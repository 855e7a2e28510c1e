/*
 * Runs a word-building minigame: each round shows clue prompts, splits each answer into letter
 * chunks spread over bubbles, and the player places chunks on an answer fish to spell the words.
 * Start parses the clue/word CSV and the bad words list, hooks pause and skip callbacks on the
 * menu bar, then startGame launches gameRunner, a coroutine state machine over _currentState that
 * builds rounds with setupTest, animates them in and out, scores them and moves the level.
 * onWordSubmitted, onWordCleared and onSkipped act only while the state is AwaitingInput and the
 * fish is Idle, and pass results back to gameRunner by changing _currentState. Difficulty is
 * rebuilt from _currentLevel by calculateCurrentDifficulty before each round.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;

/// <summary>
/// Class used to handle the Puffers minigame
/// </summary>
public partial class Puffers : GameFramework
{
    /// <summary>
    /// The Config class contains all properties needed to configure the minigame and save/load the results. This may be a Serializable class, or a subclass of XmlConfig
    /// </summary>
	[System.Serializable]
	public class Config : XmlConfig
	{
        /// <summary>
        /// Defines a difficulty level's possible ranges
        /// </summary>
		[System.Serializable]
		public class Difficulty
		{
            /// <summary>
            /// The possible scoring ranges
            /// </summary>
			[System.Serializable]
			public class Scoring
            {
                /// <summary>
                /// The range of score for a correct answer
                /// </summary>
                [Tooltip("Correct Score")]
                public int correct;
                /// <summary>
                /// The range of score for a incorrect answer
                /// </summary>
                [Tooltip("Incorrect Score")]
                public int incorrect;
                /// <summary>
                /// Range of correct answers needed to trigger the level up
                /// </summary>
                [Tooltip("Number of correct answers to trigger a level up")]
                public int levelUp;
                /// <summary>
                /// Range of incorrect answers needed to trigger the level down
                /// </summary>
                [Tooltip("Number of incorrect answers to trigger a level down")]
                public int levelDown;
            }
            /// <summary>
            /// The minimum size of each "chunk" of words needed
            /// </summary>
            [TooltipRange("Minimum Letter Chunk Size", 1, 3)]
            public int minChunkSize;
            /// <summary>
            /// The maximum size of each "chunk" of words needed
            /// </summary>
            [TooltipRange("Maximum Letter Chunk Size", 2, 5)]
            public int maxChunkSize;
            /// <summary>
            /// The number of prompts to display
            /// </summary>
            [TooltipRange("Number of prompts to display", 3, 5)]
            public int numPrompts;
            /// <summary>
            /// Percentile range to pull the minimum words from
            /// </summary>
            [TooltipRange("Minimum Percentile Difficulty", 0f, 0.95f)]
            public float minDifficulty;
            /// <summary>
            /// Percentile range to pull the maximum words from
            /// </summary>
            [TooltipRange("Maximum Percentile Difficulty", 0.5f, 1f)]
            public float maxDifficulty;
            /// <summary>
            /// Our scoring weights
            /// </summary>
            public Scoring score;
            /// <summary>
            /// Number of rounds for the level to avoid making the player wait too long
            /// </summary>
            [TooltipRange("Number of rounds starting at the current level", 1, 50)]
            public int numRounds;
            /// <summary>
            /// The time stuff
            /// </summary>
            [System.Serializable]
            public class Timing
            {
                /// <summary>
                /// Divided by the measured round time in the Transitioning step; that ratio is
                /// tested against correctMult and incorrectMult, and roundTime/estRound feeds the
                /// time factor of the round score.
                /// </summary>
                [Tooltip("Estimated round time")]
                public int estRound;
                /// <summary>
                /// Scales the time factor in the round score, which is correct * (1 + scoreMod *
                /// timeFactor).
                /// </summary>
                [Tooltip("Score modifier")]
                public float scoreMod;
                /// <summary>
                /// Floor for the time factor: a slow round's negative factor 1 - roundTime/estRound
                /// is clamped to no less than -penaltyClamp, which limits the score loss.
                /// </summary>
                [Tooltip("Percentage difference for 'incorrect' answer")]
                public float penaltyClamp;
                /// <summary>
                /// A completed round counts toward level up when estRound / roundTime is at least
                /// this value; estRound 30 and a 20 second round give 1.5.
                /// </summary>
                [Tooltip("Percentage difference needed for 'correct' answer")]
                public float correctMult;
                /// <summary>
                /// A completed round counts toward level down when estRound / roundTime is below
                /// this value; ratios between this and correctMult count toward neither.
                /// </summary>
                [Tooltip("Percentage difference for 'incorrect' answer")]
                public float incorrectMult;
            }
            /// <summary>
            /// Timing values read only by the Transitioning step of gameRunner.
            /// </summary>
            public Timing time;
            /// <summary>
            /// Full time for the level
            /// </summary>
            [Tooltip("The total time at the current difficulty level")]
            public float levelTime;
            /// <summary>
            /// Passed to ApplyRestartOffset together with _currentLevel and maxLevel, both when a
            /// game starts and when a round is skipped.
            /// </summary>
            public int restartRankOffset;
		}
        /// <summary>
        /// The lowest difficulty setting
        /// </summary>
		[Difficulty(DifficultyAttribute.Difficulty.Lowest)]
        public Difficulty lowestDifficulty;

        /// <summary>
        /// The highest difficulty setting
        /// </summary>
		[Difficulty(DifficultyAttribute.Difficulty.Highest)]
        public Difficulty highestDifficulty;

        /// <summary>
        /// The weighting curve for each difficulty field
        /// </summary>
		[System.Serializable]
		public class Weights
		{
            /// <summary>
            /// The min size
            /// </summary>
            public AnimationCurve minChunkSize;

            /// <summary>
            /// The max size
            /// </summary>
            public AnimationCurve maxChunkSize;

            /// <summary>
            /// Number of prompts
            /// </summary>
            public AnimationCurve numPrompts;

            /// <summary>
            /// Min Difficulty
            /// </summary>
            public AnimationCurve minDifficulty;

            /// <summary>
            /// Max Difficulty
            /// </summary>
            public AnimationCurve maxDifficulty;

            /// <summary>
            /// Score settings
            /// </summary>
            [System.Serializable]
            public class Scoring
            {
                /// <summary>
                /// The correct score
                /// </summary>
                public AnimationCurve correct;

                /// <summary>
                /// The incorrect score
                /// </summary>
                public AnimationCurve incorrect;

                /// <summary>
                /// The level up
                /// </summary>
                public AnimationCurve levelUp;

                /// <summary>
                /// The level down
                /// </summary>
                public AnimationCurve levelDown;
            }
            /// <summary>
            /// Curves for the Scoring sub-fields, one per field of Difficulty.Scoring.
            /// </summary>
            public Scoring score;

            /// <summary>
            /// Each curve here pairs with the Difficulty field of the same name and is handed to
            /// DifficultyHelper.AverageFields together with the level fraction.
            /// </summary>
            public AnimationCurve numRounds;

            /// <summary>
            /// Curves matching the Difficulty.Timing fields.
            /// </summary>
            [System.Serializable]
            public class Timing
            {
                public AnimationCurve estRound;
                public AnimationCurve scoreMod;
                public AnimationCurve penaltyClamp;
                public AnimationCurve correctMult;
                public AnimationCurve incorrectMult;
            }
            public Timing time;
            /// <summary>
            /// The averaged levelTime is afterwards passed with levelTimeRounding to
            /// DifficultyHelper.RoundUp.
            /// </summary>
            public AnimationCurve levelTime;

            /// <summary>
            /// Curve for restartRankOffset.
            /// </summary>
            public AnimationCurve restartRankOffset;
		}

        /// <summary>
        /// The weighting curves between the lowest and highest difficulty
        /// </summary>
		[Difficulty(DifficultyAttribute.Difficulty.Weights)]
        public Weights difficultyWeights;

        /// <summary>
        /// The maximum difficulty level
        /// </summary>
        [Tooltip("The maximum difficulty level")]
        public int maxLevel;

        /// <summary>
        /// Number of levels to increase on level up
        /// </summary>
        [Tooltip("Number of levels to increase once the @Scoring.levelUp is triggered")]
        public int levelIncrease;

        /// <summary>
        /// Number of levels to decrease on level down
        /// </summary>
        [Tooltip("Number of levels to decrease once the @Scoring.levelUp is triggered")]
        public int levelDecrease;

        [Tooltip("Reserve Time at end of level")]
        public float reserveTime;

        /// <summary>
        /// Read only for levelTime in calculateCurrentDifficulty.
        /// </summary>
        [TooltipRange("Round the averaged time to N seconds", 1f, 120f)]
        public float levelTimeRounding = 5;

        [TooltipRange("Round the current scoring to multiples of N", 1, 10000)]
        public int levelScoreRounding = 10;
	}

    /// <summary>
    /// Current Minigame configuration
    /// </summary>
    [HideInInspector]
	public Config _config;

    // Note - this is not needed, but it may be useful to know what the current difficulty is for debugging and testing
    // In some cases, you don't want to use these difficulty values directly, you can create a "derived" class value and use that instead
    /// The current difficulty level
    public Config.Difficulty _currentDifficulty;

    /// The fish that "answers" the question
    public PufferAnswer _answerFish;

    /// The delay for fall tweens
    public float _fallTweenDelay;

    /// prompts
    public UIWidget _promptWidget;
    /// <summary>
    /// Its bottom anchor is moved in setupTest so the background fits the number of active prompts.
    /// </summary>
    public UISprite _promptBackground;
    /// <summary>
    /// Picked from the prompt widget's tweens in Start by tweenGroup, group 0 for entry and group 1
    /// for exit; setupTest sets their off-screen y from the prompt height.
    /// </summary>
    TweenPosition _promptEnter, _promptExit;
    /// <summary>
    /// Its cellHeight sizes the prompt background.
    /// </summary>
    UIGrid _promptGrid;
    /// <summary>
    /// All prompt slots under the widget; setupTest fills the first ones, one per chosen question,
    /// and hides the rest.
    /// </summary>
    PufferPrompt[] _prompts;

    /// <summary>
    /// Parent of the letter bubbles; each PufferLetter child holds one chunk, or the empty string
    /// when it has none this round.
    /// </summary>
    public UIGrid _letterGrid;
    PufferLetter[] _letters;
    /// <summary>
    /// Bubbles placed on the answer fish in placing order; the fish text is their chunks joined in
    /// that order.
    /// </summary>
    List<PufferLetter> _slottedLetters;

    /// <summary>
    /// Prompts shown this round; onWordSubmitted reads their chunk counts to decide when a guess
    /// can no longer match.
    /// </summary>
    private List<PufferPrompt> _activePrompts;

    float _reserveTime;
    /// <summary>
    /// Bubbles taken by correct words this round; feeds percentComplete in the round score and is
    /// reset to 0 after scoring or a skip.
    /// </summary>
    int _bubblesCleared;

	/// <summary>
	/// The Bad Words file
	/// </summary>
    public TextAsset _badWordsFile;

    /// <summary>
    /// The data from the bad words file
    /// </summary>
    [HideInInspector]
    private string _badWordsData;

    /// <summary>
    /// The Questions list file
    /// </summary>
    public TextAsset _questionsListFile;

    /// <summary>
    /// The data from the question list file
    /// </summary>
    [HideInInspector]
    private string _questionsListData;

    /// <summary>
    /// List of bad words, populated from the @_badWordsFile
    /// </summary>
    [HideInInspector]
    private List<string> _badWords;

    /// <summary>
    /// Represents a Question/Answer pair
    /// </summary>
    class Question
    {

        /// <summary>
        /// The clue with double quotes removed and its first character upper-cased.
        /// </summary>
        public string question;
        /// <summary>
        /// Upper-cased, so it compares directly with the fish text, which is built from chunks cut
        /// out of this string.
        /// </summary>
        public string answer;
        /// <summary>
        /// setupTest sets this when it picks the question and skips questions that have it set.
        /// </summary>
        public bool used;

        /// <summary>
        /// The chunks the answer was split into, in order; showCorrectAnswers strikes bubbles chunk
        /// by chunk from this list.
        /// </summary>
        public List<string> chunks;

        public Question (string q, string a)
        {
            // Removing the quotes keeps CSV quoting of clues that contain commas out of the
            // displayed text.
            q = q.Replace("\"", string.Empty);

            // Substring(0, 1) needs at least one character left once the quotes are gone.
            question = q.Substring(0, 1).ToUpper() + q.Substring(1);
            answer = a.ToUpper();

            used = false;
        }
    }

    /// <summary>
    /// List of all questions, populated from the @_questionsListFile
    /// </summary>
    List<Question> _allQuestions;

    /// <summary>
    /// Questions picked for the current round, in prompt order.
    /// </summary>
    List<Question> _currentQuestions;

    /// <summary>
    /// Answers not yet made this round; a correct word removes one copy, and the round ends when
    /// the list is empty.
    /// </summary>
    List<string> _currentAnswers;

    /// <summary>
    /// States of the round loop in gameRunner; OnDismissIntro moves ShowingInfo on to ShowingTest,
    /// and the input callbacks hand words back through CorrectAnswer and SkippingRound.
    /// </summary>
    enum TestState
    {
        Starting,
        Idle,
        ShowingInfo,
        ShowingTest,
        AwaitingInput,
        CorrectAnswer,
        IncorrectAnswer,
        Transitioning,
        SkippingRound,
        GameComplete,
    };

    /// <summary>
    /// Written by gameRunner, by input callbacks and by coroutines; gameRunner checks it once per
    /// frame.
    /// </summary>
    TestState _currentState;

    /// <summary>
    /// Per-game counters; startGame replaces the whole object.
    /// </summary>
    class Stats
    {
        /// <summary>
        /// currentCorrect and currentIncorrect count fast and slow completed rounds toward a level
        /// change, and evaluateScore zeroes both whenever a change fires.
        /// </summary>
        public int currentCorrect = 0;
        public int currentIncorrect = 0;
        /// <summary>
        /// correct counts words made; incorrect counts fish clears with at least one bubble placed,
        /// wrong or manual; together they give the accuracy stat.
        /// </summary>
        public int correct = 0;
        public int incorrect = 0;
        public int total = 0;
        /// <summary>
        /// Seconds from the round's start to each correct word, averaged for the Avg Response stat.
        /// </summary>
        public List<float> responseTimes;
        /// <summary>
        /// Time.time when input was enabled for the round; every correct word and the round total
        /// are measured from it, not from the previous word.
        /// </summary>
        public float responseTime;
    };

    Stats _stats;

    /// <summary>
    /// Audio clips
    /// </summary>
    public AudioClip _correctClip;
    public AudioClip [] _correctClips;
    public AudioClip[] _correctShorts;

    public AudioClip _incorrectClip;

    public AudioClip _letterSlotInWord;
    public AudioClip _letterDropToGrid;

    public AudioClip _stageCompleteClip;
    public AudioClip _gameOverClip;
    public AudioClip _bubblesLoopClip;


    int _clipIndex;

    /// <summary>
    /// Save your configuration. This saves the _config variable to the save directory as specified by the active platform.  
    /// NOTE: Depending on your files and operating system, you may need to manually allow/create write permissions
    /// </summary>
    [ContextMenu("Save Config Now")]
	protected override void SaveConfig()
	{
		// The file name has to match the one LoadConfig reads.
		_config.Save<Config>("puffersConfig.xml");
	}

    /// <summary>
    /// Load your configuration. This loads saved configuration into the _config variable.
    /// </summary>
    [ContextMenu("Load Config Now")]
	protected override void LoadConfig()
	{
		// The three names are the Config fields holding the difficulty endpoints and the weight
		// curves.
		Config c = _config.Load<Config>("puffersConfig.xml", "lowestDifficulty", "highestDifficulty", "difficultyWeights");
		// When loading returns null the current _config is kept.
		if( c != null )
		{
			_config = c;
		}
	}
    
    void Start()
    {
        // Collected once; this array order is the order bubbles are filled from the chunk list and
        // fall in.
        _letters = _letterGrid.GetComponentsInChildren<PufferLetter>();
        
        _bubblesCleared = 0;

        TweenPosition[] enters = _promptWidget.GetComponents<TweenPosition>();
        foreach( TweenPosition t in enters )
        {
            if( t.tweenGroup == 0 )
            {
                _promptEnter = t;
            }
            else if (t.tweenGroup == 1)
            {
                _promptExit = t;
            }
        }
        // Reset so the prompts sit at the entry tween's start until a round plays it forward.
        _promptEnter.ResetToBeginning();

        _promptGrid = _promptWidget.GetComponentInChildren<UIGrid>();
        _prompts = _promptWidget.GetComponentsInChildren<PufferPrompt>();
        
        // Carriage returns are removed so Windows line endings don't leave '\r' on the last cell
        // of each row.
        _questionsListData = _questionsListFile.text.Replace("\r", string.Empty);

        _allQuestions = new List<Question>();

        char[] separator = new char[] {','};

        bool first = true;
        // Column 1 for clues and column 0 for words is the layout used when the first line has no
        // recognized header.
        int qRow = 1;
        int aRow = 0;
        // Becomes the number of columns in the first line, counted from its commas.
        int count = 1;

        bool foundHeaderInfo = false;

        // Blank lines split into a single cell and fail the two-cell test below, so they are
        // skipped.
        foreach( string l in _questionsListData.Split(new char[] { '\n' } ) )
        {
            // find out how many entires I'll need
            if( first )
            {
                // Commas are counted in the first line only; a header word,clue gives count 2.
                foreach( char c in l.ToCharArray() )
                {
                    if( c == ',' )
                    {
                        count++;
                    }
                }
            }

            // Limiting the split to count cells keeps extra commas in the last column: with count
            // 2 the row cat,"a pet, furry" splits into cat and "a pet, furry".
            string[] cells = l.Split(separator, count);
           
            if( first )
            {
                for( int i = 0; i < cells.Length; i++ )
                {
                    // Header names match case-insensitively; a header naming only one of the two
                    // columns keeps the default for the other.
                    if( cells[i].ToLower()  == "word" )
                    {
                        aRow = i;
                        foundHeaderInfo = true;
                    }
                    else if (cells[i].ToLower() == "clue")
                    {
                        qRow = i;
                        foundHeaderInfo = true;
                    }
                }

                // auto-detect
                if( !foundHeaderInfo && cells.Length >= 2 && cells[aRow].Length > 0 && cells[qRow].Length > 0 )
                { 
                    // Without a recognized header the first line is data and is added like any
                    // other row.
                    _allQuestions.Add( new Question(cells[qRow], cells[aRow]) );
                }
                first = false;
            }
            else if( cells.Length >= 2 && cells[aRow].Length > 0 && cells[qRow].Length > 0 )
            { 
                // A row needs at least two cells and a non-empty word and clue.
                _allQuestions.Add( new Question(cells[qRow], cells[aRow]) );
                
            }
        }

        _badWordsData = _badWordsFile.text.Replace("\r", string.Empty);

        _badWords = new List<string>();

        // Each line becomes one entry; checks against _badWords are exact, case-sensitive matches
        // against upper-cased answers and chunks.
        foreach (string l in _badWordsData.Split(new char[] { '\n' }))
        {
            _badWords.Add(l);
        }

        // Pausing stops the audio source; resuming restarts it unless the game has ended.
        _menuBar.onPauseOrResume += (bool paused) =>
        {
            if( paused )
            {
                _audioPlayer.Stop();
            }
            else
            {
                if( _currentState != TestState.GameComplete )
                {
                    _audioPlayer.Play();
                }
            }
        };

        // The menu bar offers a skip only while the player can place bubbles.
        _menuBar.onRoundSkippable += () =>
        {
            return _currentState == TestState.AwaitingInput;
        };

        // Returns true once the skip is passed to onSkipped, which still ignores it while the fish
        // is not Idle.
        _menuBar.onDoRoundSkip += () =>
        {
			if( _currentState != TestState.AwaitingInput )
				return false;
            onSkipped();
			return true;
        };
        
        startGame();
    }

	/// <inheritdoc/>
	public override void RestartGame()
	{
		// if we're not actively playing the game, restart it
		if( _currentState == TestState.GameComplete )
			startGame();
	}

	/// <summary>
	/// Called when any info panel is dismissed
	/// </summary>
	protected override void OnDismissIntro()
	{
		// The base handling runs first; only the first-round info panel advances the state, other
		// panels leave it alone.
		base.OnDismissIntro();

		if( _currentState == TestState.ShowingInfo )
			_currentState = TestState.ShowingTest;
	}

    private void startGame()
    {
        // Difficulty is computed first because restartRankOffset comes from the current level's
        // values.
        calculateCurrentDifficulty();

        // we've restarted, we're advancing N levels back
        _currentLevel = ApplyRestartOffset( _currentLevel, _currentDifficulty.restartRankOffset, _config.maxLevel );
         
        if( _currentSession != null )
        {
            _currentSession.startGame();
        }

        // New counters per game, so accuracy and response time cover only this game.
        _stats = new Stats();
        _stats.responseTimes = new List<float>();

        // Starting makes gameRunner show the info panel before the first round.
        _currentState = TestState.Starting;

        StartCoroutine(gameRunner());
    }

    void setupTest()
    {
        _currentQuestions = new List<Question>();
        int numPrompts = _currentDifficulty.numPrompts;

        // Indices into _allQuestions from the percentile range; 200 questions with 0.25 to 0.5
        // give 50 and 100, and Random.Range with ints excludes max, so index 100 is not drawn at
        // first.
        int min = (int)(_currentDifficulty.minDifficulty * _allQuestions.Count);
        int max = (int)(_currentDifficulty.maxDifficulty * _allQuestions.Count);

        int failsafe = 0;
        // At most 100 draws; if fewer than numPrompts questions qualify, the round gets fewer
        // prompts.
        while (_currentQuestions.Count < numPrompts && failsafe < 100)
        {
            Question q = _allQuestions[ UnityEngine.Random.Range(min, max)];

            // A question is skipped if already picked this round, marked used, or its answer is in
            // _badWords.
            if( !_currentQuestions.Contains(q) && !q.used &&  !_badWords.Contains(q.answer))
            {
                _currentQuestions.Add(q);
                q.used = true;
            }

            ++failsafe;
            // After 10 draws the range widens by one index each way per draw, clamped to the list,
            // so a crowded range can still yield questions.
            if( failsafe > 10 )
            {
                min--;
                max++;

                if (min < 0)
                {
                    min = 0;
                }
                if (max >= _allQuestions.Count )
                {
                    max = _allQuestions.Count - 1;
                }
            }
        }

        int minChunk = _currentDifficulty.minChunkSize;
        int maxChunk = _currentDifficulty.maxChunkSize;

        // Chunk sizes need a range of at least two values.
        if( minChunk >= maxChunk )
        {
            maxChunk = minChunk + 1;
        }
        // With five prompts the chunks are made longer, at least 2 to 3 letters, which lowers the
        // bubble count.
        if( numPrompts == 5 )
        {
            if( minChunk < 2 )
            {
                minChunk = 2;
            }
            if( maxChunk < 3 )
            {
                maxChunk = 3;
            }
        }

        // puffers gathers every chunk of the round; used gathers each question's chunk count in
        // question order.
        List<string> puffers = new List<string>();
        List<int> used = new List<int>();
        _currentAnswers = new List<string>();

        bool good = false;
        int failures = 0;

        int pufferFailsafe = 0;

        // Each pass re-splits the same questions; after 5 counted failures the loop stops and the
        // last attempt's lists are kept.
        while (!good && pufferFailsafe < 5)
        {
            foreach (Question q in _currentQuestions)
            {
                // Once there are more chunks than bubbles, the remaining questions are not split
                // on this pass.
                if (puffers.Count > _letters.Length)
                {
                    break;
                }

                string remaining = q.answer;

                // The answer is recorded before splitting; a retry clears this list together with
                // the chunks.
                _currentAnswers.Add(remaining);

                List<string> chunks = new List<string>();
                int usedCount = 0;
                int fails = 0;
                int minSize = minChunk;

                // Splits the answer left to right into chunks of allowed size; FISH with sizes 2
                // to 3 can only cut 2 first, since 3 would leave one letter, giving FI then SH.
                while (remaining != string.Empty)
                {
                    if (puffers.Count > _letters.Length)
                    {
                        break;
                    }

                    // A word shorter than two minimum chunks lets the first chunk be one letter
                    // smaller; for CAT with minChunk 2 this allows C, then AT.
                    if ( usedCount == 0 && remaining.Length < minChunk * 2)
                    {
                        minSize--;
                    }

                    List<int> sizes = new List<int>();
                    for( int s = minSize; s <= Mathf.Min(remaining.Length, maxChunk); s++ )
                    {
                        string testString = remaining.Substring(0, s);
                       
                        // A cut may not leave a single letter, the first chunk may not take the
                        // whole word, so each answer gets at least two chunks, and chunks listed
                        // in _badWords are skipped.
                        if( remaining.Length - s == 1 ) continue;
                        if (remaining.Length - s == 0 && usedCount == 0) continue;
                        if( _badWords.Contains(testString)) continue;

                        sizes.Add(s);
                    }

                    // No size fits: the word starts over, up to 100 restarts with fresh picks.
                    if( sizes.Count == 0 )
                    {
                        // After more than 100 restarts the answer goes into _badWords, so later
                        // question picks skip it, and this word is left with no chunks.
                        if( fails > 100 )
                        {
                            _badWords.Add(q.answer);

                            chunks.Clear();
                            usedCount = 0;
                            minSize = minChunk;
                            good = false;
                            break;
                        }

                        fails++;
                        remaining = q.answer;
                        chunks.Clear();
                        usedCount = 0;
                        minSize = minChunk;
                        continue;
                    }

                    // randomValue picks one of the allowed sizes.
                    int size = this.randomValue(sizes);

                    string newString = remaining.Substring(0, size);
                    chunks.Add(newString);
                    remaining = (remaining.Length - size == 0 ? string.Empty : remaining.Substring(size));
                    usedCount++;
                }

                // Stored per question in pick order, so used[i] matches _currentQuestions[i].
                q.chunks = chunks;
                puffers.AddRange(chunks);
                used.Add(usedCount);
            }

            ++failures;

            // Too many chunks for the bubbles: throw this attempt away unless it is the last. Every third failure widens
            // the chunk sizes (raising the minimum while the range spans more than one, otherwise
            // raising the maximum) to cut the chunk count, for up to 5 widenings.
            if (puffers.Count > _letters.Length)
            {
                good = false;
                if (failures > 2)
                {
                    failures = 0;
                    if (maxChunk - minChunk > 1)
                    {
                        minChunk++;
                    }
                    else
                    {
                        maxChunk++;
                    }

                    pufferFailsafe++;
                }

                if (pufferFailsafe < 5)
                {
                    _currentAnswers.Clear();
                    puffers.Clear();
                    used.Clear();
                }
            }
            else
            {
                good = true;
            }

            if( good )
            {
                // Rejects a set where one chunk begins with another chunk at most half its length,
                // such as STAR and ST; chunks equal to each other are not compared.
                foreach( string l in puffers )
                {
                    if( !good ) break;

                    foreach( string m in puffers )
                    {
                        if( m == l )
                            continue;
                        if( !good ) break;
                        if( m.Length > l.Length / 2 )
                        {
                            continue;
                        }

                        if( l.Substring(0, m.Length).Contains(m) )
                        {
                            good = false;
                            break;
                        }
                    }
                }
                // A rejected set uses one of the 5 attempts, and the lists are emptied for the
                // retry unless this was the last.
                if( !good )
                {
                    pufferFailsafe++;
                    if( pufferFailsafe < 5 )
                    {
                        _currentAnswers.Clear();
                        puffers.Clear();
                        used.Clear();
                    }
                }
            }
        }

        int index = 0;
        _activePrompts = new List<PufferPrompt>();
        foreach( PufferPrompt p in _prompts )
        {
            // Prompt i shows question i; slots past the questions or past the recorded counts are
            // hidden.
            if(index < _currentQuestions.Count && index < used.Count)
            {
                p.clue = _currentQuestions[index].question;
                // Smaller clue font when five prompts are shown.
                p.clueLabel.fontSize = (_currentQuestions.Count == 5 ? 22 : 26);
                // Shows how many chunks the answer needs, such as x3.
                p.text = "x" + used[index];
                p.answer = _currentQuestions[index].answer;
                p.chunksUsed = used[index];
                p.chunks = _currentQuestions[index].chunks;
                p.reset();
                p.gameObject.SetActive(true);
                _activePrompts.Add(p);
            }
            else
            {
                p.gameObject.SetActive(false);
            }

            index++;
        }
        // fade back in prompt bubbles
        _promptWidget.alpha = 0f;

        // One grid cell per prompt plus 10; three prompts with 60-unit cells give 190, so both
        // tweens use 360 + 190 = 550 as their off-screen y.
        int totalHeight = (int)((float)_activePrompts.Count * _promptGrid.cellHeight + 10f);
        _promptBackground.bottomAnchor.absolute = -totalHeight;

        _promptEnter.from.y = 360f + totalHeight;
        _promptExit.to.y = 360f + totalHeight;


        // Bubble i gets chunk i of the list after shuffle; bubbles past the chunk count get an
        // empty string and are not made visible when the round is shown.
        this.shuffle(puffers);

        for( int i = 0; i < _letters.Length; i++ )
        {
            if (i < puffers.Count)
            {
                _letters[i].letter = puffers[i];
            }
            else
            {
                _letters[i].letter = string.Empty;
            }

            _letters[i].used = false;
        }

        // The fish starts each round with no text.
        _answerFish.text = string.Empty;
        _answerFish.grow(0f);
        _slottedLetters = new List<PufferLetter>();
        _clipIndex = 0;
    }

    public void onLetterSlotted(GameObject source)
    {
        // A placed bubble adds its chunk to the fish and is checked at once; during the
        // correct-answer state it is sent back and its input re-enabled instead.
        PufferLetter letter = source.GetComponent<PufferLetter>();
        if( _currentState != TestState.CorrectAnswer )
        {
            _answerFish.text += letter.letter;
            _answerFish.state = PufferAnswer.FishState.Idle;
            _answerFish.grow(0f);
            _audioPlayer.PlayOneShot(_letterSlotInWord);

            _slottedLetters.Add(letter);

            onWordSubmitted();
        }
        else
        {
            letter.resetToOrigin();
            letter.allowInput = true;
        }
    }

    /// <summary>
    /// Empties the fish and sends each placed bubble back; after a wrong guess input is not
    /// re-enabled here, otherwise it is. Any clear with bubbles placed counts as one incorrect.
    /// </summary>
    void resetLetters(bool incorrect = false )
    {
        _answerFish.text = string.Empty;
        foreach (PufferLetter letter in _slottedLetters )
        {
            letter.resetToOrigin(incorrect);
            if( !incorrect )
                letter.allowInput = true;
        }

        if (_slottedLetters.Count > 0)
        {
            _stats.incorrect++;
        }
        _slottedLetters.Clear();
    }

    /// <summary>
    /// Disables every enabled collider in the scene so nothing can be placed while the wrong guess
    /// shows, waits, clears the fish, waits again, then re-enables only the colliders it disabled.
    /// </summary>
    private IEnumerator WaitThenReset( float duration )
    {
        // disable collision boxes
        Collider[] enabledColliders = FindObjectsOfType<Collider>().Where(c => c.enabled).ToArray();
        foreach( var col in enabledColliders )
        {
            col.enabled = false;
        }
        yield return new WaitForSeconds(duration);

        resetLetters(true);

        _answerFish.grow();
        yield return new WaitForSeconds(duration);

        foreach( var col in enabledColliders )
        {
            col.enabled = true;
        }
    }

    public void onWordSubmitted()
    {
        // Ignored outside AwaitingInput, with an empty fish, or while the fish is not Idle.
        if( _currentState != TestState.AwaitingInput || _answerFish.text.Length == 0 || _answerFish.state != PufferAnswer.FishState.Idle )
            return;
        
        // The fish text must equal a remaining answer exactly; both are upper case, since chunks
        // are cut from the upper-cased answers.
        if( _currentAnswers.Contains(_answerFish.text))
        {
            _stats.correct++;
            // Every prompt slot with the same answer is struck.
            foreach (PufferPrompt p in _prompts )
            {
                if( p.answer == _answerFish.text )
                {
                    p.strike();
                }
            }
            // Emptied bubbles no longer count as active letters in the round score and are not
            // dropped off at round end.
            foreach( PufferLetter letter in _slottedLetters )
            {
                letter.letter = string.Empty;
            }

            _answerFish.happy();
            _answerFish.state = PufferAnswer.FishState.Animating;
            // Removes one copy, so a word listed twice must be made twice.
            _currentAnswers.Remove(_answerFish.text);

            // gameRunner finishes the correct word on its next frame.
            _currentState = TestState.CorrectAnswer;
        }
        else
        {
            // A wrong guess is only rejected once it holds as many bubbles as the longest
            // unanswered word; with prompts needing 2 and 3 chunks, a 2-bubble miss waits for more
            // and a 3-bubble miss resets after 0.25 seconds.
            int largestPrompt = 0;
            foreach (PufferPrompt p in _activePrompts)
            {
                if (p.answered)
                    continue;

                largestPrompt = (p.chunksUsed > largestPrompt ? p.chunksUsed : largestPrompt);
            }
            // our failsafe for a bad word
            if (largestPrompt <= _slottedLetters.Count)
            {
                StartCoroutine(WaitThenReset(.25f));
            }
        }
    }

    public void onSkipped()
    {
        if( _currentState != TestState.AwaitingInput || _answerFish.state != PufferAnswer.FishState.Idle )
            return;
        
        _audioPlayer.PlayOneShot(_letterDropToGrid);

        StartCoroutine(showCorrectAnswers());
    }

    private IEnumerator showCorrectAnswers()
    {

        // disable collision boxes
        Collider[] enabledColliders = FindObjectsOfType<Collider>().Where(c => c.enabled).ToArray();
        foreach (var col in enabledColliders)
        {
            col.enabled = false;
        }

        // Iterates a copy, since changing a List during foreach throws.
        List<string> remainingAnswers = new List<string>(_currentAnswers);
        foreach (string answer in remainingAnswers)
        {
            // Only the first prompt with the answer is used.
            PufferPrompt prompt = _prompts.FirstOrDefault(p => p.answer == answer);
            if (prompt == null || prompt.chunks == null)
                continue;

            foreach (string chunk in prompt.chunks)
            {
                // Each chunk is matched case-insensitively to the first bubble with that text not
                // flagged used, and struck, 0.2 seconds apart.
                PufferLetter letter = _letters.FirstOrDefault(l => l.letter.ToLower() == chunk.ToLower() && !l.used);
                if (letter != null)
                {
                    letter.strike();
                    yield return new WaitForSeconds(0.2f);
                }
            }
        }

        // Shows the struck answers for 2 seconds before gameRunner clears the round.
        yield return new WaitForSeconds(2f);

        _currentState = TestState.SkippingRound;

        foreach (var col in enabledColliders)
        {
            col.enabled = true;
        }

    }

    public void onWordCleared()
    {
        // Same guard as onWordSubmitted; the reset counts as an incorrect when bubbles were
        // placed.
        if( _currentState != TestState.AwaitingInput || _answerFish.text.Length == 0 || _answerFish.state != PufferAnswer.FishState.Idle )
            return;

        _audioPlayer.PlayOneShot(_letterDropToGrid);

        resetLetters();
        _answerFish.state = PufferAnswer.FishState.Animating;
        _answerFish.grow();
    }

    IEnumerator gameRunner()
    {
        // Waits one frame before the first difficulty calculation and score reset.
        yield return 0;
        calculateCurrentDifficulty();
        _menuBar.scoreReset();
        _menuBar.maxRound = _currentDifficulty.numRounds;
        _menuBar.round = 1;
        UIRoot uiRoot = FindObjectOfType<UIRoot>();
        TweenAlpha rootTween = uiRoot.GetComponent<TweenAlpha>();

        // Waits for the UI root's fade tween to finish.
        yield return new WaitForSeconds(rootTween.duration);

        _stats.responseTime = 0f;

        // The bubble loop plays until the game ends or is paused.
        _audioPlayer.clip = _bubblesLoopClip;
        _audioPlayer.loop = true;
        _audioPlayer.Play();

        while ( _currentState != TestState.GameComplete )
        {
            // Each new round recomputes difficulty, since evaluateScore or a skip may have changed
            // the level, then builds the round.
            if (_currentState == TestState.Starting || _currentState == TestState.Idle )
            {
                calculateCurrentDifficulty();

                setupTest();

                if( _currentState == TestState.Starting )
                {
                    // Only the first round shows the info panel; the loop then idles until
                    // OnDismissIntro sets ShowingTest.
                    _currentState = TestState.ShowingInfo;
                    _infoPanel.show();
                }
                else
                {
                    _currentState = TestState.ShowingTest;
                }
            }
            else if( _currentState == TestState.ShowingTest )
            {
                _promptEnter.ResetToBeginning();
                _promptEnter.PlayForward();
                _promptWidget.alpha = 1f;
                float delay = 0f;
                // Non-empty bubbles fall in one after another, _fallTweenDelay apart; the wait
                // covers the last fall plus 0.375 seconds before input is enabled.
                foreach (PufferLetter letter in _letters)
                {
                    if (letter.letter != string.Empty)
                    {
                        letter.visible = true;

                        letter.fallIn(delay);
                        delay += _fallTweenDelay;
                    }
                }

                _answerFish.show();

                yield return new WaitForSeconds(delay + 0.375f);

                foreach( PufferLetter letter in _letters)
                {
                    letter.allowInput = true;
                }
                
                _stats.responseTime = Time.time;
                _currentState = TestState.AwaitingInput;
            }
            else if( _currentState == TestState.AwaitingInput )
            {

            }
            else if( _currentState == TestState.CorrectAnswer )
            {
                // Time from round start to this word.
                _stats.responseTimes.Add(Time.time - _stats.responseTime);

                if( _slottedLetters.Count + _clipIndex >= _correctShorts.Length )
                {
                    _clipIndex = _correctShorts.Length - _slottedLetters.Count;
                }
                if( _clipIndex < 0 )
                {
                    _clipIndex = 0;
                }

                _audioPlayer.PlayOneShot(_correctClip);

                _bubblesCleared += _slottedLetters.Count;
                // Floats placed bubbles away 0.1 seconds apart; removing index i and then
                // decrementing i keeps i at 0, so each pass takes the first remaining bubble until
                // the list is empty.
                for (int i = 0; i < _slottedLetters.Count; i++ )
                {
                    _slottedLetters[i].letter = string.Empty;
                    _slottedLetters[i].floatOff();
                    _slottedLetters.RemoveAt(i);


                    yield return new WaitForSeconds(0.1f);
                    i--;
                }

                _clipIndex--;
                _slottedLetters.Clear();


                _answerFish.FloatCorrectWord();
                _answerFish.text = string.Empty;
                _answerFish.grow(0.1f);
                // The round ends when no answers remain; otherwise input resumes.
                if (_currentAnswers.Count == 0)
                {
                    _currentState = TestState.Transitioning;
                }
                else
                {
                    _currentState = TestState.AwaitingInput;
                }
            }
            else if( _currentState == TestState.IncorrectAnswer )
            {
                _currentState = TestState.AwaitingInput;
            }
            else if( _currentState == TestState.Transitioning )
            {
                // calculate score
                float roundTime =  Time.time - _stats.responseTime;

                // With estRound 30, a 20 second round gives 1.5 and a 60 second round 0.5; each
                // ratio is checked against incorrectMult first, then correctMult.
                if( _currentAnswers.Count == 0 )
                {

                    if (_currentDifficulty.time.estRound / roundTime < _currentDifficulty.time.incorrectMult)
                    { 
                        _stats.currentIncorrect++;
                    }
                    else if (_currentDifficulty.time.estRound / roundTime >= _currentDifficulty.time.correctMult)
                    {
                        _stats.currentCorrect++;
                    }
                }


                // Counts bubbles still holding a chunk; correct words empty theirs, so 6 cleared
                // and 2 left gives percentComplete 0.75.
                int activeLetters = 0;
                foreach (PufferLetter l in _letters)
                {
                    if (l.letter != string.Empty)
                    {
                        activeLetters++;
                    }
                }

                float percentComplete = (float)_bubblesCleared / (float)(_bubblesCleared + activeLetters);
                // With correct 100, scoreMod 0.5 and estRound 30, a 20 second round has factor
                // 0.33 and scores 100 * (1 + 0.5 * 0.33) = 116; a 60 second round has factor -1,
                // clamped by penaltyClamp 0.5 to -0.5, scoring 75. The cast truncates.
                int roundScore = (int)(percentComplete * (_currentDifficulty.score.correct + _currentDifficulty.score.correct * _currentDifficulty.time.scoreMod * Mathf.Max( 1f - roundTime/_currentDifficulty.time.estRound, -_currentDifficulty.time.penaltyClamp )));
                                
                onScoreEvent(_answerFish.gameObject, roundScore);

                // Uses the counters just updated to move the level before the next round.
                evaluateScore();

                _bubblesCleared = 0;
                // move things off screen. when that's done, goto the next state
                if( _currentAnswers.Count == 0 )
                {
                    yield return new WaitForSeconds(0.5f);
                    _answerFish.happy();
                    _audioPlayer.PlayOneShot(_stageCompleteClip);
                    
                    yield return new WaitForSeconds(0.5f);
                }
                _promptExit.ResetToBeginning();
                _promptExit.PlayForward();
                float delay = 0f;
                // Bubbles still holding a chunk and not flagged used fall off staggered.
                foreach (PufferLetter letter in _letters)
                {
                    if (letter.letter != string.Empty && !letter.used)
                    {
                        letter.fallOff(delay);
                        delay += _fallTweenDelay;
                    }
                }
                _answerFish.fallOff();
                
                yield return new WaitForSeconds(delay + 0.4f);

                // Only scored rounds advance the counter; a skipped round doesn't, so the game
                // still plays maxRound scored rounds.
                if( _menuBar.round >= _menuBar.maxRound )
                {
                    _currentState = TestState.GameComplete;
                }
                else
                {
                    _menuBar.round++;
                    _currentState = TestState.Idle;
                }
            }
            else if( _currentState == TestState.SkippingRound )
            {
                // throw out the round
                _currentLevel = ApplyRestartOffset(_currentLevel, _currentDifficulty.restartRankOffset, _config.maxLevel);

                // A skipped round gives no score, leaves the round counter alone and moves the
                // level through ApplyRestartOffset.
                _bubblesCleared = 0;
                
                _promptExit.ResetToBeginning();
                _promptExit.PlayForward();
                float delay = 0f;
                foreach (PufferLetter letter in _letters)
                {
                    if (letter.letter != string.Empty && !letter.used)
                    {
                        letter.fallOff(delay);
                        delay += _fallTweenDelay;
                    }
                }
                _answerFish.fallOff();
                
                yield return new WaitForSeconds(delay + 0.4f);
                
                _currentState = TestState.Idle;
            }

            // One frame per pass; once GameComplete the loop exits straight away.
            if (_currentState != TestState.GameComplete)
            {
                yield return 0;
            }
        }
        
        _promptExit.PlayForward();

        _audioPlayer.Stop();
        _audioPlayer.PlayOneShot(_gameOverClip);

        foreach (PufferLetter letter in _letters)
        {
            letter.allowInput = false;
        }

        // The fish falls after a delay equal to a full stagger over every bubble.
        _answerFish.fallOff(_letters.Length * _fallTweenDelay);

        float finishDelay = 0f;

        yield return new WaitForSeconds(finishDelay);

        _resultsPanel.resetStats();
        _resultsPanel.addStat("Score", _menuBar.score.ToString("N0"));

        float accuracy = 0f;
        // Accuracy is correct / (correct + incorrect) * 100, or 0 when nothing was counted; 8
        // correct and 2 incorrect give 80%.
        if( (_stats.correct + _stats.incorrect) != 0 )
        {
             accuracy = ((float)_stats.correct / (float)(_stats.incorrect + _stats.correct)) * 100f;
        }
        _resultsPanel.addStat("Accuracy", accuracy.ToString("N0") + "%");

        float responseSum = 0;
        foreach( float time in _stats.responseTimes )
        {
            responseSum += time;
        }

        // Mean seconds per correct word; N2 then trimming leading zeros turns 0.75 into .75.
        if( _stats.responseTimes.Count > 0 )
        {
            responseSum /= _stats.responseTimes.Count;
        }
        _resultsPanel.addStat("Avg Response", responseSum.ToString("N2").TrimStart(new char[] { '0' } ) );

        _resultsPanel.addStat("Words Made", _stats.correct.ToString("N0"));

        _resultsPanel.showResults();

        if (_currentSession != null)
        {
            // The session receives the final level and score.
            _currentSession.finishGame(_currentLevel, _menuBar.score); 
        }
    }

    void evaluateScore()
    {
        // Level down is tested first and wins when both thresholds are met; either change zeroes
        // both counters. levelDecrease is added just like levelIncrease, so its sign sets the
        // direction, and the result is clamped to 0..maxLevel.
        if( _stats.currentIncorrect >= _currentDifficulty.score.levelDown )
        {
            _stats.currentCorrect = 0;
            _stats.currentIncorrect = 0;
            _currentLevel += _config.levelDecrease;
        }
        else if( _stats.currentCorrect >= _currentDifficulty.score.levelUp )
        {
            _stats.currentCorrect = 0;
            _stats.currentIncorrect = 0;
            _currentLevel += _config.levelIncrease;
        }

        if( _currentLevel < 0 )
        {
            _currentLevel = 0;
        }
        if( _currentLevel > _config.maxLevel )
        {
            _currentLevel = _config.maxLevel;
        }
    }

    void calculateCurrentDifficulty()
    {
        // The clamp keeps the level fraction within 0 to 1.
        _currentLevel = Mathf.Clamp(_currentLevel, 0, _config.maxLevel);

        // Level 5 of maxLevel 10 gives 0.5.
        float timeMod = (float)_currentLevel / (float)_config.maxLevel;

        // Each Difficulty field is computed from the lowest and highest values, its Weights curve
        // and this fraction.
        _currentDifficulty = DifficultyHelper.AverageFields<Config.Difficulty, Config.Weights>(_config.lowestDifficulty, _config.highestDifficulty, _config.difficultyWeights, timeMod);
		DifficultyHelper.RoundUp( ref _currentDifficulty.levelTime, _config.levelTimeRounding );
	}
}
