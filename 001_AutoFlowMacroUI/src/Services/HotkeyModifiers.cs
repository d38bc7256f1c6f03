namespace AutoFlowMacro.UI.Services;

/// <summary>
/// Modifier bitmask for the global hotkey
/// service. Matches Win32 <c>MOD_*</c> constants so the values flow straight
/// through to <c>RegisterHotKey</c> without translation.
/// </summary>
[System.Flags]
public enum HotkeyModifiers : uint
{
    None = 0,
    Alt = 0x0001,
    Control = 0x0002,
    Shift = 0x0004,
    Win = 0x0008,
    /// <summary>
    /// NoRepeat stops Windows sending repeated hotkey messages while the key combination is held
    /// down.
    /// </summary>
    NoRepeat = 0x4000,
}
