/*
 * Builds one menu tile per entry in the user's game data and sorts the tiles into locked and
 * unlocked grids under a scrollable parent grid. When the menu tracker reports welcome data,
 * SetupGameButtons creates the tiles once and sets a flag. Update then does the filtering and
 * placement on the next frame and hides the spinner. Domain toggles and the two Display methods
 * change the shared filter state (_currentDomain, _selectingNewGame) and rewrite the tiles' click
 * handlers, then ask for the same deferred evaluation or reposition directly. Training mode hides
 * games already scheduled or completed today and makes a click write the choice into today's first
 * slot.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

public class GamesPanel : MonoBehaviour {
    public PaddedGrid _grid;
    public PaddedGrid _lockedGamesGrid;
    public PaddedGrid _unlockedGamesGrid;
    public UISprite _divider;
    /// <summary>
    /// Alpha tween on _grid, rewound in Start and played forward once welcome data has been
    /// handled, so the tiles fade in.
    /// </summary>
    TweenAlpha _gridTween;
    public GameObject _spinner;

    /// <summary>
    /// Tiles keyed by game name; created only by SetupGameButtons and reused afterwards, with their
    /// click handlers rewritten for each mode.
    /// </summary>
    Dictionary<string, MenuGameButton> _gameButtons;

    float _buttonWidth;
    float _buttonHeight;
    float _panelWidth;

    public GameLaunchPanel gamesLaunchPanel;

    public DailyTraining dailyTraining;

    public GameObject filterButtonContainer;

    PanelManager _panelManager;
    Panel _gamesPanel;
    DomainCategory _currentDomain;
    /// <summary>
    /// Set whenever filters or data change; Update consumes it once, so several changes in one
    /// frame cost a single evaluation.
    /// </summary>
    bool _needsEvaluate;
    /// <summary>
    /// True while the panel is picking a training game; it hides games already in today's scheduled
    /// or completed lists.
    /// </summary>
    bool _selectingNewGame;
    public bool SelectingNewGame {
        get {
            return _selectingNewGame;
        }
    }

    UIToggle _startToggle;
    UIToggle[] _toggles;

    /// <summary>
    /// Turns the collider of every created tile on or off, which blocks or restores taps without
    /// hiding the tiles.
    /// </summary>
    public bool allowInput {
        set {
            foreach (MenuGameButton button in _gameButtons.Values) {
                button.collider.enabled = value;
            }
        }
    }

    void Start() {
        _panelManager = FindObjectOfType<PanelManager>();
        _gamesPanel = GetComponent<Panel>();

        _gridTween = _grid.GetComponent<TweenAlpha>();
        _gridTween.ResetToBeginning();

        _panelWidth = GetComponent<UIWidget>().width;

		// The spinner stays visible until Update finishes its first evaluation.
		_spinner.gameObject.SetActive(true);
        MenuUserDataTracker menuTracker = FindObjectOfType<MenuUserDataTracker>();
        menuTracker.onWelcomeDataReceieved += evaluateUnlockedGames;
        // Runs after the data handler, so the grid repositions and the scroll view resets only
        // once the tiles exist; then the fade-in starts.
        menuTracker.onWelcomeDataReceievedLateUpdate += () => {
            _grid.repositionNow = true;
            _grid.GetComponent<UIScrollView>().ResetPosition();
            _gridTween.PlayForward();
        };

        _selectingNewGame = false;
        
        // Only toggles in group 40 belong to the filter row; Single throws unless exactly one of
        // them starts active, and that toggle is the one toggleStart restores.
        _toggles = GetComponentsInChildren<UIToggle>().Where(toggle => toggle.group == 40).ToArray();
        _startToggle = _toggles.Single(toggle => toggle.startsActive);
    }
    /// <summary>
    /// Switches the filter row back to its starting toggle by turning every other toggle off.
    /// </summary>
    void toggleStart() {
        foreach (UIToggle toggle in _toggles) {
            toggle.Set(toggle == _startToggle);
        }
    }

    void evaluateUnlockedGames() {
        SetupGameButtons();
        _needsEvaluate = true;
    }

    /// <summary>
    /// Creates tiles only when none exist yet; if game data is still empty the dictionary stays
    /// empty and Update retries once keys appear.
    /// </summary>
    void SetupGameButtons() {
        if (_gameButtons == null || _gameButtons.Count == 0) {
            _gameButtons = new Dictionary<string, MenuGameButton>();
            GameObject buttonPrefab = Resources.Load<GameObject>("mainMenu/menu game tile");
            UIWidget widget = buttonPrefab.GetComponent<UIWidget>();
            _buttonWidth = widget.width;
            _buttonHeight = widget.height;
            // Fits as many tile widths as the panel allows and splits the leftover width into
            // padding. Example: a panel of 1000 and a tile of 300 give 3 columns, ceil(100 / 3) =
            // 34, halved to 17.
            int numberOfColumns = Mathf.FloorToInt(_panelWidth / _buttonWidth);
            float padding = Mathf.Ceil((_panelWidth - (numberOfColumns * _buttonWidth)) / numberOfColumns) * 0.5f;
            // With one column or fewer, the prefab widget is anchored to the grid's edges, tiles
            // take the full panel width, and both grids stack vertically with no line limit.
            if (numberOfColumns <= 1) {
                padding = -4f;
                widget.leftAnchor.target = _grid.transform;
                widget.leftAnchor.absolute = 0;
                widget.rightAnchor.target = _grid.transform;
                widget.rightAnchor.absolute = 0;
                _buttonWidth = _panelWidth;
                _lockedGamesGrid.arrangement = UIGrid.Arrangement.Vertical;
                _unlockedGamesGrid.arrangement = UIGrid.Arrangement.Vertical;
                _unlockedGamesGrid.maxPerLine = 0;
                _lockedGamesGrid.maxPerLine = 0;
            } else {
                _lockedGamesGrid.arrangement = UIGrid.Arrangement.Horizontal;
                _unlockedGamesGrid.arrangement = UIGrid.Arrangement.Horizontal;
                _unlockedGamesGrid.maxPerLine = numberOfColumns;
                _lockedGamesGrid.maxPerLine = numberOfColumns;
            }
            _lockedGamesGrid._cellPadding = padding;
            _lockedGamesGrid.cellWidth = _buttonWidth;
            _lockedGamesGrid.cellHeight = _buttonHeight;
            _unlockedGamesGrid._cellPadding = padding;
            _unlockedGamesGrid.cellWidth = _buttonWidth;
            _unlockedGamesGrid.cellHeight = _buttonHeight;
            _lockedGamesGrid.GetComponent<UIWidget>().width = (int)_panelWidth;
            _unlockedGamesGrid.GetComponent<UIWidget>().width = (int)_panelWidth;

            foreach (string gameName in UserDataManager.instance.gameData.Keys) {
                MenuGameButton button = NGUITools.AddChild(_grid.gameObject, buttonPrefab).GetComponent<MenuGameButton>();
                // Start is sent right away so the tile initialises before Update assigns its level
                // and lock state.
                button.SendMessage("Start");
                _gameButtons.Add(gameName, button);

                // Lets a drag on a tile scroll the parent grid instead of being swallowed by the
                // tile.
                UIDragScrollView dsv = NGUITools.AddMissingComponent<UIDragScrollView>(button.gameObject);
                dsv.scrollView = _grid.GetComponent<UIScrollView>();

                PanelButton panelButton = NGUITools.AddMissingComponent<PanelButton>(button.gameObject);
                panelButton.transition = gamesLaunchPanel.GetComponent<Panel>();
                panelButton.goToPrevious = false;

                UIEventTrigger eventTrigger = NGUITools.AddMissingComponent<UIEventTrigger>(button.gameObject);
                // Handlers are cleared first so a tile never keeps actions from another mode; the
                // transition is added before the launch panel preview.
                eventTrigger.onClick.Clear();
                eventTrigger.onClick.Add(new EventDelegate(delegate() {
                    _panelManager.Transition(panelButton);
                }));
                eventTrigger.onClick.Add(new EventDelegate(delegate() {
                    gamesLaunchPanel.Preview(button.gameObject);
                }));
            }
        }
    }

    void Update() {
        if (_needsEvaluate) {
            // Rebuilds the tiles if they were set up before any game data arrived.
            if (UserDataManager.instance.gameData.Keys.Count > 0 && _gameButtons.Count == 0) {
                SetupGameButtons();
            }

			UIScrollView scrollView = _grid.GetComponent<UIScrollView>();
            scrollView.ResetPosition();

            foreach (string gameName in UserDataManager.instance.gameData.Keys) {
                MenuGameButton button = _gameButtons.ContainsKey(gameName) ? _gameButtons[gameName] : null;
                if (button == null) { continue; }
                GameData games = UserDataManager.instance.gameData[gameName];

                bool meetsCriteria = true;
                // In training mode, games already scheduled or completed today are filtered out on
                // top of the domain filter.
                if (_selectingNewGame) {
                    meetsCriteria = !UserDataManager.instance.todaysGames.Contains(gameName) && !UserDataManager.instance.todaysCompletedGames.Contains(gameName);
                }

                // A tile is shown when no domain is selected or its game's primary domain matches,
                // and it also meets the training criterion.
                button.gameObject.SetActive((_currentDomain == DomainCategory.None || _currentDomain == games.primaryDomain) && meetsCriteria);
                if (!button.gameObject.activeSelf) { continue; }

                bool unlocked = !games.user.locked;
                // GameIsUnlocked decides the parent grid, and that parent change decides which
                // section the tile is listed in.
                bool isUnlocked = UserDataManager.instance.GameIsUnlocked(gameName);
                button.transform.parent = isUnlocked ? _unlockedGamesGrid.transform : _lockedGamesGrid.transform;
                button.levelToLoad = gameName;
                button.name = button.gameName;
                button.locked = !isUnlocked;
                // Only unlocked tiles can be excluded: color-blind users lose games flagged for
                // color blindness, and users not fluent in English lose Language-domain games.
                button.excluded = !button.locked && (((UserDataManager.instance.isColorBlind && games.isColorBlind)) ||
                    ((!UserDataManager.instance.isFluentInEnglish && games.primaryDomain == DomainCategory.Language)));
            }

            // The divider between the two sections is hidden when UserDataManager reports
            // isUnlocked.
            if (UserDataManager.instance.isUnlocked) {
                _divider.gameObject.SetActive(false);
            } else {
                _divider.gameObject.SetActive(true);
            }

            // The locked grid is laid out and hidden when it has no children, before the parent
            // grid lays out both sections and the scroll view resets its position.
            _lockedGamesGrid.Reposition();
            _lockedGamesGrid.gameObject.SetActive(_lockedGamesGrid.GetChildList().Count > 0);
            _unlockedGamesGrid.Reposition();

			_spinner.gameObject.SetActive(false);
			_grid.Reposition();
			scrollView.ResetPosition();
            _needsEvaluate = false;
        }
    }

    /// <summary>
    /// Leaves training mode, restoring the starting filter toggle if training was active. For
    /// subscribers it then rewires every tile to preview in the launch panel. Evaluation follows
    /// whenever tiles exist.
    /// </summary>
    public void DisplayAvailableGames()
    {
        if (_selectingNewGame)
        {
            toggleStart();
        }
        _selectingNewGame = false;
        
        if (_gameButtons == null) { return; }
        if (UserDataManager.instance.isSubscriber)
        {
            foreach (string gameName in UserDataManager.instance.gameData.Keys)
            {
                MenuGameButton button = _gameButtons.ContainsKey(gameName) ? _gameButtons[gameName] : null;
                if (button == null) { continue; }

                PanelButton panelButton = NGUITools.AddMissingComponent<PanelButton>(button.gameObject);
                panelButton.transition = gamesLaunchPanel.GetComponent<Panel>();
                panelButton.goToPrevious = false;

                UIEventTrigger eventTrigger = NGUITools.AddMissingComponent<UIEventTrigger>(button.gameObject);
                eventTrigger.onClick.Clear();
                eventTrigger.onClick.Add(new EventDelegate(delegate ()
                {
                    _panelManager.Transition(panelButton);
                }));
                eventTrigger.onClick.Add(new EventDelegate(delegate ()
                {
                    gamesLaunchPanel.Preview(button.gameObject);
                }));
            }
            // Re-applies the panel's stored title.
            _gamesPanel.ChangeTitle(_gamesPanel.title);
        }
        evaluateUnlockedGames();
    }

    /// <summary>
    /// Enters training-game selection: a click on a tile transitions with goToPrevious set, shows
    /// the training preview, writes the game into slot 0 of todaysGames, saves, and refreshes the
    /// daily star.
    /// </summary>
    public void DisplayAvailableTrainingGames()
    {
        _selectingNewGame = true;

        foreach (KeyValuePair<string, MenuGameButton> kvp in _gameButtons)
        {
            MenuGameButton button = kvp.Value;
            string gameName = kvp.Key;
            PanelButton panelButton = button.GetComponent<PanelButton>();
            panelButton.goToPrevious = true;

            UIEventTrigger eventTrigger = button.GetComponent<UIEventTrigger>();
            eventTrigger.onClick.Clear();
            eventTrigger.onClick.Add(new EventDelegate(delegate () {
                _panelManager.Transition(panelButton);
            }));
            eventTrigger.onClick.Add(new EventDelegate(delegate () {
                gamesLaunchPanel.TrainingPreview(button.levelToLoad);
            }));
            eventTrigger.onClick.Add(new EventDelegate(delegate () {
                UserDataManager.instance.todaysGames[0] = gameName;
                UserDataManager.instance.saveOfflineData();
                dailyTraining.DailyTrainingStar.updateSegments();
            }));

            // Tiles are hidden here directly rather than through Update, so no domain filter
            // applies; toggleStart then returns the filter row to its starting toggle.
            bool meetsCriteria = !UserDataManager.instance.todaysGames.Contains(gameName)
                && !UserDataManager.instance.todaysCompletedGames.Contains(gameName);
            button.gameObject.SetActive(meetsCriteria);
        }
        _unlockedGamesGrid.Reposition();
        _lockedGamesGrid.Reposition();
        _grid.repositionNow = true;
        toggleStart();
    }

    /// <summary>
    /// Called by a filter toggle. If no toggle in its group is on, the filter clears to None. If
    /// this toggle is on, its GamesListFilter category becomes the filter. A toggle turning off
    /// while another is on leaves the filter as the other set it.
    /// </summary>
    public void onFilterByDomain(UIToggle toggle) {
        bool anyOn = false;
        foreach (UIToggle other in UIToggle.list) {
            if (other.group == toggle.group) {
                anyOn |= other.value;
            }
        }
        if (anyOn == false) {
            _currentDomain = DomainCategory.None;
        } else if (toggle.value == true) {
            _currentDomain = toggle.GetComponent<GamesListFilter>()._category;
        }
        if (_gameButtons == null) { return; }
        evaluateUnlockedGames();
    }

    /// <summary>
    /// Recomputes only the excluded flag, using the same rules as Update, without moving or hiding
    /// any tile.
    /// </summary>
    public void UpdateButtons() {
        if (_gameButtons == null) { return; }
        foreach (KeyValuePair<string, MenuGameButton> kvp in _gameButtons) {
            MenuGameButton button = kvp.Value;
            string gameName = kvp.Key;
            GameData games = UserDataManager.instance.gameData[gameName];
            button.excluded = !button.locked && (((UserDataManager.instance.isColorBlind && games.isColorBlind)) ||
                ((!UserDataManager.instance.isFluentInEnglish && games.primaryDomain == DomainCategory.Language)));
        }
    }
}
