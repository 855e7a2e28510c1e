// Stand-in for the Adjust SDK (namespace com.adjust.sdk): attribution analytics not rebuilt here,
// written from the scripts' calls. Tracked events are kept in Adjust.trackedEvents; nothing is sent.
using System.Collections.Generic;

namespace com.adjust.sdk
{
    public class AdjustEvent
    {
        public AdjustEvent(string eventToken)
        {
            this.eventToken = eventToken;
        }

        public string eventToken { get; private set; }
        public double? revenue { get; private set; }
        public string currency { get; private set; }
        public readonly Dictionary<string, string> callbackParameters = new Dictionary<string, string>();

        public void setRevenue(double amount, string currency)
        {
            revenue = amount;
            this.currency = currency;
        }

        public void addCallbackParameter(string key, string value)
        {
            callbackParameters[key] = value;
        }
    }

    public static class Adjust
    {
        public static readonly List<AdjustEvent> trackedEvents = new List<AdjustEvent>();

        // A null event is ignored, as the SDK does.
        public static void trackEvent(AdjustEvent adjustEvent)
        {
            if (adjustEvent != null)
                trackedEvents.Add(adjustEvent);
        }
    }
}
