/*
 * Reasons playback can fail, carried by PlaybackOutputException.
 */
namespace torraVik.Core.Playback;

/// <summary>Проблема проигрывания.</summary>
public enum PlaybackProblem
{
    None = 0,
    AudioDamaged,
    OutputFailed,
    DeviceUnavailable,
    DeviceChanged,
    DeviceBusy,
}
