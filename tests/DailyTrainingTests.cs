/*
 * Checks the daily training flow through the real menu. After a fresh sign-up the menu picks the
 * day's three games, and a skip request from an account without a subscription leaves them as they
 * were. A training-day start that has been saved shows on the calendar once the menu is opened
 * again. Each test calls Reset, SignUp and OpenMenu in that order, so UserDataManager.instance
 * holds a signed-up account with today's games before anything is asserted.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

public class DailyTrainingTests
{
    [Fact]
    public void TodaysGamesAreChosenAndAnAccountWithoutSubscriptionCannotSkipThem()
    {
        TestHost.Reset();
        TestHost.SignUp();
        TestHost.OpenMenu();
        Assert.Equal(new[] { "redHerring", "brickLayer", "oddManOut" }, UserDataManager.instance.todaysGames);

        // Skipping is for unlocked accounts; the server stand-in never sells one.
        TestHost.FindAny<DailyTraining>().onSkipGame();
        // One second lets any reply to the skip request arrive before the checks run.
        TestHost.Run(1f);

        Assert.Empty(UserDataManager.instance.todaysSkippedGames);
        Assert.Equal(new[] { "redHerring", "brickLayer", "oddManOut" }, UserDataManager.instance.todaysGames);
        // A skipCount of zero shows the skip was not counted against the first game either.
        Assert.Equal(0, UserDataManager.instance.gameData["redHerring"].user.skipCount);
    }

    [Fact]
    public void AStartedTrainingDayShowsOnTheCalendar()
    {
        TestHost.Reset();
        TestHost.SignUp();
        TestHost.OpenMenu();
        // GameSession.startGame sets this when the day's first training game starts.
        UserDataManager.instance.trainingDayStarted = DateTime.UtcNow.AddDays(-1);
        // The changed start date is saved before the menu is opened again, so the calendar built
        // by the second OpenMenu has it to read.
        UserDataManager.instance.saveOfflineData();

        TestHost.OpenMenu();
        var calendar = TestHost.FindAny<DailyTrainingCalendar>();
        // Passing true also returns day objects that are inactive at the moment.
        var days = calendar.GetComponentsInChildren<DailyTrainingCalendarDay>(true);
        // Yesterday had a training start, so it gets the started colour. The day before has none
        // and gets the skipped colour.
        Assert.Equal(calendar._startedColor, days.Single(d => d.date == DateTime.Today.AddDays(-1)).color);
        Assert.Equal(calendar._skippedColor, days.Single(d => d.date == DateTime.Today.AddDays(-2)).color);
    }
}
