/*
 * Runs an N-back face memory game: faces appear one at a time, and the player answers yes or no to
 * whether the face shown is the same picture as the one N faces earlier, where N is
 * previousMatchingImages. startGame resets the stats and starts gameRunner, a per-frame state
 * machine that builds a 50-face list in setupTest, shows it, and ends with a results panel. The
 * Yes and No handlers reach processAnswer only in AwaitingInput. It scores the answer, sets the
 * next state and lets evaluateScore move the level, from which calculateCurrentDifficulty derives
 * the values every step reads.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

using Random = UnityEngine.Random;


/**
 * DejaVu
 */
public class DejaVu : GameFramework
{
    #region Configuration
    /// <summary>
    /// Holds the tuning read from dejaVuConfig.xml; lowestDifficulty, highestDifficulty and
    /// difficultyWeights are passed with the level fraction to DifficultyHelper.AverageFields in
    /// calculateCurrentDifficulty.
    /// </summary>
    [Serializable]
    public class Config : XmlConfig
    {
      [DifficultyAttribute(DifficultyAttribute.Difficulty.Lowest)]
      public Difficulty lowestDifficulty;
      [DifficultyAttribute(DifficultyAttribute.Difficulty.Highest)]
      public Difficulty highestDifficulty;
      [DifficultyAttribute(DifficultyAttribute.Difficulty.Weights)]
      public Weights difficultyWeights;

      [Tooltip("The maximum difficulty level")]
      public int maxLevel;
      [Tooltip("Number of levels to increase once the @Scoring.levelUp is triggered")]
      public int levelIncrease;
      [Tooltip("Number of levels to decrease once the @Scoring.levelUp is triggered")]
      public int levelDecrease;

      [Tooltip("Prompt at the start of the test group (Singular)")]
      public string levelStartTextSingular;
      [Tooltip("Prompt at the start of the test group (Plural)")]
      public string levelStartTextPlural;
      [Tooltip("Prompt when answering face sequences (Singular) - use {0} in place of number back")]
      public string answerSequenceTextSingular;
      [Tooltip("Prompt when answering face sequences (Plural) - use {0} in place of number back")]
      public string answerSequenceTextPlural;

      /// <summary>
      /// Seconds of answer time still allowed after the menu bar timer reaches zero.
      /// </summary>
      [Tooltip("Reserve Time to input")]
      public float reserveTime;

    	[TooltipRange ("Round the averaged time to N seconds", 1f, 120f)]
			public float levelTimeRounding = 5;
    	[TooltipRange ("Round the current scoring to multiples of N", 1, 10000)]
			public int levelScoreRounding = 10;

      /// <summary>
      /// One set of per-level values; _currentDifficulty holds the set derived for the current
      /// level.
      /// </summary>
      [Serializable]
      public class Difficulty
      {
        [TooltipRange("Amount of time the image is displayed", 0f, 10f)]
        public float stimulusUpTime;
        [TooltipRange("Amount of time between displaying images", 0f, 10f)]
        public float blankTime;
        [TooltipRange("Percentage chance of using a random image", 0f, 1f)]
        public float switchUpChance;
        /// <summary>
        /// The number of name fields (fields 1, 4 and 2 of the underscore-split name, in that
        /// order) that a non-matching face must share with the face before it; setupTest steps this
        /// down when no face qualifies.
        /// </summary>
        [TooltipRange("Number of similarities between pictures", 0, 3)]
        public int similarities;
        /// <summary>
        /// setupTest forces a non-matching face once more than this many matches have been placed
        /// in a row.
        /// </summary>
        [TooltipRange("Number of correct sequential answers", 0, 250)]
        public int maxSequentialCorrect;
        /// <summary>
        /// This is N: how far back the player compares and how many faces the opening run shows;
        /// _pastFaces keeps N+1 faces.
        /// </summary>
        [TooltipRange("Number of images back to serach for a match", 0, 250)]
        public int previousMatchingImages;
        public Scoring score;

        [Tooltip("The total time at the current difficulty level")]
        public float levelTime;
        public int restartRankOffset;

        [Serializable]
        public class Scoring
        {
          [Tooltip("Correct Score")]
          public int correct;
          [Tooltip("Incorrect Score")]
            public int incorrect;
          [Tooltip("Number of correct answers to trigger a level up")]
          public int levelUp;
          [Tooltip("Number of incorrect answers to trigger a level down")]
          public int levelDown;
        }
      }

