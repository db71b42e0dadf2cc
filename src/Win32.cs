using System.Runtime.InteropServices;

namespace basictranscription_csharp;

/// <summary>The low-level mouse hook callback (WH_MOUSE_LL); App keeps it in a field while hooked.</summary>
internal delegate nint LowLevelMouseProc(int nCode, nint wParam, nint lParam);

/// <summary>
/// The user32/dwmapi calls the app makes: window and key state, the mouse hook, icons,
/// the clipboard, and keys or text sent to the focused app through SendInput.
/// </summary>
internal static class Win32
{
    // ---------------------------------------------------------------- plain calls

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern uint RegisterWindowMessage(string lpString);

    [DllImport("user32.dll")]
    public static extern short GetAsyncKeyState(int vKey);

    [DllImport("user32.dll")]
    public static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    public static extern bool IsWindowVisible(nint hWnd);

    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool DestroyIcon(nint hIcon);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern nint SetWindowsHookEx(int idHook, LowLevelMouseProc lpfn, nint hMod, uint dwThreadId);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool UnhookWindowsHookEx(nint hhk);

    [DllImport("user32.dll")]
    public static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern nint GetModuleHandle(string? lpModuleName);

    // ---------------------------------------------------------------- icons

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint LoadImage(nint hInst, string name, uint type, int cx, int cy, uint fuLoad);

    private const uint IMAGE_ICON = 1;
    private const uint LR_LOADFROMFILE = 0x0010;

    /// <summary>Loads the .ico frame closest to size×size, or null when the file is missing or
    /// unreadable. The returned Icon owns its own copy, so the native handle is freed here.</summary>
    public static System.Drawing.Icon? LoadNativeIcon(string path, int size)
    {
        if (!File.Exists(path)) return null;
        nint h = LoadImage(0, path, IMAGE_ICON, size, size, LR_LOADFROMFILE);
        if (h == 0) return null;
        try { return (System.Drawing.Icon)System.Drawing.Icon.FromHandle(h).Clone(); }
        finally { DestroyIcon(h); }
    }

    // ---------------------------------------------------------------- DWM

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    private const int DWMWA_TRANSITIONS_FORCEDISABLED = 3;
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE_OLD = 19; // Windows 10 before 20H1

