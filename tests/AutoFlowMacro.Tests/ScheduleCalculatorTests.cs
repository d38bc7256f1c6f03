using AutoFlowMacro.Core.Scheduling;

namespace AutoFlowMacro.Tests;

public class ScheduleCalculatorTests
{
    // A Wednesday.
    private static readonly DateTime Now = new(2026, 12, 16, 12, 0, 0);

    /// <summary>
    /// Minute 30 and second 0 are fixed, so every expected time ends at :30. Now is noon, so hour
    /// 13 is still ahead today and hour 11 has passed.
    /// </summary>
    private static DateTime? Next(ScheduleRecurrence r, int hour, DayOfWeek[]? days = null, DateTime? once = null) =>
        ScheduleCalculator.ComputeNextRun(r, hour, 30, 0, days ?? Array.Empty<DayOfWeek>(), once, Now);

    [Fact]
    public void Once_fires_at_its_time_unless_past()
    {
        Assert.Equal(Now.AddHours(1), Next(ScheduleRecurrence.Once, 0, once: Now.AddHours(1)));
        Assert.Null(Next(ScheduleRecurrence.Once, 0, once: Now.AddSeconds(-1)));
    }

    [Fact]
    public void Daily_fires_later_today_or_tomorrow_when_already_past()
    {
        Assert.Equal(new DateTime(2026, 12, 16, 13, 30, 0), Next(ScheduleRecurrence.Daily, 13));
        Assert.Equal(new DateTime(2026, 12, 17, 11, 30, 0), Next(ScheduleRecurrence.Daily, 11));
    }

    [Fact]
    public void Weekly_fires_on_the_next_listed_day_and_never_without_days()
    {
        // Now is Wednesday the 16th, so Friday the 18th comes before Monday the 21st.
        Assert.Equal(new DateTime(2026, 12, 18, 9, 30, 0),
            Next(ScheduleRecurrence.Weekly, 9, new[] { DayOfWeek.Monday, DayOfWeek.Friday }));
        // Today's time has passed, so the same weekday a week later.
        Assert.Equal(new DateTime(2026, 12, 23, 9, 30, 0),
            Next(ScheduleRecurrence.Weekly, 9, new[] { DayOfWeek.Wednesday }));
        Assert.Null(Next(ScheduleRecurrence.Weekly, 9));
    }
}
