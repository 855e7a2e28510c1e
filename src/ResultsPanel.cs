using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using SimpleJSON;
using Facebook;

/// <summary>
/// Results panel logic, comprising of many parts that contain demographics, stats breakdown, etc.
/// </summary>
public class ResultsPanel : FacebookAccountLinker
{
	/// <summary>
	/// Multiplier for game-specific score bonuses.
	/// </summary>
	public class ScoreBonus
	{
		public string text;
		public int score;
		public float multiplier;
		public string tag;
		
		// create a bonus multiplier to add to the final score
		public ScoreBonus( string text, int score, string tag, float multiplier = 1.0f )
		{
			this.text = text;
			this.score = score;
			this.multiplier = multiplier;
			this.tag = tag;
		}
	};

	/// <summary>
	/// Delegate for games to listen for the play again event.
	/// </summary>
	public delegate void PlayAgain();
	public PlayAgain onPlayAgain;

	// overall panel that contains the others
	public UIWidget _challengePanel;
	public ResultsPanelChallenger _challengerLeft;
	public ResultsPanelChallenger _challengerRight;
	public Color _challengeTiedColor;
	public UISprite _challengeHeadingStrip;
	public UILabel _challengeHeading;
	private UITweener[] _challengeHeadingTweens;
	
	public string _challengeWonText;
	public string _challengeLostText;
	public string _challengeTieText;
	public string _challengeWonScoreLabel;
	public string _challengeLostScoreLabel;
	public float _challengeHoldTime;
	private List<string> _challengedFriends;
	
	// error messages
	public TweenAlpha _errorDialogTween;
	public UILabel _errorDialogLabel;
	public TweenAlpha _confirmConnectDialogTween;
	
	// results buttons grid
	public UIGrid _resultsButtonsGrid;
	
	// audio
	public AudioClip _resultsAppearClip;
	public AudioClip _tickerClip;
	public AudioClip[] _tickerClips;
	public AudioClip[] _demographicBarGraphClips;
	public AudioClip[] _levelUpClips;
	public AudioClip[] _bonusClips;

	public float _animationDelay;

	// main result tween
	public UITweener _headingTween;

	// background image of game's theme color
	public UISprite _gameIcon;

	// results contents
	public UIWidget _mainResultsPanel;

	// main contents
	public UILabel _continueTrainingLabel;

	// tabs to switch between pages of main contents
	public UIScrollBar _mainScrollTabsBar;
	public UIGrid _mainScrollTabs;
	private UIButton[] _mainScrollTabButtons;

	// page scroller
	public UIScrollView _mainScrollView;
	private List<UIWidget> _mainScrollPages;
	private UICenterOnChild _mainScrollCenterer;
	public UITweener _mainScrollTween;

	// blurb that shows beneath main results view
	public TweenAlpha _blurbTween;
	public UILabel _blurbGameLabel;
	public UILabel _blurbScoreLabel;

	// day one pane
	public UIWidget _dayOnePanel;
	public TweenAlpha _dayOneBlurbTween;
	public UILabel _dayOneBlurbLabel;
	public UISprite _dayOnePieSprite;
	public UIWidget _dayOneTabButton;

	// demographics pane
	public UIWidget _demographicsPanel;
	public TweenPosition _demographicsScoreBar;
	private TweenAlpha _demographicsScoreBarFade;
	public BarGraph _demographicsBarGraph;
	public float _demographicsBounceDelay;
	private bool _demographicsAnimated;

	// score history pane
	public UIWidget _scoreHistoryPanel;
	private ChartGraph _scoreGraph;
	private TweenPosition _scoreGraphLastScoreTween;
	private int _xpAtStart;
	private int _levelAtStart;
	private int _levelUpChord;
    private int _baseScore;

	// score entries pane
	public UIWidget _highScorePanel;
	public Color _currentScoreColor;
	private Color _highScoreColor;
	public int _highScoresFontSize;
	private int _currentScoreFontSize;
	public UIWidget _scoreGrid;
	private ResultsPanelScoreLine[] _scoreLines;
	public UIWidget _highScoreArrows;
	private bool _highScoreAnimated;

	// stat bubbles pane
	public UIGrid _statBubblesGrid;
	private ResultsPanelStatBubble[] _statBubbles;
	public string _statSpecificNameFormat;
	public string _statGenericNameFormat;
	public string _statSuffixFormat;
	private bool _statBubblesAnimated;

	// background fade
	public TweenAlpha _backgroundTween;
	
	// main tween
	public TweenPosition _showTween;

	public TweenPosition _buttonsTween;
	private float _buttonsTweenDelay;

	// science explainer
	public TweenPosition _scienceTween;
	public UILabel _scienceLabel;

	// rate game popup
	public TweenAlpha _rateGamePopupTween;
	public UILabel _rateGamePopupLabel;
	public TweenAlpha _rateGameMessageTween;
	public TweenAlpha _rateGameFeedbackTween;
	public float _rateGameFeedbackTime;
	private int _rateGameRating;

	// bottom buttons
	public UISprite _homeButton;
	public UISprite _restartButton;
	public UISprite _shareButton;
	public UISprite _challengeButton;
	public UISprite _trainingButton;
	public UISprite _scienceButton;

	// scene opener helper
	public OpenScene _openScene;

	// audio player
	private AudioSource _audioPlayer;

	// set connect to facebook mode
	private ConnectToFacebookMode _connectToFacebookMode;
	private enum ConnectToFacebookMode
	{
		None,
		ShareScore,
		SendChallenge
	};

