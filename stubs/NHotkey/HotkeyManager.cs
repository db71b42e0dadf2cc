// Stand-in for the NHotkey.Wpf package (not served by NuGet here): system-wide hotkeys through
// RegisterHotKey on a hidden message window, WM_HOTKEY handed to the registered handler.
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;

namespace NHotkey.Wpf
{
    /// <summary>Registers named hotkeys with Windows and calls their handlers on WM_HOTKEY.</summary>
    public class HotkeyManager
    {
        private const int WM_HOTKEY = 0x0312;
        private const uint MOD_NOREPEAT = 0x4000;

        private static HotkeyManager? _current;
        public static HotkeyManager Current => _current ??= new HotkeyManager();

        private readonly HwndSource _window;
        private readonly Dictionary<string, (int Id, EventHandler<HotkeyEventArgs> Handler)> _hotkeys = new();
        private int _nextId = 1;

        private HotkeyManager()
        {
            // A message-only window (parent HWND_MESSAGE) receives WM_HOTKEY without being shown.
            _window = new HwndSource(new HwndSourceParameters("NHotkeyWindow") { ParentWindow = new IntPtr(-3), WindowStyle = 0 });
            _window.AddHook(WndProc);
        }

        public void AddOrReplace(string name, Key key, ModifierKeys modifiers, EventHandler<HotkeyEventArgs> handler)
            => AddOrReplace(name, key, modifiers, false, handler);

        /// <summary>Registers the chord under name, replacing an earlier one; throws when Windows refuses it.</summary>
        public void AddOrReplace(string name, Key key, ModifierKeys modifiers, bool noRepeat, EventHandler<HotkeyEventArgs> handler)
        {
            Remove(name);
            int id = _nextId++;
            uint mods = (uint)modifiers | (noRepeat ? MOD_NOREPEAT : 0);
            uint vk = (uint)KeyInterop.VirtualKeyFromKey(key);
            if (!RegisterHotKey(_window.Handle, id, mods, vk))
                throw new HotkeyAlreadyRegisteredException(name, Marshal.GetLastWin32Error());
            _hotkeys[name] = (id, handler);
        }

        public void Remove(string name)
        {
            if (_hotkeys.Remove(name, out var entry))
                UnregisterHotKey(_window.Handle, entry.Id);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg != WM_HOTKEY) return IntPtr.Zero;
            foreach (var (name, entry) in _hotkeys)
            {
                if (entry.Id != wParam.ToInt32()) continue;
                var args = new HotkeyEventArgs(name);
                entry.Handler(this, args);
                handled = args.Handled;
                break;
            }
            return IntPtr.Zero;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
    }
}
