/*
 * Forwards analytics events to KontagentBinding, turning an event name and optional parameters
 * into a custom event with named properties. Timed events store their start time in _timedEvents
 * under the event name. Ending one logs the event with the elapsed seconds added as Time_Elapsed
 * and removes the entry; purging removes it without logging.
 */
using UnityEngine;
using System.Collections.Generic;

class Analytics {
  static Dictionary<string, float> _timedEvents;

  public static void StartSession(string apiKey){
    return;
  }
  public static void EndSession(){
    return;
  }

  /// <summary>
  /// Splits the name on spaces: up to three words, never the last, become st1 to st3, and the rest
  /// are joined with no separator as the event name. "Game Start Memory Level" gives st1 Game, st2
  /// Start, st3 Memory and name Level; "a b c d e" gives name de; a one-word name has no st
  /// entries.
  /// </summary>
  private static void LogKontagentEvent(string eventName, Dictionary<string, string> parameters = null) {
    //Named event
    string[] namedArray = eventName.Split(' ');
    int arrayLength = namedArray.GetLength(0);
    Dictionary<string, string> namedProperties = new Dictionary<string, string>();
    int i = 0;
    for (; i < arrayLength - 1 && i < 3; i++) {
      namedProperties.Add("st" + (i + 1).ToString(), namedArray[i]);
    }
    string remainingName = string.Empty;
    for (; i < arrayLength; i++) {
      remainingName += namedArray[i];
    }

    //dictionary to json
    if (parameters != null) {
      // Score maps to v and Level to l, with End Level overriding l when both exist. These keys
      // are removed from the caller's dictionary, and the remaining pairs are written as a
      // JSON-like object under data.
      string param = string.Empty;
      bool found = parameters.TryGetValue("Score", out param);
      if (found) {
        namedProperties["v"] = param;
        parameters.Remove("Score");
      }
      found = parameters.TryGetValue("Level", out param);
      if (found) {
        namedProperties["l"] = param;
        parameters.Remove("Level");
      }
      found = parameters.TryGetValue("End Level", out param);
      if (found) {
        namedProperties["l"] = param;
        parameters.Remove("End Level");
      }

      bool commaNeeded = false;
      string event_params = "{";
      foreach (var pair in parameters) {
        if (commaNeeded) { event_params += ","; } else { commaNeeded = true; }
        event_params += "\"" + pair.Key + "\":\"" + pair.Value + "\"";
      }
      event_params += "}";

      namedProperties["data"] = event_params;
    }
    //log event
    KontagentBinding.customEvent(remainingName, namedProperties);
  }

  public static void LogEvent(string eventName) {
    LogKontagentEvent(eventName, null);
  }

  public static void LogRevenueEvent(int amount, Dictionary<string, string> parameters) {
    KontagentBinding.revenueTracking(amount, parameters);
  }

  public static void LogTimedEvent(string eventName) {
    if (_timedEvents == null) {
      _timedEvents = new Dictionary<string, float>();
    }
    // Starting the same event again overwrites its start time.
    _timedEvents[eventName] = Time.realtimeSinceStartup;
  }

  public static void LogEventWithParameters(string eventName, Dictionary<string, string> parameters) {
    LogKontagentEvent(eventName, parameters);
  }

  public static void LogTimedEventWithParameters(string eventName, Dictionary<string, string> parameters) {
    if (_timedEvents == null) {
      _timedEvents = new Dictionary<string, float>();
    }
    _timedEvents[eventName] = Time.realtimeSinceStartup;
  }

  public static void EndTimedEvent(string eventName) {
    if (_timedEvents == null) {
      return;
    }
    float startTime;
    Dictionary<string, string> parameters = new Dictionary<string, string>();
    // Ending an event that was never started, or was already ended, logs nothing.
    if (_timedEvents.TryGetValue(eventName, out startTime)) {
      float timeElapsed = (Time.realtimeSinceStartup - startTime);
      parameters["Time_Elapsed"] = timeElapsed.ToString("0.00");
      _timedEvents.Remove(eventName);
    } else {
      return;
    }
    LogKontagentEvent(eventName, parameters);
  }

  public static void EndTimedEventWithParameters(string eventName, Dictionary<string, string> parameters) {
    if (_timedEvents == null) {
      return;
    }
    float startTime;
    if (_timedEvents.TryGetValue(eventName, out startTime)) {
      float timeElapsed = (Time.realtimeSinceStartup - startTime);
      parameters["Time_Elapsed"] = timeElapsed.ToString("N2");
      _timedEvents.Remove(eventName);
    } else {
      return;
    }
    LogKontagentEvent(eventName, parameters);
  }

  public static void PurgeTimedEvent(string eventName) {
    if (_timedEvents == null) {
      return;
    }
    float startTime;
    if (_timedEvents.TryGetValue(eventName, out startTime)) {
      _timedEvents.Remove(eventName);
    } else {
      return;
    }
  }

  public static void SetUserID(string userId) {
  }
  public static void SetGender(string gender) {
  }
  public static void SetAge(int age) {
  }

  public static void SetLogEnabled(bool enable) {
  }
}
