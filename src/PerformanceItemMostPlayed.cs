/*
 * Fills the item with the game at its index among the games that have recent scores. Games are
 * ordered by play count, then by last play time. When the list is too short, the item is hidden
 * instead.
 */
using System.Collections.Generic;
using UnityEngine;

public class PerformanceItemMostPlayed : PerformancePanelItem {

   public UILabel    _statPlayCountLabel;
   public UILabel    _statLastPlayedLabel;


   private void Start() {
      base.Start();

      MenuUserDataTracker tracker = FindObjectOfType<MenuUserDataTracker>();
      tracker.onWelcomeDataReceieved += () => {

         List<GameData> items = new List<GameData>();

         foreach( var key in UserDataManager.instance.gameData.Keys ) {
            var data = UserDataManager.instance.gameData[key];
            if( data.user.playCount >= 0 &&
               data.user.recentScores().Count > 0 ) {
               items.Add( data );
            }
         }

         // Two games with 5 plays each are ordered by the timestamp of their first recent score,
         // later first.
         items.Sort(( left, right ) => {
            // larger first
            int firstComparison = right.user.playCount.CompareTo( left.user.playCount );
            if( firstComparison != 0 ) {
               return firstComparison;
            }
            // later second
            return right.user.recentScores()[0].timestamp.CompareTo( left.user.recentScores()[0].timestamp );
         });

         // With too few games, only this item is hidden, not its block.
         if( items.Count > _index ) {
            gameData = items[_index];

            _statLastPlayedLabel.text = string.Format(getLocalizationTag(_statLastPlayedLabel), UserDataManager.relativeTime( gameData.user.recentScores()[0].timestamp ) );
            _statPlayCountLabel.text = string.Format(getLocalizationTag(_statPlayCountLabel), gameData.user.playCount);

            show();
         }
         else {
            gameObject.SetActive( false );
         }
      };
   }
}
