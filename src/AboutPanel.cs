/*
 * Shows a list of info buttons that slide apart to reveal a localized text blurb in a scroll view.
 * showInfo records the pressed button in _buttonId and tweens the buttons. showText then loads
 * that button's blurb and fades in the text and buttons. onButtonFinished re-enables the buttons
 * once the buttons tween is back at its start. A _buttonId of -1 means no selection is pending.
 */
using UnityEngine;
using System.Linq;

public class AboutPanel : MonoBehaviour {
  public UIWidget _top, _bottom;
  public UIWidget[] _buttons;
  public string[] _textBlurbs;
  public UILabel _text;
  public UIWidget _textContents;
  private UIScrollView _scrollView;
  public TweenAlpha _buttonsTween;
  private TweenAlpha _scrollViewTween;
  private TweenPosition[] _tweens;
  private int _buttonId;
  public UILabel _versionLabel;
  private MenuToggleButton _menuToggleButton;

  void Start() {
    if (!string.IsNullOrEmpty( BuildVersion.version )) {
      _versionLabel.text = string.Format( Localization.Get( "MainMenu_AboutMenu_VersionCode" ), BuildVersion.version );
    }
    else {
      _versionLabel.text = string.Empty;
    }

    // Loads the About menu strings from a resource only when the terms key is missing and the
    // language is English.
    if (!Localization.Exists( "MainMenu_AboutMenu_TermsBlurb" ) && Localization.language == "English") {
      Localization.LoadCSV( Resources.Load<TextAsset>( "Localization-AboutMenu" ), true );
    }

    _scrollView = _textContents.GetComponentInChildren<UIScrollView>();
    _scrollViewTween = _scrollView.GetComponentInChildren<TweenAlpha>();
    _scrollViewTween.ResetToBeginning();

    _tweens = new TweenPosition[_buttons.Length];
    for (int i = 0; i < _buttons.Length; i++) {
      _tweens[i] = _buttons[i].GetComponent<TweenPosition>();
    }

    // Sizes the label with the longest blurb so its geometry fits every text before any real blurb
    // is shown; UILocalize is removed so it cannot overwrite the text.
    string longest = string.Empty;
    foreach (string s in _textBlurbs) {
      longest = ((Localization.Get( s ).Length > longest.Length) ? Localization.Get( s ) : longest);
    }
    
    NGUITools.Destroy(_text.GetComponent<UILocalize>());
    _text.text = longest;
    _text.width = _textContents.width - _scrollView.panel.leftAnchor.absolute + _scrollView.panel.rightAnchor.absolute;
    _text.UpdateGeometry( 1 );

    _buttonsTween.ResetToBeginning();
    _buttonsTween.gameObject.SetActive( false );

    _buttonId = -1;

    _menuToggleButton = GetComponent<Panel>().title.buttons.Where( b => b.GetComponent<MenuToggleButton>() ).Select( b => b.GetComponent<MenuToggleButton>() ).First();
  }

  /// <summary>
  /// Ignored while a selection is pending; a button not in _buttons leaves _buttonId at -1, so
  /// every button goes to the bottom group.
  /// </summary>
  public void showInfo(GameObject button) {
    if (_buttonId != -1) {
      return;
    }

    _scrollView.ResetPosition();

    _buttonId = -1;
    for (int i = 0; i < _buttons.Length; i++) {
      _buttons[i].collider.enabled = false;
      if (_buttons[i].gameObject == button) {
        _buttonId = i;
      }
    }
    _scrollView.ResetPosition();
    for (int i = _buttonId; i >= 0; i--) {
      _tweens[i].PlayForward();
      _tweens[i].ResetToBeginning();
      _tweens[i].tweenFactor = 0;
      // Stacks the selected button and those above it upward from _top: with _buttonId 2, _top at
      // y 300 and height 40, buttons 2, 1 and 0 end at 300, 340 and 380.
      _tweens[i].to.y = (_top.transform.localPosition.y - (i - _buttonId) * _top.height);
      _tweens[i].Sample( 0f, false );
      _tweens[i].PlayForward();
    }
    for (int i = _buttonId + 1; i < _buttons.Length; i++) {
      _tweens[i].PlayForward();
      _tweens[i].ResetToBeginning();
      _tweens[i].tweenFactor = 0;
      // Buttons after the selection stack downward from _bottom, so button _buttonId+1 lands on
      // _bottom's y and each next one sits one height lower.
      _tweens[i].to.y = (_bottom.transform.localPosition.y - (i - _buttonId - 1) * _bottom.height);
      _tweens[i].Sample( 0f, false );
      _tweens[i].PlayForward();
    }

    _menuToggleButton.Hide();
  }

  public void hideInfo() {
    _menuToggleButton.Display( 0f );
  }

  public void showText() {
    if (_buttonId == -1) {
      return;
    }

    _scrollViewTween.gameObject.SetActive( true );
    _scrollView.ResetPosition();
    _text.text = Localization.Get(_textBlurbs[_buttonId]);
    _scrollView.ResetPosition();
    _scrollViewTween.ResetToBeginning();
    _scrollViewTween.PlayForward();

    _buttonsTween.gameObject.SetActive( true );
    _buttonsTween.PlayForward();
    _buttonId = -1;
  }

  public void onButtonFinished() {
    if (_buttonsTween.tweenFactor == 0) {
      foreach (UIWidget w in _buttons) {
        w.collider.enabled = true;
      }
      _buttonsTween.gameObject.SetActive( false );

    }
  }
}