	void Start()
	{
		foreach( UIWidget widget in GetComponentsInChildren<UIWidget>() )
		{
			widget.ResetAnchors();
			widget.UpdateAnchors();
		}

		// find score tween panel and points
		_scoreGraph = GetComponentInChildren<ChartGraph>();

		// cache tweens
		_dayOneBlurbTween.ResetToBeginning();
		_demographicsScoreBar.ResetToBeginning();
		_demographicsScoreBarFade = _demographicsScoreBar.GetComponent<TweenAlpha>();
		_demographicsScoreBarFade.ResetToBeginning();
		_showTween.ResetToBeginning();
		_buttonsTween.ResetToBeginning();

		_audioPlayer = NGUITools.AddMissingComponent<AudioSource>( gameObject );

		// set game's icon image
		_gameIcon.spriteName = Application.loadedLevelName;

		// save the default delay for next time
		_buttonsTweenDelay = _buttonsTween.delay;

		// get all the stat bubbles - have to sort for active state
		_statBubbles = _statBubblesGrid.GetComponentsInChildren<ResultsPanelStatBubble>();
		// Ordering bubbles by GameObject name makes addStat fill them in a fixed sequence, since
		// it takes the first inactive bubble each time.
		System.Array.Sort( _statBubbles,
			delegate( ResultsPanelStatBubble left, ResultsPanelStatBubble right )
			{
				return left.gameObject.name.CompareTo( right.gameObject.name );
			});

		resetStats();

		// cache challenge heading tweens
		_challengeHeadingTweens = _challengeHeadingStrip.GetComponents<UITweener>();
		_challengedFriends = new List<string>();
		foreach( UITweener tween in _challengeHeadingTweens )
		{
			tween.ResetToBeginning();
		}

		// set science layouts
		_scienceLabel.width = _showTween.GetComponent<UIWidget>().width - 60;
		_scienceTween.from.x = -_showTween.GetComponent<UIWidget>().width;
		_scienceTween.ResetToBeginning();

		// cache header and blurb tweens
		_headingTween.ResetToBeginning();
		_blurbTween.ResetToBeginning();

		// reposition bottom results buttons
		_resultsButtonsGrid.Reposition();

		// set play again callback
		_restartButton.GetComponent<OpenScene>()._levelToLoad = Application.loadedLevelName;

		// cache score line widgets
		_scoreLines = _scoreGrid.GetComponentsInChildren<ResultsPanelScoreLine>();
		// Score lines are sorted by name so that index 0 is the top slot and the index matches the
		// rank used by animateHighScores.
		System.Array.Sort( _scoreLines,
			delegate( ResultsPanelScoreLine left, ResultsPanelScoreLine right )
			{
				return left.name.CompareTo( right.name );
			});
		// save high score color
		_currentScoreFontSize = _scoreLines[0]._text.fontSize;
		_highScoreColor = _scoreLines[0]._text.color;

		// only show training button in training mode, otherwise show other buttons
		_trainingButton.gameObject.SetActive( UserDataManager.instance.inTraining );
		_resultsButtonsGrid.gameObject.SetActive( !UserDataManager.instance.inTraining );

		// set training button label
		_continueTrainingLabel.text = Localization.Get( "MainMenu_ContinueTraining" + (UserDataManager.instance.firstTrainingDay ? "_DayOne" : string.Empty) );
		if( UserDataManager.instance.todaysGames.Count == 1 )
		{
			// change label if game is about to be finished
			_continueTrainingLabel.text = Localization.Get( "ResultsPanel_FinishTraining" + (UserDataManager.instance.firstTrainingDay ? "_DayOne" : string.Empty) );
		}

		// show the challenge results panel if games are started from a challenge, otherwise show the regular results panel
		if( UserDataManager.instance.currentChallenge != null )
		{
			// show results from a challenge
			_challengerLeft.fetchAvatar( UserDataManager.instance.facebookDeviceId );
			_challengerRight.fetchAvatar( UserDataManager.instance.currentChallenge.senderId );
			_mainResultsPanel.gameObject.SetActive( false );
		}
		else
		{
			// show regular results
			_challengePanel.gameObject.SetActive( false );

			// get the center library and main scroll pages depending on the training day
			_mainScrollCenterer = _mainScrollView.GetComponent<UICenterOnChild>();
			_dayOnePanel.gameObject.SetActive( UserDataManager.instance.firstTrainingDay && UserDataManager.instance.inTraining );
			_dayOneTabButton.gameObject.SetActive( _dayOnePanel.gameObject.activeSelf );

			_mainScrollTabButtons = _mainScrollTabs.GetComponentsInChildren<UIButton>();
			// Tab buttons are sorted by name the same way as pages below, because page i is paired
			// with tab button i by index.
			System.Array.Sort( _mainScrollTabButtons,
				delegate( UIButton left, UIButton right )
				{
					return left.name.CompareTo( right.name );
				});

			_mainScrollPages = new List<UIWidget>();
			// Only pages active at startup are collected, so a page disabled in the scene never
			// gets a tab or a scroll step.
			foreach( Transform pageTransform in _mainScrollView.transform )
			{
				if( pageTransform.gameObject.activeSelf )
				{
					_mainScrollPages.Add( pageTransform.GetComponent<UIWidget>() );
				}
			}
			_mainScrollPages.Sort(
				delegate( UIWidget left, UIWidget right )
				{
					return left.name.CompareTo( right.name );
				});

			// disable everything but day one page and demographics day one page
			int numPages = 0;
			// Assumes there are at least as many tab buttons as collected pages; a missing button
			// throws here and in onPageCentered.
			for( int i = 0; i < _mainScrollPages.Count; ++i )
			{
				Transform pageTransform = _mainScrollPages[i].transform;
				// On the first training day only the day one and demographics pages stay visible,
				// and every other page is switched off.
				if( _dayOnePanel.gameObject.activeSelf && pageTransform != _dayOnePanel.transform && pageTransform != _demographicsPanel.transform )
				{
					pageTransform.gameObject.SetActive( false );
				}

				_mainScrollTabButtons[i].gameObject.SetActive( pageTransform.gameObject.activeSelf );
				if( pageTransform.gameObject.activeSelf )
				{
					++numPages;
				}
			}

			// setup event to change when scrolling not from the scroll tab bar
			_mainScrollView.horizontalScrollBar.numberOfSteps = numPages;
			// Dragging the pages moves the view's own scroll bar, so this keeps the tab bar in
			// step with the pages.
			_mainScrollView.horizontalScrollBar.onChange.Add( new EventDelegate( delegate()
			{
				_mainScrollTabsBar.value = _mainScrollView.horizontalScrollBar.value;
			}));

			// reposition tabs to center them
			_mainScrollTabs.Reposition();

			// update horizontal scroll bar depending on how many pages are active
			_mainScrollTabsBar.numberOfSteps = numPages;
			// The tab bar spans the gap between the first and last tab centers, e.g. 3 pages with
			// a 100 cell width give a bar 200 wide. With one page it is 0.
			_mainScrollTabsBar.GetComponent<UIWidget>().width = (numPages - 1) * (int)_mainScrollTabs.cellWidth;

			// center on day one panel
			if( _dayOnePanel.gameObject.activeSelf )
			{
				_mainScrollCenterer.CenterOn( _dayOnePanel.transform );
			}
			else
			{
				_mainScrollCenterer.CenterOn( _demographicsPanel.transform );
			}

			// register page change event
			_mainScrollCenterer.onFinished += onPageCentered;
		}

		// set default connect to facebook mode
		_connectToFacebookMode = ConnectToFacebookMode.None;

		// cache rate panel
		string key = Application.loadedLevelName;
		// If the level name is not a localization key, try it with the first letter in upper case,
		// e.g. "memory" becomes "Memory". An empty level name would throw on key[0].
		if( !Localization.Exists( key ) )
		{
			key = key[0].ToString().ToUpper() + key.Substring( 1 );
		}
		_rateGamePopupLabel.text = string.Format( Localization.Get( "ResultsPanel_RateGame_Message" ), Localization.Get( key ) );

		// hide results after cache
		_rateGameFeedbackTween.ResetToBeginning();
		_rateGamePopupTween.ResetToBeginning();
		_rateGamePopupTween.gameObject.SetActive( false );
	}

	// reset all stats
	public void resetStats()
	{
		// disable all game
		foreach( ResultsPanelStatBubble statBubble in _statBubbles )
		{
			statBubble.gameObject.SetActive( false );
		}
	}

