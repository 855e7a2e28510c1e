/*
 * Builds the menu's shared UI pieces at startup by instantiating prefabs under given parents,
 * anchoring them to those parents, and moving each loaded panel's title and back button into
 * shared title containers. Awake creates the popup dialog and the demographics panel, then
 * reparents the demographics panel's title and back button. The coroutine loadFromAssetBundle does
 * the same work for a prefab fetched as an asset bundle and falls back to a Resources prefab when
 * the bundle can't be used. It records each bundle whose main asset it instantiates, and OnDestroy
 * unloads those bundles.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class PanelLoader : MonoBehaviour {
   public UIPanel                           _overlaysPanel;
   public UIWidget                          _mainPanel;

   public Transform                         _titlesContainer;
   public UIWidget                          _titleButtonsLeft;
   public UIWidget                          _titleButtonsRight;

   /// <summary>
   /// Created empty in Awake; the property below hands out this same queue instance.
   /// </summary>
   private Queue<IEnumerator>               _assetBundleRequests;
   public Queue<IEnumerator>                assetBundleRequests { get { return _assetBundleRequests; } }
        
   /// <summary>
   /// Bundles whose main asset was instantiated, kept so OnDestroy can unload them.
   /// </summary>
   private List<AssetBundle>                _loadedAssetBundles;

   private void Awake() {
      _loadedAssetBundles = new List<AssetBundle>();
      _assetBundleRequests = new Queue<IEnumerator>();

      var popupDialog = loadPrefab(_overlaysPanel.gameObject, "PopupDialog").GetComponent<PopupDialog>();
      popupDialog.name = "Popup Dialog";

      // The four numbers become the absolute offsets of the new widget's left, top, right and
      // bottom anchors against the main panel.
      var demographics = loadPrefab( _mainPanel.gameObject, "mainMenu/Demographics Panel", -2, -60, -2, 0 ).GetComponent<DemographicsPanel>();
      demographics.name = "Demographics Panel";

      // Runs after the demographics prefab exists, because it searches that prefab for its Panel,
      // title and back button.
      reparentTitleAndButtons( demographics.gameObject );
   }


   private void OnDestroy() {
      foreach (var bundle in _loadedAssetBundles) {
         // Passing true also unloads assets already loaded from the bundle, so objects still using
         // them lose those assets.
         bundle.Unload(true);
      }
   }

   /// <summary>
   /// obj must contain a Panel, or GetComponentInChildren returns null and the loop throws. Only
   /// the Panel's direct children are scanned, and when several hold a MenuTitle or PanelButton,
   /// the last in child order wins. Returns obj unchanged.
   /// </summary>
   public GameObject reparentTitleAndButtons(GameObject obj) {
      PanelButton backButton = null;
      MenuTitle title = null;
      foreach( Transform doodad in obj.GetComponentInChildren<Panel>().transform ) {
         var titleComponent = doodad.GetComponent<MenuTitle>();
         if( titleComponent != null ) {
            title = titleComponent;
         }

         var backButtonComponent = doodad.GetComponent<PanelButton>();
         if( backButtonComponent != null ) {
            backButton = backButtonComponent;
         }
      }
      // move title UI items under title container on left
      if( title != null ) {
         title.transform.parent = _titlesContainer;
         title.transform.localPosition = Vector3.zero;
      }
      // move back buttons under button widgets on left and right
      if( backButton != null ) {
         var trigger = backButton.GetComponent<UIEventTrigger>();
         // Only a trigger with no click handlers gets one, so calling this again on the same
         // object does not add a second transition. The PanelManager is looked up at click time.
         if( trigger != null && trigger.onClick.Count == 0 ) {
            trigger.onClick.Add( new EventDelegate( () => {
               FindObjectOfType<PanelManager>().Transition( backButton );
            }));
         }

         // The side comes from the button's position before reparenting: x = -300 goes to the left
         // container, while x = 0 or more goes right. The position is then zeroed so the button
         // sits on its container.
         if( backButton.transform.localPosition.x < 0f ) {
            backButton.transform.parent = _titleButtonsLeft.transform;
            backButton.transform.localPosition = Vector3.zero;
         }
         else {
            backButton.transform.parent = _titleButtonsRight.transform;
            backButton.transform.localPosition = Vector3.zero;
         }
      }
      return obj;
   }

   /// <summary>
   /// Ties all four edges of the widget to the parent with pixel offsets; does nothing if either is
   /// null, for example a prefab without a UIWidget.
   /// </summary>
   private void anchorPrefab(GameObject parent, UIWidget cloneContainer, int left, int top, int right, int bottom) {
      if ( parent != null && cloneContainer != null ) {
         cloneContainer.leftAnchor.target = parent.transform;
         cloneContainer.leftAnchor.absolute = left;
         cloneContainer.topAnchor.target = parent.transform;
         cloneContainer.topAnchor.absolute = top;
         cloneContainer.rightAnchor.target = parent.transform;
         cloneContainer.rightAnchor.absolute = right;
         cloneContainer.bottomAnchor.target = parent.transform;
         cloneContainer.bottomAnchor.absolute = bottom;
      }
   }
   /// <summary>
   /// Zero anchored position and zero size delta make the rect exactly fill its anchor area.
   /// </summary>
   private void anchorPrefab(GameObject parent, RectTransform rectTransform, int left, int top, int right, int bottom) {
      if( parent != null && rectTransform != null ) {
         rectTransform.anchoredPosition = Vector2.zero;
         rectTransform.sizeDelta = Vector2.zero;
      }
   }

   /// <summary>
   /// asset is a path under a Resources folder. The new child is anchored through its RectTransform
   /// when it has one, otherwise through its UIWidget.
   /// </summary>
   private GameObject loadPrefab(GameObject parent, string asset, int left = 0, int top = 0, int right = 0, int bottom = 0) {
      var obj = NGUITools.AddChild(parent, Resources.Load<GameObject>(asset) );
      if( obj.GetComponent<RectTransform>() != null ) {
         anchorPrefab( parent, obj.GetComponent<RectTransform>(), left, top, right, bottom );
      }
      else {
         anchorPrefab( parent, obj.GetComponent<UIWidget>(), left, top, right, bottom );
      }
      return obj;
   }

   /// <summary>
   /// Waits for the cache, reads the expected CRC from a sibling .crc file, then loads the bundle
   /// from the cache or the server.
   /// </summary>
   private IEnumerator loadFromAssetBundle(GameObject parent, string asset, string fallbackResource = null, int left = 0, int top = 0, int right = 0, int bottom = 0) {
      var start = Time.realtimeSinceStartup;

      while (!Caching.ready)
         yield return 0;

      // If the .crc request fails, returns empty text or doesn't parse, crc stays 0, which Unity
      // treats as no CRC check.
      var crc = (uint)0;
      var crcRequest = new WWW(UserDataManager.instance.serverURL + asset + ".crc", null, UserDataManager.defaultFormHeaders );
      yield return crcRequest;
      if (string.IsNullOrEmpty(crcRequest.error) && !string.IsNullOrEmpty(crcRequest.text)) {
         uint.TryParse(crcRequest.text, out crc);
      }

      // Cached copies are keyed by the build's version code, so a new versionCode forces a fresh
      // download.
      WWW www = WWW.LoadFromCacheOrDownload(UserDataManager.instance.serverURL + asset, BuildVersion.versionCode, crc);
      yield return www;

      GameObject obj = null;

      if (string.IsNullOrEmpty(www.error) && www.assetBundle != null) {
         if (www.assetBundle.mainAsset != null) {
            obj = NGUITools.AddChild(parent, www.assetBundle.mainAsset as GameObject);
            anchorPrefab(parent, obj.GetComponent<UIWidget>(), left, top, right, bottom);
            reparentTitleAndButtons(obj);
            _loadedAssetBundles.Add(www.assetBundle);
         }
         else if (!string.IsNullOrEmpty(fallbackResource)) {
            obj = loadPrefab(parent, fallbackResource, left, top, right, bottom);
            reparentTitleAndButtons(obj);
         }
      }
      else if (!string.IsNullOrEmpty(fallbackResource)) {
         obj = loadPrefab(parent, fallbackResource, left, top, right, bottom);
         reparentTitleAndButtons(obj);
      }
      else {
         yield break;
      }

      if (obj == null) {
         yield break;
      }

      // sigh, load a prefab every so often
      yield return 0;

      // One frame after instantiation, the loaded Panel is deactivated so it stays hidden until
      // something activates it.
      var panel = obj.GetComponentInChildren<Panel>();
      if (panel != null) {
         panel.gameObject.SetActive(false);
      }
   }
}