      /// <summary>
      /// Mirrors Difficulty field for field, with an AnimationCurve in place of each value, and is
      /// passed to DifficultyHelper.AverageFields with the two end difficulties.
      /// </summary>
      [Serializable]
      public class Weights
      {
        public AnimationCurve stimulusUpTime;
        public AnimationCurve blankTime;
        public AnimationCurve switchUpChance;
        public AnimationCurve similarities;
        public AnimationCurve maxSequentialCorrect;
        public AnimationCurve previousMatchingImages;
        public Scoring score;

        public AnimationCurve levelTime;

        public AnimationCurve restartRankOffset;

        [Serializable]
        public class Scoring
        {
          public AnimationCurve correct;
          public AnimationCurve incorrect;
          public AnimationCurve levelUp;
          public AnimationCurve levelDown;
        }
      }
    }

    /**
     * Save config file
     */
    [ContextMenu("Save Config Now")]
    override protected void SaveConfig()
    {
      _config.Save<Config>("dejaVuConfig.xml");
    }

    /**
     * Load config file
     */
    [ContextMenu("Load Config Now")]
    override protected void LoadConfig()
    {
      // The names after the file name are the Config fields handed to the loader; a null result
      // leaves the current config in place.
      Config newConfig = _config.Load<Config>(
        "dejaVuConfig.xml",
        "lowestDifficulty",
        "highestDifficulty",
        "difficultyWeights"
      );
      if (newConfig != null) _config = newConfig;
    }
    #endregion

    #region Core
    [HideInInspector]
    public Config _config;

    private void Start()
    {
      // The TweenAlpha fades the face in and out and the first TweenPosition slides it; both start
      // rewound so the first play begins from the start.
      _faceAlpha = _face.GetComponent<TweenAlpha>();
      _faceAlpha.ResetToBeginning();
      _facePosition = _face.GetComponent<TweenPosition>();
      _facePosition.ResetToBeginning();
      _answerTween.ResetToBeginning();
      if (_assetBundleProgressBar != null) _assetBundleProgressBar.gameObject.SetActive(false);
      // A local face set is loaded from Resources so the game can start before any bundle arrives;
      // a later bundle replaces it and restarts the game only if none is in progress.
      _allFaces = Resources.Load<GameObject>(Application.loadedLevelName + "/allFaces").GetComponent<TextureBundle>();
      startGame();
    }

    override protected void onTextureBundleLoaded()
    {
      // Only a main asset that is a GameObject carrying a TextureBundle replaces the faces. A
      // running game picks up the new set at its next list rebuild, while a finished game restarts
      // at once.
      TextureBundle bundleFaces = (_textureBundle.mainAsset as GameObject).GetComponent<TextureBundle>();
      if (bundleFaces == null) return;
      _allFaces = bundleFaces;
      if (_currentState == TestState.GameComplete) startGame();
    }

    /**
     * Reset the Game
     **/
    override public void RestartGame()
    {
      // Restarting only from GameComplete keeps a second gameRunner coroutine from running
      // alongside the first.
      if (_currentState == TestState.GameComplete) startGame();
    }

    override protected void OnDismissIntro()
    {
      base.OnDismissIntro();

      // The runner waits in ShowingInfo; moving to Starting here is what makes it build the first
      // list, and the menu bar's maximum time comes from the level's levelTime.
      if(_currentState == TestState.ShowingInfo)
      {
        _menuBar.maxTime = _currentDifficulty.levelTime;
        _currentState = TestState.Starting;
      }
    }


    private void startGame()
    {
      calculateCurrentDifficulty();
      // ApplyRestartOffset from the base class is given the level, restartRankOffset and maxLevel;
      // gameRunner recomputes the difficulty from the result on its first frame.
      _currentLevel = ApplyRestartOffset(_currentLevel, _currentDifficulty.restartRankOffset, _config.maxLevel);
      if (_currentSession != null)  _currentSession.startGame();
      _stats = new Stats();
      _stats.responseTimes = new List<Single>();
      _currentState = TestState.Starting;
      _startSequenceShown = false;
      _pastFaces = new List<Texture2D>();
      StartCoroutine(gameRunner());
    }

