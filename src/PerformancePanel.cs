/*
 * Builds the performance panel's content at start: it instantiates the contents prefab, stretches
 * it across the panel's width, fades it out and shows a spinner. When the user is unlocked or
 * trial performance is allowed, welcome data hides the spinner and fades the contents in;
 * otherwise the spinner stays on. The first time, a one-shot handler on this panel's own fade
 * shows the brain factor dialog. A later dialog callback sets the shown flag and saves
 * preferences.
 */
using UnityEngine;

public class PerformancePanel : MonoBehaviour {

    public TweenAlpha _infoPopup;
    private PopupDialog _popupDialog;
    public GameObject _spinner;

    void Start() {

        _popupDialog = FindObjectOfType<PopupDialog>();

        GameObject performancePanelContent = NGUITools.AddChild(gameObject, Resources.Load<GameObject>("mainMenu/performance/performance contents"));
        performancePanelContent.name = "contents";
        performancePanelContent.GetComponent<UIWidget>().leftAnchor.Set(transform, 0f, 0f);
        performancePanelContent.GetComponent<UIWidget>().rightAnchor.Set(transform, 1f, 0);
        // Sibling index 0 puts the contents ahead of the panel's existing children in the
        // hierarchy.
        performancePanelContent.transform.SetSiblingIndex(0);

        var tween = performancePanelContent.GetComponent<TweenAlpha>();
        tween.ResetToBeginning();

        _spinner.gameObject.SetActive(true);


        if ( UserDataManager.instance.isUnlocked || UserDataManager.instance.allowPerformanceForTrial ) {
           MenuUserDataTracker tracker = FindObjectOfType<MenuUserDataTracker>();
            tracker.onWelcomeDataReceieved += () => {
					_spinner.gameObject.SetActive( false );
					tween.PlayForward();

					if( !UserDataManager.instance.brainFactorDialogShown ) {
					   var callback = new EventDelegate( () => {
					   	_popupDialog.showDialog( Localization.Get("MainMenu_Performance_BF_Popup_Header"),
															Localization.Get("MainMenu_Performance_BF_Popup_Body"), null, null, Localization.Get("Button_Dialog_Continue"), 
															null, null,
															() => {
					   	   		UserDataManager.instance.brainFactorDialogShown = true;
					   	   		PlayerPrefs.Save();
					   		});
					   });
					   // oneShot drops the handler after its first call, so later fades of this
					   // panel don't reopen the dialog.
					   callback.oneShot = true;
							GetComponent<TweenAlpha>().onFinished.Add( callback );
					}
            };
        }

        // Set child widget sizes to match the parents since some were set at zero and causing bad anchoring
        var childBlocks = GetComponentsInChildren<PerformanceBlock>();
        // Copies the panel's own width onto each block's widget, so anchors on the blocks start
        // from a real size.
        foreach (var child in childBlocks) {
           child.GetComponent<UIWidget>().width = GetComponent<UIWidget>().width;
        }
    }

    public void OnShowInfo() {
        _infoPopup.PlayForward();
    }

    public void OnHideInfo() {
        _infoPopup.PlayReverse();
    }
}
