using System.Globalization;
using torraVik.Core.Storage;
using torraVik.WinApp.Services;

namespace torraVik.WinApp.Logic;

/// <summary>What the Retry and Skip buttons offer, and what they say about the placeholder's audio.</summary>
public sealed record DiarizationActionsView(bool CanRetry, bool CanSkip, string? WorkingAudioNote, string? AttemptsNote);

/// <summary>Words for the controls that end whatever the placeholder is waiting for, pure and unit-tested.</summary>
public static class DiarizationActions
{
    /// <summary>The replacement text once the working audio is gone.</summary>
    public static string SkippedText(long bytes, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(culture);
        return UiText.Format("Diarization_Skipped", culture, AudioStatusText.Size(bytes, culture));
    }
}
