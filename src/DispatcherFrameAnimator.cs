using System;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace basictranscription_csharp
{
    /// <summary>
    /// Pump-driven animation driven by a DispatcherTimer at 60 Hz. Calls the
    /// supplied callback on every tick. Callers decide when to stop.
    /// </summary>
    internal sealed class DispatcherFrameAnimator
    {
        private readonly DispatcherTimer _timer;

        public DispatcherFrameAnimator(Action onTick)
        {
            // Render priority keeps ticks in step with drawing. 16 ms is about 60 frames a second,
            // but DispatcherTimer does not guarantee it.
            _timer = new DispatcherTimer(DispatcherPriority.Render)
            {
                Interval = TimeSpan.FromMilliseconds(16)
            };
            _timer.Tick += (_, _) => onTick();
        }

        public void Start()
        {
            // This guard makes Start safe to call on every target change without resetting the
            // tick interval.
            if (!_timer.IsEnabled) _timer.Start();
        }

        public void Stop() => _timer.Stop();
    }
}
