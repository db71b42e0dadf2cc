using System.Text;

namespace basictranscription_csharp.Tests;

/// <summary>The note model's text side: outlines of saved notes, markers, titles, summaries.</summary>
[Collection("App")]
public class NoteBlocksTests
{
    const char S = NoteBlocks.StartMarker, E = NoteBlocks.EndMarker;

    [Fact]
    public void ParseOutline_PlainText_NestsBlocksInDocumentOrder()
    {
        var text = string.Join("\r\n",
            "", "Title line", $"{S}Project", "Intro", $"{S}  ", "deep", $"{E}",
            $"{S}Second", "x", "", $"{E}", $"{E} tail", $"{E}", $"{S}Open", "left open");

        var outline = NoteBlocks.ParseOutline(text);

        Assert.Equal("Title line", outline.FirstLine);
        Assert.Equal(4, outline.Blocks.Count);
        var (project, untitled, second, open) = (outline.Blocks[0], outline.Blocks[1], outline.Blocks[2], outline.Blocks[3]);
        Assert.Equal(new[] { 0 }, project.IndexPath);
        Assert.Equal(new[] { "Project" }, project.TitlePath);
        // Its own lines only; the text after its close marker belongs to the note.
        Assert.Equal((1, 2), (project.Lines, project.Blocks));
        // A blank title reads as the live rows name it.
        Assert.Equal(new[] { "Project", "Untitled block" }, untitled.TitlePath);
        Assert.Equal(new[] { 0, 0 }, untitled.IndexPath);
        Assert.Equal(new[] { 0, 1 }, second.IndexPath);
        Assert.Equal((1, 0), (second.Lines, second.Blocks));
        // The stray close marker is ignored and an unclosed block runs to the end.
        Assert.Equal(new[] { 1 }, open.IndexPath);
        Assert.Equal(1, open.Lines);
    }

    [Fact]
    public void ParseOutline_RtfParagraphs_MarkersCountOnlyInPlainParagraphs()
    {
        // What the editor's RTF save writes for a block: \uN escapes with a '?' fallback.
        var rtf = @"{\rtf1\ansi\ansicpg1252\uc1\deff0{\fonttbl{\f0 Segoe UI;}}" +
                  @"\pard Shopping\par" +
                  @"\pard \u-8192?Groceries\par" +
                  @"\pard Milk\line Eggs\par" +
                  @"\pard {\pntext \'95\tab}Bread\par" +
                  @"\pard\intbl \u-8192?Not a block\cell\row" +
                  @"\pard \u-8191?\par" +
                  @"\pard After\par}";
        var bytes = Encoding.Latin1.GetBytes(rtf);

        var outline = NoteBlocks.ParseOutline(RtfHelper.StripToParagraphs(bytes, bytes.Length));

        Assert.Equal("Shopping", outline.FirstLine);
        var block = Assert.Single(outline.Blocks);
        Assert.Equal(new[] { "Groceries" }, block.TitlePath);
        // Milk, Eggs (soft lines split like the editor does), Bread, and the table cell as text.
        Assert.Equal(4, block.Lines);
        Assert.Equal(0, block.Blocks);
    }

    [Fact]
    public void StripMarkers_RemovesBothMarkers()
    {
        Assert.Equal("a b c", NoteBlocks.StripMarkers($"{S}a b{E} c"));
    }

    [Fact]
    public void MakeTitle_TakesFirstNameableLine()
    {
        Assert.Equal("Buy milk and eggs", NoteBlocks.MakeTitle("\r\n  -- \r\n• Buy   milk and\teggs\r\nmore"));
        Assert.Equal("Untitled block", NoteBlocks.MakeTitle($" {S}\r\n...\r\n"));
        var longTitle = NoteBlocks.MakeTitle(new string('w', 80));
        Assert.Equal(58, longTitle.Length);
        Assert.EndsWith("…", longTitle);
    }

    [Fact]
    public void Summarize_NamesLinesAndBlocks()
    {
        Assert.Equal("Empty", NoteBlocks.Summarize(0, 0));
        Assert.Equal("1 line", NoteBlocks.Summarize(1, 0));
        Assert.Equal("1 block", NoteBlocks.Summarize(0, 1));
        Assert.Equal("3 lines, 2 blocks", NoteBlocks.Summarize(3, 2));
    }
}
