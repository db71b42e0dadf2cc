using System.Windows.Documents;

namespace basictranscription_csharp;

/// <summary>One page slot: a title and its page document.</summary>
public sealed class SubPage(string title, FlowDocument doc)
{
    public string Title { get; set; } = title;
    public FlowDocument Doc { get; } = doc;

    /// <summary>Deep clone: a fresh page document with cloned blocks and the
    /// page invariants re-applied.</summary>
    public SubPage DeepClone()
    {
        // A fresh page document is used rather than copying Doc, so the clone shares no blocks
        // with the source.
        var dupDoc = NoteBlocks.CreatePageDocument();
        foreach (Block b in NoteBlocks.CloneBlocks(Doc.Blocks, false, true))
            dupDoc.Blocks.Add(b);
        // Invariants are re-applied because the cloned blocks alone may not satisfy them.
        NoteBlocks.EnsurePageInvariants(dupDoc);
        return new SubPage(Title, dupDoc);
    }
}