	// add a stat
	public void addStat( string stat, string value )
	{
		// skip score bonus definitions
		if( stat == "Score" )
		{
			return;
		}

		// add stat
		foreach( ResultsPanelStatBubble statBubble in _statBubbles )
		{
			// Fills the first free bubble. When every bubble is already active the stat is
			// silently dropped.
			if( !statBubble.gameObject.activeSelf )
			{
				// change heading to a specific or generic description
				statBubble.gameObject.SetActive( true );
				string key = string.Format( _statGenericNameFormat, Application.loadedLevelName, stat );
				// A game-specific name key wins over the generic one when it exists. The suffix
				// lookup below uses whichever key was chosen.
				if( Localization.Exists( string.Format( _statSpecificNameFormat, Application.loadedLevelName, stat ) ) )
				{
					key = string.Format( _statSpecificNameFormat, Application.loadedLevelName, stat );
				}
				statBubble._heading.text = Localization.Get( key );
				statBubble._text.text = value;

				// if there is a suffix, show it with the units
				if( Localization.Exists( string.Format( _statSuffixFormat, key ) ) )
				{
					statBubble._suffix.text = Localization.Get( string.Format( _statSuffixFormat, key ) );
				}

				// reset for animation
				statBubble.reset();
				break;
			}
		}
	}

	// show the results after letting games configure
	public void showResults()
	{
		// color the line graph
		DomainColorizer colorizer = GameObject.FindObjectOfType<DomainColorizer>();
		Color graphColor = colorizer.GetComponent<UISprite>().color;
		foreach( ChartPoint point in _scoreGraph.GetComponentsInChildren<ChartPoint>(true) )
		{
			point.dotColor = graphColor;
			point.lineColor = graphColor;
		}

		// reposition stat boxes
		_statBubblesGrid.Reposition();

		// kill any existing tweens
		_backgroundTween.ResetToBeginning();
		_buttonsTween.ResetToBeginning();
		// Only the TweenScale children of the blurb are reset here. animateBottomButtons resets
		// all of its tweeners before playing it.
		foreach( TweenScale blurbTween in _blurbTween.GetComponentsInChildren<TweenScale>() )
		{
			blurbTween.ResetToBeginning();
		}

		// start animations
		_showTween.delay = 0;
		_showTween.PlayForward();

		// disable pause button
		GameObject.FindObjectOfType<MenuBar>()._pauseButton.GetComponent<UIKeyBinding>().enabled = false;
	}

	// play again flow
	public void OnPlayAgain()
	{
		TweenAlpha fadeTween = GameObject.FindObjectOfType<UIRoot>().GetComponent<SceneTransition>()._blackPanel.GetComponent<TweenAlpha>();
		fadeTween.PlayForward();

		// log replay
		string gameType = UserDataManager.instance.gameTypeString;
		Analytics.LogEvent( "Game " + gameType + " Replay " + Application.loadedLevelName);

		// perform callback just before fad finishes
		StartCoroutine( onPlayAgainCallback( fadeTween.duration ) );
	}

	// after play again button timer, perform play again callback and reset panel state
	private IEnumerator onPlayAgainCallback( float delay )
	{
		// wait for delay
		yield return new WaitForSeconds( delay );

		// tell game to retry
		if( onPlayAgain != null )
		{
			// The game resets itself before the panel is pulled back, and the fade is reversed
			// last so none of the reset can be seen.
			onPlayAgain();
		}

		// slide back off screen
		_buttonsTween.ResetToBeginning();
		_showTween.ResetToBeginning();
		_backgroundTween.ResetToBeginning();

		TweenAlpha fadeTween = GameObject.FindObjectOfType<UIRoot>().GetComponent<SceneTransition>()._blackPanel.GetComponent<TweenAlpha>();
		fadeTween.PlayReverse();
	}

	// game has completed a round, save the raw stats and animate
	public void OnStatsUpdated( int xpBase, params ScoreBonus[] multipliers )
	{
		StartCoroutine( animateResults( xpBase, multipliers ) );
	}

	// show the home screen
	public void OnPlayMoreGames()
	{
		// In the web player the page navigates away as well, but the home scene is still loaded.
		if( Application.isWebPlayer )
		{
			Application.ExternalEval( "window.location.assign(\"/the-games/\");" );
		}
		_openScene.LoadLevel();
	}

	// show the training daily challenge board
	public void OnContinueTraining()
	{
		_trainingButton.collider.enabled = false;
	}

	// page has been centered
	private void onPageCentered()
	{
		// set correct tab button highlighted
		for( int i = 0; i < _mainScrollPages.Count; ++i )
		{
			_mainScrollTabButtons[i].collider.enabled = _mainScrollCenterer.centeredObject != _mainScrollPages[i].gameObject;
		}

		// kick off page-specific animations
		if( _mainScrollTween.tweenFactor == 1 )
		{
			if( _mainScrollCenterer.centeredObject == _demographicsPanel.gameObject && !_demographicsAnimated )
			{
				_demographicsAnimated = true;

				// kick off demographics pane
				GameData gameData = UserDataManager.instance.gameData[Application.loadedLevelName];
				// _baseScore must already be set by animateResults. Demographics use the day one
				// table while the day one page is shown.
				StartCoroutine( animateBarGraph( _baseScore, _dayOnePanel.gameObject.activeSelf ? gameData.demographicsDayOne : gameData.demographics ) );
			}
			else if( _mainScrollCenterer.centeredObject == _scoreHistoryPanel.gameObject )
			{
				// show last score in score history
				if( _scoreGraphLastScoreTween != null )
				{
					StartCoroutine( animateScorePoint( _scoreGraphLastScoreTween ) );
				}
				// The score history point animates only once, because the tween reference is
				// cleared after first use.
				_scoreGraphLastScoreTween = null;
			}
			else if( _mainScrollCenterer.centeredObject == _highScorePanel.gameObject && !_highScoreAnimated )
			{
				_highScoreAnimated = true;

				// kick off score pane
				StartCoroutine( animateHighScores() );
			}
			else if( _mainScrollCenterer.centeredObject == _statBubblesGrid.gameObject && !_statBubblesAnimated )
			{
				_statBubblesAnimated = true;

				// kick off stat bubbles pane
				StartCoroutine( animateStatBubbles() );
			}
		}
	}
	
