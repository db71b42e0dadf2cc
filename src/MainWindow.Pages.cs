using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;
using NHotkey;
using NAudio.Wave;
using QRCoder;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using System.Windows.Automation;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace basictranscription_csharp;

public partial class MainWindow
{
    // ── The page stack ──

    /// <summary>
    /// Settles the scroll after a page change.
    /// </summary>
    private void SettleScroll(FlowDocument doc, double target, BlockUIContainer? pill, TextPointer? reveal)
    {
        if (!ReferenceEquals(EditorTextBox.Document, doc)) return;
        var sv = GetEditorScrollViewer();
        if (sv == null) return;
        try
        {
            var hasTarget = target >= 0;
            if (hasTarget && Math.Abs(sv.VerticalOffset - Math.Min(target, sv.ScrollableHeight)) > 1)
            {
                sv.ScrollToVerticalOffset(target);
                EditorTextBox.UpdateLayout();
            }
            if (pill != null && IsInPage(pill, doc))
                BringIntoViewIfHidden(pill.ElementStart, pill, !hasTarget);
            else if (reveal != null && reveal.IsInSameDocument(doc.ContentStart))
                BringIntoViewIfHidden(reveal, null, !hasTarget);
        }
        catch { /* best effort */ }
    }

    private void BringIntoViewIfHidden(TextPointer at, BlockUIContainer? pill, bool always = false)
    {
        var sv = GetEditorScrollViewer();
        if (sv == null) return;
        Rect rect = Rect.Empty;
        // The chip is a small rect centred in a big pill container;
        // centring on the whole container lands it at the bottom.
        if (pill?.Child is PillView chip && chip.IsVisible)
        {
            try { rect = chip.PillBoundsIn(EditorTextBox); } catch { rect = Rect.Empty; }
        }
        if (rect.IsEmpty || rect.Height <= 0) rect = at.GetCharacterRect(LogicalDirection.Forward);
        if (rect.IsEmpty) return;
        var viewH = sv.ViewportHeight;
        if (!always && rect.Top >= 0 && rect.Bottom <= viewH) return;
        sv.ScrollToVerticalOffset(Math.Max(0, sv.VerticalOffset + rect.Top - viewH / 3));
    }

    // ── Pills: open, step out ──

    private void OpenPill(BlockUIContainer pill) => OpenPill(pill, null);

    /// <summary>
    /// parentScroll, when given, is the parent's scroll position instead of
    /// the current one — so stepping up lands exactly where the user was
    /// reading when they opened the block.
    /// </summary>
    private void OpenPill(BlockUIContainer pill, double? parentScroll)
    {
        if (!NoteBlocks.IsPill(pill, out var sub) || !IsInPage(pill, CurrentPage)) return;
        CommitRename();
        // Scroll is captured before the frame is pushed, so stepping back up restores the parent's
        // own offset, not the sub-page's.
        var scroll = parentScroll ?? GetEditorScrollViewer()?.VerticalOffset ?? 0;
        _pageStack.Add(new PageFrame(pill, sub, scroll));
        ShowPage(sub.Doc, 0, null, null);
    }

    private void NavigateUp(int levels = 1)
    {
        if (_pageStack.Count == 0 || levels <= 0) return;
        CommitRename();
        // Clamped at 0, so asking for more levels than the stack holds lands on the root instead
        // of failing.
        var target = Math.Max(0, _pageStack.Count - levels);
        // The frame at the target index is the outermost one being closed; its pill and saved
        // scroll are what the parent page restores to.
        var from = _pageStack[target];
        _pageStack.RemoveRange(target, _pageStack.Count - target);
        // Target 0 means the whole stack is gone, so the parent is the root document; otherwise it
        // is the page of the frame just below.
        var parent = target == 0 ? _rootDoc : _pageStack[target - 1].Page.Doc;
        // The just-closed page may have grown; its chip reflects that.
        (from.Pill.Child as PillView)?.Refresh();
        ShowPage(parent, from.ParentScroll, from.Pill, null);
    }

    /// <summary>
    /// Depth is the count of frames to keep, so depth 0 returns to the root and depth equal to the
    /// stack count is a no-op.
    /// </summary>
    private void NavigateToDepth(int depth) => NavigateUp(_pageStack.Count - depth);

    // ── Breadcrumb bar ──

