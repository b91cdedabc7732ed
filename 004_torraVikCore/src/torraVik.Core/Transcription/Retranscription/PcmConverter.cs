namespace torraVik.Core.Transcription.Retranscription;

/// <summary>Очистка сэмплов, прочитанных из чужого файла, перед распознаванием.</summary>
internal static class PcmConverter
{
    /// <summary>Сэмпл в пределах [-1, 1]; NaN и бесконечность становятся тишиной.</summary>
    public static float Sanitize(float sample) =>
        float.IsFinite(sample) ? Math.Clamp(sample, -1f, 1f) : 0f;
}
