using torraVik.Core.Audio;
using torraVik.Core.Transcription;

namespace torraVik.WinApp.Logic;

/// <summary>
/// Общая доменная модель строки в Протоколе: без Avalonia/MAUI.
/// </summary>
public sealed record ProtocolLine(
    long Sequence, // TranscriptTurn.Id — якорь Верифицировать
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
    // Верифицировать к-двоичных моментов.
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
