namespace basictranscription_csharp.Tests;

[Collection("App")]
public class NoteSearchTests
{
    [Fact]
    public void Fold_MatchesCaseAccentsTurkishIAndNoBreakSpaceAtTheOriginalOffsets()
    {
        var text = "Notes 😀 RÉSUMÉ İSTANBUL\u00A0ıi";
        var folded = NoteSearch.Fold(text);

        Assert.Equal("notes 😀 resume istanbul ii", folded);
        // The folded match index equals the index of 'R' in the unfolded text even after the
        // two-char emoji, so offsets found in folded text can mark the original.
        Assert.Equal([text.IndexOf('R')], NoteSearch.FindAll(folded, NoteSearch.Fold("Resume"), 10));
        Assert.Equal("", NoteSearch.Fold((string)null!));
    }

    [Fact]
    public void FindAll_GivesNonOverlappingStartsUpToMaxAndNothingForAnEmptyQuery()
    {
        // In "aaaaa" the search resumes after each match, so the starts are 0 and 2, not 0, 1, 2
        // and 3.
        Assert.Equal([0, 2], NoteSearch.FindAll("aaaaa", "aa", 10));
        Assert.Equal([0], NoteSearch.FindAll("aaaaa", "aa", 1));
        Assert.Empty(NoteSearch.FindAll("aaaaa", "", 10));
        Assert.Equal(2, NoteSearch.Count("aaaaa", "aa"));
        Assert.Equal(0, NoteSearch.Count("aaaaa", ""));
    }

    [Fact]
    public void Snippet_CutsAtWordsAroundTheMatchWithEllipses()
    {
        var text = string.Join(" ", Enumerable.Range(0, 40).Select(i => "word" + i));

        // The cut falls on word boundaries, with an ellipsis on each side where text was dropped.
        // A note short enough to show whole comes back trimmed and without ellipses.
        Assert.Equal("…word16 word17 word18 word19 word20 word21 word22 word23 word24 word25 word26 word27 word28 word29…",
            NoteSearch.Snippet(text, text.IndexOf("word20"), 6));
        Assert.Equal("short note", NoteSearch.Snippet("short note ", 6, 4));
    }
}
