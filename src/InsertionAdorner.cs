using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace basictranscription_csharp
{
    /// <summary>
    /// Visual-only insertion marker used during swipe-reorder. Drawn above or
    /// below the adorned element at the drag's anchor line position. Animates
    /// position via spring tween when the target flips above↔below.
    /// </summary>
    public sealed class InsertionAdorner : Adorner
    {
        // Cold-blue palette.
        private static readonly Brush LineBrush;
        private static readonly Brush GlowBrush;
        private static readonly Pen LinePen;

        static InsertionAdorner()
        {
            LineBrush = new SolidColorBrush(Color.FromRgb(0x5F, 0x9F, 0xFF));
            LineBrush.Freeze();

            GlowBrush = new LinearGradientBrush(
                new GradientStopCollection
                {
                    new GradientStop(Color.FromArgb(0, 0x5F, 0x9F, 0xFF), 0.0),
                    new GradientStop(Color.FromArgb(0x55, 0x5F, 0x9F, 0xFF), 0.5),
                    new GradientStop(Color.FromArgb(0, 0x5F, 0x9F, 0xFF), 1.0),
                },
                new System.Windows.Point(0, 0),
                new System.Windows.Point(1, 0));
            GlowBrush.Freeze();

            LinePen = new Pen(LineBrush, 2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            LinePen.Freeze();
        }

        private bool _isAbove;
        private double _renderY;
        private double _targetY;
        private double _opacity;
        private readonly DispatcherFrameAnimator _anim;

        public InsertionAdorner(UIElement adornedElement, bool isAbove) : base(adornedElement)
        {
            // The marker must not take hit tests, or it would catch mouse events meant for the
            // drag under it.
            IsHitTestVisible = false;
            _isAbove = isAbove;
            _targetY = ResolveY(isAbove);
            _renderY = _targetY;     // initial paint snaps; only moves animate
            _opacity = 0.0;          // fade-in on first tick
            _anim = new DispatcherFrameAnimator(Tick);
            _anim.Start();
        }

        public void SetIsAbove(bool isAbove)
        {
            if (_isAbove == isAbove) return;
            _isAbove = isAbove;
            _targetY = ResolveY(isAbove);
            _anim.Start();   // restart the pump if it had quiesced
        }

        public void Detach() => _anim.Stop();

        private double ResolveY(bool isAbove)
        {
            var height = AdornedElement.RenderSize.Height;
            // The 5-unit offset puts the bar just outside the element's top edge, or 5 units above
            // its bottom edge.
            return isAbove ? -5 : height - 5;
        }

        private void Tick()
        {
            bool stillMoving = false;
            // Each tick moves 35% of the remaining gap. For example, a 40-unit flip shrinks to 26,
            // then about 17, and snaps once it is within 0.3.
            const double k = 0.35;  // damping factor for tween

            var dy = _targetY - _renderY;
            if (Math.Abs(dy) > 0.3)
            {
                _renderY += dy * k;
                stillMoving = true;
            }
            else
            {
                _renderY = _targetY;
            }

            if (_opacity < 1.0)
            {
                // Opacity rises 0.18 per tick, so the fade-in takes 6 ticks, about 100 ms.
                _opacity = Math.Min(1.0, _opacity + 0.18);
                stillMoving = true;
            }

            InvalidateVisual();
            // The animator stops once both the position and the fade have settled; SetIsAbove
            // restarts it.
            if (!stillMoving) _anim.Stop();
        }

        /// <summary>
        /// Anchors are computed in AdornedElement coordinates. A bar at "anchor - 5"
        /// sits 5 px above the anchor's top edge, which can fall outside the parent
        /// when the adorned element is near the parent's edge. Translate the anchor
        /// into our own parent's coordinate space and clamp so the bar always stays
        /// inside the parent.
        /// </summary>
        private double ClampIntoView(double y)
        {
            var parent = VisualTreeHelper.GetParent(this) as UIElement;
            if (parent == null) return y;
            try
            {
                var anchorInParent = AdornedElement.TranslatePoint(new Point(0, 0), parent);
                var localY = anchorInParent.Y + y;
                const double topPadding = 4;
                // The returned value is still in adorned-element coordinates: the clamp happens in
                // parent space and the result is converted back.
                if (localY < topPadding) return topPadding - anchorInParent.Y;
                var parentHeight = parent.RenderSize.Height;
                const double bottomPadding = 4;
                if (parentHeight > 0 && localY > parentHeight - bottomPadding)
                    return (parentHeight - bottomPadding) - anchorInParent.Y;
            }
            catch { /* parent might be invisible/null at paint time */ }
            return y;
        }

        protected override void OnRender(DrawingContext dc)
        {
            var w = AdornedElement.RenderSize.Width;
            if (w <= 0) return;
            const double inset = 10;
            var x1 = inset;
            // Max keeps x2 at or past x1 on elements narrower than 20 units, so the glow width is
            // never negative.
            var x2 = Math.Max(inset, w - inset);
            var y = ClampIntoView(_renderY);

            dc.PushOpacity(_opacity);

            // Glow (soft gradient bar centered on the line)
            dc.DrawRectangle(GlowBrush, null, new Rect(x1, y - 3, x2 - x1, 6));

            // Main line
            dc.DrawLine(LinePen, new System.Windows.Point(x1 + 3, y), new System.Windows.Point(x2 - 3, y));

            // Round end caps (little filled circles at each end)
            dc.DrawEllipse(LineBrush, null, new System.Windows.Point(x1 + 2, y), 2.5, 2.5);
            dc.DrawEllipse(LineBrush, null, new System.Windows.Point(x2 - 2, y), 2.5, 2.5);

            dc.Pop();
        }
    }
}
