using System.Globalization;
using torraVik.Core.Playback;
using torraVik.WinApp.Services;

namespace torraVik.WinApp.Logic;

/// <summary>
/// Правила плеера записи на экране разговора: когда команды доступны, что написано под кнопками,
/// позиция «прошло / всего» и переход по нажатию на волну.
/// </summary>
public static class PlayerControls
{
    /// <summary>
    /// Команды плеера доступны, когда файл открыт и запись не идёт: системный звук пишется вместе с
    /// записью, и прослушивание попало бы в неё.
    /// </summary>
    public static bool CanPlay(PlaybackState state, RecordingPhase phase)
        => state is PlaybackState.Ready or PlaybackState.Playing or PlaybackState.Paused or PlaybackState.Ended
           && !IsRecording(phase);

    /// <summary>
    /// Строка состояния под плеером; <see langword="null"/> — всё в порядке и сказать нечего.
    /// Сначала сбой звука или вывода, затем запрет на время записи, затем ход построения волны.
    /// </summary>
    /// <param name="damagedAt">Где оборвался повреждённый звук, если плеер это знает.</param>
    /// <param name="wavePercent">Готовая часть волны в процентах; <see langword="null"/> — волны нет.</param>
    public static string? StatusText(PlaybackState state, PlaybackProblem problem, TimeSpan? damagedAt,
        RecordingPhase phase, int? wavePercent, CultureInfo culture)
    {
        var problemKey = problem switch
        {
            PlaybackProblem.AudioDamaged when damagedAt is not null => "Player_DamagedAt",
            PlaybackProblem.AudioDamaged => "Player_Damaged",
            PlaybackProblem.OutputFailed => "Player_OutputFailed",
            PlaybackProblem.DeviceUnavailable => "Player_NoDevice",
            PlaybackProblem.DeviceChanged => "Player_DeviceLost",
            PlaybackProblem.DeviceBusy => "Player_DeviceBusy",
            _ => null,
        };
        if (problemKey is not null)
        {
            return UiText.Format(problemKey, culture, damagedAt is { } at ? TimeText.Timecode(at) : null);
        }

        if (IsRecording(phase) && state is not (PlaybackState.NoSession or PlaybackState.Closed))
        {
            return UiText.Get("Player_DisabledRecording", culture);
        }

        return wavePercent is { } percent and < 100
            ? UiText.Format("Player_WaveformProgress", culture, Math.Max(0, percent))
            : null;
    }

    /// <summary>Позиция плеера: «01:23 / 05:00».</summary>
    public static string PositionText(TimeSpan position, TimeSpan duration)
        => TimeText.Timecode(position > duration ? duration : position) + " / " + TimeText.Timecode(duration);

    /// <summary>
    /// Момент записи под точкой нажатия на волну: доля ширины графика от длины записи; точка за краем —
    /// начало или конец. График без ширины (ещё не размечен) ведёт к началу.
    /// </summary>
    public static TimeSpan PositionAtX(double x, double width, TimeSpan duration)
    {
        if (width <= 0 || double.IsNaN(x) || duration <= TimeSpan.Zero)
        {
            return TimeSpan.Zero;
        }

        return TimeSpan.FromTicks((long)(duration.Ticks * Math.Clamp(x / width, 0, 1)));
    }

    /// <summary>Запись готовится, идёт, стоит на паузе или завершается.</summary>
    private static bool IsRecording(RecordingPhase phase)
        => phase is RecordingPhase.Preparing or RecordingPhase.Starting or RecordingPhase.Recording
            or RecordingPhase.Running or RecordingPhase.Pausing or RecordingPhase.Paused
            or RecordingPhase.Resuming or RecordingPhase.Recovering or RecordingPhase.Stopping;
}
