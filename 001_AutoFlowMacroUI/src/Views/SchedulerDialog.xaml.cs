/*
 * Edits a list of scheduled macro tasks loaded from ScheduleStore and can register the selected
 * task with the Windows Task Scheduler. Selecting a task copies its fields into the editor
 * controls, and TryReadEditor copies them back when a task is added or updated. Each change then
 * goes through Persist, which saves the whole collection, redraws the list and calls the owner's
 * callback. Registration reads the task object, not the editor, so edits that were never applied
 * are not registered. The recurrence combo index is cast straight to ScheduleRecurrence, so its
 * item order must match the enum values.
 */
using System.Windows;
using System.Windows.Controls;
using AutoFlowMacro.Core.Scheduling;
using AutoFlowMacro.UI.Services;
using Wpf.Ui.Controls;

namespace AutoFlowMacro.UI.Views;

/// <summary>
/// Scheduler management dialog with an editor for the selected task.
/// Tasks are persisted in ScheduleStore.
/// </summary>
public partial class SchedulerDialog : FluentWindow
{
    private readonly IFileDialogService _dialogs;
    private readonly Action _onTasksChanged;
    private readonly Action<ScheduledTask> _runNow;
    /// <summary>
    /// Holds one checkbox per weekday in Monday-first order, each tagged with its DayOfWeek.
    /// OnSelectionChanged sets these boxes and TryReadEditor reads them.
    /// </summary>
    private readonly List<System.Windows.Controls.CheckBox> _dayChecks = new();

    public System.Collections.ObjectModel.ObservableCollection<ScheduledTask> Tasks { get; } = new();

    public SchedulerDialog(IFileDialogService dialogs, Action onTasksChanged, Action<ScheduledTask> runNow)
    {
        InitializeComponent();
        _dialogs = dialogs;
        _onTasksChanged = onTasksChanged;
        _runNow = runNow;

        BuildDayChecks();
        foreach (var t in ScheduleStore.Load()) Tasks.Add(t);
        TaskList.ItemsSource = Tasks;

        // Sets Daily as the starting recurrence for a new task, then syncs the panels to that
        // choice.
        RecurrenceCombo.SelectedIndex = (int)ScheduleRecurrence.Daily;
        UpdateRecurrenceVisibility();
    }

    private void BuildDayChecks()
    {
        // AbbreviatedDayNames is indexed by DayOfWeek value with Sunday as 0, so names[(int)d]
        // picks the right culture name while the boxes are laid out from Monday.
        var names = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.AbbreviatedDayNames;
        DayOfWeek[] order =
        {
            DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday,
            DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday
        };
        foreach (var d in order)
        {
            var cb = new System.Windows.Controls.CheckBox
            {
                Content = names[(int)d],
                Tag = d,
                Margin = new Thickness(0, 0, 8, 0)
            };
            _dayChecks.Add(cb);
            DaysPanel.Children.Add(cb);
        }
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (TaskList.SelectedItem is not ScheduledTask t) return;
        NameBox.Text = t.Name;
        MacroPathBox.Text = t.MacroPath;
        RecurrenceCombo.SelectedIndex = (int)t.Recurrence;
        // A Once task takes its time and date from OnceDateTime. If OnceDateTime is null, the
        // stored Hour, Minute and Second are used instead, and the date picker keeps whatever it
        // showed before.
        if (t.Recurrence == ScheduleRecurrence.Once && t.OnceDateTime is System.DateTime dt)
        {
            HourBox.Value = dt.Hour;
            MinuteBox.Value = dt.Minute;
            SecondBox.Value = dt.Second;
            OnceDatePicker.SelectedDate = dt.Date;
        }
        else
        {
            HourBox.Value = t.Hour;
            MinuteBox.Value = t.Minute;
            SecondBox.Value = t.Second;
        }
        // Day boxes are set for every recurrence, so switching the combo to Weekly shows the
        // task's stored days.
        foreach (var cb in _dayChecks)
            cb.IsChecked = cb.Tag is DayOfWeek d && t.WeeklyDays.Contains(d);
        UpdateRecurrenceVisibility();
    }

    private void OnRecurrenceChanged(object sender, SelectionChangedEventArgs e) => UpdateRecurrenceVisibility();

    private void UpdateRecurrenceVisibility()
    {
        // An index of -1 (no selection) is clamped to 0 so the cast never yields an undefined enum
        // value.
        var r = (ScheduleRecurrence)Math.Max(0, RecurrenceCombo.SelectedIndex);
        OnceDatePanel.Visibility = r == ScheduleRecurrence.Once ? Visibility.Visible : Visibility.Collapsed;
        var weekly = r == ScheduleRecurrence.Weekly ? Visibility.Visible : Visibility.Collapsed;
        DaysPanel.Visibility = weekly;
        DaysLabel.Visibility = weekly;
    }

