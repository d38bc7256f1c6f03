using System.Runtime.InteropServices;
using AutoFlowMacro.Core.Input;
using static AutoFlowMacro.Core.Input.NativeMethods;

namespace AutoFlowMacro.Core.Hooks;

/// <summary>
/// One low-level keyboard and one low-level mouse hook, shared by every tab. They live on their own
/// background thread, whose message loop is what lets Windows call them.
/// </summary>
public sealed class HookHost : IDisposable
{
    // Held in fields so the garbage collector never frees a delegate Windows still calls.
    private readonly HookProc _keyboardProc;
    private readonly HookProc _mouseProc;
    private Thread? _thread;
    private uint _threadId;

    public HookHost()
    {
        _keyboardProc = OnKeyboard;
        _mouseProc = OnMouse;
    }

    /// <summary>Raised on the hook thread for every key and mouse event.</summary>
    public event Action<HookEvent>? EventRaised;

    /// <summary>Installs the hooks; later calls do nothing.</summary>
    public void Start()
    {
        if (_thread is not null) return;
        using var ready = new ManualResetEventSlim();
        _thread = new Thread(() => Loop(ready)) { IsBackground = true, Name = "Input hooks" };
        _thread.Start();
        // Dispose posts to the thread's queue, so the queue must exist before Start returns.
        ready.Wait();
    }

    public void Dispose()
    {
        if (_thread is null) return;
        PostThreadMessage(_threadId, WmQuit, IntPtr.Zero, IntPtr.Zero);
        _thread.Join();
        _thread = null;
    }

    private void Loop(ManualResetEventSlim ready)
    {
        _threadId = GetCurrentThreadId();
        var module = GetModuleHandle(null);
        var keyboardHook = SetWindowsHookEx(WhKeyboardLl, _keyboardProc, module, 0);
        var mouseHook = SetWindowsHookEx(WhMouseLl, _mouseProc, module, 0);
        // The first message call creates the thread's message queue.
        PeekMessage(out _, IntPtr.Zero, 0, 0, PmNoRemove);
        ready.Set();
        while (GetMessage(out _, IntPtr.Zero, 0, 0) > 0)
        {
        }
        UnhookWindowsHookEx(keyboardHook);
        UnhookWindowsHookEx(mouseHook);
    }

    private IntPtr OnKeyboard(int code, IntPtr wParam, IntPtr lParam)
    {
        if (code >= 0)
        {
            var data = Marshal.PtrToStructure<KeyboardHookData>(lParam);
            HookEventKind? kind = (int)wParam switch
            {
                WmKeyDown or WmSysKeyDown => HookEventKind.KeyDown,
                WmKeyUp or WmSysKeyUp => HookEventKind.KeyUp,
                _ => null,
            };
            if (kind is { } k)
                EventRaised?.Invoke(new HookEvent(k, data.Time, Key: (VirtualKey)data.VkCode,
                    Injected: (data.Flags & LlkhfInjected) != 0));
        }
        return CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
    }

    private IntPtr OnMouse(int code, IntPtr wParam, IntPtr lParam)
    {
        if (code >= 0)
        {
            var data = Marshal.PtrToStructure<MouseHookData>(lParam);
            (HookEventKind Kind, MouseButton Button)? what = (int)wParam switch
            {
                WmMouseMove => (HookEventKind.MouseMove, default),
                WmLButtonDown => (HookEventKind.MouseDown, MouseButton.Left),
                WmLButtonUp => (HookEventKind.MouseUp, MouseButton.Left),
                WmRButtonDown => (HookEventKind.MouseDown, MouseButton.Right),
                WmRButtonUp => (HookEventKind.MouseUp, MouseButton.Right),
                WmMButtonDown => (HookEventKind.MouseDown, MouseButton.Middle),
                WmMButtonUp => (HookEventKind.MouseUp, MouseButton.Middle),
                WmMouseWheel or WmMouseHWheel => (HookEventKind.MouseWheel, default),
                _ => null,
            };
            if (what is { } w)
                EventRaised?.Invoke(new HookEvent(w.Kind, data.Time, Button: w.Button, X: data.Pt.X, Y: data.Pt.Y,
                    // The wheel's delta is the high word of mouseData, signed.
                    Delta: w.Kind == HookEventKind.MouseWheel ? (short)(data.MouseData >> 16) : 0,
                    Horizontal: (int)wParam == WmMouseHWheel,
                    Injected: (data.Flags & LlmhfInjected) != 0));
        }
        return CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
    }
}