    /// <summary>Dark caption bar to match the dark windows. Ignored where DWM lacks it.</summary>
    public static void UseDarkTitleBar(nint hwnd)
    {
        int on = 1;
        try
        {
            if (DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref on, sizeof(int)) != 0)
                DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE_OLD, ref on, sizeof(int));
        }
        catch { }
    }

    /// <summary>Turns off DWM's open/close/minimise animations for the window.</summary>
    public static void DisableTransitions(nint hwnd)
    {
        int on = 1;
        try { DwmSetWindowAttribute(hwnd, DWMWA_TRANSITIONS_FORCEDISABLED, ref on, sizeof(int)); }
        catch { }
    }

    // ---------------------------------------------------------------- window styles and focus

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(nint hWnd, int nIndex);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(nint hWnd, int nIndex, int dwNewLong);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool BringWindowToTop(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool IsWindow(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const int SW_RESTORE = 9;

    /// <summary>
    /// Brings hwnd to the front even when this process is not the foreground one: Windows only
    /// lets the foreground thread hand focus on, so our input queue is joined to its for the call.
    /// </summary>
    public static void ForceForeground(nint hwnd)
    {
        if (hwnd == 0) return;
        if (IsIconic(hwnd)) ShowWindow(hwnd, SW_RESTORE);
        uint fgThread = GetWindowThreadProcessId(GetForegroundWindow(), out _);
        uint me = GetCurrentThreadId();
        bool attached = fgThread != 0 && fgThread != me && AttachThreadInput(me, fgThread, true);
        try
        {
            BringWindowToTop(hwnd);
            SetForegroundWindow(hwnd);
        }
        finally
        {
            if (attached) AttachThreadInput(me, fgThread, false);
        }
    }

    /// <summary>A window that never takes focus and stays out of the taskbar and Alt+Tab.</summary>
    public static void MakeNoActivateToolWindow(nint hwnd)
    {
        if (hwnd == 0) return;
        SetWindowLong(hwnd, GWL_EXSTYLE, GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
    }

    // The app that had the keyboard before a no-activate window let typing through.
    private static nint _typingReturnTo;

    /// <summary>
    /// Lets a no-activate window take the keyboard (allow) and later gives it back to the app
    /// that had it, restoring WS_EX_NOACTIVATE.
    /// </summary>
    public static void AllowTyping(nint hwnd, bool allow)
    {
        if (hwnd == 0) return;
        int style = GetWindowLong(hwnd, GWL_EXSTYLE);
        if (allow)
        {
            var fg = GetForegroundWindow();
            // Called again after a rebuild while already typing: keep the first app to return to.
            if (fg != hwnd) _typingReturnTo = fg;
            SetWindowLong(hwnd, GWL_EXSTYLE, style & ~WS_EX_NOACTIVATE);
            ForceForeground(hwnd);
        }
        else
        {
            SetWindowLong(hwnd, GWL_EXSTYLE, style | WS_EX_NOACTIVATE);
            var back = _typingReturnTo;
            _typingReturnTo = 0;
            if (GetForegroundWindow() == hwnd && back != 0 && IsWindow(back)) ForceForeground(back);
        }
    }

    // ---------------------------------------------------------------- clipboard

    /// <summary>
    /// Puts text on the clipboard (UI/STA thread). Another program (a clipboard manager, a
    /// remote desktop) often holds it open for a moment, so the copy is retried before the
    /// last error is thrown.
    /// </summary>
    public static void SetClipboardWithRetry(string text)
    {
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                System.Windows.Clipboard.SetDataObject(text, true);
                return;
            }
            catch (ExternalException) when (attempt < 10)
            {
                Thread.Sleep(50);
            }
        }
    }

    // ---------------------------------------------------------------- SendInput

    [StructLayout(LayoutKind.Sequential)]
    private struct MOUSEINPUT
    {
        public int dx, dy;
        public uint mouseData, dwFlags, time;
        public nint dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT
    {
        public ushort wVk, wScan;
        public uint dwFlags, time;
        public nint dwExtraInfo;
    }

    // The union holds MOUSEINPUT, its largest member, so INPUT has the native size
    // (40 bytes on 64-bit); SendInput rejects any other cbSize.
    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT
    {
        public uint type;
        public InputUnion u;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

    [DllImport("user32.dll")]
    private static extern uint MapVirtualKey(uint uCode, uint uMapType);

    private const uint INPUT_KEYBOARD = 1;
    private const uint KEYEVENTF_KEYUP = 0x0002;
    private const uint KEYEVENTF_UNICODE = 0x0004;
    private const ushort VK_BACK = 0x08, VK_CONTROL = 0x11, VK_V = 0x56;

    private static INPUT Key(ushort vk, bool up) => new()
    {
        type = INPUT_KEYBOARD,
        u = new InputUnion { ki = new KEYBDINPUT { wVk = vk, wScan = (ushort)MapVirtualKey(vk, 0), dwFlags = up ? KEYEVENTF_KEYUP : 0 } },
    };

    private static INPUT Unicode(char c, bool up) => new()
    {
        type = INPUT_KEYBOARD,
        u = new InputUnion { ki = new KEYBDINPUT { wScan = c, dwFlags = KEYEVENTF_UNICODE | (up ? KEYEVENTF_KEYUP : 0) } },
    };

    private static void Send(params INPUT[] inputs) =>
        SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());

    /// <summary>One key down (keyUp false) or up (keyUp true).</summary>
    public static void SendKey(ushort vk, bool keyUp) => Send(Key(vk, keyUp));

    public static void SendCtrlV() =>
        Send(Key(VK_CONTROL, false), Key(VK_V, false), Key(VK_V, true), Key(VK_CONTROL, true));

    public static void SendBackspace() => Send(Key(VK_BACK, false), Key(VK_BACK, true));

    /// <summary>Types one UTF-16 unit as a Unicode key press, whatever the keyboard layout.</summary>
    public static void SendUnicodeChar(char c) => Send(Unicode(c, false), Unicode(c, true));

    /// <summary>Types the text one character at a time; the short pause keeps slow apps from
    /// dropping characters.</summary>
    public static void TypeUnicodeText(string text)
    {
        foreach (char c in text)
        {
            SendUnicodeChar(c);
            Thread.Sleep(2);
        }
    }

    /// <summary>
    /// Sends key-up for each modifier still down (Shift, Ctrl, Alt, both Windows keys and their
    /// left/right forms), so the hotkey's own modifiers don't turn the paste or the typed text
    /// into shortcuts.
    /// </summary>
    public static void ReleaseStuckModifiers()
    {
        ushort[] modifiers = { 0x10, 0x11, 0x12, 0x5B, 0x5C, 0xA0, 0xA1, 0xA2, 0xA3, 0xA4, 0xA5 };
        foreach (var vk in modifiers)
            if ((GetAsyncKeyState(vk) & 0x8000) != 0) SendKey(vk, true);
    }
}
