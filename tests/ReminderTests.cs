/*
 * Checks the training reminder panel: the days and time a new user sees, how ticking days and
 * picking a time change UserDataManager.trainingNotifications and the PlayerPrefs entry under the
 * user name, and what NotificationScheduler then gives LocalNotifications. Both tests clear
 * LocalNotifications first, so the scheduled counts hold only this test's notifications.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

public class ReminderTests
{
    [Fact]
    public void ANewUsersDaysShowAndTheChosenDaysAndTimeAreScheduled()
    {
        TestHost.Reset();
        LocalNotifications.CancelAll();
        TestHost.SignUp();
        TestHost.OpenMenu();
        var panel = TestHost.OpenPanel<TrainingReminderPanel>();

        var days = panel.dayContainer.GetComponentsInChildren<TrainingReminderDay>();
        // A new user has seven entries, all ticked, with the time shown as midnight.
        Assert.Equal(7, UserDataManager.instance.trainingNotifications.Count);
        Assert.All(days, d => Assert.True(d.Checked));
        Assert.Equal("12:00 AM", panel.timeLabel.text);

        var monday = days.Single(d => d.Date.DayOfWeek == DayOfWeek.Monday);
        // Unticking drops Monday's entry at once (7 to 6), but the check mark fades out only after
        // a second of running.
        monday.Toggle();
        Assert.Equal(6, UserDataManager.instance.trainingNotifications.Count);
        TestHost.Run(1f);
        Assert.Equal(0f, monday.transform.Find("check").GetComponent<UISprite>().alpha);

        panel.ToggleTimePicker();
        // Each wheel is centred on its labelled child as a settled drag would leave it, and
        // SetNewDisplayTime reads all three: 7, 30 and PM give 19:30.
        foreach (var (selector, label) in new[] { ("hour selector", "7"), ("minute selector", "30"), ("time of day selector", "PM") })
        {
            var scroll = panel.timePicker.transform.Find(selector);
            scroll.GetComponent<UICenterOnChild>().CenterOn(scroll.Find(label));
        }
        panel.SetNewDisplayTime();
        Assert.Equal("7:30 PM", panel.timeLabel.text);
        // The entry is saved as JSON under the user name plus ".trainingNotifications", and it
        // holds the six days still ticked.
        var saved = SimpleJSON.JSON.Parse(PlayerPrefs.GetString(UserDataManager.instance.userName + ".trainingNotifications"));
        Assert.Equal(6, saved.Count);

        // Each of the six remaining days is scheduled at 19:30, none on Monday, and each repeats
        // every seven days.
        TestHost.Find<NotificationScheduler>().scheduleNotification();   // as DailyTraining does once the day's training is done
        Assert.Equal(6, LocalNotifications.scheduled.Count);
        Assert.DoesNotContain(LocalNotifications.scheduled, n => n.fireDate.DayOfWeek == DayOfWeek.Monday);
        Assert.All(LocalNotifications.scheduled, n => Assert.Equal(new TimeSpan(19, 30, 0), n.fireDate.TimeOfDay));
        Assert.All(LocalNotifications.scheduled, n => Assert.Equal(TimeSpan.FromDays(7), n.repeatInterval));
    }

    [Fact]
    public void WithNoSavedReminderATickedDayIsSavedAndScheduledAtMidnight()
    {
        TestHost.Reset();
        LocalNotifications.CancelAll();
        TestHost.SignUp();
        TestHost.OpenMenu();
        // Unticking all seven days saves an empty JSON array.
        foreach (var day in TestHost.OpenPanel<TrainingReminderPanel>().dayContainer.GetComponentsInChildren<TrainingReminderDay>())
            day.Toggle();
        Assert.Equal("[]", PlayerPrefs.GetString(UserDataManager.instance.userName + ".trainingNotifications"));

        // Restart keeps PlayerPrefs, so the reopened panel reads that empty list, and the time
        // label still shows midnight.
        TestHost.Restart();
        TestHost.OpenMenu();
        var panel = TestHost.OpenPanel<TrainingReminderPanel>();
        Assert.Equal("12:00 AM", panel.timeLabel.text);
        // Ticking the fourth day with no saved time gives a single entry at time zero, and it is
        // scheduled at midnight.
        panel.dayContainer.GetComponentsInChildren<TrainingReminderDay>()[3].Toggle();

        Assert.Equal(TimeSpan.Zero, UserDataManager.instance.trainingNotifications.Single().TimeOfDay);
        TestHost.Find<NotificationScheduler>().scheduleNotification();
        Assert.Equal(TimeSpan.Zero, LocalNotifications.scheduled.Single().fireDate.TimeOfDay);
    }
}
