/*
 * Orders games that have recent scores by the timestamp of their first recent score, latest first.
 * It shows the game at this item's index, with that score and how long ago it was set.
 */
using System.Collections.Generic;
using UnityEngine;

public class PerformanceItemRecentlyPlayed : PerformancePanelItem {

   public UILabel    _statLastScoreLabel;
   public UILabel    _statLastPlayedLabel;


   private void Start() {
      base.Start();

      MenuUserDataTracker tracker = FindObjectOfType<MenuUserDataTracker>();
      tracker.onWelcomeDataReceieved += () => {

         List<GameData> items = new List<GameData>();

         foreach( var key in UserDataManager.instance.gameData.Keys ) {
            var data = UserDataManager.instance.gameData[key];
            if( data.user.recentScores().Count > 0 ) {
               items.Add( data );
            }
         }

         items.Sort((left, right) => {
            // larger (later) first
            return right.user.recentScores()[0].timestamp.CompareTo( left.user.recentScores()[0].timestamp );
         });

         // An index beyond the list hides only this item.
         if( items.Count > _index ) {
            gameData = items[_index];

            // The same entry that decided the sort order supplies both labels.
            GameData.User.Score lastScore = gameData.user.recentScores()[0];

            _statLastPlayedLabel.text = string.Format(getLocalizationTag(_statLastPlayedLabel), UserDataManager.relativeTime( lastScore.timestamp ) );
            _statLastScoreLabel.text = string.Format(getLocalizationTag(_statLastScoreLabel), lastScore.score );

            show();
         }
         else {
            gameObject.SetActive( false );
         }
      };
   }
}
