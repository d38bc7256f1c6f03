using System.Runtime.InteropServices;
using System.Text;

namespace AutoFlowMacro.Core.Input;

/// <summary>The user32/kernel32 calls behind input, the failsafe, screen bounds and the hooks.</summary>
internal static class NativeMethods
{
    /// <summary>
    /// Values of the INPUT record's Type field, which picks the union member.
    /// </summary>
    public const uint InputMouse = 0, InputKeyboard = 1;
    /// <summary>
    /// With MouseAbsolute, MouseVirtualDesk spreads 0..65535 across every monitor instead of the
    /// primary one.
    /// </summary>
    public const uint MouseMove = 0x0001, MouseLeftDown = 0x0002, MouseLeftUp = 0x0004, MouseRightDown = 0x0008,
        MouseRightUp = 0x0010, MouseMiddleDown = 0x0020, MouseMiddleUp = 0x0040, MouseWheel = 0x0800,
        MouseHWheel = 0x1000, MouseVirtualDesk = 0x4000, MouseAbsolute = 0x8000;
    /// <summary>
    /// With KeyUnicode, Vk is 0 and Scan carries the UTF-16 unit.
    /// </summary>
    public const uint KeyExtended = 0x0001, KeyUp = 0x0002, KeyUnicode = 0x0004;
    /// <summary>
    /// GetSystemMetrics indices of the virtual screen's origin, which can be negative, and its
    /// size.
    /// </summary>
    public const int SmXVirtualScreen = 76, SmYVirtualScreen = 77, SmCxVirtualScreen = 78, SmCyVirtualScreen = 79;
    /// <summary>
    /// Low-level hooks see input for the whole desktop.
    /// </summary>
    public const int WhKeyboardLl = 13, WhMouseLl = 14;
    /// <summary>
    /// PmNoRemove leaves a peeked message in the queue.
    /// </summary>
    public const uint WmQuit = 0x0012, PmNoRemove = 0;
    public const int WmKeyDown = 0x0100, WmKeyUp = 0x0101, WmSysKeyDown = 0x0104, WmSysKeyUp = 0x0105;
    public const int WmMouseMove = 0x0200, WmLButtonDown = 0x0201, WmLButtonUp = 0x0202, WmRButtonDown = 0x0204,
        WmRButtonUp = 0x0205, WmMButtonDown = 0x0207, WmMButtonUp = 0x0208, WmMouseWheel = 0x020A,
        WmMouseHWheel = 0x020E;
    /// <summary>
    /// Hook-data flag bits marking input that was injected rather than typed.
    /// </summary>
    public const uint LlkhfInjected = 0x10, LlmhfInjected = 0x01;

    /// <summary>
    /// Marshal.SizeOf of this record must equal the size of INPUT, 40 bytes in a 64-bit process and
    /// 28 in a 32-bit one, or SendInput sends nothing.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct InputRecord
    {
        public uint Type;
        public InputUnion Data;
    }

    /// <summary>MOUSEINPUT is the largest member, so the union has the size SendInput expects.</summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct InputUnion
    {
        [FieldOffset(0)] public MouseInput Mouse;
        [FieldOffset(0)] public KeyboardInput Keyboard;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MouseInput
    {
        /// <summary>
        /// The field order and types follow MOUSEINPUT; changing them changes the record size.
        /// </summary>
        public int Dx, Dy;
        public uint MouseData, Flags, Time;
        public IntPtr ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct KeyboardInput
    {
        public ushort Vk, Scan;
        public uint Flags, Time;
        public IntPtr ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Point
    {
        public int X, Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct KeyboardHookData
    {
        /// <summary>
        /// Layout of KBDLLHOOKSTRUCT.
        /// </summary>
        public uint VkCode, ScanCode, Flags, Time;
        public IntPtr ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MouseHookData
    {
        /// <summary>
        /// Layout of MSLLHOOKSTRUCT; for wheel events the high word of MouseData is the signed
        /// delta.
        /// </summary>
        public Point Pt;
        public uint MouseData, Flags, Time;
        public IntPtr ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Msg
    {
        public IntPtr Hwnd;
        public uint Message;
        public IntPtr WParam, LParam;
        public uint Time;
        public Point Pt;
    }

    /// <summary>
    /// A delegate passed to SetWindowsHookEx must stay referenced while hooked, or the garbage
    /// collector frees it.
    /// </summary>
    public delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

    public delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error report why SendInput failed.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern uint SendInput(uint count, InputRecord[] inputs, int size);

    [DllImport("user32.dll")]
    public static extern uint MapVirtualKey(uint code, uint mapType);

    [DllImport("user32.dll")]
    public static extern int GetSystemMetrics(int index);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetCursorPos(out Point point);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

    /// <summary>
    /// Returns the number of characters copied, truncated to maxCount - 1.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int maxCount);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool IsWindowVisible(IntPtr hwnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetForegroundWindow(IntPtr hwnd);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern IntPtr SetWindowsHookEx(int hookId, HookProc proc, IntPtr module, uint threadId);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool UnhookWindowsHookEx(IntPtr hook);

    [DllImport("user32.dll")]
    public static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// An int, not a bool: GetMessage returns -1 on error and 0 on WM_QUIT.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern int GetMessage(out Msg msg, IntPtr hwnd, uint filterMin, uint filterMax);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool PeekMessage(out Msg msg, IntPtr hwnd, uint filterMin, uint filterMax, uint remove);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool PostThreadMessage(uint threadId, uint msg, IntPtr wParam, IntPtr lParam);

    [DllImport("kernel32.dll")]
    public static extern uint GetCurrentThreadId();

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    public static extern IntPtr GetModuleHandle(string? moduleName);
}
