using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using TextBox = System.Windows.Controls.TextBox;

namespace basictranscription_csharp;

/// <summary>
/// One small card for each transcription, pinned just above the system tray.
/// The cards stack — every one has its own X and its own copy button.
///
/// The window never takes focus (WS_EX_NOACTIVATE), so clicking a card leaves your
/// app exactly as it was. Clicking the text opens it for fixing: only then does the
/// card let typing through, and it hands the keyboard back once the edit is closed.
///
/// Each fix teaches WordFixes the corrected words, and the cards are saved so they
/// survive a restart.
/// </summary>
public partial class TranscriptCards : Window
{
    /// <summary>One transcription, in the order it happened.</summary>
    public sealed record Card(string Text, DateTime Created, string? MadeBy = null);

    /// <summary>
    /// Only one window exists. It is created on the first Refresh that has cards and then reused.
    /// </summary>
    private static TranscriptCards? _instance;
    /// <summary>
    /// Cards are kept oldest first. The order is saved as it is and shown top to bottom, so the
    /// newest card is at the bottom.
    /// </summary>
    private static readonly List<Card> Cards = new();

    // ---------------------------------------------------------------- looks
    private static readonly Brush CardBrush = Frozen(Color.FromArgb(242, 22, 22, 22));
    private static readonly Brush CardBorder = Frozen(Color.FromRgb(44, 44, 44));
    private static readonly Brush TextBrush = Frozen(Color.FromRgb(236, 236, 236));
    private static readonly Brush DimBrush = Frozen(Color.FromRgb(119, 119, 119));
    private static readonly Brush ButtonBrush = Frozen(Color.FromRgb(38, 38, 38));
    private static readonly Brush ButtonHover = Frozen(Color.FromRgb(54, 54, 54));
    private static readonly Brush ErrorBrush = Frozen(Color.FromRgb(248, 113, 113));
    private static readonly Brush BoxBrush = Frozen(Color.FromRgb(14, 14, 14));
    private static readonly Brush WordBrush = Frozen(Color.FromRgb(251, 191, 36));

