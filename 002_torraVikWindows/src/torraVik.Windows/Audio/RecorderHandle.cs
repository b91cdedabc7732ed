/*
 * Wraps a WasapiRecorder's state, stop and async dispose in delegates, so stop and wait helpers
 * can drive it through plain functions.
 */
using System.Threading.Tasks;
using NAudio.Wave;

namespace torraVik.Windows.Audio;

internal sealed record RecorderHandle(Func<CaptureState> GetState, Action Stop, Func<ValueTask> DisposeAsync)
{
    /// <summary>Состояние, остановка и освобождение рекордера NAudio.</summary>
    public static RecorderHandle From(WasapiRecorder recorder) =>
        new(() => recorder.CaptureState, recorder.StopRecording, recorder.DisposeAsync);
}