    private void OnPickMacroClick(object sender, RoutedEventArgs e)
    {
        var path = _dialogs.AskOpenPath();
        if (string.IsNullOrEmpty(path)) return;
        MacroPathBox.Text = path;
        if (string.IsNullOrWhiteSpace(NameBox.Text))
            NameBox.Text = System.IO.Path.GetFileNameWithoutExtension(path);
    }

    /// <summary>
    /// Only the macro path is validated; on failure the target is left untouched. Otherwise every
    /// field is overwritten, and WeeklyDays is stored even when the recurrence is not Weekly.
    /// </summary>
    private bool TryReadEditor(ScheduledTask target)
    {
        if (string.IsNullOrWhiteSpace(MacroPathBox.Text))
        {
            StatusText.Text = LocalizationService.Instance["SchedulerNeedMacro"];
            return false;
        }

        var recurrence = (ScheduleRecurrence)Math.Max(0, RecurrenceCombo.SelectedIndex);
        // An empty number box counts as 0, and the cast to int drops any fraction, so 7.9 becomes
        // 7.
        var hour = (int)(HourBox.Value ?? 0);
        var minute = (int)(MinuteBox.Value ?? 0);
        var second = (int)(SecondBox.Value ?? 0);

        target.MacroPath = MacroPathBox.Text.Trim();
        target.Name = string.IsNullOrWhiteSpace(NameBox.Text)
            ? System.IO.Path.GetFileNameWithoutExtension(target.MacroPath)
            : NameBox.Text.Trim();
        target.Recurrence = recurrence;
        target.Hour = hour;
        target.Minute = minute;
        target.Second = second;
        // Every checkbox's Tag is the DayOfWeek set in BuildDayChecks, which is what the cast
        // relies on.
        target.WeeklyDays = _dayChecks
            .Where(cb => cb.IsChecked == true)
            .Select(cb => (DayOfWeek)cb.Tag!)
            .ToList();
        // With no date picked, an hour of 9, a minute of 30 and a second of 0 give today at
        // 09:30:00. Other recurrences clear OnceDateTime.
        target.OnceDateTime = recurrence == ScheduleRecurrence.Once
            ? (OnceDatePicker.SelectedDate ?? System.DateTime.Today).Date.Add(new System.TimeSpan(hour, minute, second))
            : null;
        return true;
    }

    private void OnAddClick(object sender, RoutedEventArgs e)
    {
        var task = new ScheduledTask();
        if (!TryReadEditor(task)) return;
        Tasks.Add(task);
        // Selecting the new task raises OnSelectionChanged, which reloads the editor from the
        // stored values.
        TaskList.SelectedItem = task;
        Persist();
    }

    private void OnUpdateClick(object sender, RoutedEventArgs e)
    {
        // With nothing selected, Update behaves as Add.
        if (TaskList.SelectedItem is not ScheduledTask t)
        {
            OnAddClick(sender, e);
            return;
        }
        if (!TryReadEditor(t)) return;
        Persist();
    }

    private void OnRemoveClick(object sender, RoutedEventArgs e)
    {
        if (TaskList.SelectedItem is not ScheduledTask t) return;
        Tasks.Remove(t);
        Persist();
    }

    /// <summary>
    /// Only saves; this handler changes no task field itself.
    /// </summary>
    private void OnEnabledClick(object sender, RoutedEventArgs e) => Persist();

    private void OnRunNowClick(object sender, RoutedEventArgs e)
    {
        if (TaskList.SelectedItem is not ScheduledTask t) return;
        if (string.IsNullOrWhiteSpace(t.MacroPath))
        {
            StatusText.Text = LocalizationService.Instance["SchedulerNeedMacro"];
            return;
        }
        _runNow(t);
        // Saves after _runNow returns, so the list shows the task as the callback leaves it.
        Persist();
    }