    private static Brush Frozen(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    // ---------------------------------------------------------------- open

    private TranscriptCards()
    {
        InitializeComponent();
        // The window starts off-screen so it does not flash at the default position before
        // PlaceAboveTray moves it.
        Left = -10000;
        Top = -10000;
        // The window style has to be set once the HWND exists. Before SourceInitialized there is
        // no handle to change.
        SourceInitialized += (_, _) => Win32.MakeNoActivateToolWindow(new System.Windows.Interop.WindowInteropHelper(this).Handle);
        // As the cards grow, keep the bottom edge above the tray.
        SizeChanged += (_, _) => PlaceAboveTray();
    }

    // ---------------------------------------------------------------- API

    public static void Add(string text, string? madeBy = null)
    {
        if (!ConfigManager.TranscriptCardsEnabled || string.IsNullOrWhiteSpace(text)) return;
        // Load runs before the first add, so a new card joins the saved ones instead of replacing
        // them on the next Persist.
        Load();
        Cards.Add(new Card(text.Trim(), DateTime.Now, madeBy));
        Persist();
        Refresh(scrollToNewest: true);
    }

    /// <summary>Put the saved cards back after a crash or restart, if the setting is on.</summary>
    public static void RestoreOnStartup()
    {
        if (!ConfigManager.TranscriptCardsEnabled) return;
        Load();
        if (Cards.Count > 0) Refresh(scrollToNewest: true);
    }

    private static Edit? _edit;

    // ---------------------------------------------------------------- swapping

    private static (Card Card, List<string> Added)? _learned;

    /// <summary>Rebuilds the cards when the notice above them changes.
    /// No-op while the cards window is hidden.</summary>
    public static void NoticeChanged()
    {
        if (_instance != null && _instance.IsVisible) Refresh(scrollToNewest: false);
    }

    private static void Refresh(bool scrollToNewest)
    {
        // With no cards left, the window is hidden rather than closed, so the same instance is
        // reused for the next card.
        if (Cards.Count == 0)
        {
            _instance?.Hide();
            return;
        }
        _instance ??= new TranscriptCards();
        var w = _instance;
        // The height is capped at the work area less the 12-pixel margins above and below, so a
        // long stack scrolls instead of running past the top of the screen.
        w.Scroller.MaxHeight = SystemParameters.WorkArea.Height - 24;

        w.CardsPanel.Children.Clear();

        // A notice, if there is one, sits above the transcripts.
        var notice = CloudNotice.Current();
        if (notice != null)
        {
            var noticeCard = CloudNotice.Build(notice,
                url => { CloudNotice.Run(url); NoticeChanged(); });
            noticeCard.Margin = new Thickness(0, 8, 0, 0);
            w.CardsPanel.Children.Add(noticeCard);
        }

        foreach (var card in Cards)
            w.CardsPanel.Children.Add(w.BuildCard(card));

        // Show comes before PlaceAboveTray because ActualWidth and ActualHeight are zero until the
        // window has been laid out.
        if (!w.IsVisible) w.Show();
        w.PlaceAboveTray();
        if (scrollToNewest) w.Scroller.ScrollToEnd();
    }

    private Border BuildCard(Card card)
    {
        // ---- header: time, source, close ----
        var time = new TextBlock
        {
            Text = card.Created.Date == DateTime.Today ? card.Created.ToString("HH:mm") : card.Created.ToString("MMM d, HH:mm"),
            FontSize = 11, Foreground = DimBrush, VerticalAlignment = VerticalAlignment.Center,
        };
        var close = MakeButton("✕", "Close without copying", new Thickness(8, 2, 8, 2));
        close.MouseLeftButtonUp += (_, _) => Remove(card);

        var header = new DockPanel { LastChildFill = false };
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        header.Children.Add(time);
        if (!string.IsNullOrEmpty(card.MadeBy))
            header.Children.Add(new TextBlock { Text = "  ·  " + ShortMadeBy(card.MadeBy), FontSize = 11, Foreground = DimBrush, VerticalAlignment = VerticalAlignment.Center });

        // ---- the text ----
        var editing = _edit?.Card == card;
        var body = BuildText(card, editing);

        // ---- footer: copy, and status ----
        var status = new TextBlock { FontSize = 11, Foreground = ErrorBrush, VerticalAlignment = VerticalAlignment.Center };
        var copy = MakeButton("Copy", "Copy to the clipboard and close the card", new Thickness(14, 4, 14, 4));
        copy.MouseLeftButtonUp += (_, _) =>
        {
            // The index is read before FinishEdit, because keeping the edit replaces this record
            // in Cards with one holding the fixed text. That is why the current entry is read back
            // by position rather than using the captured card.
            var i = Cards.IndexOf(card);
            if (_edit?.Card == card) FinishEdit(keep: true);
            // The card may already be gone, for example after a second click during a rebuild. In
            // that case there is nothing left to copy.
            if (i < 0 || i >= Cards.Count) return;
            var current = Cards[i];
            // Only let go of the card once the text is on the clipboard. If a
            // copy tool is holding it, this retries before it gives up.
            if (CopyVerified(current.Text)) Remove(current);
            else status.Text = "Could not copy, try again";
        };

        var footer = new DockPanel { LastChildFill = false };
        DockPanel.SetDock(copy, Dock.Right);
        footer.Children.Add(copy);
        footer.Children.Add(status);

        var stack = new StackPanel();
        stack.Children.Add(header);
        stack.Children.Add(body);
        var editRow = BuildEditRow();
        editRow.Visibility = editing ? Visibility.Visible : Visibility.Collapsed;
        stack.Children.Add(editRow);
        // The fresh learn, offered to be undone — shown only while this card's
        // own editor is closed.
        if (_learned is { } learned && learned.Card == card && !editing)
            stack.Children.Add(BuildLearnedRow(learned.Added));
        stack.Children.Add(footer);

        // The body's Tag carries the edit row so its click handler can show the row without
        // waiting for a rebuild.
        body.Tag = editRow;
        return new Border
        {
            Background = CardBrush,
            BorderBrush = CardBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 10, 10, 10),
            Margin = new Thickness(0, 8, 0, 0),
            Child = stack,
        };
    }

