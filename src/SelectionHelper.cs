namespace basictranscription_csharp
{
    /// <summary>
    /// Captures the user's text selection from ANY application
    /// via UI Automation, falling back to clipboard Ctrl+C.
    /// Runs on a background STA thread.
    /// </summary>
    public static class SelectionHelper
    {
        /// <summary>
        /// Returns the captured text selection, or empty string if unavailable.
        /// Tries UI Automation first, falls back to clipboard method.
        /// Runs on background thread - does NOT steal focus from the caller.
        /// </summary>
        public static Task<string> CaptureSelectionAsync(int hotkeyVk = 0)
        {
            // The task is always completed with a result; any exception becomes an empty string,
            // so awaiting it never throws.
            var tcs = new TaskCompletionSource<string>();
            var thread = new Thread(() => {
                try {
                    tcs.SetResult(DoCaptureSelection(hotkeyVk));
                } catch (Exception) {
                    tcs.SetResult(string.Empty);
                }
            });
            // Clipboard access requires an STA thread.
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            return tcs.Task;
        }

        private static string DoCaptureSelection(int hotkeyVk)
        {
            // Try UIA first — native, fast, no side effects
            string uiaResult = TryCaptureWithUIA();
            // A whitespace-only UIA result is treated as no selection and falls back to the
            // clipboard.
            if (!string.IsNullOrWhiteSpace(uiaResult)) return uiaResult;

            // Fallback: clipboard Ctrl+C simulation
            string? previous = null;
            try {
                // Only text is saved, so non-text clipboard content is lost after the Clear below.
                if (System.Windows.Clipboard.ContainsText())
                    previous = System.Windows.Clipboard.GetText();
            } catch {
            }

            // Clear first so stale clipboard text isn't taken for the selection;
            // the clipboard may be briefly locked by another process
            for (int attempt = 0; attempt < 5; attempt++)
            {
                try {
                    System.Windows.Clipboard.Clear();
                } catch {
                    Thread.Sleep(10);
                    continue;
                }
                break;
            }
            // Short pause so the cleared clipboard settles before the copy keystroke.
            Thread.Sleep(30);

            SendIsolatedControlC(hotkeyVk);

            // Poll for the copied text
            string captured = string.Empty;
            // Waits at most 25 × 20 ms = 500 ms for the target application to place text on the
            // clipboard.
            for (int poll = 0; poll < 25; poll++)
            {
                Thread.Sleep(20);
                try {
                    if (System.Windows.Clipboard.ContainsText())
                    {
                        captured = System.Windows.Clipboard.GetText();
                        break;
                    }
                } catch {
                }
            }

            // Nothing was copied: put the previous clipboard text back
            if (!string.IsNullOrEmpty(previous) && string.IsNullOrEmpty(captured))
            {
                try {
                    System.Windows.Clipboard.SetText(previous);
                } catch {
                }
            }
            return captured;
        }

        private static string TryCaptureWithUIA()
        {
            try {
                var element = System.Windows.Automation.AutomationElement.FocusedElement;
                if (element == null) return string.Empty;

                if ((bool)element.GetCurrentPropertyValue(System.Windows.Automation.AutomationElement.IsTextPatternAvailableProperty))
                {
                    var textPattern = (System.Windows.Automation.TextPattern)element.GetCurrentPattern(System.Windows.Automation.TextPattern.Pattern);
                    var ranges = textPattern.GetSelection();
                    if (ranges != null && ranges.Length > 0)
                    {
                        // -1 means no length limit. Only the first selected range is used.
                        return ranges[0].GetText(-1).Trim();
                    }
                }
            } catch (Exception) {
                // Apps that don't support UIA text selection fall through to the clipboard path
            }
            return string.Empty;
        }

        /// <summary>
        /// Injects Ctrl+C with a surgical input sandbox. 
        /// Saves any physical modifiers, resets them to UP, restores them AFTER the copy
        /// so that the active target app is not spontaneously locked in CONTROL or SHIFT mode.
        /// </summary>
        static void SendIsolatedControlC(int hotkeyVk)
        {
            // Only the left Windows key is checked.
            ushort[] modifiers = { 0x11, 0x10, 0x12, 0x5B }; // CTRL, SHIFT, ALT, LWIN
            
            var heldModifiers = new List<ushort>();
            
            // 1. Capture held modifiers
            foreach (ushort mod in modifiers)
            {
                // The high bit of GetAsyncKeyState is set while the key is physically down.
                if ((Win32.GetAsyncKeyState(mod) & 0x8000) != 0)
                {
                    heldModifiers.Add(mod);
                    // Releasing held modifiers makes the target see plain Ctrl+C instead of, for
                    // example, Ctrl+Shift+C.
                    Win32.SendKey(mod, true); // Force UP
                }
            }
            
            // Also capture the trigger key (e.g. VK_OEM_3 for "`") and reset it
            bool hotkeyHeld = hotkeyVk != 0 && (Win32.GetAsyncKeyState(hotkeyVk) & 0x8000) != 0;
            // A held hotkey would otherwise combine with the injected keys.
            if (hotkeyHeld)
            {
                Win32.SendKey((ushort)hotkeyVk, true); // Force UP
            }

            // 2. Define Ctrl as DOWN for accelerator recognition
            Win32.SendKey(0x11, false); // CTRL DOWN
            // Each short sleep gives the target time to process one input event before the next
            // arrives.
            Thread.Sleep(10);

            // 3. Copy
            Win32.SendKey(0x43, false); // C DOWN
            Thread.Sleep(10);
            Win32.SendKey(0x43, true);  // C UP
            Thread.Sleep(10);
            
            // 4. Define Ctrl as UP
            Win32.SendKey(0x11, true);
            Thread.Sleep(10);

            // 5. Restore states - CRITICAL: Only restore if STILL physically held.
            // If the physical state already changed (e.g. user tapped hotkey modifier to stop recording),
            // restoring it would "stick" the modifier down in the target app!
            if (hotkeyHeld && (Win32.GetAsyncKeyState(hotkeyVk) & 0x8000) != 0)
            {
                Win32.SendKey((ushort)hotkeyVk, false);
            }

            foreach (ushort mod in heldModifiers)
            {
                if ((Win32.GetAsyncKeyState(mod) & 0x8000) != 0)
                {
                    Win32.SendKey(mod, false);
                }
            }
        }
    }
}
