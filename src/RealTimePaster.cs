// Real-time text pasting with smart corrections

using System.Windows;
using NHotkey;
using NHotkey.Wpf;

namespace basictranscription_csharp
{
    public class RealTimePaster
    {
        /// <summary>
        /// Holds the exact text last typed into the focused app, so the next update only has to
        /// change the part that differs.
        /// </summary>
        private string _lastPastedText = "";
        private int _lastPastedLength = 0;
        private readonly object _pasteLock = new object();
        
        /// <summary>
        /// Paste text with intelligent correction
        /// </summary>
        public void PasteWithCorrection(string newText)
        {
            // The lock keeps two updates from typing over each other. Dispatcher.Invoke blocks the
            // caller until the typing is done.
            lock (_pasteLock)
            {
                if (string.IsNullOrEmpty(newText))
                    return;
                
                // Perform the operations on UI thread
                Application.Current.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        // Find common prefix between last pasted and new text
                        int commonLength = 0;
                        // Example: typed "hello wor", new "hello world" gives a shared prefix of
                        // 9, no backspaces, and only "ld" is typed.
                        int minLen = Math.Min(_lastPastedText.Length, newText.Length);
                        
                        for (int i = 0; i < minLen; i++)
                        {
                            if (_lastPastedText[i] == newText[i])
                                commonLength++;
                            else
                                break;
                        }
                        
                        // Calculate what needs to be deleted
                        int deleteCount = _lastPastedLength - commonLength;

                        // Delete the different part
                        for (int i = 0; i < deleteCount; i++)
                        {
                            Win32.SendBackspace();
                            // Short pauses between synthetic keys give the target app time to
                            // handle each one in order.
                            System.Threading.Thread.Sleep(5);
                        }

                        // Type the new part
                        string textToType = newText.Substring(commonLength);
                        if (!string.IsNullOrEmpty(textToType))
                        {
                            TypeText(textToType);
                        }
                        
                        // Update tracking
                        _lastPastedText = newText;
                        _lastPastedLength = newText.Length;
                    }
                    catch (Exception)
                    {
                    }
                });
            }
        }
        
        /// <summary>
        /// Just paste the final text without corrections (for last chunk)
        /// </summary>
        public void PasteFinal(string text)
        {
            lock (_pasteLock)
            {
                if (string.IsNullOrEmpty(text))
                    return;
                
                Application.Current.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        // Delete any previous paste
                        for (int i = 0; i < _lastPastedLength; i++)
                        {
                            Win32.SendBackspace();
                            System.Threading.Thread.Sleep(5);
                        }
                        
                        // Type final text
                        TypeText(text);
                        
                        // Update tracking
                        _lastPastedText = text;
                        _lastPastedLength = text.Length;
                    }
                    catch (Exception)
                    {
                    }
                });
            }
        }
        
        /// <summary>
        /// Reset paste tracking for new recording
        /// </summary>
        public void Reset()
        {
            lock (_pasteLock)
            {
                _lastPastedText = "";
                _lastPastedLength = 0;
            }
        }
        
        /// <summary>
        /// Type text as Unicode key input, one character at a time
        /// </summary>
        private static void TypeText(string text)
        {
            // Type character by character for reliability
            foreach (char c in text)
            {
                // Each char is sent on its own, so a surrogate pair goes out as two separate
                // Unicode key events.
                Win32.SendUnicodeChar(c);
                System.Threading.Thread.Sleep(3);
            }
        }
    }
}
