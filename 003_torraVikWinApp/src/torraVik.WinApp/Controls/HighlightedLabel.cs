/*
 * Shows Source as a label in which the character ranges listed in Highlights are drawn with theme
 * highlight colors. A change to either bindable property calls Rebuild. Rebuild walks the ranges
 * in Start order with a caret over the text, adds plain spans for the gaps and highlighted spans
 * for the ranges, then sets FormattedText; with no ranges it falls back to plain Text.
 */
using Microsoft.Maui.Controls;
using torraVik.Core.Storage;

namespace torraVik.WinApp.Controls;

public sealed class HighlightedLabel : Label
{
    public static readonly BindableProperty SourceProperty = BindableProperty.Create(
        nameof(Source), typeof(string), typeof(HighlightedLabel), string.Empty,
        propertyChanged: (bindable, _, _) => ((HighlightedLabel)bindable).Rebuild());

    public static readonly BindableProperty HighlightsProperty = BindableProperty.Create(
        nameof(Highlights), typeof(IReadOnlyList<TextSpan>), typeof(HighlightedLabel), null,
        propertyChanged: (bindable, _, _) => ((HighlightedLabel)bindable).Rebuild());

    public string Source
    {
        get => (string)GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    public IReadOnlyList<TextSpan>? Highlights
    {
        get => (IReadOnlyList<TextSpan>?)GetValue(HighlightsProperty);
        set => SetValue(HighlightsProperty, value);
    }

    private void Rebuild()
    {
        var text = Source ?? string.Empty;
        var spans = Highlights;

        // With no ranges, FormattedText is cleared first, because the label would otherwise show
        // it instead of Text.
        if (spans is null || spans.Count == 0)
        {
            base.FormattedText = null;
            base.Text = text;
            return;
        }

        var formatted = new FormattedString();
        var caret = 0; // куда уже доехали по тексту
        foreach (var hl in spans.OrderBy(h => h.Start))
        {
            // Clamping the start to the caret trims overlaps, and clamping to the text length
            // drops parts outside the text. For "hello world" with (0,5) then (3,4), the second
            // range becomes 5..7 and highlights " w". The tail "orld" is added after the loop.
            var a = Math.Clamp(hl.Start, caret, text.Length);
            var b = Math.Clamp(hl.Start + hl.Length, a, text.Length);

            if (a > caret)
                formatted.Spans.Add(new Span { Text = text[caret..a] });

            if (b > a)
            {
                var span = new Span { Text = text[a..b] };
                // Динамические ресурсы, не StaticResource: цвета подхватывают тему,
                // а код интерфейса от конкретной палитры независим.
                span.SetDynamicResource(Span.BackgroundColorProperty, "HlBgColor");
                span.SetDynamicResource(Span.TextColorProperty, "HlFgColor");
                formatted.Spans.Add(span);
            }

            caret = Math.Max(caret, b);
        }

        if (caret < text.Length)
            formatted.Spans.Add(new Span { Text = text[caret..] });

        base.FormattedText = formatted;
    }
}