    private void setupTest()
    {
      _currentFaces = new List<Texture2D>();
      List<Texture2D> first = new List<Texture2D>();
      // Builds the candidate pool. Once a texture is taken, the textures right after it that share
      // its prefix before the first underscore are skipped. A name ending in 2 is always taken
      // when not skipped; any other name is taken half the time.
      foreach (Texture2D texture in _allFaces)
      {
        string lastFirstName = first.Count > 0 ? first[first.Count - 1].name : String.Empty;
        string lastUniqueID = lastFirstName.Length > 0
          ? lastFirstName.Substring(0, lastFirstName.IndexOf('_'))
          : String.Empty;
        string thisUniqueID = texture.name.Substring(0, texture.name.IndexOf('_'));
        if(thisUniqueID == lastUniqueID) continue;

        bool firstVariant = texture.name.Substring(texture.name.Length - 1) == "2";
        bool randomVariant = UnityEngine.Random.value >= 0.5f;
        if(firstVariant || randomVariant) first.Add(texture);
      }
      shuffle(first);

      //Add N random faces to start
      for(int i = 0; i < _currentDifficulty.previousMatchingImages; i++)
      {
        // The list opens with N distinct pool faces, which the opening run shows before any
        // question; the pool must hold at least N faces.
        _currentFaces.Add(first[i]);
      }
      
      // Each pass either places the other variant of the face N back (a match) or a different
      // picture (a switch), until the list holds 50.
      const long LIST_SIZE = 50;
      int numMatchingImages = 0;

      int numSimilarities = _currentDifficulty.similarities;
      
      List<Texture2D> recent = new List<Texture2D>();
      while(_currentFaces.Count < LIST_SIZE)
      {
        // This is decided fresh on every pass: with probability switchUpChance, the next switch
        // face need share nothing with the previous face.
        if(Random.value < _currentDifficulty.switchUpChance)
        {
          numSimilarities = 0;
        }
        else
        {
          numSimilarities = _currentDifficulty.similarities;
        }

        //Max Limit or RandomChance for switch
        if(numMatchingImages > _currentDifficulty.maxSequentialCorrect
          || Random.value < 0.5)
        {

          shuffle(first);
          // recent holds the switch faces placed so far and is trimmed from the front so it never
          // exceeds 11 entries; the similarity search passes over faces in it.
          if(recent.Count > 10)
          {
            recent.RemoveAt(0);
          }
          bool found = false;

          // The search needs a pool face that is not in recent, has a different prefix from the
          // last face in the list, and shares field 1 (one similarity), fields 1 and 4 (two) or
          // fields 1, 4 and 2 (three). Names need at least five underscore fields. When none
          // qualifies, numSimilarities drops by one and the search repeats, ending at the random
          // pick at 0.
          while(!found)
          {


            
            if(numSimilarities > 0)
            {
              string previous = _currentFaces[_currentFaces.Count - 1].name;
              string[] previousSplit = previous.Split(new char[]{'_'});
              //Look for additional faces to add
              foreach(Texture2D face in first)
              {
                if(recent.Contains(face)) continue;

                //Skip current
                if(face.name.Substring(0, face.name.IndexOf('_')) == previous.Substring(0, previous.IndexOf('_'))) continue;

                string[] faceSplit = face.name.Split(new char[]{'_'});
                //Only accept close or higher
                if(faceSplit[1] != previousSplit[1]) continue;
                if(numSimilarities == 1)
                {
                  _currentFaces.Add(face);
                  recent.Add(face);
                  found = true;
                  break;
                }
                //Only accept close or higher
                if(faceSplit[4] != previousSplit[4]) continue;
                if(numSimilarities == 2)
                {
                  _currentFaces.Add(face);
                  recent.Add(face);
                  found = true;
                  break;
                }
                if(faceSplit[2] != previousSplit[2]) continue;
                _currentFaces.Add(face);
                recent.Add(face);
                found = true;
                break;
              }
              if(!found) numSimilarities--;
            }
            else
            {

              //Select random
              Texture2D face = first[Random.Range(0, first.Count)];
              _currentFaces.Add(face);
              recent.Add(face);
              found = true;
            }
          }

          numMatchingImages = 0;
        }
        else //Match previous N back
        {
          // A match is the other variant of the face N places back: the same name with its last
          // character swapped between 1 and 2. Example: with N = 2 and a list ending A, B, the
          // next face is A's other variant. If _allFaces has no such name, nothing is added and
          // the pass repeats.
          string previous = _currentFaces[_currentFaces.Count - _currentDifficulty.previousMatchingImages].name;
          bool firstVariant = previous.Substring(previous.Length - 1) == "2";
          string match = firstVariant
            ? previous.Remove(previous.Length - 1) + "1"
            : previous.Remove(previous.Length - 1) + "2";

          foreach(Texture2D texture in _allFaces)
          {
            if(texture.name == match)
            {
              numMatchingImages++;
              _currentFaces.Add(texture);
              break;
            }
          }


        }
      }
    }

