using torraVik.Core.Audio;

namespace torraVik.Core.Diarization;

/// <summary>
/// Запись WAV для прогона разметки; вся запись выполняется в <see cref="DiarizationAudioWriter"/>.
/// </summary>
public class DiarizationWriter : DiarizationAudioWriter
{
    public DiarizationWriter(string path, AudioChannelKind channel = AudioChannelKind.Loopback)
        : base(path, channel)
    {
    }

    public DiarizationWriter(string path, byte channel)
        : base(path, channel)
    {
    }
}
