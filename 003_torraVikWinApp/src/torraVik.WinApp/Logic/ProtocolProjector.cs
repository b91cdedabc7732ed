using torraVik.Core.Audio;
using torraVik.Core.Transcription;

namespace torraVik.WinApp.Logic;

/// <summary>
/// Общая доменная модель строки в Протоколе (5.21): без Avalonia/MAUI.
/// </summary>
public sealed record ProtocolLine(
    long Sequence, // 5.31: TranscriptTurn.Id — якорь Верифицировать (Этап 3)
    long SpeakerId,
    AudioChannelKind Channel,
    SpeakerRole Role,
    string Speaker,
    int ColorSlot,
    bool ShowSpeaker,
    TimeSpan Start,
    TimeSpan End,
    string Timecode,
    string Text,
    bool Edited,
    bool CanRevert,
    bool CanMove,
    bool IsCurrent,
    // 5.39.5/5.39.7 — Верифицировать к-двоичных моментов (ОН §1).
    LineKind Kind = LineKind.Utterance,
    long? OverlapMomentId = null,
    OverlapLineMark Mark = OverlapLineMark.None,
    string? AutoMovedFrom = null,
    string? MoveHint = null,
    long? MoveHintSpeakerId = null,
    string? CheckHint = null,
    bool IsSelectedOverlap = false,
    // 5.40: Refine — отдельная смысловая операция от Верифицировать.
    bool CanRevertRefinement = false,
    bool IsRefined = false);