    private IEnumerator gameRunner()
    {
      // Waits one frame before reading the difficulty and resetting the menu bar's time and score.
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
      // Handles one state per pass and yields a frame between passes until GameComplete.
      while (_currentState != TestState.GameComplete)
      {
        if (_currentState == TestState.Starting || _currentState == TestState.Idle)
        {
          // The list is rebuilt at the start, after a level change, or once every face has been
          // shown. If the new level changes N, the opening run is shown again after a pause of two
          // blank times. If N is unchanged, the new list's first faces are asked about straight
          // away against faces already in _pastFaces.
          if (_currentState == TestState.Starting || prevLevel != _currentLevel || _currentFaces.Count == 0)
          {
            int numBack = _currentDifficulty.previousMatchingImages;
            calculateCurrentDifficulty();
            if (numBack != _currentDifficulty.previousMatchingImages)
            {
              _startSequenceShown = false;
              yield return new WaitForSeconds(_currentDifficulty.blankTime * 2f);
            }
            setupTest();
          }
          prevLevel = _currentLevel;
          _currentState = TestState.ShowingTest;
        }
        else if (_currentState == TestState.ShowingTest)
        {
          if (!_startSequenceShown)
          {
            _startSequenceShown = true;
            // The opening run shows the first N faces centred, with no slide and no question. Each
            // face moves into _pastFaces so the first answer has N earlier faces to compare
            // against, and the prompt leaves after the last one.
            for(int i = 0; i < _currentDifficulty.previousMatchingImages; i++)
            {
              _face.mainTexture = _currentFaces[0];
              _pastFaces.Add(_currentFaces[0]);
              _currentFaces.RemoveAt(0);

              if (_currentDifficulty.previousMatchingImages == 1)
              {
                _promptBar.text =Localization.Get(_config.levelStartTextSingular);
              }
              else
              {
                _promptBar.text = _currentDifficulty.previousMatchingImages.ToString(Localization.Get(_config.levelStartTextPlural));
              }

              _promptBar.enter();
              _audioPlayer.PlayOneShot(_questionAppearClip);

              _facePosition.to = new Vector3(0, 0);
              _facePosition.ResetToBeginning();
              _face.transform.position = new Vector3(0, 0);
              _faceAlpha.ResetToBeginning();
              _faceAlpha.PlayForward();
              yield return new WaitForSeconds(_currentDifficulty.stimulusUpTime); // picture up
              if (i == _currentDifficulty.previousMatchingImages-1)
              {
                _promptBar.exit();
              }
              _faceAlpha.PlayReverse();
              yield return new WaitForSeconds(_faceAlpha.duration + 0.05f); // pictue down

            }
          }
          // An exhausted list sends the runner to Idle, which rebuilds it.
          if (_currentFaces.Count == 0)
          {
            _currentState= TestState.Idle;
          }
          else
          {
            if(_currentDifficulty.previousMatchingImages <= 1)
            {
              _promptBar.text = Localization.Get(_config.answerSequenceTextSingular);
            }
            else
            {
              _promptBar.text = _currentDifficulty.previousMatchingImages.ToString(Localization.Get(_config.answerSequenceTextPlural));
            }
            // For each question, wait blankTime, take the next face, then trim _pastFaces so
            // processAnswer's older index lands on the face N back. Example: N = 2 keeps three
            // faces, with the shown face last and its reference first.
            yield return new WaitForSeconds(_currentDifficulty.blankTime);
            _face.mainTexture = _currentFaces[0];
            _pastFaces.Add(_currentFaces[0]);
            _currentFaces.RemoveAt(0);
            if (_pastFaces.Count > _currentDifficulty.previousMatchingImages + 1)
            {
              _pastFaces.RemoveAt(0);
            }

            _faceAlpha.PlayForward();
            // The face starts 600 units right of its from position and plays back to it, so it
            // slides in from the right.
            _facePosition.to = _facePosition.from + new Vector3(600, 0);
            _facePosition.tweenFactor = 1;
            _facePosition.PlayReverse();
            _answerTween.PlayForward();

            _promptBar.enter();
            _audioPlayer.PlayOneShot(_questionAppearClip);
            yield return new WaitForSeconds(_faceAlpha.duration + 0.05f);
            // Response time is measured from the end of the fade-in, not from when the face first
            // appears.
            responseTime = Time.time;
            _currentState = TestState.AwaitingInput;

          }
        }
        else if (_currentState == TestState.AwaitingInput)
        {
          // The reserve drains by Time.deltaTime each frame; an answer given in that window is
          // still scored.
          if (_menuBar.time <= 0)
          {
            if (_reserveTime <= 0)
            {
              _currentState = TestState.GameComplete;
            }
            else
            {
              _reserveTime -= Time.deltaTime;
            }
          }
        }
        else if (_currentState == TestState.CorrectAnswer)
        {
          // A correct answer extends the streak and records the time since the face became
          // answerable; unless the timer has run out, the runner goes to Idle, which shows the
          // next face.
          _stats.currentStreak++;
          if (_stats.currentStreak > _stats.longestStreak)
          {
            _stats.longestStreak = _stats.currentStreak;
          }
          _stats.responseTimes.Add(Time.time - responseTime);
          responseTime = Time.time;
          if (_menuBar.time <= 0)
          {
            _currentState = TestState.GameComplete;
          }
          else
          {
            _currentState = TestState.Idle;
          }
        }
        else if (_currentState == TestState.IncorrectAnswer)
        {
          // A wrong answer breaks the streak, but its time still counts toward the average.
          _stats.currentStreak = 0;
          _stats.responseTimes.Add(Time.time - responseTime);
          responseTime = Time.time;
          if (_menuBar.time <= 0)
          {
            _currentState = TestState.GameComplete;
          }
          else
          {
            _currentState = TestState.Idle;
          }
        }
        else if (_currentState == TestState.Transitioning)
        {
          _audioPlayer.PlayOneShot(_stageClearedClip);
          _promptBar.exit();
          yield return new WaitForSeconds(_faceAlpha.duration + 0.05f);
          if (_menuBar.time <= 0)
          {
            _currentState = TestState.GameComplete;
          }
          else
          {
            _currentState = TestState.Idle;
          }
        }

        if (_currentState != TestState.GameComplete)
          yield return 0;
      }

      _audioPlayer.PlayOneShot(_gameOverClip);
      _answerTween.PlayReverse();
      _promptBar.exit();
      _faceAlpha.PlayReverse();


      _resultsPanel.resetStats();
      _resultsPanel.addStat("Score", _menuBar.score.ToString("N0"));
      _resultsPanel.addStat("Correct", _stats.correct.ToString("N0"));

      // Averages over all answers and stays 0 with none; the leading zero is trimmed, so 0.85
      // shows as .85 while 1.25 is unchanged.
      float responseSum = 0;
      foreach (float time in _stats.responseTimes)
      {
        responseSum += time;
      }
      if (_stats.responseTimes.Count > 0)
        responseSum /= _stats.responseTimes.Count;

      _resultsPanel.addStat("Avg Response", responseSum.ToString("N2").TrimStart(new char[] { '0' }));
      _resultsPanel.addStat("Longest Streak", _stats.longestStreak.ToString("N0"));
      _resultsPanel.showResults();
      // The session receives the level reached and the final score.
      if (_currentSession != null)  _currentSession.finishGame(_currentLevel, _menuBar.score);
    }

