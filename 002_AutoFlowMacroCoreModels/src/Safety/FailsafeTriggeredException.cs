namespace AutoFlowMacro.Core.Safety;

/// <summary>Thrown by the executor when the failsafe aborts a run.</summary>
public sealed class FailsafeTriggeredException()
    : Exception("The failsafe stopped the macro: the cursor was moved to the top-left corner of the screen.");
