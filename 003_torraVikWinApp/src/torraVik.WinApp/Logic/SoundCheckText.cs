using System.Globalization;
using torraVik.Core.Audio;
using torraVik.WinApp.Services;

namespace torraVik.WinApp.Logic;

/// <summary>Что показывает шаг проверки звука: уровни и подписи к ним, тональный сигнал.</summary>
public sealed record SoundStepView(
    double MicrophoneFill,
    double SpeakerFill,
    string MicrophoneStatusText,
    string SpeakerStatusText,
    string? HintText,
    bool ToneEnabled,
    bool ShowOpenPrivacySettings);

/// <summary>
/// Проверка звука: две полоски уровня и тональная проверка.
/// </summary>
public static class SoundCheckText
{
    /// <summary>
    /// Порог тишины, dBFS: ниже — тишина.
    /// </summary>
    public const double SilenceThresholdDbfs = -50d;

    /// <summary>
    /// После столько тишины сообщаем, что микрофон не слышно.
    /// </summary>
    public static readonly TimeSpan SilenceHintAfter = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Заполнение полоски линейно по dBFS: -60 и ниже — пусто, 0 — полно; NaN — пусто.
    /// </summary>
    public static double Fill(double dbfs)
        => double.IsNaN(dbfs) ? 0d : Math.Clamp((dbfs + 60d) / 60d, 0d, 1d);

    /// <summary>
    /// Подсказки под полосками идут через перевод строки; кнопка настроек
    /// конфиденциальности видна при отказе в доступе к микрофону или при тишине.
    /// </summary>
    public static SoundStepView Build(
        SoundLevels levels,
        ToneOutcome? lastTone,
        bool tonePlaying,
        bool outputAvailable,
        CultureInfo? culture = null)
    {
        // Only levels is required; a null culture means the current UI culture.
        ArgumentNullException.ThrowIfNull(levels);
        var resourceCulture = culture ?? CultureInfo.CurrentUICulture;

        // A null MicrophoneStatus leaves the state null, so the microphone is neither denied nor
        // blocked and the silence hint can still appear.
        var microphoneState = levels.MicrophoneStatus?.State;
        var microphoneDenied = microphoneState == AudioSourceState.MicrophoneAccessDenied;
        // Silence is hinted only while the microphone is not in one of these states. Failed is
        // blocked but gets no status text.
        var microphoneBlocked = microphoneState is AudioSourceState.NoDevice or AudioSourceState.DeviceBusy or AudioSourceState.Failed or AudioSourceState.MicrophoneAccessDenied;
        var silence = !microphoneBlocked && levels.MicrophoneSilentFor >= SilenceHintAfter;

        var hints = new List<string>();
        // A missing output device replaces any tone-outcome hint, so the two never both appear.
        if (!outputAvailable)
        {
            hints.Add(UiText.Get("FirstRun_Sound_NoOutput", resourceCulture));
        }
        else if (lastTone is { } outcome && ToneHint(outcome) is { } hint)
        {
            hints.Add(UiText.Get(hint, resourceCulture));
        }

        // The silence hint is always added last. With a speaker hint, the text reads speaker line,
        // newline, silence line.
        if (silence)
        {
            hints.Add(UiText.Get("FirstRun_Sound_NotHearingYou", resourceCulture));
        }

        // Fill maps linearly: -30 dBFS gives 0.5, -75 gives 0 and +3 gives 1.
        return new SoundStepView(
            Fill(levels.MicrophoneDbfs),
            Fill(levels.SpeakerDbfs),
            StatusText(levels.MicrophoneStatus, resourceCulture),
            StatusText(levels.SpeakerStatus, resourceCulture),
            hints.Count == 0 ? null : string.Join('\n', hints),
            ToneEnabled: outputAvailable && !tonePlaying,
            ShowOpenPrivacySettings: microphoneDenied || silence);
    }

    private static string? StatusText(AudioSourceStatus? status, CultureInfo culture)
    {
        // Подпись только для состояний с известной причиной; прочие остаются без подписи.
        return status?.State switch
        {
            AudioSourceState.NoDevice => UiText.Get("FirstRun_Sound_NoDevice", culture),
            AudioSourceState.DeviceBusy => UiText.Get("FirstRun_Sound_Busy", culture),
            AudioSourceState.MicrophoneAccessDenied => UiText.Get("FirstRun_Sound_Denied", culture),
            _ => null
        };
    }

    // Ключ подсказки по исходу тонального сигнала.
    private static string? ToneHint(ToneOutcome outcome) => outcome switch
    {
        ToneOutcome.NotHeard or ToneOutcome.Failed => "FirstRun_Sound_ToneNotHeard",
        ToneOutcome.NoOutputDevice => "FirstRun_Sound_NoOutput",
        ToneOutcome.DeviceBusy => "FirstRun_Sound_Busy",
        _ => null
    };
}