	// show results in an animated way
	private IEnumerator animateResults( int xpBase, ScoreBonus[] multipliers )
	{
        // Kept for the page handlers, the analytics log and sharing, which all read the score
        // after this call returns.
        _baseScore = xpBase;

		// don't show until ready to move
		_mainScrollTween.ResetToBeginning();

		if( _dayOnePanel.gameObject.activeSelf )
		{
			_dayOnePieSprite.fillAmount = 0;
			_dayOneBlurbLabel.text = string.Empty;
		}

		// wait for initial result splashes
		yield return new WaitForSeconds( _animationDelay );

		// play appear
		_audioPlayer.PlayOneShot( _resultsAppearClip );
		
		// if coming from a challenge, adjust layout
		if( UserDataManager.instance.currentChallenge != null )
		{
			// set up challenge panel
			_challengePanel.gameObject.SetActive( true );
			_challengePanel.alpha = 1;
			
			// determine winners/losers
			bool tied = ( xpBase == UserDataManager.instance.currentChallenge.score );
			bool won = ( xpBase > UserDataManager.instance.currentChallenge.score );
			_challengerLeft._score._text.text = xpBase.ToString( "N0" );
			_challengerRight._score._text.text = UserDataManager.instance.currentChallenge.score.ToString( "N0" );

			// set banner colors, overriding default for winner/losers
			Color savedWinnerLeft = _challengerLeft._score.bannerColor;
			Color savedLoserRight = _challengerRight._score.bannerColor;
			_challengerLeft._score.bannerColor = tied ? _challengeTiedColor : won ? savedWinnerLeft : savedLoserRight;
			_challengerRight._score.bannerColor = tied ? _challengeTiedColor : !won ? savedWinnerLeft : savedLoserRight;
			
			// reveal challengers
			_challengerLeft.show();
			_challengerRight.show();
			
			// wait for challengers to slide
			yield return new WaitForSeconds( _challengeHoldTime );

			// show result text, highlight banners
			float delay = 0.0f;
			_challengerLeft._score._heading.text = tied ? string.Empty : Localization.Get( won ? _challengeWonScoreLabel : _challengeLostScoreLabel );
			_challengerLeft._score.highlighted = !tied && won;
			delay += _challengerLeft._score.show( false );
			_challengerRight._score._heading.text = tied ? string.Empty : Localization.Get( !won ? _challengeWonScoreLabel : _challengeLostScoreLabel );
			_challengerRight._score.highlighted = !tied && !won;
			delay += _challengerRight._score.show( false );
			yield return new WaitForSeconds( delay );

			// reveal result text and color
			_challengeHeading.text = Localization.Get( tied ? _challengeTieText : won ? _challengeWonText : _challengeLostText );
			_challengeHeadingStrip.color = tied ? _challengeTiedColor : won ? savedWinnerLeft : savedLoserRight;
			foreach( UITweener tween in _challengeHeadingTweens )
			{
				tween.PlayForward();
			}
			yield return new WaitForSeconds( _challengeHoldTime );

			// animate actual score
			yield return StartCoroutine( animateBottomButtons() );
		}
		else
		{
			// get user's scores to see if user got a new highest score
			if( !_dayOnePanel.gameObject.activeSelf )
			{
				List<GameData.User.Score> recentScores = UserDataManager.instance.gameData[Application.loadedLevelName].user.recentScores();
				List<float> recentScoreChart = new List<float>();
				List<string> recentScoreLabels = new List<string>();
				float minScore = float.MaxValue;
				float maxScore = float.MinValue;

				// get recent scores for results
				foreach( GameData.User.Score recentScore in recentScores )
				{
					// don't store 0's unless they are the first score
					if( recentScore.score == 0 && recentScoreChart.Count > 0 )
					{
						continue;
					}

					// don't get too many scores
					if( recentScoreChart.Count >= 10 )
					{
						break;
					}

					// determine range of values
					minScore = Mathf.Min( minScore, recentScore.score );
					maxScore = Mathf.Max( maxScore, recentScore.score );

					// store float result for graph
					recentScoreChart.Add( (float)recentScore.score );
					recentScoreLabels.Add( string.Empty );
				}
				// Scores come newest first, so the lists are reversed to plot from oldest to
				// newest.
				recentScoreChart.Reverse();
				recentScoreLabels.Reverse();

				// if only one score store, add an intermediate score to make tween look better
				if( recentScoreChart.Count == 1 && xpBase > 0 )
				{
					recentScoreLabels.Insert( 0, string.Empty );
					recentScoreChart.Insert( 0, recentScoreChart.Count > 1 ? recentScoreChart[0] : 0 );
					minScore = recentScoreChart[0];
				}
				
				// generate fancy graph with animation
				_scoreGraph._minY = Mathf.Max( 0, Mathf.FloorToInt( (minScore - 500) / 500 ) * 500 );
				_scoreGraph._maxY = Mathf.CeilToInt( (maxScore + 500) / 500 ) * 500;
				_scoreGraph.plot( recentScoreChart, recentScoreLabels );

				// set up final point tween to bounce between second-to-last point and last point
				ChartPoint[] points = _scoreGraph.GetComponentsInChildren<ChartPoint>();
				// The last point is tweened from the position of the point before it, so there
				// must be at least two points.
				if( points.Length > 1 )
				{
					_scoreGraphLastScoreTween = points[points.Length - 1].GetComponent<TweenPosition>();
					_scoreGraphLastScoreTween.from = points[points.Length - 2].transform.localPosition;
					_scoreGraphLastScoreTween.to = _scoreGraphLastScoreTween.transform.localPosition;

					// cache tweens
					_scoreGraphLastScoreTween.GetComponentInChildren<TweenScale>().ResetToBeginning();
					_scoreGraphLastScoreTween.ResetToBeginning();
				}

				// prepare high scores
				_scoreGrid.gameObject.SetActive( true );
				foreach( ResultsPanelScoreLine line in _scoreLines )
				{
					line.gameObject.SetActive( false );
				}
				
				for( int i = 0; i < _scoreLines.Length; ++i )
				{
					_scoreLines[i].gameObject.SetActive( true );
					_scoreLines[i]._text.text = "0";
					foreach( UITweener tween in _scoreLines[i].GetComponentsInChildren<UITweener>() )
					{
						tween.ResetToBeginning();
					}
				}
			}

			// cache stat bubbles
			foreach( ResultsPanelStatBubble statBubble in _statBubbles )
			{
				statBubble.GetComponent<TweenScale>().ResetToBeginning();
			}

			// animate header
			_headingTween.PlayForward();

			// wait for half of header to slide
			yield return new WaitForSeconds( _headingTween.duration * 0.5f );
		
			// animate panel
			_mainScrollTween.PlayForward();

			// wait for panes to slide
			yield return new WaitForSeconds( _mainScrollTween.duration );
		
			if( _dayOnePanel.gameObject.activeSelf )
			{
				// calculate percentile
				float percentile = UserDataManager.instance.gameData[Application.loadedLevelName].demographicsDayOne[UserDataManager.instance.demographics.yearsOld].calculatePercentile( xpBase );
				if( xpBase == 0 )
				{
					percentile = 0.0f;
				}
				else
				{
					// make sure user isn't at 0 or 1 percentile, also helps when only a few users have played
					percentile = Mathf.Clamp( percentile, 0.001f, 0.999f );
					
					// animate counter to percentile result
					int playClip = 0;
					float et = 0;
					float percentLerp = 0;
					// The SmoothStep input et is clamped to 0..1 inside SmoothStep, so the
					// count-up lasts about one second of real time.
					while( percentLerp < percentile )
					{
						// play ticker sound effect
						if( playClip == 0 )
						{
							// The ticker plays on every fourth frame of the count-up.
							audio.PlayOneShot( _tickerClips[0] );
						}
						
						// wrap
						if( ++playClip >= 4 )
						{
							playClip = 0;
						}
						
						// animate
						percentLerp = Mathf.Clamp( Mathf.SmoothStep( 0, percentile, et ), 0, percentile );

						// wait a frame
						float time = Time.realtimeSinceStartup;
						yield return 0;
						float dt = Time.realtimeSinceStartup - time;
						// A long frame, such as a hitch or a pause, adds no time, so the animation
						// cannot jump ahead.
						if( dt > Time.maximumDeltaTime)
						{
							dt = 0;
						}
						et += dt;
						
						// show percentile
						_dayOnePieSprite.fillAmount = percentLerp;
						_dayOneBlurbLabel.text = string.Format( Localization.Get( "ResultsPanel_DayOneBlurb" ), percentLerp * 100 );
					}
				}
				
				// ensure digit stops moving
				_dayOnePieSprite.fillAmount = percentile;
				// A score of 0 uses the "_NoResults" text variant.
				_dayOneBlurbLabel.text = string.Format( Localization.Get( "ResultsPanel_DayOneBlurb" + (percentile == 0 || xpBase == 0 ? "_NoResults" : string.Empty) ), percentile * 100 );
			}
			else
			{
				// animate demographics bar graph
				yield return StartCoroutine( animateBarGraph( _baseScore, UserDataManager.instance.gameData[Application.loadedLevelName].demographics ) );
			}
			
			// show blurb and buttons
			yield return StartCoroutine( animateBottomButtons() );
		}
	}

