/*
 * Holds diarization settings, by default a threshold of 0.90 and an input limit of 2 hours.
 * Validate throws ArgumentOutOfRangeException when a value is out of range. SpeakerCount and
 * ApplyScope are other views of Speakers and SpeakerNames and store into them, so setting both of
 * a pair in one initializer keeps the last value.
 */
using torraVik.Core.Storage;

namespace torraVik.Core.Diarization;

public sealed record DiarizationOptions
{
    public const float DefaultThreshold = 0.90f;
    public const float DefaultMicrophoneThreshold = 0.80f;

    // 4 часа речи при 16 кГц.
    internal const long MaxInputLimitSamples = 230_400_000L;
    /// <summary>
    /// Matches MaxInputLimitSamples; Validate checks MaxInput against this TimeSpan, and
    /// DiarizationInput checks the gapped array length against the sample count.
    /// </summary>
    internal static readonly TimeSpan MaxInputLimit = TimeSpan.FromHours(4);
    internal const int MaxSpeakers = 32;

    public DiarizationOptions()
    {
        Threshold = DefaultThreshold;
        MaxInput = TimeSpan.FromHours(2);
    }

    public float Threshold { get; init; }

    /// <summary>
    /// Null leaves the number of speakers open; any set value must be 1…32.
    /// </summary>
    public int? Speakers { get; init; }

    public int? SpeakerCount
    {
        get => Speakers;
        init => Speakers = value;
    }

    public TimeSpan MaxInput { get; init; }

    public string? DiagnosticsDirectory { get; init; }

    public SpeakerNamePolicy SpeakerNames { get; init; }

    // Keep соответствует UnnamedOnly, Reset — AllResetNames.
    public DiarizationApplyScope ApplyScope
    {
        get => SpeakerNames == SpeakerNamePolicy.Reset
            ? DiarizationApplyScope.AllResetNames
            : DiarizationApplyScope.UnnamedOnly;
        // Any scope other than AllResetNames is stored as Keep.
        init => SpeakerNames = value == DiarizationApplyScope.AllResetNames
            ? SpeakerNamePolicy.Reset
            : SpeakerNamePolicy.Keep;
    }

    internal void Validate()
    {
        // The negated form also rejects NaN, because every comparison with NaN is false.
        if (!(Threshold > 0 && Threshold <= 2))
            throw new ArgumentOutOfRangeException(null, Threshold, "Порог разметки должен быть в диапазоне (0; 2].");

        // A null Speakers does not match the pattern and passes.
        if (Speakers is < 1 or > MaxSpeakers)
            throw new ArgumentOutOfRangeException(null, Speakers, $"Число собеседников должно быть в диапазоне 1…{MaxSpeakers}.");

        if (MaxInput <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(null, MaxInput, "Предел входа разметки должен быть положительным.");

        if (MaxInput > MaxInputLimit)
            throw new ArgumentOutOfRangeException(
                null, MaxInput, $"Предел входа разметки не должен превышать {MaxInputLimit.TotalHours:F0} ч.");
    }
}
