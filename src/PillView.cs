/*
 * Renders a sub-page as a clickable pill inside the note canvas: one rounded Border holding a
 * horizontal row of link glyph, title, meta line, hit badge and chevron, hosted as this element's
 * only visual child with its own measure and arrange. The pill's text comes from the SubPage
 * stored in the Tag of the BlockUIContainer that parents it, read by Refresh on Loaded and
 * whenever callers ask. Hover, selection and search-hit count are three separate flags set from
 * outside. Each setter skips unchanged values and otherwise restyles through ApplyLook. Callers
 * use the bounds helpers to hit-test the pill and its title in an ancestor's coordinates.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace basictranscription_csharp;

/// <summary>
/// A page's pill in the note canvas: link glyph, title, meta line, a
/// search-hit badge and a trailing chevron. A FrameworkElement that draws
/// one Border directly as its single visual child.
/// </summary>
public sealed class PillView : FrameworkElement
{
    private readonly Border _root;
    private readonly TextBlock _title;
    private readonly TextBlock _meta;
    private readonly Border _hitBadge;
    private readonly TextBlock _hitText;
    private bool _hot;
    private bool _selected;
    private int _hits;

    /// <summary>
    /// Freezing makes each brush read-only, so one static instance can be shared by every pill.
    /// </summary>
    private static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    public PillView()
    {
        HorizontalAlignment = HorizontalAlignment.Left;
        // The link glyph leading the pill.
        var link = new Path
        {
            Data = Geometry.Parse("M1.5,5.5 H10.5 V13.5 H1.5 Z M4.5,2.5 H13.5 V10.5"),
            Stroke = IconBrush, StrokeThickness = 1.3,
            StrokeLineJoin = PenLineJoin.Round, Width = 15, Height = 15,
            Stretch = Stretch.None, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0), SnapsToDevicePixels = true,
        };
        _title = new TextBlock
        {
            FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI"),
            FontSize = 16, FontWeight = FontWeights.Medium,
            Foreground = TitleBrush,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 560, VerticalAlignment = VerticalAlignment.Center,
        };
        _meta = new TextBlock
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 12, Foreground = MetaBrush,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 1, 0, 0),
        };
        _hitText = new TextBlock
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 11, FontWeight = FontWeights.SemiBold,
            Foreground = HitTextBrush,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Search-hit badge, hidden until the page has matches.
        _hitBadge = new Border
        {
            Background = HitBgBrush,
            CornerRadius = new CornerRadius(8), Padding = new Thickness(7, 2, 7, 3),
            Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed,
            Child = _hitText,
        };
        var chevron = new TextBlock
        {
            Text = "›", FontSize = 18, Foreground = MetaBrush,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, -3, 0, 0),
        };
        var stack = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
        };
        stack.Children.Add(link);
        stack.Children.Add(_title);
        stack.Children.Add(_meta);
        stack.Children.Add(_hitBadge);
        stack.Children.Add(chevron);
        _root = new Border
        {
            CornerRadius = new CornerRadius(18),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(14, 7, 14, 8),
            Child = stack,
            SnapsToDevicePixels = true,
        };
        // Registering _root here, together with the VisualChildrenCount and GetVisualChild
        // overrides, is what lets the Border render and take input. ApplyLook then gives the
        // initial normal look, since all three flags start false or zero.
        AddVisualChild(_root);
        ApplyLook();
        // Parent is still null inside the constructor, so the page can only be read once the pill
        // sits in its container.
        Loaded += (_, _) => Refresh();
    }

    /// <summary>
    /// Yields null when the pill is not directly inside a BlockUIContainer or that container's Tag
    /// is not a SubPage.
    /// </summary>
    public SubPage GetPage() =>
        (Parent as System.Windows.Documents.BlockUIContainer)?.Tag as SubPage;

    public void Refresh()
    {
        var page = GetPage();
        // A missing page and a blank or whitespace title both show the same placeholder.
        _title.Text =
            page == null ? "Untitled block"
            : string.IsNullOrWhiteSpace(page.Title) ? "Untitled block"
            : page.Title;
        _meta.Text = page == null ? "" : NoteBlocks.Summarize(page);
        // Title and meta length change the pill's width, and MeasureOverride reports _root's
        // desired size, so layout must run again.
        InvalidateMeasure();
    }

    public void SetHot(bool hot)
    {
        if (_hot == hot) return;
        _hot = hot;
        ApplyLook();
    }

    public void SetSelected(bool selected)
    {
        if (_selected == selected) return;
        _selected = selected;
        ApplyLook();
    }

    /// <summary>
    /// How many of the open search's matches live in this page's text;
    /// zero hides the badge.
    /// </summary>
    public void SetSearchHits(int hits)
    {
        // _hits starts at zero, so a fresh pill given zero keeps its badge collapsed and its text
        // empty.
        if (_hits == hits) return;
        _hits = hits;
        // For example, 3 gives "3 matches". Zero also writes text, but the badge is collapsed
        // below.
        _hitText.Text = hits == 1 ? "1 match" : $"{hits} matches";
        _hitBadge.Visibility = hits > 0 ? Visibility.Visible : Visibility.Collapsed;
        ApplyLook();
    }

    private void ApplyLook()
    {
        // The background ignores hits. For the border, selection outranks a hit count, which
        // outranks hover. A selected pill with matches therefore shows the selection border, not
        // the hit border.
        _root.Background = _selected ? BgSelected : _hot ? BgHot : BgNormal;
        _root.BorderBrush = _selected ? BorderSel : _hits > 0 ? BorderHit
            : _hot ? BorderHot : BorderNormal;
    }

    /// <summary>The pill's rendered bounds.</summary>
    public Rect PillBoundsIn(Visual ancestor) =>
        _root.TransformToAncestor(ancestor)
             .TransformBounds(new Rect(_root.RenderSize));

    /// <summary>The title block's rendered bounds.</summary>
    public Rect TitleBoundsIn(Visual ancestor) =>
        _title.TransformToAncestor(ancestor)
              .TransformBounds(new Rect(_title.RenderSize));

    // A FrameworkElement hosts exactly ONE visual — the inner _root.
    protected override int VisualChildrenCount => 1;
    protected override Visual GetVisualChild(int index) => _root;

    protected override Size MeasureOverride(Size available)
    {
        // Height is left unbounded and the available width passes through, so the title's MaxWidth
        // and ellipsis set the natural width.
        _root.Measure(new Size(double.IsInfinity(available.Width) ? double.PositiveInfinity : available.Width,
                               double.PositiveInfinity));
        return _root.DesiredSize;
    }

    protected override Size ArrangeOverride(Size final)
    {
        // The Border gets the smaller of its desired width and the slot's width, so it neither
        // stretches past its content nor overflows the slot. It always takes the full slot height.
        // Returning final makes layout reserve the whole slot.
        _root.Arrange(new Rect(0, 0, Math.Min(_root.DesiredSize.Width, final.Width), final.Height));
        return final;
    }

    /// <summary>
    /// Palette used by ApplyLook and the text and glyph foregrounds, all built once when the type
    /// initializes.
    /// </summary>
    private static readonly Brush BgNormal = Frozen(16, 16, 16);
    private static readonly Brush BgHot = Frozen(23, 23, 23);
    private static readonly Brush BgSelected = Frozen(15, 22, 36);
    private static readonly Brush BorderNormal = Frozen(40, 40, 40);
    private static readonly Brush BorderHot = Frozen(58, 58, 58);
    private static readonly Brush BorderSel = Frozen(95, 159, 255);
    private static readonly Brush BorderHit = Frozen(138, 109, 34);
    private static readonly Brush TitleBrush = Frozen(232, 232, 232);
    private static readonly Brush MetaBrush = Frozen(92, 92, 92);
    private static readonly Brush IconBrush = Frozen(128, 128, 128);
    private static readonly Brush HitBgBrush = Frozen(58, 47, 16);
    private static readonly Brush HitTextBrush = Frozen(232, 192, 90);
}