	// show blurb, play animation, and let player interact
	private IEnumerator animateBottomButtons()
	{
		// kick off heading
		foreach( UITweener tween in _blurbTween.GetComponentsInChildren<UITweener>() )
		{
			tween.ResetToBeginning();
		}
		_blurbTween.PlayForward();

		// log game end
		string strZero = 0.ToString();
		Dictionary<string, string> params_ = new Dictionary<string, string>();
        // Stats default to "0". They are then filled by matching the bubble heading text exactly,
        // so a heading that is localized differently leaves its default in place.
        params_["Correct Answers"] = strZero;
        params_["Incorrect Answers"] = strZero;
        params_["Avg Response"] = strZero;
        params_["Num Rounds"] = strZero;
        foreach( ResultsPanelStatBubble statBubble in _statBubbles )
        {
            if( statBubble.gameObject.activeSelf )
            {
                if( statBubble._heading.text.Equals( "Correct" ) )
                    params_["Correct Answers"] = statBubble._text.text;
                if ( statBubble._heading.text.Equals( "Incorrect" ) )
                    params_["Incorrect Answers"] = statBubble._text.text;
                if ( statBubble._heading.text.Equals( "Avg Response" ) )
                    params_["Avg Response"] = statBubble._text.text;
                if ( statBubble._heading.text.Equals( "Num of Rounds" ) )
                    params_["Num Rounds"] = statBubble._text.text;
            }
        }
        GameFramework game = FindObjectOfType< GameFramework >();
        params_["Score"] = _baseScore.ToString();
        params_["Start Level"] = game.startLevel.ToString();
        params_["End Level"] = game._currentLevel.ToString();
        string strType = UserDataManager.instance.gameTypeString;
		Analytics.LogEventWithParameters( "Game " + strType + " Complete " + Application.loadedLevelName, params_ );

		// wait for blurb to finish, and then start buttons transition
		_buttonsTween.delay = _blurbTween.duration;
		_buttonsTween.PlayForward();

		// disable bottom buttons until finished
		BoxCollider[] colliders =  _buttonsTween.GetComponentsInChildren<BoxCollider>();
		foreach( BoxCollider col in colliders )
		{
			col.enabled = false;
		}
		EventDelegate enableInput = new EventDelegate( delegate()
		{
			foreach( BoxCollider col in colliders )
			{
				col.enabled = true;
			}
		});
		enableInput.oneShot = true;
		_buttonsTween.AddOnFinished( enableInput );

		// wait for buttons transition to animate in
		yield return new WaitForSeconds( _buttonsTween.duration );
	}

	// animate stat bubbles panel
	private IEnumerator animateStatBubbles()
	{
		// disable scroll while animating
		_mainScrollTween.GetComponentInChildren<UIDragScrollView>().collider.enabled = false;

		// animate stat bubbles
		foreach( ResultsPanelStatBubble statBubble in _statBubbles )
		{
			if( statBubble.gameObject.activeSelf )
			{
				statBubble.show();
			}
		}

		// wait for bubbles to show
		yield return new WaitForSeconds( _headingTween.duration * 0.5f );

		// enable scroll after animating
		_mainScrollTween.GetComponentInChildren<UIDragScrollView>().collider.enabled = true;
	}

