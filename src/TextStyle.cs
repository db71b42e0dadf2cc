namespace basictranscription_csharp;

/// <summary>The three paragraph styles of the note editor. Body is 0, so "not Body" means a
/// title or heading (CountHeadings).</summary>
public enum TextStyle
{
    Body = 0,
    Title,
    Heading,
}
