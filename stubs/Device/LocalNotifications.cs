// Stand-in for the device's local notifications: records what is scheduled; a public static list of scheduled notifications and Cancel all.
using System;
using System.Collections.Generic;

public static class LocalNotifications
{
    public class Notification
    {
        public DateTime fireDate;
        public string text;
        // Zero when the notification fires once.
        public TimeSpan repeatInterval;
    }

    public static readonly List<Notification> scheduled = new List<Notification>();

    public static void Schedule(DateTime fireDate, string text, TimeSpan repeatInterval)
    {
        scheduled.Add(new Notification { fireDate = fireDate, text = text, repeatInterval = repeatInterval });
    }

    public static void CancelAll()
    {
        scheduled.Clear();
    }
}
