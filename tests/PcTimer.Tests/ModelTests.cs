/*
 * Checks Reservation.Next scheduling, the Japanese wording built by Text, and Store round-trips,
 * all against a fixed Tuesday at 22:00.
 */
using System.IO;
using Xunit;

namespace PcTimer.Tests;

public class ModelTests : TempStore
{
    // A Tuesday.
    private static readonly DateTime Now = new(2026, 12, 15, 22, 0, 0);

    /// <summary>
    /// Repeating reservations use only the time of day, so this date is arbitrary; daily At(7)
    /// still resolves to 16 December.
    /// </summary>
    private static DateTime At(int hour) => new(2026, 1, 1, hour, 0, 0);

    [Fact]
    public void NextFollowsEachRepeatKind()
    {
        Assert.Equal(Now.AddHours(1), new Reservation { Repeat = RepeatKind.Once, At = Now.AddHours(1) }.Next(Now));
        // A one-off reservation whose time has already passed has no next occurrence.
        Assert.Null(new Reservation { Repeat = RepeatKind.Once, At = Now.AddMinutes(-1) }.Next(Now));

        // 07:00 has already passed at 22:00, so the next daily run falls on the following day.
        Assert.Equal(new DateTime(2026, 12, 16, 7, 0, 0), new Reservation { Repeat = RepeatKind.Daily, At = At(7) }.Next(Now));

        var weekly = new Reservation { Repeat = RepeatKind.Weekly, At = At(23), Days = { DayOfWeek.Thursday } };
        // Thursday is two days after Tuesday the 15th, which gives the 17th.
        Assert.Equal(new DateTime(2026, 12, 17, 23, 0, 0), weekly.Next(Now));
        // Today's day with its time already gone comes back a week later.
        weekly = new Reservation { Repeat = RepeatKind.Weekly, At = At(21), Days = { DayOfWeek.Tuesday } };
        Assert.Equal(new DateTime(2026, 12, 22, 21, 0, 0), weekly.Next(Now));
        // A weekly reservation with no days selected never fires.
        Assert.Null(new Reservation { Repeat = RepeatKind.Weekly, At = At(23) }.Next(Now));

        // MonthDay 0 means the last day of the month, here 31 December.
        var monthEnd = new Reservation { Repeat = RepeatKind.Monthly, At = At(23), MonthDay = 0 };
        Assert.Equal(new DateTime(2026, 12, 31, 23, 0, 0), monthEnd.Next(Now));
        // From 31 December at 23:30 this month's run is past, so it moves to 31 January.
        Assert.Equal(new DateTime(2027, 1, 31, 23, 0, 0), monthEnd.Next(new DateTime(2026, 12, 31, 23, 30, 0)));
        // February 2027 has no leap day, so the month end is the 28th.
        Assert.Equal(new DateTime(2027, 2, 28, 23, 0, 0), monthEnd.Next(new DateTime(2027, 2, 1)));
        // The 15th at 21:00 is already an hour past on the 15th at 22:00, so the next run is 15
        // January.
        Assert.Equal(new DateTime(2027, 1, 15, 21, 0, 0), new Reservation { Repeat = RepeatKind.Monthly, At = At(21), MonthDay = 15 }.Next(Now));
    }

    [Fact]
    public void TextWordsTheWhenAndTheLine()
    {
        Assert.Equal("今日 23:00", Text.When(new Reservation { At = Now.AddHours(1) }, Now));
        Assert.Equal("12月17日(木) 23:00", Text.When(new Reservation { At = Now.AddDays(2).AddHours(1) }, Now));
        // The days are given as Wednesday then Monday but print as Monday then Wednesday, in week
        // order.
        Assert.Equal("毎週 月・水 23:00", Text.When(new Reservation
            { Repeat = RepeatKind.Weekly, At = At(23), Days = { DayOfWeek.Wednesday, DayOfWeek.Monday } }, Now));
        Assert.Equal("毎月 15日 23:00", Text.When(new Reservation { Repeat = RepeatKind.Monthly, At = At(23), MonthDay = 15 }, Now));
        Assert.Equal("毎月 月末 23:00", Text.When(new Reservation { Repeat = RepeatKind.Monthly, At = At(23), MonthDay = 0 }, Now));

        var pcs = new List<PcInfo> { new() { Id = "pc2", Name = "居間のPC" } };
        Assert.Equal("明日 23:00 に 再起動する",
            Text.Describe(new Reservation { Action = ActionKind.Restart, At = Now.AddDays(1).AddHours(1) }, pcs, Now));
        // The "self" target is worded as this PC, and other ids take their names from the pcs
        // list.
        Assert.Equal("毎日 07:00 に このPC、居間のPC の電源を入れる",
            Text.Describe(new Reservation { Action = ActionKind.On, Repeat = RepeatKind.Daily, At = At(7), Targets = { "self", "pc2" } }, pcs, Now));
    }

    [Fact]
    public void StoreKeepsWhatIsSavedAndFallsBackToDefaults()
    {
        var s = Store.LoadSettings();
        // A fresh store falls back to WorkDetector.DefaultKeys for the watched apps.
        Assert.Equal(WorkDetector.DefaultKeys, s.WorkApps);
        s.WorkMode = WorkMode.Skip;
        // An emptied list must come back empty, not reset to the defaults.
        s.WorkApps.Clear();
        s.BackupJobs.Add(new BackupJob { Source = @"C:\work" });
        s.SkipDate = Now.Date;
        Store.SaveSettings(s);
        Store.SaveReservations(new() { new Reservation { Id = "r1", Action = ActionKind.On, Days = { DayOfWeek.Friday }, Enabled = false } });

        var back = Store.LoadSettings();
        Assert.Equal(WorkMode.Skip, back.WorkMode);
        Assert.Empty(back.WorkApps);
        Assert.Equal(@"C:\work", Assert.Single(back.BackupJobs).Source);
        Assert.Equal(Now.Date, back.SkipDate);
        // The PcId generated on first load must stay the same once saved.
        Assert.Equal(s.PcId, back.PcId);
        var r = Assert.Single(Store.LoadReservations());
        Assert.Equal((ActionKind.On, DayOfWeek.Friday, false), (r.Action, r.Days.Single(), r.Enabled));

        // A corrupt settings file yields the defaults (Hibernate, 120, 5) rather than an
        // exception.
        File.WriteAllText(Path.Combine(Store.Folder, "settings.json"), "{ not json");
        var broken = Store.LoadSettings();
        Assert.Equal((WorkMode.Hibernate, 120, 5), (broken.WorkMode, broken.WaitMaxMinutes, broken.IdleMinutes));
        Assert.Equal(WorkDetector.DefaultKeys, broken.WorkApps);
        Assert.Empty(Store.LoadPcs());
    }
}
