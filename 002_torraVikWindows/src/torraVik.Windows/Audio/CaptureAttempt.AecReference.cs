using NAudio.CoreAudioApi;

namespace torraVik.Windows.Audio;

internal sealed partial class CaptureAttempt
{
    /// <summary>
    /// Опора эхоподавления — устройство вывода по умолчанию (роль Console), за сменой которого следит
    /// <see cref="RestartPolicy"/>. Не найдено или не открылось — опору выбирает Windows (<c>null</c>).
    /// </summary>
    private static (MMDevice?, string?) TryOpenAecReference(
        CaptureAttemptContext context,
        MMDeviceEnumerator enumerator,
        IReadOnlyList<AudioDeviceInfo> devices)
    {
        AudioDeviceInfo? reference = DevicePicker.Pick(devices, DeviceSelector.DefaultConsole, AudioDeviceFlow.Render);
        if (reference is null)
        {
            return (null, null);
        }

        try
        {
            return (enumerator.GetDevice(reference.Id), reference.Id);
        }
        catch (Exception ex)
        {
            TryLog(() => LogAecReferenceFailed(context.Logger, ex));
            return (null, null);
        }
    }
}
