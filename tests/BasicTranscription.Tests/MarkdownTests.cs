/*
 * Checks that StripMarkdown turns a Markdown answer into plain text. Heading marks, emphasis, link
 * syntax, quote marks and fence lines are removed, and a link becomes its text with the address in
 * parentheses. List markers, escaped characters, underscores inside words and the text inside code
 * fences stay as written.
 */
namespace basictranscription_csharp.Tests;

/// <summary>A prompt's Markdown answer pasted as plain text.</summary>
[Collection("App")]
public class MarkdownTests
{
    [Fact]
    public void StripMarkdown_KeepsTextListsAndCode()
    {
        var md = string.Join("\n",
            "# Plan ##",
            "## Learn C#",
            "Some **bold**, *italic*, `code` and [site](https://x.org) with snake_case_name.",
            "- item one",
            "  1. sub \\*literal\\*",
            "> quoted",
            "---",
            "```py",
            "x = **not bold**",
            "```",
            "",
            "",
            "End ***both*** and __strong__");

        Assert.Equal(string.Join("\n",
            "Plan",
            "Learn C#",
            "Some bold, italic, code and site (https://x.org) with snake_case_name.",
            "- item one",
            "  1. sub *literal*",
            "quoted",
            "",
            "x = **not bold**",
            "",
            "End both and strong"), MarkdownParser.StripMarkdown(md));
    }
}
