/*
 * Checks NoteTextIndex.GetLocal, which reads a note file, plain or RTF, into an entry. The entry
 * holds the plain text with block markers removed, a folded copy for search and the outline. An
 * entry is reused while its file is unchanged and rebuilt after the file is written.
 */
using System.Text;

namespace basictranscription_csharp.Tests;

/// <summary>The search index over notes on disk: text and outline per note, re-read on change.</summary>
[Collection("App")]
public class NoteTextIndexTests
{
    [Fact]
    public void GetLocal_ReadsPlainAndRtfNotes_WithoutMarkers()
    {
        var dir = TestHome.NewFolder("index");
        var txt = Path.Combine(dir, "a.txt");
        File.WriteAllText(txt, "First line\n\uE000Ideas\n  One\n\n\uE001\nLast\n");
        var rtf = Path.Combine(dir, "b.txt");
        File.WriteAllBytes(rtf, Encoding.Latin1.GetBytes(
            @"{\rtf1\ansi\uc1{\fonttbl{\f0 Segoe UI;}}\pard Shopping\par\pard \u-8192?Groceries\par\pard Milk\par\pard \u-8191?\par}"));

        var plain = NoteTextIndex.GetLocal(txt)!;
        Assert.Equal("First line Ideas One Last", plain.Plain);
        Assert.Equal(NoteSearch.Fold(plain.Plain), plain.Folded);
        Assert.Equal("First line", plain.Outline.FirstLine);
        Assert.Equal(new[] { "Ideas" }, Assert.Single(plain.Outline.Blocks).TitlePath);

        var styled = NoteTextIndex.GetLocal(rtf)!;
        Assert.Equal("Shopping Groceries Milk", styled.Plain);
        var block = Assert.Single(styled.Outline.Blocks);
        Assert.Equal(new[] { "Groceries" }, block.TitlePath);
        Assert.Equal(1, block.Lines);

        // A missing file gives null rather than an exception.
        Assert.Null(NoteTextIndex.GetLocal(Path.Combine(dir, "missing.txt")));
    }

    [Fact]
    public void GetLocal_KeepsEntryUntilTheFileChanges()
    {
        var path = Path.Combine(TestHome.NewFolder("index"), "n.txt");
        File.WriteAllText(path, "old text");
        var first = NoteTextIndex.GetLocal(path);

        Assert.Same(first, NoteTextIndex.GetLocal(path));

        // Rewriting the file with longer text changes it, so the next GetLocal returns a fresh
        // entry with the new text.
        File.WriteAllText(path, "new longer text");
        Assert.Equal("new longer text", NoteTextIndex.GetLocal(path)!.Plain);
    }
}
