/*
 * Shows the result of one of today's completed games, picked by this item's index, once welcome
 * data arrives. It hides the whole block when the index is past today's completed games or when
 * todaysGames is not empty. Otherwise it shows either a percentile against the user's age
 * demographic or the daily brain factor.
 */
using System.Collections.Generic;
using UnityEngine;

public class PerformanceItemDailyResults : PerformancePanelItem {

   public float      brainFactor { get; private set; }

   public UILabel    _statBrainFactorLabel;
   public bool       _showBrainFactorPercentage;

   private void Start() {
      base.Start();

      MenuUserDataTracker tracker = FindObjectOfType<MenuUserDataTracker>();
      tracker.onWelcomeDataReceieved += () => {
         // With 2 completed games, the item at index 2 hides the block.
         if( _index >= UserDataManager.instance.todaysCompletedGames.Count || UserDataManager.instance.todaysGames.Count > 0 ) {
            block.visible = false;
            return;
         }

         gameData = UserDataManager.instance.gameData[ UserDataManager.instance.todaysCompletedGames[_index] ];

         List<GameData.User> user = new List<GameData.User>();

         // On the first training day with exactly three completed games, the day-one demographics
         // and formula are used instead.
         bool differentFormulaDayOne = UserDataManager.instance.todaysCompletedGames.Count == 3 && UserDataManager.instance.firstTrainingDay;
         int age = UserDataManager.instance.demographics.yearsOld;

         if( _showBrainFactorPercentage ) {
            var demographic = differentFormulaDayOne ? gameData.demographicsDayOne[age] : gameData.demographics[age];
            int score = 0;
            // With no recent scores, the percentile is computed for a score of 0.
            if( gameData.user.recentScores().Count > 0 ) {
               score = gameData.user.recentScores()[0].score;
            }
            brainFactor = demographic.calculatePercentile( score );
            // The percentile is scaled by 100 for display, so 0.73 becomes 73.
            _statBrainFactorLabel.text = string.Format(getLocalizationTag(_statBrainFactorLabel), brainFactor * 100f );
         }
         else {
            brainFactor = UserDataManager.instance.calculateDailyBrainFactor( gameData.name, -1,
                                                                    UserDataManager.instance.todaysCompletedGames.Count == 3 &&
                                                                    UserDataManager.instance.firstTrainingDay );
            _statBrainFactorLabel.text = string.Format(getLocalizationTag(_statBrainFactorLabel), brainFactor );
         }

         show();
      };
   }
}
