using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using static AutoFlowMacro.Core.Input.NativeMethods;

namespace AutoFlowMacro.Core.Input;

/// <summary>Performs macro input on the real desktop through Win32 <c>SendInput</c>.</summary>
public sealed class InputSimulator : IInputSimulator
{
    /// <summary>Keys whose scan codes sit on the extended part of the keyboard; without the flag
    /// the arrows and the editing block arrive as their numeric-keypad twins.</summary>
    private static readonly HashSet<VirtualKey> ExtendedKeys =
    [
        VirtualKey.Left, VirtualKey.Up, VirtualKey.Right, VirtualKey.Down, VirtualKey.Insert, VirtualKey.Delete,
        VirtualKey.Home, VirtualKey.End, VirtualKey.PageUp, VirtualKey.PageDown, VirtualKey.RightControl,
        VirtualKey.RightAlt, VirtualKey.LeftWin, VirtualKey.RightWin, VirtualKey.Apps, VirtualKey.Divide,
        VirtualKey.NumLock, VirtualKey.PrintScreen,
    ];

    /// <summary>The cursor's position in screen pixels; the failsafe reads it.</summary>
    public static (int X, int Y) GetCursorPosition()
    {
        GetCursorPos(out var point);
        return (point.X, point.Y);
    }

    public void MoveTo(int x, int y)
    {
        // Absolute coordinates are 0..65535 across the whole virtual desktop, so every monitor is
        // reachable, including those left of or above the primary one. Windows takes pixel
        // N * size / 65536 (rounded down) for N, so N is rounded up to land on the pixel itself.
        int left = GetSystemMetrics(SmXVirtualScreen), top = GetSystemMetrics(SmYVirtualScreen);
        int width = GetSystemMetrics(SmCxVirtualScreen), height = GetSystemMetrics(SmCyVirtualScreen);
        Send(Mouse(MouseMove | MouseAbsolute | MouseVirtualDesk,
            (int)(((x - left) * 65536L + width - 1) / Math.Max(1, width)),
            (int)(((y - top) * 65536L + height - 1) / Math.Max(1, height))));
    }

    public void Button(MouseButton button, KeyEventType type) =>
        Send(Mouse(ButtonFlag(button, type == KeyEventType.Press)));

    public void Click(MouseButton button, MouseEventType type)
    {
        var click = new[] { Mouse(ButtonFlag(button, true)), Mouse(ButtonFlag(button, false)) };
        // Both clicks go in one SendInput call so they fall inside the double-click time.
        Send(type == MouseEventType.DoubleClick ? [.. click, .. click] : click);
    }

    public void Scroll(int delta, bool horizontal) =>
        Send(Mouse(horizontal ? MouseHWheel : MouseWheel, data: unchecked((uint)delta)));

    public void Drag(int startX, int startY, int endX, int endY, MouseButton button, int durationMs)
    {
        MoveTo(startX, startY);
        Button(button, KeyEventType.Press);
        // Intermediate moves about every 10 ms, so the target sees a drag and not a jump.
        var steps = Math.Max(1, durationMs / 10);
        for (var i = 1; i <= steps; i++)
        {
            Thread.Sleep(Math.Max(0, durationMs) / steps);
            MoveTo(startX + (endX - startX) * i / steps, startY + (endY - startY) * i / steps);
        }
        Button(button, KeyEventType.Release);
    }

    public void Key(VirtualKey key, KeyEventType type)
    {
        var flags = (type == KeyEventType.Release ? KeyUp : 0) | (ExtendedKeys.Contains(key) ? KeyExtended : 0);
        // The scan code goes along for programs that read it rather than the virtual key.
        Send(Keyboard((ushort)key, (ushort)MapVirtualKey((uint)key, 0), flags));
    }

    public void TypeText(string text)
    {
        var inputs = new List<InputRecord>();
        foreach (var c in text)
        {
            // Many programs ignore a Unicode line break, so a new line is typed as Enter.
            if (c == '\r') continue;
            if (c == '\n')
            {
                inputs.Add(Keyboard((ushort)VirtualKey.Enter, 0, 0));
                inputs.Add(Keyboard((ushort)VirtualKey.Enter, 0, KeyUp));
                continue;
            }
            inputs.Add(Keyboard(0, c, KeyUnicode));
            inputs.Add(Keyboard(0, c, KeyUnicode | KeyUp));
        }
        if (inputs.Count > 0) Send(inputs.ToArray());
    }

    public bool FocusWindow(string titlePattern)
    {
        var pattern = new Regex("^" + Regex.Escape(titlePattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline);
        var found = IntPtr.Zero;
        var title = new StringBuilder(512);
        EnumWindows((hwnd, _) =>
        {
            if (!IsWindowVisible(hwnd)) return true;
            title.Clear();
            GetWindowText(hwnd, title, title.Capacity);
            if (title.Length == 0 || !pattern.IsMatch(title.ToString())) return true;
            found = hwnd;
            return false;
        }, IntPtr.Zero);
        return found != IntPtr.Zero && SetForegroundWindow(found);
    }

    private static uint ButtonFlag(MouseButton button, bool down) => button switch
    {
        MouseButton.Left => down ? MouseLeftDown : MouseLeftUp,
        MouseButton.Right => down ? MouseRightDown : MouseRightUp,
        MouseButton.Middle => down ? MouseMiddleDown : MouseMiddleUp,
        _ => throw new ArgumentOutOfRangeException(nameof(button), button, "Unknown mouse button."),
    };

    private static InputRecord Mouse(uint flags, int dx = 0, int dy = 0, uint data = 0) => new()
    {
        Type = InputMouse,
        Data = new InputUnion { Mouse = new MouseInput { Dx = dx, Dy = dy, MouseData = data, Flags = flags } },
    };

    private static InputRecord Keyboard(ushort vk, ushort scan, uint flags) => new()
    {
        Type = InputKeyboard,
        Data = new InputUnion { Keyboard = new KeyboardInput { Vk = vk, Scan = scan, Flags = flags } },
    };

    private static void Send(params InputRecord[] inputs)
    {
        // A send blocked by a higher-integrity window (UIPI) reports fewer inputs than given.
        if (SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<InputRecord>()) != inputs.Length)
            throw new InvalidOperationException(
                $"Windows refused the simulated input (error {Marshal.GetLastWin32Error()}).");
    }
}
