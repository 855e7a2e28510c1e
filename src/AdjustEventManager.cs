/*
 * Maps analytics event names to Adjust event tokens, one per build variant, and builds an
 * AdjustEvent for the current build.
 */
using UnityEngine;
using System.Collections.Generic;
using com.adjust.sdk;

class AdjustEventManager {
  /// <summary>
  /// Each event name holds three tokens.
  /// </summary>
  private static Dictionary<string, string[]> _names = new Dictionary<string, string[]> {
    {"Account_Created", new string[] {"ADJUST_EVENT_TOKEN_01", "ADJUST_EVENT_TOKEN_02", "ADJUST_EVENT_TOKEN_03"}},
    {"Account_Created_Email", new string[] {"ADJUST_EVENT_TOKEN_04", "ADJUST_EVENT_TOKEN_05", "ADJUST_EVENT_TOKEN_06"}},
    {"Account_Created_FB", new string[] {"ADJUST_EVENT_TOKEN_07", "ADJUST_EVENT_TOKEN_08", "ADJUST_EVENT_TOKEN_09"}},
    {"First_Game_Complete", new string[] {"ADJUST_EVENT_TOKEN_10", "ADJUST_EVENT_TOKEN_11", "ADJUST_EVENT_TOKEN_12"}},
    {"Launch_Upsell", new string[] {"ADJUST_EVENT_TOKEN_13", "ADJUST_EVENT_TOKEN_14", "ADJUST_EVENT_TOKEN_15"}},
    {"Purchase", new string[] {"ADJUST_EVENT_TOKEN_16", "ADJUST_EVENT_TOKEN_17", "ADJUST_EVENT_TOKEN_18"}},
    {"Purchase_Monthly", new string[] {"ADJUST_EVENT_TOKEN_19", "ADJUST_EVENT_TOKEN_20", "ADJUST_EVENT_TOKEN_21"}},
    {"Purchase_Yearly", new string[] {"ADJUST_EVENT_TOKEN_22", "ADJUST_EVENT_TOKEN_23", "ADJUST_EVENT_TOKEN_24"}},
    {"Questionnaire_Begin", new string[] {"ADJUST_EVENT_TOKEN_25", "ADJUST_EVENT_TOKEN_26", "ADJUST_EVENT_TOKEN_27"}},
    {"Questionnaire_Complete", new string[] {"ADJUST_EVENT_TOKEN_28", "ADJUST_EVENT_TOKEN_29", "ADJUST_EVENT_TOKEN_30"}},
    {"Training_Complete", new string[] {"ADJUST_EVENT_TOKEN_31", "ADJUST_EVENT_TOKEN_32", "ADJUST_EVENT_TOKEN_33"}}
  };

  /// <summary>
  /// Picks index 2 of the token array on Amazon builds and index 1 otherwise, so index 0 is never
  /// read here. It returns null when the name is unknown, the array is too short or the token is
  /// null; for example, "Purchase" on a non-Amazon build uses the second entry of its array.
  /// </summary>
  public static AdjustEvent Create(string name) {
    int buildIndex = UserDataManager.isAmazonBuild ? 2 : 1;
    if (_names.ContainsKey( name ) && _names[name].GetLength( 0 ) > buildIndex) {
      string token = _names[name][buildIndex];
      if (token != null) {
        return new AdjustEvent( token );
      }
    }
    return null;
  }
}
