using torraVik.Core.Audio;
using torraVik.Core.Diarization;

namespace torraVik.Core.Recording;

/// <summary>
/// Параметры разметки собеседников. Отсутствующие значения равны null: тогда
/// применяются умолчания.
/// </summary>
/// <param name="Disabled">--no-diarize</param>
/// <param name="Threshold">--diarize-threshold</param>
/// <param name="Speakers">--diarize-speakers</param>
/// <param name="Threads">--diarize-threads</param>
/// <param name="SpeakerNames">--diarize-speaker-names</param>
public sealed record DiarizationSettings(
    bool Disabled = false,
    float? Threshold = null,
    int? Speakers = null,
    int? Threads = null,
    SpeakerNamePolicy SpeakerNames = SpeakerNamePolicy.Keep)
{
    public const int MaxSpeakers = 32;

    /// <summary>
    /// A name reset counts as a run parameter too, so it conflicts with --no-diarize.
    /// </summary>
    public bool HasRunParameters =>
        Threshold is not null || Speakers is not null || Threads is not null
        || SpeakerNames == SpeakerNamePolicy.Reset;

    /// <summary>
    /// Проверка параметров до начала записи.
    /// Возвращает текст ошибки для пользователя или null, если всё верно.
    /// </summary>
    /// <param name="thresholdName">имя параметра для сообщений: "--diarize-threshold"</param>
    /// <param name="speakersName">"--diarize-speakers"</param>
    /// <param name="threadsName">"--diarize-threads"</param>
    public string? Validate(string thresholdName, string speakersName, string threadsName)
    {
        // This check comes first, so with diarization off the conflict is reported instead of any
        // range error.
        if (Disabled && HasRunParameters)
        {
            return $"--no-diarize вместе с {thresholdName}, {speakersName}, {threadsName}: " +
                   "разметка выключена, параметры ей не нужны.";
        }

        // Both tests are negated so that NaN, which fails every comparison, is rejected as out of
        // range. A null threshold skips the check.
        if (Threshold is { } threshold && (!(threshold > 0f) || !(threshold <= 2f)))
        {
            return $"{thresholdName} должен быть в диапазоне (0; 2].";
        }

        // The pattern does not match null, so an unset speaker count passes.
        if (Speakers is < 1 or > MaxSpeakers)
        {
            return $"{speakersName} должен быть в диапазоне 1…{MaxSpeakers}.";
        }

        // Comparisons on int? are false for null, so an unset thread count passes.
        if (Threads < 1 || Threads > SpeakerDiarizerOptions.MaxThreads)
        {
            return $"{threadsName} должен быть в диапазоне 1…{SpeakerDiarizerOptions.MaxThreads}.";
        }

        return null;
    }

    /// <summary>Параметры движка разметки.</summary>
    public SpeakerDiarizerOptions EngineOptions()
        => new() { Threads = Threads ?? SpeakerDiarizerOptions.DefaultThreads };

    /// <summary>
    /// Параметры прохода разметки: порог из --diarize-threshold, иначе порог по
    /// умолчанию, отдельный для микрофонного канала.
    /// </summary>
    public DiarizationOptions RunOptions(string? diagnosticsDirectory, AudioChannelKind? channel = null) => new()
    {
        Threshold = Threshold ?? (channel == AudioChannelKind.Microphone
            ? 0.8f
            : 0.9f),
        Speakers = Speakers,
        DiagnosticsDirectory = diagnosticsDirectory,
        SpeakerNames = SpeakerNames,
    };
}
