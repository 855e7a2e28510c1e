/*
 * Runs navigation between menu panels. A switch hides the current panel, whose onHidden event
 * deactivates it and displays the next one, and that panel's onDisplayed event re-enables input.
 * _isTransitioning blocks new requests from the moment one starts until EnableInputWhenDisplayed
 * clears it, and a stack of visited panels backs the previous-panel buttons. The first request
 * with no current panel goes through SetStartPanel instead. Update maps Escape to the training
 * panel or a quit dialog, and resuming the app reloads the scene when user data calls for a reset.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Facebook.MiniJSON;
using System;

public class PanelManager : MonoBehaviour {

    public const float TRANSITION_DURATION = 0.25f;

    public Panel CurrentPanel {
        get { return _currentPanel; }
    }

    private Panel _previousPanel;
    private Panel _currentPanel;

    /// <summary>
    /// Every panel the manager knows; membership decides whether callbacks still need attaching.
    /// </summary>
    private List<Panel> _panels = new List<Panel>();
    /// <summary>
    /// Name lookup for FindPanel; when two panels share a name, the first one registered keeps it.
    /// </summary>
    private Dictionary<string, Panel> _nameToPanel = new Dictionary<string, Panel>();
	/// <summary>
	/// Forward moves push the new panel and back buttons pop. TransitionToPanel only pushes, so the
	/// stack grows with each forward move made through it.
	/// </summary>
	private Stack<Panel> _panelStack = new Stack<Panel>();
    
    /// <summary>
    /// Set when a transition starts and cleared by EnableInputWhenDisplayed; while it is set,
    /// further requests are dropped.
    /// </summary>
    private bool _isTransitioning = false;

    public Panel _trainingPanel;
    public Panel[] _mainPanels;

    private PopupDialog _popupDialog;

    void Start() {
        _isTransitioning = false;

        _popupDialog = FindObjectOfType<PopupDialog>();
    }

    /// <summary>
    /// Remembers the panel and attaches a delegates to be notified to hide or show the panel
    /// </summary>
    public void RegisterPanel(Panel panel) {

        if (!_panels.Contains(panel)) {

            if (!_nameToPanel.ContainsKey(panel.name))
            {
                _nameToPanel.Add( panel.name, panel );
            }

            UIWidget widget = panel.GetComponent<UIWidget>();
            if (widget != null) {
                // Starts fully transparent so a newly registered panel stays invisible until it is
                // displayed.
                widget.alpha = 0;
            }

            panel.onHidden += DisplayNextWhenHidden;
            panel.onDisplayed += EnableInputWhenDisplayed;
            _panels.Add( panel );
        }
    }

    public Panel FindPanel( string panelName )
    {
        if (_nameToPanel.ContainsKey(panelName))
        {
            return _nameToPanel[panelName];
        }
        return null;
    }

   /// <summary>
   /// Used only when no panel is current; the lock stays set until the start panel's onDisplayed
   /// arrives. Once welcome data is received, every other panel and its title are deactivated.
   /// </summary>
   private void SetStartPanel(Panel panel) {
      panel.gameObject.SetActive( true );
      _currentPanel = panel;
      _panelStack.Push(_currentPanel);
      _currentPanel.Display(true);

      var tracker = FindObjectOfType<MenuUserDataTracker>();
      tracker.onWelcomeDataReceieved += () => {
         foreach (var derp in _panels.Except(new Panel[]{ _currentPanel })) {
            derp.gameObject.SetActive(false);
            if (derp.title != null) {
               derp.title.gameObject.SetActive(false);
               // Buttons listed on the current panel's title are spared, so a button object shared
               // between titles stays visible.
               var derpPanelButtons = _currentPanel.title != null ? _currentPanel.title.buttons.ToList() : new List<GameObject>();
               foreach( var button in derp.title.buttons.Except( derpPanelButtons )) {
                  button.SetActive(false);
               }
            }
         }
      };
   }

    public void AddPanel(Panel panel) {
        if (panel != null && !_panels.Contains(panel)) {
            _panels.Add( panel );
            // Added without onHidden or onDisplayed callbacks, and active only if it is already
            // current.
            panel.gameObject.SetActive( panel == _currentPanel );
        }
    }

    public void RemovePanel(Panel panel) {
        if (panel != null && _panels.Contains(panel)) {
            _panels.Remove( panel );
        }
    }

    public void TransitionToPanel(Panel panel) {
        // A null target hides the current panel and leaves no panel current; the lock is not
        // taken, and DisplayNextWhenHidden then has nothing to display.
        if (panel == null && _currentPanel != null) {
            _currentPanel.Hide();
            _currentPanel = null;
            return;
        }

        if (_isTransitioning) { return; }
        _isTransitioning = true;

        if (_currentPanel == null) {
            SetStartPanel(panel);
            return;
        }

        if (!_panels.Contains( panel )) {
            _panels.Add( panel );
            // A panel that has not registered itself yet gets the callbacks here, even when it
            // already has other listeners; registered panels keep theirs.
            panel.onHidden += this.DisplayNextWhenHidden;
            panel.onDisplayed += this.EnableInputWhenDisplayed;
        }

        if (panel == _currentPanel) {
            // Choosing the panel that is already current just releases the lock and enables its
            // input.
            EnableInputWhenDisplayed();
            return;
        }
        else {
            if (panel == null) { return; }
            // Hide starts the chain: its onHidden runs DisplayNextWhenHidden, which shows
            // _currentPanel, so _currentPanel must be updated before Hide is called.
            _previousPanel = _currentPanel;
            _currentPanel = panel;
			_panelStack.Push(_currentPanel);
            _previousPanel.Hide();
            _previousPanel.DisableInput();
        }
    }

    /// <summary>
    /// Same flow as TransitionToPanel, driven by a button's target and its goToPrevious flag. Early
    /// exits after the lock is taken reset the lock, so later requests still go through.
    /// </summary>
    public void Transition(PanelButton button) {
        if (button == null && _currentPanel != null) {
            _currentPanel.Hide();
            _currentPanel = null;
            return;
        }

        if (_isTransitioning) { return; }
        _isTransitioning = true;

        if (_currentPanel == null) {
            SetStartPanel(button.transition);
            return;
        }

        var panel = button.transition;

        // This check comes before goToPrevious, so a back button whose target is the current panel
        // only re-enables input.
        if (panel == _currentPanel) {
            EnableInputWhenDisplayed();
            return;
        }
        
        // Back navigation pops the current entry and returns to the one below it. With fewer than
        // two entries on the stack, the request is ignored.
        if (button.goToPrevious)
        {
            if (_panelStack.Count < 2) { _isTransitioning = false; return; }
            // With stack [A, B, C], C is popped and hidden and B becomes current; the button's own
            // target plays no part here.
            _previousPanel = _panelStack.Pop();
            _currentPanel = _panelStack.Peek();
            _previousPanel.Hide();
            _previousPanel.DisableInput();
        }

        else
        {
            if (panel == null) { _isTransitioning = false; return; }

            _previousPanel = _currentPanel;
            _currentPanel = panel;
            _panelStack.Push(_currentPanel);
            _previousPanel.Hide();
            _previousPanel.DisableInput();
        }
    }

    /// <summary>
    /// Runs from the hidden panel's onHidden: it deactivates the panel being left, then activates
    /// and displays the new current one.
    /// </summary>
    private void DisplayNextWhenHidden() {
        if (_previousPanel != null) { _previousPanel.gameObject.SetActive( false ); }
        if (_currentPanel != null) {
            _currentPanel.gameObject.SetActive( true );
            _currentPanel.Display(false);
        }
    }

    /// <summary>
    /// Besides Start and the early returns in Transition, this is where the transition lock is
    /// cleared.
    /// </summary>
    private void EnableInputWhenDisplayed() {
        _isTransitioning = false;
        if (_currentPanel != null) {
            _currentPanel.EnableInput();
        }
    }

    void Update() {
        if (Input.GetKeyDown(KeyCode.Escape)) {
            // On a main panel, Escape goes to the training panel unless a games panel is choosing
            // a new game or the panel is disabled. It goes through TransitionToPanel, so it pushes
            // onto the stack rather than popping.
            if( _mainPanels.Contains( _currentPanel ) ) {
               var gamesPanel = _currentPanel.GetComponent<GamesPanel>();
               bool selectingGame = gamesPanel 
                                 && gamesPanel.SelectingNewGame;
               bool canGoBack = !selectingGame;

               if( canGoBack ) {
                  if (_currentPanel.IsDisabled == false) {
                     TransitionToPanel(_trainingPanel);
                  }
               }
            }
            else if( _currentPanel == _trainingPanel ) {
               // On the training panel, Escape opens a confirmation dialog whose callback quits
               // the application.
               _popupDialog.showDialog( Localization.Get("MainMenu_CloseRenvario_Heading"),
                                    Localization.Get("MainMenu_CloseRenvario_Message"), null, null, null, () => {
                                       Application.Quit();
                                    }, null, null);
            }
        }
    }

    /// <summary>
    /// p is false when the app resumes. A daily training reset, an elapsed subscription or an
    /// elapsed preview reloads the current scene, unless a transaction is in progress.
    /// </summary>
    protected virtual void OnApplicationPause( bool p ) {
       if( !p ) {
            var reset = UserDataManager.instance.resetDailyTraining;
            if (UserDataManager.instance.isSubscriber && UserDataManager.instance.subscriptionHasElapsed) {
                reset = true;
            }
            if (UserDataManager.instance.isPreview && UserDataManager.instance.previewHasElapsed) {
                reset = true;
            }
            if (reset && !UserDataManager.instance.inTransaction) {
                // The scene loader is added only if missing, so repeated resumes reuse the same
                // component.
                var _sceneLoader = NGUITools.AddMissingComponent<OpenScene>(gameObject);
                _sceneLoader._levelToLoad = Application.loadedLevelName;
                _sceneLoader.LoadLevel();
            }
        }
    }
}
