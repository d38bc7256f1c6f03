using System.IO;
using System.Reflection;
using System.Text.Json.Serialization;
using System.Windows.Media;
using AutoFlowMacro.Core.Models;
using AutoFlowMacro.UI.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AutoFlowMacro.UI.ViewModels;

/// <summary>
/// One timeline row: a block with the localized kind and summary, the family colour and the
/// problem the row shows. Blocks are immutable records, so an edit replaces <see cref="Block"/>.
/// </summary>
public partial class MacroBlockViewModel : ObservableObject
{
    /// <summary>
    /// The serializer's discriminators ("mouse_move", ...): kind names and families are keyed by
    /// them, so a block type added to the <see cref="JsonDerivedTypeAttribute"/> list needs only
    /// its texts.
    /// </summary>
    private static readonly Dictionary<Type, string> Discriminators = typeof(MacroBlock)
        .GetCustomAttributes<JsonDerivedTypeAttribute>()
        .ToDictionary(a => a.DerivedType, a => (string)a.TypeDiscriminator!);

    private static readonly Brush MouseBrush = Frozen(0x3B, 0x82, 0xF6);
    private static readonly Brush KeyboardBrush = Frozen(0x8B, 0x5C, 0xF6);
    private static readonly Brush FlowBrush = Frozen(0xF5, 0x9E, 0x0B);
    private static readonly Brush VisionBrush = Frozen(0x10, 0xB9, 0x81);
    private static readonly Brush VariablesBrush = Frozen(0xEC, 0x48, 0x99);
    private static readonly Brush SystemBrush = Frozen(0x64, 0x74, 0x8B);

    private MacroBlock _block;

    [ObservableProperty]
    private bool _isExecuting;

    public MacroBlockViewModel(MacroBlock block)
    {
        _block = block;
    }

