/*
 * Ranks played games that have at least one high score by daily brain factor, largest first, then
 * fills this item from the game at its index, or hides the item when there are too few.
 */
using System.Collections.Generic;
using UnityEngine;

public class PerformanceItemHighestRanked : PerformancePanelItem {

   public UILabel    _statBrainFactorLabel;
   public UILabel    _statHighScoreLabel;
   public UILabel    _statDifficultyLabel;

   private void Start() {
      base.Start();

      MenuUserDataTracker tracker = FindObjectOfType<MenuUserDataTracker>();
      tracker.onWelcomeDataReceieved += () => {
         List<GameData> items = new List<GameData>();

         foreach( var key in UserDataManager.instance.gameData.Keys ) {
            var data = UserDataManager.instance.gameData[key];
            if( data.user.playCount > 0 &&
               data.user.highScores( 1 ).Count > 0 ) {
               items.Add( data );
            }
         }

         // The brain factor is recomputed for both games on every comparison rather than looked up
         // once.
         items.Sort(( left, right ) => {
            // larger first
            return UserDataManager.instance.calculateDailyBrainFactor( right.name ).CompareTo( UserDataManager.instance.calculateDailyBrainFactor( left.name ) );
         });

         // With fewer ranked games than index + 1, only this item is hidden, not its block.
         if( items.Count > _index ) {
            gameData = items[_index];

            _statBrainFactorLabel.text = string.Format(getLocalizationTag(_statBrainFactorLabel), 
                                                UserDataManager.instance.calculateDailyBrainFactor( gameData.name ) * 400f);
            _statHighScoreLabel.text = string.Format(getLocalizationTag(_statHighScoreLabel),
                                                gameData.user.bestScore);
            // Difficulty is the level of the top high score.
            _statDifficultyLabel.text = string.Format(getLocalizationTag(_statDifficultyLabel),
                                                gameData.user.highScores( 1 )[0].level );

            show();
         }
         else {
            gameObject.SetActive( false );
         }
      };
   }
}