	// show bar graph with animated count up and chord effect
	private IEnumerator animateBarGraph( int currentScore, GameData.DemographicInfo demographics )
	{
		// disable scroll while animating
		_mainScrollTween.GetComponentInChildren<UIDragScrollView>().collider.enabled = false;

		// only animate once
		_demographicsAnimated = true;

		// hide eventual "Done" blurb
		_dayOneBlurbTween.ResetToBeginning();

		// hide score
		UILabel scoreLabel = _demographicsScoreBar.GetComponentInChildren<UILabel>();
		string scoreFormat = Localization.Get( "ResultsPanel_DemographicChart_CurrentScoreLabel" );
		if( scoreLabel != null )
		{
			scoreLabel.text = string.Empty;
		}

		// set output parameters for bar graph
		int max = currentScore;
		int mean = currentScore;
		List<float> dataMean = new List<float>();
		List<float> dataMax = new List<float>();
		List<string> labels = new List<string>();
		if( demographics != null )
		{
			foreach( int age in demographics.ageGroups )
			{
				// age tick
				if( labels.Count == 0 )
				{
					labels.Add( string.Format( Localization.Get( "ResultsPanel_DemographicChart_TickFirst" ), age ) );
				}
				else if( labels.Count == demographics.ageGroups.Count - 1 )
				{
					labels.Add( string.Format( Localization.Get( "ResultsPanel_DemographicChart_TickLast" ), age ) );
				}
				else
				{
					labels.Add( string.Format( Localization.Get( "ResultsPanel_DemographicChart_Tick" ), age ) );
				}

				// bar sizes
				dataMean.Add( demographics[age].mean );
				dataMax.Add( demographics[age].max );

				// find max scale of points
				mean = Mathf.Max( mean, demographics[age].mean );
				max = Mathf.Max( max, demographics[age].max );
			}
			_demographicsBarGraph._minY = 0;
			// The top of the chart is the highest mean plus 500, rounded to a multiple of 50. For
			// example, a mean of 1234 gives Round(34.68)*50 = 1750.
			_demographicsBarGraph._maxY = Mathf.Round( (mean + 500) / 50 ) * 50;
			_demographicsBarGraph.plot( dataMean, labels, new List<string> { _demographicsBarGraph._maxY.ToString(), _demographicsBarGraph._minY.ToString() } );
		}
		
		// grab tick and point children to animate
		List<TweenHeight> pointBounces = new List<TweenHeight>();
		List<TweenScale> tickBounces = new List<TweenScale>();
		foreach( ChartTick tick in _demographicsBarGraph.GetComponentsInChildren<ChartTick>() )
		{
			TweenScale scale = tick.GetComponent<TweenScale>();
			if( scale != null )
			{
				tickBounces.Add( scale );
			}
		}
		// Clips are paired with bars in order and then sorted by bar height, so the chord rises
		// from the shortest bar to the tallest.
		List<KeyValuePair<float,AudioClip>> chordOrder = new List<KeyValuePair<float,AudioClip>>();
		for( int i = 0; i < dataMean.Count && i < _demographicBarGraphClips.Length; ++i )
		{
			chordOrder.Add( new KeyValuePair<float, AudioClip>( dataMean[i], _demographicBarGraphClips[i] ) );
		}
		chordOrder.Sort( delegate( KeyValuePair<float, AudioClip> left, KeyValuePair<float, AudioClip> right )
		{
			return left.Key.CompareTo( right.Key );
		});

		// cache tweens and set up delay
		float delay = 0;
		BarPoint[] pointsMean = _demographicsBarGraph.GetComponentsInChildren<BarPoint>();
		for( int i = 0; i < pointsMean.Length; ++i )
		{
			// prepare colors and shadow tweens
			DomainColorizer colorizer = pointsMean[i].GetComponent<DomainColorizer>();
			colorizer._useDarkerColor = i % 2 == 0;

			// cache and animate point
			TweenHeight bounce = pointsMean[i].GetComponent<TweenHeight>();
			pointBounces.Add( bounce );
			bounce.from = 0;
			bounce.to = (int)pointsMean[i].dotHeight;
			bounce.delay = delay;
			bounce.ResetToBeginning();

			// cache and animate tick
			tickBounces[i].delay = delay;
			tickBounces[i].ResetToBeginning();

			// delay until next bar
			delay += _demographicsBounceDelay;
		}

		// animate score bar to be smaller than guess
		float chartHeight = ( pointsMean.Length == 0 ? 1 : pointsMean[0].transform.parent.GetComponent<UIWidget>().height );
		// The score bar is scaled to the chart's Y range. For example, with score 875, a range of
		// 0 to 1750 and height 200, the bar is 100.
		float scoreHeight = (float)currentScore / (float)(_demographicsBarGraph._maxY - _demographicsBarGraph._minY) * chartHeight;
		// The duration shrinks in proportion to the bar's height, so the rise keeps a steady
		// speed, but it is never shorter than one bounce delay.
		_demographicsScoreBar.duration = Mathf.Max( _demographicsBounceDelay, _demographicsScoreBar.duration * scoreHeight / chartHeight );
		_demographicsScoreBar.to.y = scoreHeight;
		_demographicsScoreBar.ResetToBeginning();

		// animate bars
		foreach( TweenHeight tween in pointBounces )
		{
			tween.PlayForward();
		}
		foreach( TweenScale tween in tickBounces )
		{
			tween.PlayForward();
		}

		// play chord while bars animate
		foreach( KeyValuePair<float,AudioClip> chord in chordOrder )
		{
			yield return new WaitForSeconds( _demographicsBounceDelay );
			_audioPlayer.PlayOneShot( chord.Value );
		}

		// wait for bars to rise fully
		if( tickBounces.Count > 0 )
		{
			yield return new WaitForSeconds( tickBounces[0].duration );
		}

		// fade in score bar
		_demographicsScoreBarFade.PlayForward();
		yield return new WaitForSeconds( _demographicsScoreBarFade.duration );

		// increment score bar while scoreLabel counts up
		_audioPlayer.clip = _tickerClips[0];
		_audioPlayer.loop = true;
		_audioPlayer.Play();
		_demographicsScoreBar.PlayForward();
		while( _demographicsScoreBar.tweenFactor < 1.0f )
		{
			if( scoreLabel != null )
			{
				// The label counts up with the bar's tween progress and is clamped so it never
				// passes the final score.
				scoreLabel.text = string.Format( scoreFormat, Mathf.RoundToInt( Mathf.Clamp( currentScore * _demographicsScoreBar.tweenFactor, 0, currentScore ) ) );
			}
			yield return 0;
		}
		scoreLabel.text = string.Format( scoreFormat, currentScore );
		_audioPlayer.Stop();

		// let user know they can swipe to the next pane
		_dayOneBlurbTween.PlayForward();
		yield return new WaitForSeconds( _dayOneBlurbTween.duration );

		// reenable scroll
		_mainScrollTween.GetComponentInChildren<UIDragScrollView>().collider.enabled = true;
	}

	// animate score point on score history chart
	private IEnumerator animateScorePoint( TweenPosition tween )
	{
		// disable scroll while animating
		_mainScrollTween.GetComponentInChildren<UIDragScrollView>().collider.enabled = false;

		// slide last line to show change
		tween.PlayForward();

		// sound effect
		float clipDelay = tween.duration / (_bonusClips.Length * 0.5f);
		if( tween.to.y > tween.from.y )
		{
			// increment
			for( int i = 0; i < _bonusClips.Length / 2; ++i )
			{
				_audioPlayer.PlayOneShot( _bonusClips[i] );
				yield return new WaitForSeconds( clipDelay );
			}
		}
		else
		{
			// decrement
			for( int i = _bonusClips.Length / 2 - 1; i >= 0; --i )
			{
				_audioPlayer.PlayOneShot( _bonusClips[i] );
				yield return new WaitForSeconds( clipDelay );
			}
		}

		// enable scroll after animating
		_mainScrollTween.GetComponentInChildren<UIDragScrollView>().collider.enabled = true;
	}

	// animate high scores (4Slot style)
	private IEnumerator animateHighScores()
	{
		// disable scroll while animating
		_mainScrollTween.GetComponentInChildren<UIDragScrollView>().collider.enabled = false;

		// get high scores and last score played
		List<GameData.User.Score> scoreHistory = UserDataManager.instance.gameData[Application.loadedLevelName].user.highScores( 6 );

		// determine if this score should go in high scores or not
		int scoreCount = Mathf.Min( _scoreLines.Length, scoreHistory.Count );
		bool currentHighScore = false;
		{
			for( int i = 0; i < scoreCount; ++i )
			{
				// The current score counts as a high score if any of the shown top scores equals
				// it. An older score with the same value also matches.
				currentHighScore |= scoreHistory[i].score == _baseScore;
			}
		}

		// make sure to show the last line at some point, or indicate that no score was added if the user quit immediately
		int currentScoreIndex = scoreCount - 1;
		if( _baseScore == 0 )
		{
			currentScoreIndex = -1;
		}

		// show lines that will have a score inserted after a delay if the score is truly a high score
		for( int i = 0; i < scoreCount; ++i )
		{
			// The last match wins, so equal scores mark the lowest-ranked equal slot.
			if( scoreHistory[i].score == _baseScore )
			{
				currentScoreIndex = i;
			}
		}
		
		// prepare list of required lines because it is reversed
		List<ResultsPanelScoreLine> scoreLines = new List<ResultsPanelScoreLine>();

		// prepare lines
		for( int i = 0; i < _scoreLines.Length; ++i )
		{
			ResultsPanelScoreLine line = _scoreLines[i];
			scoreLines.Add( line );

			// don't localize the ------
			if( !currentHighScore && currentScoreIndex == i )
			{
				line._heading.text = string.Empty;
			}
			else
			{
				// ensure rank tag is localized
				line._heading.GetComponent<UILocalize>().enabled = false;
				line._heading.GetComponent<UILocalize>().enabled = true;
			}
			
			// fill out score lines with blank lines
			if( i < scoreHistory.Count || i == currentScoreIndex )
			{
				line.bannerColor = DomainColorizer.domainColorsDark[UserDataManager.instance.gameData[Application.loadedLevelName].primaryDomain];
				// When currentScoreIndex goes past the history, _baseScore>0 keeps the code from
				// reading scoreHistory out of range.
				line._text.text = ( i == currentScoreIndex && _baseScore > 0 ? _baseScore : scoreHistory[i].score ).ToString( "N0" );

				// size the new score appropriately for emphasis
				line._text.fontSize = (i == currentScoreIndex) ? _currentScoreFontSize : _highScoresFontSize;
				
				// highlight new score in a central color
				line._text.color = ( i == currentScoreIndex ) ? _currentScoreColor : _highScoreColor;
				line.highlighted = i == currentScoreIndex;
			}
			else
			{
				line.bannerColor = DomainColorizer.domainColors[UserDataManager.instance.gameData[Application.loadedLevelName].primaryDomain];
				line._text.text = "------";
			}
		}

		// kick off currentHighScore and entering animations
		int clip = 0;
		ResultsPanelScoreLine currentScoreLine = null;
		if( currentScoreIndex >= 0 ) // don't animate anything for empty high scores
		{
			// put pumping arrows next to new score
			_highScoreArrows.transform.parent = scoreLines[currentScoreIndex].transform;
			_highScoreArrows.transform.localPosition = Vector3.zero;

			// Each line that is revealed takes the next chord clip. This assumes there are at
			// least as many clips as score lines.
			scoreLines[currentScoreIndex].GetComponent<UIPlaySound>().audioClip = _demographicBarGraphClips[clip++];
			scoreLines[currentScoreIndex].bannerColor = DomainColorizer.domainColorsLight[UserDataManager.instance.gameData[Application.loadedLevelName].primaryDomain];
			yield return new WaitForSeconds( scoreLines[currentScoreIndex].show( true ) + _animationDelay );
		}

		// animate other eventual score
		foreach( ResultsPanelScoreLine scoreLine in _scoreLines )
		{
			if( scoreLine == null )
			{
				continue;
			}
			if( !scoreLines.Contains( scoreLine ) && scoreLine != _scoreLines[_scoreLines.Length - 1] )
			{
				scoreLine.gameObject.SetActive( true );
				scoreLine._text.text = "------";
			}
			if( currentScoreIndex < 0 || scoreLine != scoreLines[currentScoreIndex] )
			{
				scoreLine.show( false );
				scoreLine.GetComponent<UIPlaySound>().audioClip = _demographicBarGraphClips[clip++];
			}
			else if( currentScoreIndex > 0 && scoreLine == scoreLines[currentScoreIndex] )
			{
				int prevScoreIndex = currentScoreIndex - 1;
				if( prevScoreIndex >= 0 )
				{
					TweenScale scaleTween = scoreLines[prevScoreIndex].GetComponent<TweenScale>();
					EventDelegate bounce = new EventDelegate( scoreLine, "bounce" );
					scaleTween.AddOnFinished( bounce );
				}
			}
		}

		// reenable scroll
		_mainScrollTween.GetComponentInChildren<UIDragScrollView>().collider.enabled = true;
	}

