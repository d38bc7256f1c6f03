namespace AutoFlowMacro.Core;

/// <summary>The system clipboard as text, for the clipboard blocks.</summary>
public interface IClipboardService
{
    string GetText();

    void SetText(string? text);
}