    /// <summary>Register a Windows Task Scheduler task that launches this executable with --run.</summary>
    private void OnRegisterTaskClick(object sender, RoutedEventArgs e)
    {
        var L = LocalizationService.Instance;
        if (TaskList.SelectedItem is not ScheduledTask t || string.IsNullOrWhiteSpace(t.MacroPath))
        {
            StatusText.Text = L["SchedulerNeedMacro"];
            return;
        }

        // The scheduled task relaunches this same executable with --run and the macro path.
        var exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe))
        {
            _ = System.Windows.MessageBox.Show(this,
                L.GetFormat("SchedulerRegisterFail", "exe path unavailable"),
                "AutoFlowMacro", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        var safeName = string.IsNullOrWhiteSpace(t.Name)
            ? System.IO.Path.GetFileNameWithoutExtension(t.MacroPath)
            : t.Name;
        // Because /f overwrites, tasks whose sanitized names match share one scheduler entry. For
        // example, "a/b" and "a_b" both become "AutoFlowMacro - a_b".
        var taskName = "AutoFlowMacro - " + SanitizeTaskName(safeName);
        // Quotes keep an executable path or macro path that contains spaces as a single token
        // inside the command line.
        var tr = $"\"{exe}\" --run \"{t.MacroPath}\"";

        // /st carries only hour and minute, so seconds are dropped: 7:05:30 is sent as "07:05".
        var args = new List<string> { "/create", "/tn", taskName, "/tr", tr, "/st", $"{t.Hour:D2}:{t.Minute:D2}", "/f" };
        // Any recurrence other than these three adds no /sc argument.
        switch (t.Recurrence)
        {
            case ScheduleRecurrence.Daily:
                args.Add("/sc");
                args.Add("daily");
                break;
            case ScheduleRecurrence.Weekly:
                args.Add("/sc");
                args.Add("weekly");
                // With no days checked, no /d argument is passed.
                if (t.WeeklyDays.Count > 0)
                {
                    args.Add("/d");
                    // OrderBy sorts by enum value, which puts Sunday first: Monday plus Sunday is
                    // sent as "SUN,MON".
                    args.Add(string.Join(",", t.WeeklyDays.OrderBy(d => d).Select(ToSchtasksDay)));
                }
                break;
            case ScheduleRecurrence.Once:
                args.Add("/sc");
                args.Add("once");
                args.Add("/sd");
                // The start date uses the current culture's short date pattern ("d").
                args.Add((t.OnceDateTime ?? System.DateTime.Today).ToString("d", System.Globalization.CultureInfo.CurrentCulture));
                break;
        }

        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo("schtasks")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // ArgumentList quotes and escapes each item, so a task name or /tr value containing
            // spaces and quotes stays one argument.
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var proc = System.Diagnostics.Process.Start(psi)!;
            // Standard output and error are joined so either can be shown in the message box.
            var output = (proc.StandardOutput.ReadToEnd() + proc.StandardError.ReadToEnd()).Trim();
            proc.WaitForExit();
            // Only exit code 0 counts as success; any other code shows the combined output as the
            // failure reason.
            if (proc.ExitCode == 0)
            {
                // Optional WakeToRun: schtasks has no /WAKETORUN flag, so go through PowerShell.
                if (WakeCheck.IsChecked == true)
                {
                    var (ok, err) = TrySetWakeToRun(taskName);
                    output += "\n" + (ok ? L["SchedulerWakeOk"] : L.GetFormat("SchedulerWakeFail", err));
                }
                _ = System.Windows.MessageBox.Show(this,
                    L.GetFormat("SchedulerRegisterOk", taskName) + "\n\n" + output,
                    "AutoFlowMacro", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            else
            {
                _ = System.Windows.MessageBox.Show(this,
                    L.GetFormat("SchedulerRegisterFail", output),
                    "AutoFlowMacro", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            _ = System.Windows.MessageBox.Show(this,
                L.GetFormat("SchedulerRegisterFail", ex.Message),
                "AutoFlowMacro", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// The default arm returns "SUN" for Sunday and for any other value.
    /// </summary>
    private static string ToSchtasksDay(DayOfWeek d) => d switch
    {
        DayOfWeek.Monday => "MON",
        DayOfWeek.Tuesday => "TUE",
        DayOfWeek.Wednesday => "WED",
        DayOfWeek.Thursday => "THU",
        DayOfWeek.Friday => "FRI",
        DayOfWeek.Saturday => "SAT",
        _ => "SUN"
    };

    /// <summary>
    /// Each listed character is replaced by '_' before trimming, so "x:y " becomes "x_y".
    /// </summary>
    private static string SanitizeTaskName(string name)
    {
        foreach (var c in new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' })
            name = name.Replace(c, '_');
        return name.Trim();
    }

    /// <summary>Enable WakeToRun and allow battery runs on the registered task via PowerShell (single quotes escaped).</summary>
    private static (bool ok, string error) TrySetWakeToRun(string taskName)
    {
        // Doubling single quotes keeps the name inside PowerShell's single-quoted literal: "Bob's"
        // becomes "Bob''s".
        var safe = taskName.Replace("'", "''");
        // With ErrorActionPreference set to Stop, a failing cmdlet ends the script with a non-zero
        // exit code, which this method reports as failure.
        var cmd = "$ErrorActionPreference='Stop';$t=Get-ScheduledTask -TaskName '" + safe +
                  "';$t.Settings.WakeToRun=$true;$t.Settings.DisallowStartIfOnBatteries=$false;" +
                  "$t.Settings.StopIfGoingOnBatteries=$false;Set-ScheduledTask -InputObject $t | Out-Null";
        try
        {
            using var proc = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("powershell.exe")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                ArgumentList = { "-NoProfile", "-NonInteractive", "-Command", cmd }
            })!;
            var output = (proc.StandardOutput.ReadToEnd() + proc.StandardError.ReadToEnd()).Trim();
            proc.WaitForExit();
            // The output is returned on success as well, but the caller uses it only when ok is
            // false.
            return (proc.ExitCode == 0, output);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Saves the full collection on every change; Items.Refresh redraws the rows so edited fields
    /// of existing items appear.
    /// </summary>
    private void Persist()
    {
        ScheduleStore.Save(Tasks);
        TaskList.Items.Refresh();
        _onTasksChanged();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