	// show different panel depending on which button was clicked
	public void onBrainClicked( GameObject target )
	{
		// disable all other buttons while animating
		foreach( Collider collider in _resultsButtonsGrid.GetComponentsInChildren<Collider>() )
		{
			// Opening the science panel turns off every results button. Any other target turns
			// them back on.
			collider.enabled = ( target != _scienceButton.gameObject );
		}

		// show science panel
		if( target == _scienceButton.gameObject )
		{
			// show explainer
			_scienceTween.gameObject.SetActive( true );
			_scienceTween.PlayForward();
		}
	}

	// show facebook error dialog
	protected override void showError( string text, string buttonText = null )
	{
		_errorDialogLabel.text = Localization.Get( text );
		_errorDialogTween.ResetToBeginning();
		_errorDialogTween.PlayForward();
	}

	// show ok/cancel facebook dialog
	protected override void showConfirmConnect()
	{
		_confirmConnectDialogTween.PlayForward();
	}

	// confirming dialog overridden to do something after
	public override void onAcceptConnectToFacebook()
	{
		base.onAcceptConnectToFacebook();

		// fire the cached event to send the challenge
		if( _connectToFacebookMode == ConnectToFacebookMode.SendChallenge )
		{
			onSendChallenge();
		}
		else if( _connectToFacebookMode == ConnectToFacebookMode.ShareScore )
		{
			onShareScore();
		}
		_connectToFacebookMode = ConnectToFacebookMode.None;
	}

	// share score via facebook
	public void onShareScore()
	{
		// don't run unless there is an internet connections
		if( Application.internetReachability == NetworkReachability.NotReachable )
		{
			showError( _networkOfflineMessage );
			return;
		}

		// set mode to return to
		_connectToFacebookMode = ConnectToFacebookMode.ShareScore;

		// link account if not already and rerun function
		if( !FB.IsInitialized )
		{
			FB.Init( delegate()
			{
				
				FB.Login( "email,user_friends", delegate( FBResult loginResult )
				{
					// make sure the access token was provided
					if( !FB.IsLoggedIn || string.IsNullOrEmpty( FB.AccessToken ) || FB.AccessToken == "NOT_USED_ON_IOS_FACEBOOK" )
					{
						showFacebookError( loginResult );
					}
					else
					{
						// link account
						StartCoroutine( linkAccountRunner() );
					}
				});
			});
			return;
		}
		else if( !FB.IsLoggedIn )
		{
			FB.Login( "email,user_friends", delegate( FBResult loginResult )
			{
				// make sure the access token was provided
				if( !FB.IsLoggedIn || string.IsNullOrEmpty( FB.AccessToken ) || FB.AccessToken == "NOT_USED_ON_IOS_FACEBOOK" )
				{
					showFacebookError( loginResult );
				}
				else
				{
					// link account
					StartCoroutine( linkAccountRunner() );
				}
			});
			return;
		}
		
		// find game name
		string gameName = Application.loadedLevelName;
		foreach( GameNameLocalizer localizer in GetComponentsInChildren<GameNameLocalizer>() )
		{
			// Only a localizer whose format is the bare key shows the plain game name.
			if( localizer._keyFormat == "{0}" )
			{
				gameName = localizer.GetComponent<UILabel>().text;
			}
		}

		// share game using feed dialog
		string title = Localization.Get( "Facebook_ShareFriends_DialogHeading" );
		string message = string.Format( Localization.Get( "Facebook_ShareFriends_Message" ), _baseScore, gameName );

		// show dialogue
		JSONClass data = new JSONClass();
		data.Add( "game", Application.loadedLevelName );
		data.Add( "level", GameObject.FindObjectOfType<GameFramework>().startLevel.ToString() );
		data.Add( "score", _baseScore.ToString() );
		FB.Feed(
			toId: string.Empty,
			link: UserDataManager.instance.serverURL,
			linkName: gameName,
			linkCaption: title,
			linkDescription: message,
			picture: UserDataManager.instance.gameData[Application.loadedLevelName].webThumbnail,
			mediaSource: string.Empty,
			actionName: string.Empty,
			actionLink: string.Empty,
			reference: string.Empty,
			properties: null,
			callback: delegate( FBResult result )
			{
				if( !string.IsNullOrEmpty( result.Error ) )
				{
					// handle error from the API
				}
				else
				{
					// store sent targets
					onShareSent( result.Text );
				}
			});

		// log share
		Dictionary<string, string> logParams = new Dictionary<string, string>();
		logParams["Level"] = GameObject.FindObjectOfType<GameFramework>().startLevel.ToString();
		logParams["Score"] = _baseScore.ToString();
		string gameType = UserDataManager.instance.gameTypeString;
		Analytics.LogEventWithParameters( "Game " + gameType + " Share_Score " + Application.loadedLevelName, logParams );
	}

