// Заглушка вместо пакета Snowball (класс Snowball.RussianStemmer), который здесь не раздаётся.
// Работу выполняет русский стеммер Snowball из Lucene.Net.Analysis.Common
// (Lucene.Net.Tartarus.Snowball.Ext.RussianStemmer). Только члены, которые вызывает torraVik.Core
// (Storage/SearchText.cs): конструктор и Stem(string).

namespace Snowball;

/// <summary>Русский стеммер Snowball. Экземпляр не потокобезопасен: один на поток.</summary>
public sealed class RussianStemmer
{
    private readonly Lucene.Net.Tartarus.Snowball.Ext.RussianStemmer _stemmer = new();

    /// <summary>Основа слова; слово, которое алгоритм не меняет, возвращается как есть.</summary>
    public string Stem(string word)
    {
        ArgumentNullException.ThrowIfNull(word);
        _stemmer.SetCurrent(word);
        _stemmer.Stem();
        return _stemmer.Current;
    }
}
