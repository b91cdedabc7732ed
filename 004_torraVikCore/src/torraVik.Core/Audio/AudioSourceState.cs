/*
 * States an audio channel's source reports: starting, capturing, reconnecting, or a failure
 * reason.
 */
namespace torraVik.Core.Audio;

/// <summary>Состояние источника звука канала.</summary>
public enum AudioSourceState
{
    Starting,
    Capturing,
    Reconnecting,
    NoDevice,
    DeviceBusy,
    MicrophoneAccessDenied,
    ProcessExited,
    Failed,
}
