using torraVik.Core.Playback;

namespace torraVik.Windows.Playback;

/// <summary>
/// Распознавание типовых ошибок выхода по HResult и исключению. Вынесено из плеера, чтобы
/// устойчивость вывода была проверяемой без живой линии.
/// </summary>
internal static class PlaybackErrors
{
    // WASAPI (audiosessiontypes/audioclient): перенастройка прервала рендер,
    // устройство занято exclusive-приложением, сервис остановлен.
    internal const uint DeviceInvalidated = 0x88890004;
    internal const uint DeviceInUse = 0x8889000A;
    internal const uint NotFound = 0x80070490; // HRESULT_FROM_WIN32(ERROR_NOT_FOUND)
    internal const uint ServiceNotRunning = 0x88890010;

    public static PlaybackProblem Classify(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        // An AggregateException with a single inner exception is unwrapped recursively. With
        // several inner exceptions it falls through to OutputFailed.
        if (exception is AggregateException { InnerExceptions.Count: 1 } aggregate)
        {
            return Classify(aggregate.InnerExceptions[0]);
        }

        if (exception is PlaybackOutputException playback)
        {
            return playback.Problem;
        }

        if (exception is System.Runtime.InteropServices.COMException com)
        {
            // HResult is a signed int while these codes exceed int.MaxValue, so the match is on
            // the unsigned value.
            return (uint)com.HResult switch
            {
                NotFound => PlaybackProblem.DeviceUnavailable,
                DeviceInvalidated => PlaybackProblem.DeviceChanged,
                DeviceInUse => PlaybackProblem.DeviceBusy,
                _ => PlaybackProblem.OutputFailed,
            };
        }

        return PlaybackProblem.OutputFailed;
    }
}
