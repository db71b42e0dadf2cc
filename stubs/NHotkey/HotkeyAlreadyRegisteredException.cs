// Stand-in for the NHotkey package (not served by NuGet here): thrown when Windows refuses a chord.
namespace NHotkey
{
    /// <summary>The chord is taken by another program (or Windows itself).</summary>
    public class HotkeyAlreadyRegisteredException : Exception
    {
        public HotkeyAlreadyRegisteredException(string name, int win32Error)
            : base($"Hotkey '{name}' could not be registered (error {win32Error}).")
        {
            Name = name;
        }

        public string Name { get; }
    }
}
