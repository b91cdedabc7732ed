using torraVik.Core.Audio;

namespace torraVik.Core.Transcription;

/// <summary>Получатель звука распознанного высказывания (запись для диаризации и подобное).</summary>
public interface IUtteranceAudioSink
{
    /// <summary>Принимает ли получатель звук канала <paramref name="channel"/>.</summary>
    bool Accepts(AudioChannelKind channel);

    /// <summary>Звук высказывания <paramref name="utterance"/>, начиная с отсчёта <paramref name="startSample"/>.</summary>
    void Write(Utterance utterance, long startSample, float[] samples);
}
