namespace AutoFlowMacro.Core.Safety;

/// <summary>Tells the executor to abort the run; checked before every block and while waiting.</summary>
public interface IFailsafe
{
    bool IsTriggered { get; }
}