	// challenge friends via facebook
	public void onSendChallenge()
	{
		// don't run unless there is an internet connections
		if( Application.internetReachability == NetworkReachability.NotReachable )
		{
			showError( _networkOfflineMessage );
			return;
		}

		// set mode to return to
		_connectToFacebookMode = ConnectToFacebookMode.SendChallenge;

		// link account if not already and rerun function
		if( !FB.IsInitialized )
		{
			FB.Init( delegate()
			{
				FB.Login( "email,user_friends", delegate( FBResult loginResult )
				{
					// make sure the access token was provided
					if( !FB.IsLoggedIn || string.IsNullOrEmpty( FB.AccessToken ) || FB.AccessToken == "NOT_USED_ON_IOS_FACEBOOK" )
					{
						showFacebookError( loginResult );
					}
					else
					{
						// link account
						StartCoroutine( linkAccountRunner() );
					}
				});
			});
			return;
		}
		if( !FB.IsLoggedIn )
		{
			FB.Login( "email,user_friends", delegate( FBResult loginResult )
			{
				// make sure the access token was provided
				if( !FB.IsLoggedIn || string.IsNullOrEmpty( FB.AccessToken ) || FB.AccessToken == "NOT_USED_ON_IOS_FACEBOOK" )
				{
					showFacebookError( loginResult );
				}
				else
				{
					// link account
					StartCoroutine( linkAccountRunner() );
				}
			});
			return;
		}

		// find game name
		string gameName = Application.loadedLevelName;
		foreach( GameNameLocalizer localizer in GetComponentsInChildren<GameNameLocalizer>() )
		{
			if( localizer._keyFormat == "{0}" )
			{
				gameName = localizer.GetComponent<UILabel>().text;
			}
		}

		// share game via app requests
		string title = Localization.Get( "Facebook_ChallengeFriends_DialogHeading" );
		string message = string.Format( Localization.Get( "Facebook_ChallengeFriends_Message" ), _baseScore, gameName );

		// show dialogue
		JSONClass data = new JSONClass();
		data.Add( "game", Application.loadedLevelName );
		data.Add( "level", GameObject.FindObjectOfType<GameFramework>().startLevel.ToString() );
		data.Add( "score", _baseScore.ToString() );
		FB.AppRequest(
			message: message,
			suggestedTo: null,
			filters: null,
			excludeIds: _challengedFriends.ToArray(),
			maxRecipients: 50,
			data: data.ToString(),
			title: title,
			callback: delegate( FBResult result )
			{
				if( !string.IsNullOrEmpty( result.Error ) )
				{
					// handle error from the API
				}
				else
				{
					// store sent targets
					onChallengeSent( result.Text );
				}
			});

		// log challenge
		Dictionary<string,string> logParams = new Dictionary<string, string>();
		logParams["Level"] = GameObject.FindObjectOfType<GameFramework>().startLevel.ToString();
		logParams["Score"] = _baseScore.ToString();
		string gameType = UserDataManager.instance.gameTypeString;
		Analytics.LogEventWithParameters( "Game " + gameType + " Send_Challenge " + Application.loadedLevelName, logParams );
	}

	// exclude friends from future challenges
	private void onShareSent( string result )
	{
		// decode
		result = result.Replace( "%5B", "[" ).Replace( "%5D", "]" );

		// split url arguments
		string[] urlArgs = result.Split( '&' );
		foreach( string arg in urlArgs )
		{
			// only want 'to' arguments
			if( !arg.StartsWith( "to" ) )
			{
				continue;
			}

			// split key value
			string[] kvp = arg.Split( '=' );
			// Each recipient is stored once and passed as excludeIds, so the same friend is not
			// challenged again while this panel exists.
			string value = kvp[1];

			// store to ignore
			if( !_challengedFriends.Contains( value ) )
			{
				_challengedFriends.Add( value );
			}
		}
		
		// log share
		Dictionary<string, string> logParams = new Dictionary<string, string>();
		logParams["Level"] = GameObject.FindObjectOfType<GameFramework>().startLevel.ToString();
		logParams["Score"] = _baseScore.ToString();
		logParams["Receivers"] = result;
		string gameType = UserDataManager.instance.gameTypeString;
		Analytics.LogEventWithParameters( "Game " + gameType + " Share_Sent " + Application.loadedLevelName, logParams );
	}

	// exclude friends from future challenges
	private void onChallengeSent( string result, bool wasResult = false )
	{
		// skip processing if the request was answered already
		if( wasResult )
		{
			return;
		}

		// decode
		result = result.Replace( "%5B", "[" ).Replace( "%5D", "]" );
		
		// split url arguments
		string[] urlArgs = result.Split( '&' );
		foreach( string arg in urlArgs )
		{
			// only want 'to' arguments
			if( !arg.StartsWith( "to" ) )
			{
				continue;
			}
			
			// split key value
			string[] kvp = arg.Split( '=' );
			string value = kvp[1];
			
			// store to ignore
			if( !_challengedFriends.Contains( value ) )
			{
				_challengedFriends.Add( value );
			}
		}

		// log challenge sent
		Dictionary<string,string> logParams = new Dictionary<string, string>();
		logParams["Level"] = GameObject.FindObjectOfType<GameFramework>().startLevel.ToString();
		logParams["Score"] = _baseScore.ToString();
		Analytics.LogEventWithParameters( "Game " + UserDataManager.instance.gameTypeString + " Challenge_Sent " + Application.loadedLevelName, logParams );
	}

	//***** ratings callbacks

	// toggle rateButton clicked
	public void onRateButtonClicked( GameObject obj )
	{
		UIToggle toggle = obj.GetComponent<UIToggle>();
		if( toggle.value )
		{
			// The toggle's GameObject name must be the numeric rating.
			_rateGameRating = int.Parse( obj.name );
		}
	}
	// set the rating (1-7) and show message
	public void onRateSubmitClicked()
	{
		// set the rating for later
		UserDataManager.instance.gameData[Application.loadedLevelName].user.rating = _rateGameRating;
		UserDataManager.instance.saveGameData( Application.loadedLevelName );

		// log rating
		Dictionary<string, string> logParams = new Dictionary<string, string>();
		logParams["Score"] = _rateGameRating.ToString();
		Analytics.LogEventWithParameters( "Game " + UserDataManager.instance.gameTypeString + " Rating " + Application.loadedLevelName, logParams );

		// show ok message for X seconds
		_rateGameMessageTween.PlayReverse();
		_rateGameFeedbackTween.PlayForward();

		// hide rating panel
		_rateGamePopupTween.delay = _rateGameFeedbackTime;
		_rateGamePopupTween.PlayReverse();

		// resume buttons
		_buttonsTween.delay += _rateGameFeedbackTime;
		_buttonsTween.PlayForward();
	}
	// skip rating the game
	public void onRateButtonSkipped()
	{
		// resume buttons
		_buttonsTween.delay = 0;
		_buttonsTween.PlayForward();

		// log skip
		Analytics.LogEvent( "Game " + UserDataManager.instance.gameTypeString + " Rating_Skip " + Application.loadedLevelName );
	}
}
