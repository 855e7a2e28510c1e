/*
 * Fills a grid at start with a set number of performance items, each an instance of a prefab under
 * mainMenu/performance. It wires each item's click to open the game launch panel and preview that
 * item. The block turns its spinner on at the end of Start, and the items hide it again when they
 * show their data.
 */
using UnityEngine;

public class PerformanceBlock : MonoBehaviour {

   public GameObject _spinner;
   public string _itemPrefab;
   public int _itemCount;

   /// <summary>
   /// Visibility is the object's own active flag, which the items set once they have data.
   /// </summary>
   public bool visible {
      get { return gameObject.activeSelf; }
      set { gameObject.SetActive( value ); }
   }

   private void Start() {
      if( _itemCount > 0 && !string.IsNullOrEmpty( _itemPrefab ) ) {
         var panelManager = FindObjectOfType<PanelManager>();
         var launchPanel = FindObjectOfType<GameLaunchPanel>();

         UIGrid gridContainer = GetComponentInChildren<UIGrid>();
         GameObject prefab = Resources.Load<GameObject>( "mainMenu/performance/" + _itemPrefab );
         for( int i = 0; i < _itemCount; ++i ) {
            var item = NGUITools.AddChild( gridContainer.gameObject, prefab )
               .GetComponent<PerformancePanelItem>();
            // Names carry a two-digit index, so item 3 of prefab "X" becomes "X 03".
            item.name = _itemPrefab + " " + i.ToString("D2");
            item.block = this;
            item._index = i;

            item.GetComponent<UIWidget>().leftAnchor.Set( gridContainer.transform, 0f, 0f );
            item.GetComponent<UIWidget>().rightAnchor.Set( gridContainer.transform, 1f, 0f );

            var panelButton = NGUITools.AddMissingComponent<PanelButton>( item.gameObject );
            panelButton.transition = launchPanel.GetComponent<Panel>();

            var eventTrigger = NGUITools.AddMissingComponent<UIEventTrigger>( item.gameObject );
            // Handlers are bound by method name and their first parameter, so Transition and
            // Preview must keep those names. A click runs the transition first, then the preview.
            var transitionEvent = new EventDelegate( panelManager, "Transition" );
            transitionEvent.parameters[0].value = panelButton;
            eventTrigger.onClick.Add( transitionEvent );

            var previewEvent = new EventDelegate( launchPanel, "Preview" );
            previewEvent.parameters[0].value = item.gameObject;
            eventTrigger.onClick.Add( previewEvent );
         }

         if( gridContainer != null ) {
            gridContainer.repositionNow = true;
         }
      }

      _spinner.gameObject.SetActive( true );

   }
}
