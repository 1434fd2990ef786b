// Stand-in for the highlighter base types of the Markdown viewer control that loads
// TextMateHighlighter as a plug-in. That viewer is not part of this project and can't be had here,
// so this file holds only what the highlighter and its callers use.
using System;
using Avalonia.Controls.Documents;
using Markdig.Helpers;

namespace Avalonia.Controls;

/// <summary>
/// Colours the lines of a fenced code block for the viewer.
/// </summary>
public abstract class CodeHighlighter
{
    /// <summary>
    /// Raised when lines already highlighted should be highlighted again, e.g. after a theme change.
    /// </summary>
    public event EventHandler? Invalidated;

    internal abstract HighlightedInline Highlight(StringLine code, string? language);

    protected void OnInvalidated() => Invalidated?.Invoke(this, EventArgs.Empty);
}

/// <summary>
/// The inline the viewer places in a code block for one highlighted line.
/// </summary>
public abstract class HighlightedInline : Span
{
}

/// <summary>
/// A highlighted line whose runs are held in <see cref="Span.Inlines"/>.
/// </summary>
public sealed class HighlightedSpan : HighlightedInline
{
}
