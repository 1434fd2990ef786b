// Plays the viewer's part: parses a Markdown file, hands each line of its fenced code blocks to the
// highlighter and prints the runs that the viewer would show.
// Usage: Example <file.md> [theme] [second theme]
using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using Markdig;
using Markdig.Syntax;
using TextMateSharp.Grammars;

var document = Markdown.Parse(File.ReadAllText(args[0]));
var highlighter = args.Length > 1 ? new TextMateHighlighter(Enum.Parse<ThemeName>(args[1])) : new TextMateHighlighter();

PrintBlocks();
if (args.Length > 2)
{
    // The viewer redraws its code blocks when the highlighter invalidates them.
    highlighter.Invalidated += (_, _) => PrintBlocks();
    highlighter.Theme = Enum.Parse<ThemeName>(args[2]);
}

void PrintBlocks()
{
    Console.WriteLine($"== Theme {highlighter.Theme}");
    foreach (var block in document.Descendants<FencedCodeBlock>())
    {
        Console.WriteLine($"```{block.Info}");
        foreach (var line in block.Lines.Lines.Take(block.Lines.Count))
        {
            var runs = highlighter.Highlight(line, block.Info).Inlines.Cast<Run>();
            Console.WriteLine($"  line: {line}");
            foreach (var run in runs)
            {
                Console.WriteLine($"    \"{run.Text}\" fg {Colour(run, TextElement.ForegroundProperty)} bg {Colour(run, TextElement.BackgroundProperty)}{Styles(run)}");
            }
        }
    }
}

// A brush the highlighter did not set is the viewer's default.
static string Colour(Run run, AvaloniaProperty<IBrush?> property) =>
    run.IsSet(property) && run.GetValue(property) is SolidColorBrush brush ? $"#{brush.Color.ToUInt32():X8}" : "default";

static string Styles(Run run)
{
    var decorations = run.TextDecorations?.Select(d => d.Location) ?? [];
    return (run.FontStyle == FontStyle.Italic ? " italic" : "")
        + (run.FontWeight == FontWeight.Bold ? " bold" : "")
        + (decorations.Contains(TextDecorationLocation.Underline) ? " underline" : "")
        + (decorations.Contains(TextDecorationLocation.Strikethrough) ? " strikethrough" : "");
}
