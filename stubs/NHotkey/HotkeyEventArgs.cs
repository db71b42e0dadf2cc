// Stand-in for the NHotkey package (not served by NuGet here): the event data a hotkey handler gets.
namespace NHotkey
{
    /// <summary>Passed to a hotkey's handler; Handled tells the sender the press was used.</summary>
    public class HotkeyEventArgs : EventArgs
    {
        public HotkeyEventArgs(string name) { Name = name; }

        public string Name { get; }
        public bool Handled { get; set; }
    }
}
