namespace AutoFlowMacro.Core.Scheduling;

/// <summary>How often a scheduled macro runs; the scheduler dialog's combo follows this order.</summary>
public enum ScheduleRecurrence
{
    Once,
    Daily,
    Weekly,
}
