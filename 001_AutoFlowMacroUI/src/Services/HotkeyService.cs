using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace AutoFlowMacro.UI.Services;

/// <summary>
/// Registers global Windows hotkeys (RegisterHotKey) and dispatches their
/// WM_HOTKEY messages to a Dispatcher-marshalled callback. P/Invoke stays in
/// this one class; no NuGet dependency.
/// </summary>
public sealed class HotkeyService : IDisposable
{
    private const int WM_HOTKEY = 0x0312;

    private readonly Window _window;
    private HwndSource? _source;
    private readonly Dictionary<int, Action> _handlers = new();
    private int _nextId = 0x9000;

    public HotkeyService(Window window)
    {
        _window = window;

        // Before SourceInitialized the window has no HWND to hook, so attaching waits until then,
        // and Register throws until it has run. A window that already has its HWND is hooked now.
        if (new WindowInteropHelper(window).Handle != IntPtr.Zero)
        {
            Attach();
        }
        else
        {
            window.SourceInitialized += (_, _) => Attach();
        }
    }

    private void Attach()
    {
        var helper = new WindowInteropHelper(_window);
        // FromHwnd may return null; _source then stays null and Register keeps throwing.
        _source = HwndSource.FromHwnd(helper.Handle);
        _source?.AddHook(WndProc);
    }

    /// <summary>Register a hotkey. Returns a registration id; pass it to
    /// <see cref="Unregister"/> when disposing. Throws if the hotkey is
    /// already taken system-wide.</summary>
    public int Register(Key key, HotkeyModifiers modifiers, Action handler)
    {
        if (_source is null)
        {
            throw new InvalidOperationException(
                "Window not ready — call after SourceInitialized.");
        }

        // Ids only grow and are never reused, so a stale id cannot unregister a newer hotkey.
        var id = _nextId++;
        var vk = (uint)KeyInterop.VirtualKeyFromKey(key);
        var ok = RegisterHotKey(_source.Handle, id, (uint)modifiers, vk);
        if (!ok)
        {
            // Read straight after the call; SetLastError on the import keeps the code available.
            var err = Marshal.GetLastWin32Error();
            throw new InvalidOperationException(
                $"RegisterHotKey failed for {key} (Win32 error {err}).");
        }

        _handlers[id] = handler;
        return id;
    }

    public void Unregister(int id)
    {
        if (_source is null)
        {
            return;
        }

        UnregisterHotKey(_source.Handle, id);
        _handlers.Remove(id);
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WM_HOTKEY)
        {
            // wParam carries the id passed to RegisterHotKey.
            var id = (int)wParam;
            if (_handlers.TryGetValue(id, out var handler))
            {
                // Callback already marshalled to UI thread by Windows.
                try
                {
                    handler();
                }
                catch
                {
                    // Don't crash on hotkey handler errors.
                }

                // Marked handled only for ids this instance owns, even when the handler threw;
                // other WM_HOTKEY messages pass on.
                handled = true;
            }
        }

        return IntPtr.Zero;
    }

    public void Dispose()
    {
        if (_source is null)
        {
            return;
        }

        foreach (var id in _handlers.Keys.ToArray())
        {
            UnregisterHotKey(_source.Handle, id);
        }

        _handlers.Clear();
        _source.RemoveHook(WndProc);
        // Null makes later Dispose and Unregister calls no-ops and makes Register throw.
        _source = null;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(nint hWnd, int id);
}
