using System;

namespace torraVik.Core.Storage;

/// <summary>
/// Что из захвата можно воспроизвести сейчас.
/// </summary>
public sealed record SessionAudioAvailability(
    long SessionId,
    bool HasStoredAudio,
    bool IsLoopbackAvailable,
    bool IsMicrophoneAvailable,
    string? LoopbackFilePath,
    string? MicrophoneFilePath,
    TimeSpan LoopbackDuration,
    TimeSpan MicrophoneDuration);
