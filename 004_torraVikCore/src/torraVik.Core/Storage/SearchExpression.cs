namespace torraVik.Core.Storage;

/// <summary>
/// Запрос поиска по одной базе: <b>все</b> слова (AND), фразы в кавычках
/// (<c>"скорую анафилаксию"</c>) и префиксы (<c>черест*</c>). Разбор в
/// <see cref="Parse"/>; запрос к FTS5 (<see cref="ToMatchQuery"/>) и
/// подсветка (<see cref="Highlight"/>) читают один и тот же разбор.
/// </summary>
public sealed class SearchExpression
{
    /// <summary>Верхняя граница слов: иначе запрос мог бы раздуть FTS-выражение.</summary>
    private const int MaxWords = 32;

    private readonly Element[] _elements;
    private readonly HashSet<string> _stems;
    private readonly string[] _prefixes;

    private SearchExpression(Element[] elements, string[] terms)
    {
        _elements = elements;
        Terms = terms;
        // Стебли всех НЕ-префиксных элементов образуют множество для подсветки.
        _stems = new HashSet<string>(StringComparer.Ordinal);
        var prefixes = new List<string>();
        foreach (var element in elements)
        {
            if (element.Kind == ElementKind.Prefix)
                prefixes.Add(element.Words[0]);
            else
                _stems.UnionWith(element.Words);
        }
        _prefixes = prefixes.ToArray();
    }

    public bool IsEmpty => _elements.Length == 0;

    /// <summary>Нормализованные значимые слова (фраза — её слова по отдельности,
    /// префикс — со звёздочкой). Нужны для подсвечивания результата.</summary>
    public IReadOnlyList<string> Terms { get; }

    /// <summary>Разбор пользовательского запроса. Запрос без слов даёт
    /// пустой результат (<see cref="IsEmpty"/>).</summary>
    public static SearchExpression Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var elements = new List<Element>();
        var terms = new List<string>();
        var phrase = new List<string>();
        void ClosePhrase()
        {
            if (phrase.Count > 0)
            {
                elements.Add(new Element(ElementKind.Phrase, phrase.ToArray()));
                phrase.Clear();
            }
        }
        var quoted = false;
        var wordsSeen = 0;
        var index = 0;
        while (index < text.Length)
        {
            if (text[index] == '"')
            {
                if (quoted) ClosePhrase();
                quoted = !quoted;
                index++;
                continue;
            }
            System.Text.Rune.DecodeFromUtf16(text.AsSpan(index), out var rune, out var runeLength);
            if (!SearchText.IsWordRune(rune))
            {
                index += runeLength;
                continue;
            }
            var wordStart = index;
            index = SearchText.WordEnd(text, wordStart);
            var raw = text.AsSpan(wordStart, index - wordStart);
            wordsSeen++;
            if (wordsSeen > MaxWords)
                throw new ArgumentException($"В запросе больше {MaxWords} слов.", nameof(text));
            if (!quoted && index < text.Length && text[index] == '*')
            {
                index++;
                var prefix = SearchText.Fold(raw);
                elements.Add(new Element(ElementKind.Prefix, [prefix]));
                terms.Add(prefix + "*");
                continue;
            }
            var stem = SearchText.Normalize(raw);
            terms.Add(stem);
            if (quoted) phrase.Add(stem);
            else elements.Add(new Element(ElementKind.Word, [stem]));
        }
        if (quoted) ClosePhrase();
        return new SearchExpression(elements.ToArray(), terms.ToArray());
    }

    /// <summary>Выражение MATCH для FTS5: слова, фразы и префиксы через AND.</summary>
    internal string ToMatchQuery()
    {
        var builder = new System.Text.StringBuilder();
        foreach (var element in _elements)
        {
            if (builder.Length > 0) builder.Append(' ');
            builder.Append('"').AppendJoin(' ', element.Words).Append('"');
            // Фраза в FTS5 — строка целиком, звёздочка возможна только у последнего
            // слова: "артериальное давлени"*.
            if (element.Kind == ElementKind.Prefix) builder.Append('*');
        }
        return builder.ToString();
    }

    /// <summary>
    /// Участки текста, чьи слова совпадают со стеблями запроса или начинаются
    /// с одного из его префиксов.
    /// </summary>
    internal IReadOnlyList<TextSpan> Highlight(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (IsEmpty) return Array.Empty<TextSpan>();
        var spans = new List<TextSpan>();
        foreach (var word in SearchText.Split(text))
        {
            if (IsMatch(word.Stem))
                spans.Add(new TextSpan(word.Start, word.Length));
        }
        return spans;
    }

    private bool IsMatch(string stem)
    {
        if (_stems.Contains(stem)) return true;
        foreach (var prefix in _prefixes)
        {
            if (stem.StartsWith(prefix, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    private enum ElementKind
    {
        Word,
        Phrase,
        Prefix
    }

    private readonly record struct Element(ElementKind Kind, string[] Words);
}