    private void UpdateCrumbBar()
    {
        if (_pageStack.Count == 0)
        {
            CrumbBar.Visibility = Visibility.Collapsed;
            return;
        }
        CrumbBar.Visibility = Visibility.Visible;
        CrumbPanel.Children.Clear();

        AddCrumb(RootCrumbLabel(), 0);
        // The last frame is the open page; its title goes in the editable box below rather than
        // getting a crumb, so the loop stops one short.
        for (var i = 0; i < _pageStack.Count - 1; i++)
            AddCrumb(_pageStack[i].Page.Title, depth: i + 1);

        // Guards the TextChanged handler so filling the box from code is not taken as a user
        // rename and does not queue a save.
        _updatingCrumbTitle = true;
        CrumbTitleBox.Text = _pageStack[^1].Page.Title;
        _updatingCrumbTitle = false;
    }

    private void AddCrumb(string label, int depth)
    {
        var crumb = new Button
        {
            Style = (Style)FindResource("ChromeButton"),
            Content = new TextBlock { Text = Shorten(label, 28), FontSize = 12 },
            ToolTip = label,
            Padding = new Thickness(6, 3, 6, 3),
        };
        // Each crumb captures its own depth; clicking it pops every frame above that depth.
        crumb.Click += (_, _) => NavigateToDepth(depth);
        CrumbPanel.Children.Add(crumb);
        CrumbPanel.Children.Add(new TextBlock
        {
            Text = "›",
            Foreground = new SolidColorBrush(Color.FromRgb(0x44, 0x44, 0x44)),
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2, -2, 4, 0),
        });
    }

    private string RootCrumbLabel()
    {
        // The root's crumb label is its first paragraph with any non-blank text, so the trail
        // names the note by its opening line.
        foreach (var p in NoteBlocks.AllParagraphs(_rootDoc.Blocks))
        {
            var text = NoteBlocks.TextOf(p).Trim();
            if (text.Length > 0) return text;
        }
        return "Note";
    }

    private static string Shorten(string s, int max) =>
        s.Length > max ? s[..(max - 1)].TrimEnd() + "…" : s;

    private void CrumbBack_Click(object sender, RoutedEventArgs e) => NavigateUp(1);

    private void CrumbExplode_Click(object sender, RoutedEventArgs e)
    {
        if (!InSubPage) return;
        // The pill is read before NavigateUp pops the frame that holds it.
        var pill = _pageStack[^1].Pill;   // step out first so the explode lands in the parent
        NavigateUp(1);
        ExplodePill(pill);
    }

    private void CrumbTitleBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_updatingCrumbTitle || !InSubPage) return;
        // A blank title is stored as "Untitled block", the same fallback the rename box uses.
        _pageStack[^1].Page.Title = CrumbTitleBox.Text.Trim().Length > 0
            ? CrumbTitleBox.Text.Trim() : "Untitled block";
        QueueSave();
    }

    private void CrumbTitleBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            EditorTextBox.Focus();
            e.Handled = true;
        }
    }

    // ── Making a block from selected text ──

    private void MakeBlock_Click(object sender, RoutedEventArgs e) => MakeBlockFromSelection();

    /// <summary>
    /// Turns whole blocks into a pill block and opens its name for editing.
    /// With no selection, the caret's paragraph is the block. Selections
    /// are paragraph-scoped first: partial blocks and enclosing block
    /// containers are left untouched.
    /// </summary>
    private void MakeBlockFromSelection()
    {
        if (PageIsCovered) return;  // the Blocks panel covers the page
        CommitRename();
        HideSelectionToolbar();
        var doc = CurrentPage;

        TextPointer start, end;
        if (EditorTextBox.Selection.IsEmpty)
        {
            var p0 = EditorTextBox.CaretPosition?.Paragraph;
            if (p0 == null) return;
            start = p0.ContentStart;
            end = p0.ContentEnd;
        }
        else
        {
            (start, end) = ParagraphScopedSelection();
        }
        var firstBlock = TopLevelBlock(start, doc, LogicalDirection.Forward);
        var lastBlock = TopLevelBlock(end, doc, LogicalDirection.Backward);
        if (firstBlock == null || lastBlock == null) return;

        var title = NoteBlocks.MakeTitle(new TextRange(start, end).Text);
        // "Untitled block" is the title made from text with nothing nameable; such a selection is
        // only turned into a block when it wraps existing pills.
        if (title == "Untitled block" &&
            !NoteBlocks.EnumeratePills(doc.Blocks).Any(p => IsBetween(p, start, end)))
            return;   // nothing nameable and no structure change — leave it alone

        EditorTextBox.BeginChange();
        BlockUIContainer pill;
        try
        {
            // Selecting across the middle of a paragraph makes it its own
            // block first — clean text in the new block and clean text out.
            var cut = firstBlock is Paragraph firstParagraph ? NoteBlocks.TextOffsetOf(firstParagraph, start) : 0;
            // The end is split first so the start offset, counted from the paragraph's start,
            // stays valid for the second split.
            if (lastBlock is Paragraph lastParagraph && !IsAtParagraphEnd(end, lastParagraph))
                NoteBlocks.SafeInsertParagraphBreak(end);
            if (firstBlock is Paragraph leading && cut > 0)
                if (NoteBlocks.PointerAtTextOffset(leading, cut) is { } head &&
                    NoteBlocks.SafeInsertParagraphBreak(head)?.Paragraph is Paragraph trailing)
                {
                    // When start and end fall in one paragraph, splitting at the head moves the
                    // selected tail into the new paragraph, so the last block must follow it too.
                    if (ReferenceEquals(firstBlock, lastBlock)) lastBlock = trailing;
                    firstBlock = trailing;
                }

            var run = new List<Block>();
            // Walks siblings from first to last; both are top-level blocks of the same page, so
            // the walk reaches lastBlock.
            for (Block? b = firstBlock; b != null; b = b.NextBlock)
            {
                run.Add(b);
                if (ReferenceEquals(b, lastBlock)) break;
            }

            var sub = new SubPage(title, NoteBlocks.CreatePageDocument());
            // The run is cloned into the sub-page before the originals are removed, so the
            // sub-page never shares block objects with the parent.
            foreach (var block in NoteBlocks.CloneBlocks(run, false, true))
                sub.Doc.Blocks.Add(block);
            NoteBlocks.EnsurePageInvariants(sub.Doc);  // block content is page content
            pill = NoteBlocks.CreatePill(sub);

            var parent = NoteBlocks.ParentBlocks(firstBlock)!;
            // The pill is inserted before the first block while it is still attached, then the run
            // is removed, keeping the pill at the run's position.
            parent.InsertBefore(firstBlock, pill);
            foreach (var block in run) parent.Remove(block);
            NoteBlocks.EnsurePageInvariants(doc);      // the gap it leaves is page content too
        }
        catch
        {
            EditorTextBox.EndChange();   // batched undo stays balanced
            return;
        }
        EditorTextBox.EndChange();
        QueueSave();
        EditorTextBox.Focus();
        PlaceCaretAfter(pill);
        SetSelectedPill(pill);
        // Rename is deferred to Loaded priority so the new pill's chip has been laid out and its
        // bounds can be measured.
        Dispatcher.BeginInvoke(new Action(() => StartRename(pill)), DispatcherPriority.Loaded);
    }

    // ── Exploding a pill back into text ──

    /// <summary>Replaces one pill with its cloned contents, in place.</summary>
    private void ExplodePill(BlockUIContainer pill)
    {
        if (!NoteBlocks.IsPill(pill, out var sub) || !IsInPage(pill, CurrentPage)) return;
        CommitRename();
        var clones = NoteBlocks.CloneBlocks(sub.Doc.Blocks, false, true);
        // Drop the blank pad a page opens with: exploding a block must
        // not leave a stray empty line behind.
        while (clones.Count > 0 && clones[^1] is Paragraph tail &&
               NoteBlocks.TextOf(tail).Length == 0)
            clones.RemoveAt(clones.Count - 1);

        EditorTextBox.BeginChange();
        try
        {
            var parent = NoteBlocks.ParentBlocks(pill)!;
            // Inserting each clone before the pill keeps their original order, since the pill
            // stays after the last one inserted.
            foreach (var b in clones) parent.InsertBefore(pill, b);
            parent.Remove(pill);
            NoteBlocks.EnsurePageInvariants(CurrentPage);
        }
        catch { /* best effort */ }
        finally { EditorTextBox.EndChange(); }

        SetSelectedPill(null);
        try
        {
            if (clones.Count > 0)
                EditorTextBox.CaretPosition = clones[0].ContentStart.GetInsertionPosition(LogicalDirection.Forward);
        }
        catch { /* ignore */ }
        EditorTextBox.Focus();
        QueueSave();
        ScheduleOverlayRefresh();
    }

    // ── Deleting a pill ──

    private void DeletePill(BlockUIContainer pill)
    {
        if (!IsInPage(pill, CurrentPage)) return;
        CommitRename();
        // The next sibling is taken before removal so the caret can land where the pill was.
        var next = pill.NextBlock;
        EditorTextBox.BeginChange();
        try
        {
            NoteBlocks.ParentBlocks(pill)?.Remove(pill);
            NoteBlocks.EnsurePageInvariants(CurrentPage);
        }
        catch { /* best effort */ }
        finally { EditorTextBox.EndChange(); }

        SetSelectedPill(null);
        try
        {
            // A null Parent means the next block was removed or replaced by the invariant pass, so
            // the caret is left alone.
            if (next?.Parent != null)
                EditorTextBox.CaretPosition = next.ContentStart.GetInsertionPosition(LogicalDirection.Forward);
        }
        catch { /* ignore */ }
        QueueSave();
        ScheduleOverlayRefresh();
    }

    // ── Renaming in place ──

    private void StartRename(BlockUIContainer pill)
    {
        _renameDelay?.Stop();
        if (pill.Child is not PillView chip || !NoteBlocks.IsPill(pill, out var sub) ||
            !IsInPage(pill, CurrentPage)) return;
        HideSelectionToolbar();
        // Float the box over the chip using fresh geometry.
        EditorTextBox.UpdateLayout();
        Rect rect;
        try { rect = chip.PillBoundsIn(EditorTextBox); }
        catch { return; }
        // The box is positioned over the chip's painted rect, so a chip scrolled out of view gets
        // no rename.
        if (rect.IsEmpty || rect.Bottom < 0 || rect.Top > EditorTextBox.ActualHeight)
            return;   // chip is off screen
        _renamingPill = pill;
        RenameBox.Text = sub.Title;
        RenameBox.Margin = new Thickness(rect.Left, rect.Top, 0, 0);
        // The box starts where the chip starts and grows to the right,
        // held short of the viewport's right edge where there is room.
        var viewportRight = EditorTextBox.ActualWidth - rect.Left - 40;
        // Width is the chip width plus 60, at least 280, and capped by the room to the right less
        // a 40 margin unless that room is under 280; e.g. a 150-wide chip with 500 room gives 280.
        RenameBox.Width = Math.Min(Math.Max(rect.Width + 60, 280), Math.Max(280, viewportRight));
        RenameBox.Height = Math.Max(rect.Height, 34);
        RenameBox.Visibility = Visibility.Visible;
        RenameBox.Focus();
        RenameBox.SelectAll();
    }

    private void CommitRename(bool cancel = false)
    {
        if (_renamingPill == null) return;
        var pill = _renamingPill;
        // Cleared before anything else so the lost-focus handler that fires while committing
        // returns at once instead of committing twice.
        _renamingPill = null;
        if (!cancel && NoteBlocks.IsPill(pill, out var sub))
        {
            var title = RenameBox.Text.Trim();
            // An empty name becomes "Untitled block", and saving only happens when the title
            // actually changes.
            var applied = title.Length > 0 ? title : "Untitled block";
            if (applied != sub.Title)
            {
                sub.Title = applied;
                (pill.Child as PillView)?.Refresh();
                QueueSave();
            }
        }
        RenameBox.Visibility = Visibility.Collapsed;
        SetSelectedPill(null);
    }

    private void RenameBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            CommitRename();
            EditorTextBox.Focus();
            e.Handled = true;
        }
    }

    private void RenameBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) =>
        CommitRename();

    // ── Mouse on pills ──

    /// <summary>The pill painted under the point, if any (current page).</summary>
    private BlockUIContainer? PillAt(Point pointInEditor)
    {
        foreach (var pill in NoteBlocks.EnumeratePills(CurrentPage.Blocks))
        {
            if (pill.Child is not PillView chip || !chip.IsVisible) continue;
            try
            {
                if (chip.PillBoundsIn(EditorTextBox).Contains(pointInEditor))
                    return pill;
            }
            catch { /* layout race */ }
        }
        return null;
    }

    /// <summary>
    /// Left click: a click selects, a later click on the selected chip's
    /// title starts a rename. Double click opens. True = consumed.
    /// </summary>
    private bool HandlePillMouseDown(MouseButtonEventArgs e)
    {
        var point = e.GetPosition(EditorTextBox);
        var pill = PillAt(point);
        if (pill == null) return false;
        e.Handled = true;
        StopAutoScroll();
        HideSelectionToolbar();

        // A double click opens the pill and cancels any rename queued by the first click.
        if (e.ClickCount >= 2 && e.ChangedButton == MouseButton.Left)
        {
            _renameDelay?.Stop();
            OpenPill(pill);
            return true;
        }

        // Read before SetSelectedPill, since a rename is only offered on a second click of an
        // already selected chip.
        var wasSelected = ReferenceEquals(SelectedPillInPage(), pill);
        EditorTextBox.Focus();
        PlaceCaretAfter(pill);           // keeps copy/cut/typing on this pill, not the text around it
        SetSelectedPill(pill);

        if (e.ChangedButton == MouseButton.Left && wasSelected && pill.Child is PillView chip)
        {
            try
            {
                if (chip.TitleBoundsIn(EditorTextBox).Contains(point))
                    ScheduleRename(pill);
            }
            catch { /* layout race */ }
        }
        return true;
    }

    /// <summary>
    /// Delays a rename till the window for a second click passes; a double
    /// click opens the pill instead.
    /// </summary>
    private void ScheduleRename(BlockUIContainer pill)
    {
        if (_renameDelay == null)
            _renameDelay = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(
                Forms.SystemInformation.DoubleClickTime + 30) };
        _renameDelay.Stop();
        // Removing before adding keeps exactly one Tick handler however many times this runs.
        _renameDelay.Tick -= RenameDelay_Tick;
        _renameDelay.Tag = pill;
        _renameDelay.Tick += RenameDelay_Tick;
        _renameDelay.Start();
    }

    private void RenameDelay_Tick(object? sender, EventArgs e)
    {
        _renameDelay?.Stop();
        // The rename only starts if the same pill is still selected when the delay ends.
        if (_renameDelay?.Tag is BlockUIContainer pill &&
            ReferenceEquals(SelectedPillInPage(), pill))
            StartRename(pill);
    }

    private void EditorTextBox_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        var pill = PillAt(e.GetPosition(EditorTextBox));
        if (pill == null) return;
        e.Handled = true;
        SetSelectedPill(pill);
        OpenPillMenu(pill);
    }

    // ── Selection + clipboard ──

    private BlockUIContainer? SelectedPillInPage()
    {
        if (_selectedPill == null || !IsInPage(_selectedPill, CurrentPage)) return null;
        return _selectedPill;
    }

    private bool CaretIsRightAfter(BlockUIContainer pill)
    {
        try
        {
            var sel = EditorTextBox.Selection;
            // True only with an empty selection sitting at the first insertion position after the
            // pill.
            return sel.IsEmpty && sel.Start.CompareTo(pill.ElementEnd.GetInsertionPosition(LogicalDirection.Forward)) == 0;
        }
        catch { return false; }
    }

    private void SetSelectedPill(BlockUIContainer? pill)
    {
        // Reselecting the same pill keeps an armed delete confirmation alive; any other change
        // cancels it.
        if (ReferenceEquals(_selectedPill, pill)) return;
        CancelDeleteConfirm();
        (_selectedPill?.Child as PillView)?.SetSelected(false);
        _selectedPill = pill;
        (pill?.Child as PillView)?.SetSelected(true);
    }

    private void SetHotPill(BlockUIContainer? pill)
    {
        if (ReferenceEquals(_hotPill, pill)) return;
        (_hotPill?.Child as PillView)?.SetHot(false);
        _hotPill = pill;
        (pill?.Child as PillView)?.SetHot(true);
    }

    // ── Right-click menu ──

    private void OpenPillMenu(BlockUIContainer pill)
    {
        var menu = new ContextMenu
        {
            Style = (Style)FindResource("DarkContextMenu"),
            PlacementTarget = EditorTextBox,
            Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint,
        };
        // Resolve the inner MenuItem / Separator styles even if a build ever
        // drops the implicit key — explicit lookup, no silent fallback.
        menu.Resources.Add(typeof(MenuItem), new Style(typeof(MenuItem), (Style)FindResource("DarkMenuItem")));
        menu.Resources.Add(typeof(Separator), new Style(typeof(Separator), (Style)FindResource("DarkMenuSeparator")));

        void Item(string head, string shortcut, Action action) => menu.Items.Add(PillMenuItem(head, shortcut, action));

        Item("Open", "Double-click", () => OpenPill(pill));
        Item("Rename", "F2", () => StartRename(pill));
        Item("Explode here", "", () => ExplodePill(pill));
        menu.Items.Add(new Separator());
        Item("Cut block", "Ctrl+X", () => CutPillBlocks(new[] { pill }));
        Item("Copy block", "Ctrl+C", () => CopyPillBlocks(new[] { pill }));
        menu.Items.Add(new Separator());
        Item("Delete block", "Del", () => DeletePillsConfirmed(new[] { pill }));
        menu.IsOpen = true;
    }

    /// <summary>A pill menu entry; the shortcut only shows as a hint, the editor keys do the work.</summary>
    private static MenuItem PillMenuItem(string header, string shortcut, Action action)
    {
        var item = new MenuItem { Header = header, InputGestureText = shortcut };
        item.Click += (_, _) => action();
        return item;
    }

    // The menu does what Ctrl+C, Ctrl+X and Del do on a selected pill.
    private void CopyPillBlocks(BlockUIContainer[] pills) => CopyBlocksToClipboard(pills);

    private void CutPillBlocks(BlockUIContainer[] pills)
    {
        if (!CopyBlocksToClipboard(pills)) return;
        foreach (var pill in pills) DeletePill(pill);
    }

    private void DeletePillsConfirmed(BlockUIContainer[] pills)
    {
        if (!ConfirmBlockDelete(pills.Select(TitleOf).ToList())) return;
        foreach (var pill in pills) DeletePill(pill);
    }

    /// <summary>
    /// First press asks, a second press of the same key deletes. The prompt
    /// rides the overlay's confirm chip; it silently goes away after a few
    /// seconds or the moment something else is selected.
    /// </summary>
    private bool ConfirmBlockDelete(IReadOnlyList<string> titles)
    {
        // A second press while armed disarms and reports true, meaning delete now; the first press
        // arms and reports false.
        if (_deleteArmed)
        {
            CancelDeleteConfirm();
            return true;
        }
        _deleteArmed = true;
        // Two titles are named for two blocks; three or more show the count and the first two
        // titles.
        string what = titles.Count switch
        {
            1 => "the block “" + Shorten(titles[0], 42) + "”",
            2 => $"the blocks “{Shorten(titles[0], 30)}” and “{Shorten(titles[1], 30)}”",
            _ => $"{titles.Count} blocks (“{Shorten(titles[0], 26)}”, “{Shorten(titles[1], 26)}”, …)",
        };
        ConfirmChipText.Text = "Are you sure? This deletes " + what +
                               " and everything inside. Press the same key again to delete.";
        ConfirmChip.Visibility = Visibility.Visible;
        if (_confirmTimer == null)
        {
            _confirmTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            _confirmTimer.Tick += (_, _) => CancelDeleteConfirm();
        }
        // Restarting the timer gives each prompt a full four seconds before it disarms itself.
        _confirmTimer.Stop();
        _confirmTimer.Start();
        return false;
    }

    private void CancelDeleteConfirm()
    {
        _confirmTimer?.Stop();
        // Skips the work when nothing is armed or shown; the timer is stopped either way.
        if (!_deleteArmed && ConfirmChip.Visibility == Visibility.Collapsed) return;
        _deleteArmed = false;
        ConfirmChip.Visibility = Visibility.Collapsed;
    }

    private static string TitleOf(BlockUIContainer pill) =>
        NoteBlocks.IsPill(pill, out var sub) ? sub.Title : "Untitled block";

    private static bool IsModifierKey(Key k) =>
        k is Key.CapsLock or Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl
            or Key.LeftAlt or Key.RightAlt or Key.System;

    /// <summary>Pills overlapping the current text selection.</summary>
    private IEnumerable<BlockUIContainer> PillsTouchingSelection()
    {
        var sel = EditorTextBox.Selection;
        if (sel.IsEmpty) yield break;
        foreach (var p in NoteBlocks.EnumeratePills(CurrentPage.Blocks))
            if (p.ElementEnd.CompareTo(sel.Start) > 0 && p.ElementStart.CompareTo(sel.End) < 0)
                yield return p;
    }
}
