using System;
using System.Windows.Threading;

namespace basictranscription_csharp
{
    /// <summary>
    /// Hotkey trigger gate. A registered hotkey fires on the key-down edge and auto-repeats
    /// while the key is held (WM_HOTKEY). Once triggered, the gate stays shut until the bound
    /// key is genuinely up (four consecutive 30ms polls see it up), so repeats are dropped.
    /// </summary>
    public sealed class HeldKeyGate
    {
        // Consecutive up-readings required to declare real release: 4 × 30ms = 120ms.
        private const int UpReadings = 4;

        private readonly Func<int> _virtualKey;
        private readonly DispatcherTimer _poll;
        private int _upStreak;

        /// <summary>
        /// The key is read through a delegate on every poll, so a rebound hotkey takes effect
        /// without recreating the gate.
        /// </summary>
        public HeldKeyGate(Func<int> virtualKey)
        {
            _virtualKey = virtualKey;
            _poll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
            _poll.Tick += delegate
            {
                // Bit 0x8000 is set while the key is physically down.
                bool down = (Win32.GetAsyncKeyState(_virtualKey()) & 0x8000) != 0;
                _upStreak = down ? 0 : _upStreak + 1;
                // The streak must be consecutive: any down reading resets it, so one brief lift
                // during auto-repeat does not reopen the gate.
                if (_upStreak >= UpReadings) _poll.Stop();
            };
        }

        /// <summary>True when the trigger should fire (the gate arms and release is then
        /// polled); false while the key is still latched from the previous trigger, which
        /// drops auto-repeats.</summary>
        public bool TryPress()
        {
            // The running timer is the latch; it stops only after a confirmed release.
            if (_poll.IsEnabled) return false; // still latched from a previous trigger
            // The streak is reset so that up readings left from the previous press cannot end the
            // new latch early.
            _upStreak = 0;
            _poll.Start();
            return true;
        }
    }
}
