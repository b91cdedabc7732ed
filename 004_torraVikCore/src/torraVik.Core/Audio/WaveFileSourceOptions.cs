namespace torraVik.Core.Audio;

/// <summary>Параметры воспроизведения WAV-файла как канала записи (<see cref="WaveFileSource"/>).</summary>
public sealed record WaveFileSourceOptions
{
    /// <summary>
    /// <see langword="true"/> — файл идёт в реальном времени, как с устройства (<see cref="AudioSourceTiming.Live"/>);
    /// <see langword="false"/> — так быстро, как принимает приёмник (<see cref="AudioSourceTiming.Virtual"/>).
    /// </summary>
    public bool RealTime { get; init; }
}
