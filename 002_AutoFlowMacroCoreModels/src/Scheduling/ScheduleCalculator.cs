namespace AutoFlowMacro.Core.Scheduling;

/// <summary>Finds the next time a schedule fires.</summary>
public static class ScheduleCalculator
{
    /// <summary>
    /// The first occurrence at or after <paramref name="now"/>, or null when there is none: a past
    /// Once, or a Weekly with no day listed.
    /// </summary>
    public static DateTime? ComputeNextRun(ScheduleRecurrence recurrence, int hour, int minute, int second,
        IReadOnlyCollection<DayOfWeek> weeklyDays, DateTime? onceDateTime, DateTime now)
    {
        var time = new TimeSpan(hour, minute, second);
        switch (recurrence)
        {
            case ScheduleRecurrence.Once:
                return onceDateTime >= now ? onceDateTime : null;
            case ScheduleRecurrence.Daily:
                var today = now.Date + time;
                return today >= now ? today : today.AddDays(1);
            case ScheduleRecurrence.Weekly:
                // Today and the next seven days: today's time may already be past, so the same
                // weekday a week later is the last candidate.
                for (var day = 0; day <= 7; day++)
                {
                    var candidate = now.Date.AddDays(day) + time;
                    if (candidate >= now && weeklyDays.Contains(candidate.DayOfWeek)) return candidate;
                }
                return null;
            default:
                return null;
        }
    }
}
