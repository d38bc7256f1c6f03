using System.Windows.Threading;
using AutoFlowMacro.Core.Scheduling;

namespace AutoFlowMacro.UI.Services;

/// <summary>
/// Drives <see cref="ScheduledTask"/> firing — one <see cref="DispatcherTimer"/> on the UI
/// thread ticking every <see cref="TickInterval"/> to compare each
/// enabled task's stored next-run time against "now". Recomputes every task's next-run
/// immediately whenever the list changes (<see cref="Reschedule"/>).
/// </summary>
public sealed class SchedulerService : IDisposable
{
    /// <summary>
    /// A due time is noticed within about half a second, which is fine enough for schedule fields
    /// that go down to seconds.
    /// </summary>
    private static readonly TimeSpan TickInterval = TimeSpan.FromMilliseconds(500);

    private readonly DispatcherTimer _timer;
    private readonly Dictionary<string, DateTime?> _next = new();
    private readonly Func<IReadOnlyList<ScheduledTask>> _tasksProvider;
    private readonly Action<ScheduledTask> _onDue;

    public SchedulerService(Func<IReadOnlyList<ScheduledTask>> tasksProvider, Action<ScheduledTask> onDue)
    {
        _tasksProvider = tasksProvider;
        _onDue = onDue;
        // DispatcherTimer binds to the constructing thread's dispatcher, so construct this on the
        // UI thread. Ticks, and therefore _onDue, then run there, and _next needs no locking.
        _timer = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TickInterval };
        _timer.Tick += OnTick;
    }

    public void Start()
    {
        Reschedule();
        _timer.Start();
    }

    public void Stop() => _timer.Stop();

    /// <summary>Recomputes every task's next-run time right now (call after add/edit/enable/disable).</summary>
    public void Reschedule()
    {
        var now = DateTime.Now;
        // Clearing drops the entries of deleted tasks. A task added without calling Reschedule is
        // picked up on the next tick instead.
        _next.Clear();
        foreach (var task in _tasksProvider())
        {
            // Keyed by Id. Two tasks sharing an Id share one entry, and the last one wins.
            _next[task.Id] = NextFor(task, now);
        }
    }

    /// <summary>Display-only accessor for the grid's "Next run" column.</summary>
    public DateTime? PeekNext(ScheduledTask task) => _next.TryGetValue(task.Id, out var value) ? value : NextFor(task, DateTime.Now);

    private static DateTime? NextFor(ScheduledTask t, DateTime now)
    {
        if (!t.Enabled || string.IsNullOrWhiteSpace(t.MacroPath))
        {
            return null;
        }
        return ScheduleCalculator.ComputeNextRun(t.Recurrence, t.Hour, t.Minute, t.Second, t.WeeklyDays, t.OnceDateTime, now);
    }

    private void OnTick(object? sender, EventArgs e)
    {
        var now = DateTime.Now;
        foreach (var task in _tasksProvider())
        {
            // A task seen for the first time is only scheduled on this tick, never fired.
            if (!_next.TryGetValue(task.Id, out var dueAt))
            {
                _next[task.Id] = NextFor(task, now);
                continue;
            }
            if (dueAt is null)
            {
                _next[task.Id] = NextFor(task, now); // was disabled/blank-path, now re-eligible
                continue;
            }
            if (now >= dueAt.Value)
            {
                // Advance to the NEXT occurrence BEFORE firing, so a slow/long run can never
                // see "still due" on a later tick and double-fire.
                _next[task.Id] = ScheduleCalculator.ComputeNextRun(task.Recurrence, task.Hour, task.Minute, task.Second, task.WeeklyDays, task.OnceDateTime, now.AddSeconds(1));
                // Called synchronously on the UI thread. A handler that blocks delays every later
                // tick.
                _onDue(task);
            }
        }
    }

    public void Dispose()
    {
        _timer.Stop();
        _timer.Tick -= OnTick;
    }
}
