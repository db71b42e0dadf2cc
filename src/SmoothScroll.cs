/*
 * Replaces a ScrollViewer's mouse-wheel scrolling with a fixed vertical step per wheel notch,
 * scaled by a speed factor. Attach hooks a given viewer at most once. AttachToInner uses the
 * element itself or a ScrollViewer found by FindDescendant, and retries once after the element
 * loads if none exists yet.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace basictranscription_csharp;

public static partial class SmoothScroll
{
    private const double PixelsPerNotch = 42;

    /// <summary>
    /// Used only as a set of hooked viewers, so a second Attach call adds no duplicate handler;
    /// weak keys do not keep viewers alive.
    /// </summary>
    private static readonly ConditionalWeakTable<ScrollViewer, object> Attached = new();

    public static void Attach(ScrollViewer? sv, double speed = 1.0)
    {
        if (sv is null || Attached.TryGetValue(sv, out _)) return;
        Attached.Add(sv, new object());

        sv.PreviewMouseWheel += (s, e) =>
        {
            // Leaves wheel events already handled by another handler alone.
            if (e.Handled) return;
            if (sv.ScrollableHeight <= 0) return;
            // Delta is 120 per notch, so one notch up at speed 1 gives 42 pixels and lowers the
            // offset by 42.
            var delta = (e.Delta / 120.0) * PixelsPerNotch * speed;
            sv.ScrollToVerticalOffset(sv.VerticalOffset - delta);
            // Marking it handled stops the built-in scroll from also moving the viewer.
            e.Handled = true;
        };
    }

    public static void AttachToInner(FrameworkElement owner, double speed = 1.0)
    {
        if (owner is null) return;
        if (TryAttachNow(owner, speed)) return;
        void OnLoaded(object sender, RoutedEventArgs e)
        {
            owner.Loaded -= OnLoaded;
            // Queues the search at Loaded priority after the first Loaded event; the handler
            // unhooks itself, so the retry happens only once.
            owner.Dispatcher.BeginInvoke(new Action(() => TryAttachNow(owner, speed)), DispatcherPriority.Loaded);
        }
        owner.Loaded += OnLoaded;
    }

    private static bool TryAttachNow(FrameworkElement owner, double speed)
    {
        var sv = owner as ScrollViewer ?? FindDescendant<ScrollViewer>(owner);
        if (sv is null) return false;
        Attach(sv, speed);
        return true;
    }
}
