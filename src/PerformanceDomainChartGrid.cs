/*
 * Creates one chart for each domain category except NONE. When early welcome data arrives, it
 * sizes all the charts to share the grid's width.
 */
using UnityEngine;

public class PerformanceDomainChartGrid : MonoBehaviour {
   public string _prefab;

   private void Start() {
      foreach( DomainCategory cat in System.Enum.GetValues(typeof( DomainCategory ) ) ) {
         if( cat == DomainCategory.NONE ) {
            continue;
         }
         var item = NGUITools.AddChild( gameObject, Resources.Load<GameObject>( _prefab ) );
         item.GetComponent<BrainScoreChart>()._category = cat;
         // A category X with value 2 becomes "2 X".
         item.name = (int)cat + " " + cat.ToString();
      }

      FindObjectOfType<MenuUserDataTracker>().onWelcomeDataReceievedEarlyUpdate += resizeCharts;
   }

   public void resizeCharts() {
      UIWidget uiWidget = GetComponent<UIWidget>();
      PaddedGrid paddedGrid = GetComponent<PaddedGrid>();

      // A width of 900 with 3 per line and padding 10 gives 900 / 3 - 10 * 3 = 270 per chart.
      float chartWidth = uiWidget.width / paddedGrid.maxPerLine - paddedGrid._cellPadding * paddedGrid.maxPerLine;

      // Inactive charts are included, so hidden ones get the same width.
      var _brainScoreBlocks = paddedGrid.GetComponentsInChildren<BrainScoreChart>(true);
      foreach (var cmp in _brainScoreBlocks) {
         cmp.GetComponent<UIWidget>().width = (int)chartWidth;
         cmp.GetComponent<UIWidget>().UpdateAnchors();
      }
      paddedGrid.cellWidth = chartWidth;
      paddedGrid.repositionNow = true;
   }
}
