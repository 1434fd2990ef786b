/*
 * Runs TextMateHighlighter through the same internal Highlight entry the viewer calls, feeding it
 * a line cut from a parsed Markdown fenced block and reading back the Run inlines of the returned
 * span. Each test builds its own highlighter, so theme changes and Invalidated counts stay within
 * that test. Expected colours are exact theme values, so they depend on the bundled themes and
 * grammars.
 */
using System.Linq;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using Markdig;
using Markdig.Syntax;
using TextMateSharp.Grammars;
using Xunit;

namespace Avalonia.Controls.Tests;

public class TextMateHighlighterTests
{
    // Hands the line over as the viewer does: a StringLine of a fenced block, cut from the document.
    private static Run[] Highlight(CodeHighlighter highlighter, string line, string? language)
    {
        // The paragraph before the block means the StringLine's slice starts partway into the
        // document text rather than at its beginning.
        var document = Markdown.Parse("Some text.\n\n```\n" + line + "\n```\n");
        // Lines.Lines is the backing array and may be longer than Count; index 0 is valid because
        // the block has exactly one line.
        var code = document.Descendants<FencedCodeBlock>().Single().Lines.Lines[0];
        return highlighter.Highlight(code, language).Inlines.Cast<Run>().ToArray();
    }

    /// <summary>
    /// Gives null when no brush is set or the brush is not a SolidColorBrush.
    /// </summary>
    private static Color? Foreground(Run run) => (run.Foreground as SolidColorBrush)?.Color;

    private static Color? Background(Run run) => (run.Background as SolidColorBrush)?.Color;

    [Fact]
    public void CSharpLineGetsTheThemeColoursOfItsInnermostScopes()
    {
        const string line = "var s = $\"a{x.Y}b\";";
        var runs = Highlight(new TextMateHighlighter(), line, "cs");

        // Joining the runs must rebuild the line, so no character is dropped or repeated.
        Assert.Equal(line, string.Concat(runs.Select(r => r.Text)));
        Assert.Equal(Color.Parse("#0000FF"), Foreground(runs.First(r => r.Text == "var")));
        Assert.Equal(Color.Parse("#A31515"), Foreground(runs.First(r => r.Text == "$\"")));
        // x sits in a string's interpolation: its variable colour wins over the string's.
        Assert.Equal(Color.Parse("#001080"), Foreground(runs.First(r => r.Text == "x")));
    }

    [Fact]
    public void LanguageTagsAreTrimmedLowerCasedAndUnknownOnesGiveOnePlainRun()
    {
        var highlighter = new TextMateHighlighter();
        const string line = "int x = 1;";
        // Pairs each run's text with its colour, so two tags match only if they split and colour
        // the line identically.
        string Describe(string? language) =>
            string.Join("|", Highlight(highlighter, line, language).Select(r => r.Text + Foreground(r)));

        Assert.Equal(Describe("cs"), Describe(" CSharp "));
        Assert.Equal(Describe("cs"), Describe("c#"));
        // Without this, the equalities above would also pass if every tag produced one uncoloured
        // run.
        Assert.True(Highlight(highlighter, line, "cs").Length > 1);
        foreach (var language in new[] { "no-such-language", null })
        {
            var run = Assert.Single(Highlight(highlighter, line, language));
            Assert.Equal(line, run.Text);
            Assert.False(run.IsSet(TextElement.ForegroundProperty));
        }
        // An empty line gives no runs at all, not one empty run.
        Assert.Empty(Highlight(highlighter, "", "cs"));
    }

    [Fact]
    public void SettingAnotherThemeRecoloursAndInvalidatesOnce()
    {
        var highlighter = new TextMateHighlighter();
        int invalidated = 0;
        highlighter.Invalidated += (_, _) => invalidated++;

        highlighter.Theme = ThemeName.DarkPlus;
        Assert.Equal(1, invalidated);
        Assert.Equal(Color.Parse("#569CD6"), Foreground(Highlight(highlighter, "var s;", "cs")[0]));

        // Assigning the current theme again must not raise Invalidated a second time.
        highlighter.Theme = ThemeName.DarkPlus;
        Assert.Equal(1, invalidated);
    }

    [Fact]
    public void DiffLinesGetAFaintTintMixedFromTheirColour()
    {
        var highlighter = new TextMateHighlighter();
        var inserted = Highlight(highlighter, "+added", "diff");
        var deleted = Highlight(highlighter, "-removed", "diff");

        // 30% of the run's colour (#098658 and #A31515 in LightPlus), 70% green or red, alpha 0x27.
        Assert.All(inserted, r => Assert.Equal(Color.Parse("#2722B769"), Background(r)));
        Assert.All(deleted, r => Assert.Equal(Color.Parse("#27E34B62"), Background(r)));
    }

    [Fact]
    public void FontStylesOfTheThemeReachTheRuns()
    {
        var runs = Highlight(new TextMateHighlighter(ThemeName.Monokai), "class A(B): pass", "python");

        Assert.Equal(FontStyle.Italic, runs.First(r => r.Text == "class").FontStyle);
        var baseClass = runs.First(r => r.Text == "B");
        Assert.Equal(FontStyle.Italic, baseClass.FontStyle);
        Assert.Equal(TextDecorations.Underline, baseClass.TextDecorations);
    }
}