    private static string ShortMadeBy(string madeBy)
    {
        // Offline names stay whole; others keep only the part before the first " · ".
        return madeBy.StartsWith("Offline", StringComparison.Ordinal)
            ? madeBy
            : madeBy.Split(" · ")[0];
    }

    /// <summary>The card's text. One click opens it for fixing: the box lets
    /// typing through, the word under the click is selected, and each fix you
    /// keep is remembered from then on (see WordFixes).</summary>
    private TextBox BuildText(Card card, bool editing)
    {
        var box = new TextBox
        {
            Text = editing ? _edit!.Text : card.Text,
            IsReadOnly = !editing,
            TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = false,
            FontSize = 13,
            Foreground = TextBrush,
            CaretBrush = TextBrush, // the default caret is invisible on a dark field
            Background = editing ? BoxBrush : Brushes.Transparent,
            BorderBrush = editing ? CardBorder : Brushes.Transparent,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(3),
            Margin = new Thickness(-4, 4, 0, 6),
            MaxHeight = 190,
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
            IsInactiveSelectionHighlightEnabled = true,
            Cursor = editing ? Cursors.IBeam : Cursors.Hand,
            ToolTip = editing ? null : "Click a wrong word to fix it",
        };

        // The click that opens the editor is handled on the way down; on the way
        // up, once the caret has landed, the word under it is selected and the
        // box takes the keyboard.
        bool firstClick = false;
        bool otherWasOpen = false;

        box.PreviewMouseLeftButtonDown += (_, _) =>
        {
            if (_edit?.Card == card) return;              // already opened, let it be clicked
            otherWasOpen = _edit != null;
            // The other card's editor is closed without a rebuild. Rebuilding here would throw
            // away this box mid-click, so the rebuild is put off until the mouse-up handler below
            // has run.
            if (otherWasOpen) FinishEdit(keep: true, refresh: false);
            _edit = new Edit { Card = card, Text = card.Text };
            if (_learned?.Card == card) _learned = null; // a fresh edit replaces the learn row
            box.IsReadOnly = false;
            box.Background = BoxBrush;
            box.BorderBrush = CardBorder;
            box.Cursor = Cursors.IBeam;
            box.ToolTip = null;
            if (box.Tag is UIElement row) row.Visibility = Visibility.Visible;
            Win32.AllowTyping(new System.Windows.Interop.WindowInteropHelper(this).Handle, true);
            firstClick = true;
        };
        box.PreviewMouseLeftButtonUp += (_, _) =>
        {
            if (!firstClick) return;
            firstClick = false;
            // Let the caret land first; with nothing selected, select the word under it.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                if (box.SelectionLength == 0)
                    if (WordFixes.WordAt(box.Text, box.CaretIndex) is (int ws, int wl))
                        box.Select(ws, wl);
                box.Focus();
                Keyboard.Focus(box);
                // This is the rebuild put off on mouse-down. It also removes the other card's edit
                // row and shows its fixed text.
                if (otherWasOpen) { otherWasOpen = false; Refresh(scrollToNewest: false); }
            }));
        };

        box.TextChanged += (_, _) => { if (_edit?.Card == card) _edit.Text = box.Text; };
        box.SelectionChanged += (_, _) =>
        {
            // Only remember it while this card is being edited.
            if (_edit?.Card == card) { _edit.SelStart = box.SelectionStart; _edit.SelLength = box.SelectionLength; }
        };
        box.KeyDown += (_, e) =>
        {
            if (_edit?.Card != card) return;
            if (e.Key == Key.Escape) { FinishEdit(keep: false); e.Handled = true; }
            else if (e.Key == Key.Enter) { FinishEdit(keep: true); e.Handled = true; }
        };

        // Refresh rebuilds every card, so the open editor is a new TextBox. Keyboard focus and
        // typing have to be granted again once it is in the tree.
        if (editing) box.Loaded += (_, _) =>
        {
            if (_edit?.Card != card) return;              // Done/Cancel already closed it
            Win32.AllowTyping(new System.Windows.Interop.WindowInteropHelper(this).Handle, true);
            box.Focus();
            Keyboard.Focus(box);
            // Show the same selection the editor had before the cards were rebuilt.
            var start = Math.Min(_edit.SelStart, box.Text.Length);
            // Both values are clamped to the text length. For example, with SelStart 50 and text
            // of length 40, the selection becomes (40, 0) instead of throwing.
            box.Select(start, Math.Min(_edit.SelLength, box.Text.Length - start));
        };
        return box;
    }

    // ---------------------------------------------------------------- editing

    private sealed class Edit
    {
        public required Card Card;
        public required string Text;                    // the editor's working copy
        public int SelStart;                            // what's shown while editing,
        public int SelLength;                           // restored after a rebuild
    }

    private DockPanel BuildEditRow()
    {
        var keep = MakeButton("Done", "Keep the fixed text (Enter)", new Thickness(12, 4, 12, 4));
        keep.Margin = new Thickness(6, 0, 0, 0);
        keep.MouseLeftButtonUp += (_, _) => FinishEdit(keep: true);
        var cancel = MakeButton("Cancel", "Put the text back (Esc)", new Thickness(12, 4, 12, 4));
        cancel.Margin = new Thickness(6, 0, 0, 0);
        cancel.MouseLeftButtonUp += (_, _) => FinishEdit(keep: false);

        var row = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(cancel, Dock.Right);
        DockPanel.SetDock(keep, Dock.Right);
        row.Children.Add(cancel);
        row.Children.Add(keep);
        row.Children.Add(new TextBlock
        {
            Text = "Fix every wrong word, then press Enter. Drag to pick several words.",
            FontSize = 11, Foreground = DimBrush, TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        });
        return row;
    }

    /// <summary>The words a fix added to the rules, listed on the card so you
    /// can take them out again.</summary>
    private StackPanel BuildLearnedRow(List<string> words)
    {
        var chips = new WrapPanel();
        chips.Children.Add(new TextBlock
        {
            Text = "Added to your words:",
            FontSize = 11, Foreground = DimBrush, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 4),
        });
        foreach (var word in words)
        {
            var chip = MakeButton(word + "   ✕", "Take this out of your words", new Thickness(9, 2, 9, 2));
            ((TextBlock)chip.Child).Foreground = WordBrush;
            chip.Margin = new Thickness(0, 0, 6, 4);
            chip.MouseLeftButtonUp += (_, _) =>
            {
                WordFixes.Remove(word);
                if (_learned is { } learned)
                {
                    // This changes the list stored in _learned in place. When the last word is
                    // removed, the whole row goes away.
                    learned.Added.Remove(word);
                    if (learned.Added.Count == 0) _learned = null;
                }
                Refresh(scrollToNewest: false);
            };
            chips.Children.Add(chip);
        }
        var block = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        block.Children.Add(chips);
        block.Children.Add(new TextBlock
        {
            Text = "From now on the speech model listens for these. It never swaps them in for other words.",
            FontSize = 11, Foreground = DimBrush, TextWrapping = TextWrapping.Wrap,
        });
        return block;
    }

    /// <summary>Close the editor: keep the corrected text (and learn the words
    /// fixed along the way) or put the original back.</summary>
    /// <param name="refresh">False when the caller is about to refresh again anyway (opening
    /// another card, or closing the one the user clicked), so the cards only rebuild once.</param>
    private static void FinishEdit(bool keep, bool refresh = true)
    {
        var e = _edit;
        // _edit is cleared first so the Refresh below builds every card read-only. Handlers that
        // check _edit?.Card then also see that no editor is open.
        _edit = null;
        if (_instance != null) Win32.AllowTyping(new System.Windows.Interop.WindowInteropHelper(_instance).Handle, false);

        if (e != null && keep)
        {
            var fixedText = e.Text.Trim();
            var i = Cards.IndexOf(e.Card);
            // An empty or unchanged result is not stored, so no rules are learned from it and the
            // card keeps its text.
            if (i >= 0 && fixedText.Length > 0 && fixedText != e.Card.Text)
            {
                // Records compare by value, so Remove and IndexOf find this new record; the old
                // one no longer matches once its text differs.
                Cards[i] = e.Card with { Text = fixedText };
                var added = WordFixes.Learn(e.Card.Text, fixedText);
                // The undo row refers to the new record, matching what BuildCard compares against.
                _learned = added.Count > 0 ? (Cards[i], added) : null;
                Persist();
            }
        }
        if (refresh) Refresh(scrollToNewest: false);
    }

    /// <summary>A clickable label.</summary>
    private static Border MakeButton(string label, string tip, Thickness padding)
    {
        var b = new Border
        {
            Background = ButtonBrush,
            CornerRadius = new CornerRadius(6),
            Padding = padding,
            Cursor = Cursors.Hand,
            ToolTip = tip,
            Child = new TextBlock { Text = label, FontSize = 12, Foreground = TextBrush },
        };
        b.MouseEnter += (_, _) => b.Background = ButtonHover;
        b.MouseLeave += (_, _) => b.Background = ButtonBrush;
        return b;
    }

    // ---------------------------------------------------------------- close

    private static bool CopyVerified(string text)
    {
        Win32.SetClipboardWithRetry(text);
        // The clipboard is read back to confirm the text landed. If another program holds the
        // clipboard, GetText can throw, and that counts as a failed copy.
        try { return Clipboard.GetText() == text; } catch { return false; }
    }

    private static void Remove(Card card)
    {
        // Any open editor on this card is dropped without keeping it. Remove already calls Refresh
        // below, so a second rebuild is skipped.
        if (_edit?.Card == card) FinishEdit(keep: false, refresh: false);
        // The undo row belongs to this card, so it is cleared along with it. Otherwise a later
        // card with the same text and time would show the row.
        if (_learned?.Card == card) _learned = null;
        Cards.Remove(card);
        Persist();
        Refresh(scrollToNewest: false);
    }

    private void PlaceAboveTray()
    {
        var area = SystemParameters.WorkArea;
        // The window sits 12 pixels in from the right and bottom edges of the work area. The work
        // area excludes the taskbar, so the cards stay clear of the tray.
        Left = area.Right - ActualWidth - 12;
        Top = area.Bottom - ActualHeight - 12;
    }

    // ---------------------------------------------------------------- persistence

    private static readonly string StorePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "BasicTranscription", "transcript-cards.json");

    private static bool _loaded;

    private static void Load()
    {
        if (_loaded) return;
        // Set before the read, so a file that throws is never tried again this session. Later
        // saves will then overwrite it with only the cards made since.
        _loaded = true;
        try
        {
            if (!File.Exists(StorePath)) return;
            // A file that can't be read or parsed lands in the catch below, so the app starts with
            // no cards rather than failing.
            var saved = JsonSerializer.Deserialize<List<Card>>(File.ReadAllText(StorePath));
            // Cards with blank text are dropped here, since Add never creates one and a blank card
            // could not be copied.
            if (saved != null) Cards.AddRange(saved.Where(c => !string.IsNullOrWhiteSpace(c.Text)));
        }
        catch { /* no saved cards is a fine start */ }
    }

    private static void Persist()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
            var tmp = StorePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(Cards));
            // Writing to a temporary file and then moving it over the store means a crash
            // mid-write leaves the old file whole instead of a half-written one that Load would
            // throw away.
            File.Move(tmp, StorePath, overwrite: true);
        }
        catch { /* losing a card is a lot better than a crash */ }
    }
}
