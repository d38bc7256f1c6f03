namespace AutoFlowMacro.Core.Input;

/// <summary>Press (down) or Release (up) of a key or mouse button.</summary>
public enum KeyEventType
{
    Press,
    Release,
}
