using Avalonia.Collections;
using Avalonia.Media;
using System;
using System.Linq;
using TextMateSharp.Themes;
using TextMateSharp.Grammars;
using TextMateSharp.Registry;
using Avalonia.Controls.Documents;
using Markdig.Helpers;

namespace Avalonia.Controls;

/// <summary>
/// is a highlighter engine using TextMateSharp.Grammars to add colors on code block
/// </summary>
public sealed class TextMateHighlighter : CodeHighlighter
{
    private readonly RegistryOptions _registryOptions;
    private readonly Registry _registry;
    private ThemeName _currentTheme;
    private Theme _textMateTheme;

    /// <summary>
    /// Creates Theme with light background.
    /// </summary>
    /// <remarks>
    /// Theme can be changableusing <see cref="Theme"/> property
    /// </remarks>
    public TextMateHighlighter()
        : this(ThemeName.LightPlus)
    {
    }

    /// <summary>
    /// Creates Theme with themeName background.
    /// </summary>
    /// <remarks>
    /// Theme can be changableusing <see cref="Theme"/> property
    /// </remarks>
    public TextMateHighlighter(ThemeName themeName)
    {
        // The registry options are built from the same theme name that is stored, so the Theme
        // getter matches the colours first loaded.
        _currentTheme = themeName;
        _registryOptions = new RegistryOptions(themeName);
        _registry = new Registry(_registryOptions);
        _textMateTheme = _registry.GetTheme();
    }

    /// <summary>
    /// Options used to load grammars and themes.
    /// </summary>
    public IRegistryOptions RegistryOptions => _registryOptions;

    ///<summary>
    /// TextMateSharp's core object for loading extensions and languages
    ///</summary>
    public Registry Registry => _registry;

    /// <summary>
    /// Return or set the current theme.
    /// </summary>
    public ThemeName Theme
    {
        get => _currentTheme;
        set
        {
            // Setting the same theme again is a no-op, so it causes no reload and no invalidation.
            if (_currentTheme == value)
            {
                return;
            }
            _currentTheme = value;
            // The theme object is fetched again after the registry switches, because Highlight
            // reads colours from this cached copy.
            var colourMap = _registryOptions.LoadTheme(_currentTheme);
            _registry.SetTheme(colourMap);
            _textMateTheme = _registry.GetTheme();
            // Raises invalidation so code blocks already shown are coloured again with the new
            // theme.
            OnInvalidated();
        }
    }

    private static string MapToExtension(string language)
    {
        if (string.IsNullOrWhiteSpace(language))
        {
            return "source";
        }
        // Tags are trimmed and lower-cased, so " CSharp " and "cs" pick the same grammar; any
        // other tag is tried as its own file extension.
        var lang = language.Trim().ToLowerInvariant();
        return lang switch
        {
            "cs" or "c#" or "csharp" => ".cs",
            "js" or "javascript" => ".js",
            "ts" or "typescript" => ".ts",
            "py" or "python" => ".py",
            "cc" or "cpp" or "c++" or "c" => ".cpp",
            "java" => ".java",
            "xml" => ".xml",
            _ => "." + lang,
        };
    }