    /// <summary>
    /// Replacing the block refreshes every derived text; the owning tab listens for this change
    /// and records it as an edit.
    /// </summary>
    public MacroBlock Block
    {
        get => _block;
        set
        {
            if (ReferenceEquals(_block, value)) return;
            _block = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(Kind));
            OnPropertyChanged(nameof(Summary));
            OnPropertyChanged(nameof(KindBadgeBrush));
            OnPropertyChanged(nameof(Issue));
        }
    }

    /// <summary>Re-reads the localized texts after a language change.</summary>
    public void RefreshTexts()
    {
        OnPropertyChanged(nameof(Kind));
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(Issue));
    }

    /// <summary>Localized name of the block's type.</summary>
    public string Kind => LocalizationService.Instance["BlockKind_" + Discriminators[Block.GetType()]];

    /// <summary>Localized one-line summary of the block's values.</summary>
    public string Summary
    {
        get
        {
            var l = LocalizationService.Instance;
            return Block switch
            {
                MouseMoveBlock m => l.GetFormat("BlockSummary_mouse_move",
                    m.ExpressionX ?? m.X.ToString(), m.ExpressionY ?? m.Y.ToString()),
                MouseButtonBlock b => l.GetFormat("BlockSummary_mouse_button",
                    b.Button, b.EventType, Position(b.X, b.Y, b.ExpressionX, b.ExpressionY)),
                MouseClickBlock c => l.GetFormat("BlockSummary_mouse_click",
                    c.Button, c.ClickType, Position(c.X, c.Y, c.ExpressionX, c.ExpressionY)),
                MouseScrollBlock s => l.GetFormat(s.Horizontal ? "BlockSummary_mouse_scroll_h" : "BlockSummary_mouse_scroll", s.Delta),
                MouseDragBlock d => l.GetFormat("BlockSummary_mouse_drag",
                    d.Button, d.StartX, d.StartY, d.EndX, d.EndY, d.DurationMs),
                KeyEventBlock k => l.GetFormat("BlockSummary_key_event", k.Key, k.EventType),
                KeyPressBlock k => l.GetFormat("BlockSummary_key_press", k.Key),
                TypeTextBlock t => l.GetFormat("BlockSummary_type_text", t.Text),
                DelayBlock d => d.MaxMilliseconds > d.Milliseconds
                    ? l.GetFormat("BlockSummary_delay_random", d.Milliseconds, d.MaxMilliseconds)
                    : l.GetFormat("BlockSummary_delay", d.Milliseconds),
                LoopBlock lp => lp.RepeatCount == 0
                    ? l.GetFormat("BlockSummary_loop_forever", lp.Body.Count)
                    : l.GetFormat("BlockSummary_loop", lp.RepeatCount, lp.Body.Count),
                WaitForImageBlock w => l.GetFormat("BlockSummary_wait_for_image",
                    Path.GetFileName(w.ImageRef), w.Threshold, w.TimeoutMs),
                IfImageFoundBlock i => l.GetFormat("BlockSummary_if_image_found",
                    Path.GetFileName(i.ImageRef), i.Then.Count, i.Else?.Count ?? 0),
                SetVariableBlock s => l.GetFormat("BlockSummary_set_variable", s.Name, s.Value),
                IncrementCounterBlock c => l.GetFormat("BlockSummary_increment_counter", c.Name, c.By),
                PromptInputBlock p => l.GetFormat("BlockSummary_prompt_input", p.Prompt, p.VariableName),
                IfVariableBlock v => l.GetFormat("BlockSummary_if_variable",
                    v.Name, v.Op, v.CompareTo, v.Then.Count, v.Else?.Count ?? 0),
                GroupBlock g => l.GetFormat("BlockSummary_group", g.Children.Count),
                WaitForPixelColorBlock p => l.GetFormat("BlockSummary_wait_pixel", p.X, p.Y, p.ColorHex, p.Tolerance),
                ClipboardReadBlock c => l.GetFormat("BlockSummary_clipboard_read", c.VariableName),
                ClipboardWriteBlock c => l.GetFormat("BlockSummary_clipboard_write", c.Text),
                LaunchAppBlock a => l.GetFormat("BlockSummary_launch_app", a.Path, a.Arguments),
                WindowFocusBlock f => l.GetFormat("BlockSummary_window_focus", f.TitlePattern),
                FileReadBlock f => l.GetFormat("BlockSummary_file_read", f.Path, f.VariableName),
                FileWriteBlock f => l.GetFormat(f.Append ? "BlockSummary_file_append" : "BlockSummary_file_write", f.Path, f.Text),
                _ => string.Empty,
            };
        }
    }

    /// <summary>Badge colour of the block's family: mouse, keyboard, flow, vision, variables or system.</summary>
    public Brush KindBadgeBrush => Discriminators[Block.GetType()] switch
    {
        "mouse_move" or "mouse_button" or "mouse_click" or "mouse_scroll" or "mouse_drag" => MouseBrush,
        "key_event" or "key_press" or "type_text" => KeyboardBrush,
        "delay" or "loop" or "group" => FlowBrush,
        "wait_for_image" or "if_image_found" or "wait_pixel" => VisionBrush,
        "set_variable" or "increment_counter" or "prompt_input" or "if_variable" => VariablesBrush,
        _ => SystemBrush,
    };

    /// <summary>
    /// The block's problem, or null. These are exactly the problems the issue icon's quick-fix
    /// menu repairs, so every icon offers its fix.
    /// </summary>
    public string? Issue
    {
        get
        {
            var l = LocalizationService.Instance;
            return Block switch
            {
                TypeTextBlock t when string.IsNullOrEmpty(t.Text) => l["IssueEmptyText"],
                WaitForImageBlock w when IsImageMissing(w.ImageRef) => l["IssueMissingImage"],
                IfImageFoundBlock i when IsImageMissing(i.ImageRef) => l["IssueMissingImage"],
                LoopBlock { RepeatCount: < 0 } => l["IssueNegativeLoop"],
                DelayBlock { Milliseconds: < 0 } => l["IssueNegativeDelay"],
                _ => null,
            };
        }
    }

    private static bool IsImageMissing(string path) => string.IsNullOrEmpty(path) || !File.Exists(path);

    /// <summary>"(x, y)" from the expressions or numbers; a block without coordinates acts at the cursor.</summary>
    private static string Position(int? x, int? y, string? expressionX, string? expressionY)
    {
        var px = expressionX ?? x?.ToString();
        var py = expressionY ?? y?.ToString();
        return px is null && py is null
            ? LocalizationService.Instance["SummaryAtCursor"]
            : $"({px ?? "-"}, {py ?? "-"})";
    }

    private static Brush Frozen(byte r, byte g, byte b)
    {
        // Frozen so the shared brushes can be read from the playback thread's event handlers.
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
}
