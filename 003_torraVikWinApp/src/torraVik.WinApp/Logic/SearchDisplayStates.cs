using torraVik.Core.Storage;

namespace torraVik.WinApp.Logic;

/// <summary>Rendbares Suchtreffer-Item.</summary>
public sealed record SearchHitView(
    long SessionId,
    long Sequence,
    string Speaker,
    int ColorSlot,
    string Timecode,
    string Text,
    IReadOnlyList<TextSpan> Highlights);

/// <summary>Rendbare Sitzungs-Sektion (Titel, Meta, dann Treffer-Liste).</summary>
public sealed record SearchSessionView(
    long SessionId,
    string Title,
    string Meta,
    IReadOnlyList<SearchHitView> Hits);

/// <summary>Vollständiger Renderzustand der Suche (pure, über Logic-Seam abgeleitet).</summary>
public sealed record SearchViewState(
    IReadOnlyList<SearchSessionView> Sessions,
    string Summary,
    string? TruncatedNote,
    string EmptyText);
