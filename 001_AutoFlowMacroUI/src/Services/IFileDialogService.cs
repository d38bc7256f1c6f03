namespace AutoFlowMacro.UI.Services;

/// <summary>
/// Host-abstracted file load/save prompt so viewmodels do not hard-reference
/// Microsoft.Win32 or System.Windows.Forms.
/// </summary>
public interface IFileDialogService
{
    /// <summary>Returns the full path to a file to read, or null if cancelled.</summary>
    string? AskOpenPath();

    /// <summary>Returns the full path to write to, given a suggested filename hint (may be empty), or null if cancelled.</summary>
    string? AskSavePath(string defaultFileName);
}

/// <summary>
/// Host-abstracted coordinate point picker: waits for the user to pick a
/// point and returns it.
/// </summary>
public interface IPointPickerService
{
    /// <summary>Waits for the user to pick a point. Returns null if cancelled.</summary>
    PointPickResult? PickPoint();
}

/// <summary>
/// Host-abstracted region capture picker, so viewmodels do not deal with
/// dialogs or image handling directly.
/// </summary>
public interface IRegionCaptureService
{
    /// <summary>Waits for the user to pick a region and captures it. Returns null if cancelled.</summary>
    CaptureResult? CaptureRegion();
}