    /// <summary>
    /// correct is the player's claim that the faces match. The reference is the face N places
    /// before the last one shown, and names are compared without their last two characters, so the
    /// two variants of a picture count as the same. Example: with N = 1 and _pastFaces holding X
    /// then Y, Y is checked against X.
    /// </summary>
    private void processAnswer(GameObject source, bool correct)
    {
      _faceAlpha.PlayReverse();
      _answerTween.PlayReverse();

      string olderTextureName = _pastFaces[_pastFaces.Count - _currentDifficulty.previousMatchingImages - 1].name;
      string shownTextureName = _pastFaces[_pastFaces.Count - 1].name;
      bool matches = shownTextureName.Substring(0, shownTextureName.Length-2) == olderTextureName.Substring(0, olderTextureName.Length - 2);

      // The answer is right when claim and fact agree: yes on a match or no on a non-match. A
      // right answer slides the face 600 units left; a wrong one plays the face's second
      // TweenPosition, so the face needs at least two.
      if (matches == correct)
      {
        _facePosition.to = _facePosition.from + new Vector3(-600, 0);
        _facePosition.PlayForward();
        onScoreEvent(_face, _currentDifficulty.score.correct, true);
        _stats.total++;
        _stats.correct++;
        _stats.currentCorrect++;
        _currentState = TestState.CorrectAnswer;

        _audioPlayer.PlayOneShot(_correctClip);
      }
      else
      {
        _face.GetComponents<TweenPosition>()[1].ResetToBeginning();
        _face.GetComponents<TweenPosition>()[1].PlayForward();
        onScoreEvent(_face, _currentDifficulty.score.incorrect, true);
        _stats.total++;
        _stats.incorrect++;
        _stats.currentIncorrect++;
        _currentState = TestState.IncorrectAnswer;
        _audioPlayer.PlayOneShot(_incorrectClip);
      }

      // Runs after the state is set; any level change it makes is picked up by the runner in Idle,
      // which rebuilds the list.
      evaluateScore();
    }

