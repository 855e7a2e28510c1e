// Stand-in for the Upsight (Kontagent) analytics plugin's KontagentBinding: analytics not rebuilt
// here, written from the scripts' calls. What it is given is kept in public static fields; nothing is sent.
using System.Collections.Generic;

public static class KontagentBinding
{
    public class Event
    {
        public string name;
        public Dictionary<string, string> properties;
    }

    public class Revenue
    {
        public int value;
        public Dictionary<string, string> properties;
    }

    public static readonly List<Event> customEvents = new List<Event>();
    public static readonly List<Revenue> revenues = new List<Revenue>();
    public static Dictionary<string, string> deviceInformation;
    public static string sessionApiKey;
    public static bool sessionActive;
    public static bool testServer;
    public static int maxQueueSize;

    public static void startSession(string apiKey, bool useTestServer)
    {
        sessionApiKey = apiKey;
        testServer = useTestServer;
        sessionActive = true;
    }

    public static void stopSession()
    {
        sessionActive = false;
    }

    public static void changeMaxQueueSizeForSessionApiKey(int size, string apiKey)
    {
        maxQueueSize = size;
    }

    public static void sendDeviceInformation(Dictionary<string, string> info)
    {
        deviceInformation = new Dictionary<string, string>(info);
    }

    // Copies of the dictionaries, since callers may change theirs afterwards.
    public static void customEvent(string eventName, Dictionary<string, string> optionalParams)
    {
        customEvents.Add(new Event { name = eventName, properties = optionalParams == null ? null : new Dictionary<string, string>(optionalParams) });
    }

    public static void revenueTracking(int value, Dictionary<string, string> optionalParams)
    {
        revenues.Add(new Revenue { value = value, properties = optionalParams == null ? null : new Dictionary<string, string>(optionalParams) });
    }
}
