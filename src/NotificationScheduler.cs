using UnityEngine;
using System;

/// <summary>
/// Schedules the training reminders the user picked (UserDataManager.trainingNotifications: the
/// days of the week, all at one time of day) as weekly local notifications.
/// </summary>
public class NotificationScheduler : MonoBehaviour {

	/// <summary>
	/// Called once today's training is done, so each reminder first fires on its next day after
	/// today and then every week. Replaces any reminders already scheduled.
	/// </summary>
	public void scheduleNotification() {
		cancelNotifications();

		DateTime today = DateTime.Today;
		foreach(DateTime reminder in UserDataManager.instance.trainingNotifications) {
			int daysAhead = ((int)reminder.DayOfWeek - (int)today.DayOfWeek + 7) % 7;
			if(daysAhead == 0) {
				daysAhead = 7;
			}
			DateTime fireDate = today.AddDays(daysAhead) + reminder.TimeOfDay;
			LocalNotifications.Schedule(fireDate, Localization.Get("MainMenu_TrainingRemindersTitle"), TimeSpan.FromDays(7));
		}
	}

	public void cancelNotifications() {
		LocalNotifications.CancelAll();
	}
}