    public void onYesAnswer(GameObject source)
    {
      // Answers outside AwaitingInput are ignored, so each face can be answered only once.
      if (_currentState != TestState.AwaitingInput) return;
      processAnswer(source, true);
    }

    public void onNoAnswer(GameObject source)
    {
      if (_currentState != TestState.AwaitingInput) return;
      processAnswer(source, false);
    }

    /// <summary>
    /// currentCorrect and currentIncorrect count answers since the last level change, not answers
    /// in a row, and both reset on any change. The level-down check comes first, so it wins when
    /// both thresholds are met. Example: at level 5 with levelIncrease 2 and maxLevel 6, reaching
    /// levelUp gives 7, which is clamped to 6.
    /// </summary>
    private void evaluateScore()
    {
      if (_stats.currentIncorrect >= _currentDifficulty.score.levelDown)
      {
        _stats.currentCorrect = 0;
        _stats.currentIncorrect = 0;
        _currentLevel += _config.levelDecrease;
      }
      else if (_stats.currentCorrect >= _currentDifficulty.score.levelUp)
      {
        _stats.currentCorrect = 0;
        _stats.currentIncorrect = 0;
        _currentLevel += _config.levelIncrease;
      }

      if (_currentLevel < 0)
        _currentLevel = 0;
      if (_currentLevel > _config.maxLevel)
        _currentLevel = _config.maxLevel;
    }

    /// <summary>
    /// Clamps the level into 0..maxLevel and turns it into a fraction: level 3 of maxLevel 10 gives
    /// 0.3. That fraction, the two end difficulties and the weight curves go to
    /// DifficultyHelper.AverageFields, then levelTime is rounded using levelTimeRounding.
    /// </summary>
    private void calculateCurrentDifficulty()
    {
      _currentLevel = Mathf.Clamp(_currentLevel, 0, _config.maxLevel);
      float rankPercent = (float) _currentLevel / (float) _config.maxLevel;
      _currentDifficulty = DifficultyHelper.AverageFields(
        _config.lowestDifficulty,
        _config.highestDifficulty,
        _config.difficultyWeights,
        rankPercent
      );

      DifficultyHelper.Round(ref _currentDifficulty.levelTime, _config.levelTimeRounding);
    }

    #endregion

    #region Game Fields
    /// <summary>
    /// Read by every step of the game; replaced by calculateCurrentDifficulty.
    /// </summary>
    public Config.Difficulty _currentDifficulty;
    public TweenPosition _answerTween;
    private float _reserveTime;
    public UITexture _face;
    private TweenAlpha _faceAlpha;
    private TweenPosition _facePosition;
    public UIProgressBar _assetBundleProgressBar;
    /// <summary>
    /// setupTest builds its pool from these textures and looks up match variants here.
    /// </summary>
    private TextureBundle _allFaces;
    /// <summary>
    /// Faces still to be shown, taken from the front.
    /// </summary>
    private List<Texture2D> _currentFaces;
    /// <summary>
    /// Faces already shown, trimmed after each question to the window processAnswer reads.
    /// </summary>
    private List<Texture2D> _pastFaces;
    /// <summary>
    /// False until the opening run has been shown for the current N.
    /// </summary>
    private bool _startSequenceShown;
    private TestState _currentState;

    /// <summary>
    /// Counters for one game, replaced in startGame.
    /// </summary>
    private Stats _stats;
    private class Stats
    {
      public int currentCorrect;
      public int currentIncorrect;
      public int correct;
      public int incorrect;
      public int total;
      public List<Single> responseTimes;
      public int currentStreak;
      public int longestStreak;
    }

    /// <summary>
    /// The runner reads this each frame; the answer handlers also write it.
    /// </summary>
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

    public AudioClip _correctClip;
    public AudioClip _incorrectClip;
    public AudioClip _questionAppearClip;
    public AudioClip _stageClearedClip;
    public AudioClip _gameOverClip;
    #endregion
}