    internal override HighlightedInline Highlight(StringLine code, string? language)
    {
        // code is the exact selection you want to highlight
        var slice = code.Slice;
        string? textAll = slice.Text;
        // An empty slice yields an empty span with no runs rather than a single empty run.
        if (textAll == null || slice.Length == 0)
        {
            return new HighlightedSpan();
        }
        // The slice points into a shared buffer, so only its own range is copied out before
        // tokenizing.
        string text = textAll.Substring(slice.Start, slice.Length);
        var span = new HighlightedSpan();

        // A missing language tag maps to "source", which is passed to the extension lookup like
        // any other value.
        string extension = MapToExtension(language ?? string.Empty);
        Language? lang = _registryOptions.GetLanguageByExtension(extension);
        // An unknown language still shows the code, as a single plain run with no colouring.
        if (lang == null)
        {
            span.Inlines.Add(new Run(text));
            return span;
        }
        string scope = _registryOptions.GetScopeByLanguageId(lang.Id);
        IGrammar? grammar = _registry.LoadGrammar(scope);
        if (grammar == null)
        {
            span.Inlines.Add(new Run(text));
            return span;
        }

        // Each call tokenizes one line from a fresh start, so state such as an open block comment
        // is not carried to the next line.
        var textMateLine = grammar.TokenizeLine(text);
        foreach (var token in textMateLine.Tokens)
        {
            int startIndex = token.StartIndex;
            // The token end index is clamped to the text length; a token starting at or past the
            // end gives len <= 0 and is dropped.
            int len = Math.Min(text.Length, token.EndIndex) - startIndex;
            if (len > 0)
            {
                var run = new Run(text.Substring(startIndex, len));
                try
                {
                    // Match lists the innermost scope's rules first, so they are applied from the
                    // last to the first: the innermost scope's colours and styles win.
                    var matched = _textMateTheme.Match(token.Scopes);
                    for (int i = matched.Count - 1; i >= 0; i--)
                    {
                        var themeRule = matched[i];
                        // A colour id of 0 means the rule sets no colour, so the run keeps its
                        // inherited brush.
                        if (themeRule.foreground != 0)
                            run.Foreground = new SolidColorBrush(Color.Parse(_textMateTheme.GetColor(themeRule.foreground)));
                        if (themeRule.background != 0)
                            run.Background = new SolidColorBrush(Color.Parse(_textMateTheme.GetColor(themeRule.background)));

                        var fs = themeRule.fontStyle;
                        if (fs != TextMateSharp.Themes.FontStyle.NotSet)
                        {
                            if ((fs & TextMateSharp.Themes.FontStyle.Italic) != 0) run.FontStyle = Avalonia.Media.FontStyle.Italic;
                            if ((fs & TextMateSharp.Themes.FontStyle.Bold) != 0) run.FontWeight = FontWeight.Bold;

                            bool underline = (fs & TextMateSharp.Themes.FontStyle.Underline) != 0;
                            bool strike = (fs & TextMateSharp.Themes.FontStyle.Strikethrough) != 0;

                            // Both decorations must go into one collection, because assigning one
                            // after the other would replace the first.
                            if (underline && strike)
                            {
                                var combined = new TextDecorationCollection();
                                foreach (var td in TextDecorations.Underline) combined.Add(td);
                                foreach (var td in TextDecorations.Strikethrough) combined.Add(td);
                                run.TextDecorations = combined;
                            }
                            else if (underline)
                            {
                                run.TextDecorations = TextDecorations.Underline;
                            }
                            else if (strike)
                            {
                                run.TextDecorations = TextDecorations.Strikethrough;
                            }
                        }
                    }
                }
                catch
                {
                    // Fallback to default token color if matching fails.
                }
                // Detect diff keywords in matched scopes and fall back to background tint if no explicit background exists.
                bool isInserted = false, isDeleted = false;
                // Scopes are checked by exact ordinal match, so only the diff grammar's inserted
                // and deleted scopes trigger the tint.
                if (token.Scopes != null)
                {
                    foreach (var s in token.Scopes)
                    {
                        if (string.Equals(s, "markup.inserted.diff", StringComparison.Ordinal)) isInserted = true;
                        if (string.Equals(s, "markup.deleted.diff", StringComparison.Ordinal)) isDeleted = true;
                        if (isInserted && isDeleted) break;
                    }
                }

                // An explicit background from the theme is kept; the diff tint only fills in when
                // no rule set one.
                if ((isInserted || isDeleted) && run.Background == null)
                {
                    // If we have a foreground, produce a tinted background based on it.
                    var fg = run.Foreground as SolidColorBrush;
                    if (fg != null)
                    {
                        run.Background = CreateTintedBackground(fg, isInserted, isDeleted);
                    }
                    else
                    {
                        // Last-resort fallback
                        if (isInserted)
                            run.Background = new SolidColorBrush(Color.Parse("#e6ffed")); // light green
                        else if (isDeleted)
                            run.Background = new SolidColorBrush(Color.Parse("#ffeef0")); // light red
                    }
                }

                span.Inlines.Add(run);
            }
        }

        return span;
    }

    /// <summary>
    /// Returns a translucent brush whose hue is pulled toward green for inserted lines and toward
    /// red for deleted ones; inserted wins when both flags are set.
    /// </summary>
    private static SolidColorBrush CreateTintedBackground(SolidColorBrush foreground, bool isInserted, bool isDeleted)
    {
        // Derive tint color from foreground but make it fairly muted relative to intended usage.
        var c = foreground.Color;

        // Bases for colors (roughly GitHub-ish)
        var insertedBase = Color.FromArgb(0xFF, 0x2E, 0xCC, 0x71); // green-ish
        var deletedBase = Color.FromArgb(0xFF, 0xFF, 0x63, 0x84); // red/pink-ish

        var baseColor = isInserted ? insertedBase : deletedBase;

        // Mix the foreground subtly with base color: 70% base, 30% fg-ish
        byte MixChannel(byte fgC, byte baseC, double t) => (byte)Math.Clamp((int)(fgC * (1 - t) + baseC * t), 0, 255);

        // With t = 0.7 each channel is 30% foreground and 70% base; a black foreground on the
        // inserted base gives R = 0x2E*0.7 = 32, G = 0xCC*0.7 = 142, B = 0x71*0.7 = 79.
        var mixR = MixChannel(c.R, baseColor.R, 0.7);
        var mixG = MixChannel(c.G, baseColor.G, 0.7);
        var mixB = MixChannel(c.B, baseColor.B, 0.7);

        // Alpha 0x27 (39 of 255, about 15%) keeps the tint faint so the coloured token text stays
        // readable over it.
        var tint = Color.FromArgb(0x27, mixR, mixG, mixB); // semi-transparent
        return new SolidColorBrush(tint);
    }
}
